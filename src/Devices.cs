/*
 * Holds the devices found on the network, keyed by MAC address, and tracks whether a detection run
 * is under way. Setting IsDetecting to true blocks waiters on Mre and empties the collection.
 * Setting it to false looks for a free IP address next to each device, then releases waiters.
 * Message flattens every device into one "&"-joined key=value string, with extra fields for
 * Device8xx entries.
 */
using System;
using System.Collections.Generic;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace PRIDALIN.JalviRel
{
	// *********************************************************************
	public class Devices
		: Dictionary<PhysicalAddress, Device>
	{
		private bool is_detecting						= false;
		private bool detection_executed					= false;

		/// <summary>
		/// Created signaled, so a thread that waits on Mre before any detection starts does not
		/// block.
		/// </summary>
		private ManualResetEvent mre					= null;
		private object lock_param						= new object();

		// *****************************************************************
		public Devices()
		{
			this.mre = new ManualResetEvent(true);
		}
		// *****************************************************************
		public ManualResetEvent Mre
		{
			get { return this.mre; }
		}
		// *****************************************************************
		public bool IsEmpty
		{
			get { return this.Count == 0; }
		}
		// *****************************************************************
		public bool IsDetecting
		{
			get { return this.is_detecting; }
			set {
				// Reset comes before Clear, so threads waiting on Mre stay blocked while the
				// collection is emptied and refilled.
				if ( value ) {
					this.mre.Reset();
					this.Clear();
					// Stays true from the first started detection onward; nothing here sets it
					// back to false.
					this.detection_executed = true;
				} else {
					// Runs synchronously before Set, so waiters released by Mre see
					// free_address_ip already filled in. This can take a long time, because each
					// unanswered ping waits up to 100 ms.
					this.FindFreeAddresses();
					this.mre.Set();
				}
				// Assigned after the work above, so IsDetecting still reads true while
				// FindFreeAddresses is running.
				this.is_detecting = value;
			}
		}
		// *****************************************************************
		public bool DetectionExecuted
		{
			get { return this.detection_executed; }
		}

		// *****************************************************************
		public void FindFreeAddresses()
		{
			Device m;
			UInt32 mask, ip, net, addr;
			Byte[] bytes;
			IPAddress search_addr;
			Ping ping;
			PingOptions options;
			PingReply reply;

			foreach ( KeyValuePair<PhysicalAddress, Device> kvp in this ) {
				m = kvp.Value;

				// Devices without an ep_address_ip are skipped and keep whatever free_address_ip
				// they already had.
				if ( m.ep_address_ip == null )  continue;

				mask = bytes2uint( m.ep_address_mask.GetAddressBytes() );
				ip = bytes2uint( m.ep_address_ip.GetAddressBytes() );

				net = mask & ip;
				m.free_address_ip = null;
				// Walks host numbers from the top down. ~mask - 1 leaves out the broadcast host,
				// and the loop ends before host 0. With a /24 mask, i starts at 254, so the first
				// candidate is 192.168.1.254. With a /31 mask, i starts at 0 and nothing is tried.
				for ( uint i = ~mask - 1; i>0; i-- ) {
					addr = net | i;
					bytes = this.uint2bytes( addr );
					search_addr = new IPAddress( bytes );
					// Compares the candidate's masked value with the device's masked value through
					// IPAddress.Address and skips candidates that differ.
					if ( (search_addr.Address & m.ep_address_mask.Address) !=
						 (m.ep_address_ip.Address & m.ep_address_mask.Address)  ) continue;
					ping = new Ping();
					// TTL 1 and DontFragment set. Send below uses a 100 ms timeout and the
					// candidate's own four address bytes as the payload.
					options = new PingOptions( 1, true );
					reply = ping.Send( search_addr, 100, bytes, options );
					ping.Dispose();
					// Any status other than Success, including a timeout, counts as a free
					// address. The search stops at the first one. If every candidate answers,
					// free_address_ip stays null.
					if ( reply.Status != IPStatus.Success ) {
						m.free_address_ip =  search_addr;
						break;
					}
				}
			}// foreach
		}
		// *****************************************************************
		private UInt32 bytes2uint( Byte[] value ) {
			UInt32 res	= ( (UInt32)value[0] << 24 ) + ( (UInt32)value[1] << 16 )
						+ ( (UInt32)value[2] << 8 )  +  value[3];
			return res;
		}
		// *****************************************************************
		private Byte[] uint2bytes( UInt32 value ) {
			// Inverse of bytes2uint: 0xC0A8010A gives {192, 168, 1, 10}.
			Byte[] res	= new Byte[4];
			res[3]		= ( Byte )( value & 0x000000ff );
			res[2]		= ( Byte )( ( value & 0x0000ff00 ) >> 8 );
			res[1]		= ( Byte )( ( value & 0x00ff0000 ) >> 16 );
			res[0]		= ( Byte )( ( value & 0xff000000 ) >> 24 );
			return res;
		}

		// *****************************************************************
		public String Message
		{
			get {
				String message				= "";

				if ( this.Count > 0 ) {
					PhysicalAddress[] addrs	= new PhysicalAddress[ this.Count ];

					// Keys are copied to an array so the suffix i is a fixed position during the
					// loop. The order follows the dictionary's enumeration order.
					this.Keys.CopyTo( addrs, 0 );
					for ( int i=0; i<Count; i++ ) {
						if ( i > 0 ) message += "&";
						message		+= "description_" + i + "=" + this[addrs[i]].description;
						message		+= "&mac_" + i + "=" + this[addrs[i]].address_mac.ToString();
						message		+= "&protocol_" + i + "=" + this[addrs[i]].protocol.ToString();
						// A non-UNKNOWN transmission adds its first letter, uppercased, directly
						// onto the protocol value with no separator.
						message		+= this[addrs[i]].transmition == e_transmission_types.UNKNOWN ?
							"" : this[addrs[i]].transmition.ToString().Substring(0,1).ToUpper();
						message		+= "&version_" + i + "=" + this[addrs[i]].version;
						message		+= "&version_nboot_" + i + "=" + this[addrs[i]].version_nboot;
						message		+= "&version_loader_" + i + "=" + this[addrs[i]].version_loader;
						message		+= "&addr_mac_" + i + "=" + this[addrs[i]].address_mac.ToString();
						message		+= "&addr_ip_" + i + "=" + this[addrs[i]].address_ip.ToString();
						message		+= "&addr_mask_" + i + "=" + this[addrs[i]].address_mask.ToString();
						message		+= "&addr_gate_" + i + "=" + this[addrs[i]].address_gate.ToString();
						// ep_addr_ip carries the free address found by FindFreeAddresses, not
						// ep_address_ip. A null value is sent as a single space.
						message		+= "&ep_addr_ip_" + i + "=" + ( ( this[addrs[i]].free_address_ip == null ) ?
							" " : this[addrs[i]].free_address_ip.ToString() );
						message		+= "&ep_addr_mask_" + i + "=" + ( ( this[addrs[i]].ep_address_mask == null ) ?
							" " : this[addrs[i]].ep_address_mask.ToString() );
						message		+= "&ep_addr_gate_" + i + "=" + ( ( this[addrs[i]].ep_address_gate == null ) ?
							" " : this[addrs[i]].ep_address_gate.ToString() );
						message		+= "&user_card_name_" + i + "=" + this[addrs[i]].user_card_name.Trim();

						// Exact type match, so types derived from Device8xx do not get these
						// fields.
						if ( this[addrs[i]].GetType().Equals( typeof( Device8xx ) ) ) {
							Device8xx d8	= ( Device8xx )this[addrs[i]];

							message		+= "&eth_mdio_" + i + "=" + d8.eth_mdio;
							// Kernels newer than 2.4 get the uppercased bonding name. Older ones
							// get the numeric byte for UNKNOWN and KERNEL, and the name for any
							// other value.
							if ( d8.kernel_version_major > 2 || ( d8.kernel_version_major == 2 && d8.kernel_version_minor > 4 ) ) {
								message	+= "&eth_bonding_" + i + "=" + d8.eth_bonding.ToString().ToUpper();
							}
							else {
								switch ( d8.eth_bonding ) {
									case e_adress_bonding.UNKNOWN:
									case e_adress_bonding.KERNEL:
										message	+= "&eth_bonding_" + i + "=" + (Byte)d8.eth_bonding;
										break;
									default:
										message	+= "&eth_bonding_" + i + "=" + d8.eth_bonding.ToString().ToUpper();
										break;
								}
							}

							message		+= "&addr_mac_eth0_" + i + "=" + ( ( d8.address_mac_0 == null ) ? " " : d8.address_mac_0.ToString() );
							message		+= "&addr_ip_eth0_" + i + "=" + ( ( d8.address_ip_0 == null ) ? " " : d8.address_ip_0.ToString() );
							message		+= "&addr_mask_eth0_" + i + "=" + ( ( d8.address_mask_0 == null ) ? " " : d8.address_mask_0.ToString() );
							message		+= "&addr_gate_eth0_" + i + "=" + ( ( d8.address_gate_0 == null ) ? " " : d8.address_gate_0.ToString() );
							message		+= "&addr_mac_eth1_" + i + "=" + ( ( d8.address_mac_1 == null ) ? " " : d8.address_mac_1.ToString() );
							message		+= "&addr_ip_eth1_" + i + "=" + ( ( d8.address_ip_1 == null ) ? " " : d8.address_ip_1.ToString() );
							message		+= "&addr_mask_eth1_" + i + "=" + ( ( d8.address_mask_1 == null ) ? " " : d8.address_mask_1.ToString() );
							message		+= "&addr_gate_eth1_" + i + "=" + ( ( d8.address_gate_1 == null ) ? " " : d8.address_gate_1.ToString() );
							message		+= "&flash_size_" + i + "=" + d8.flash_size.Trim();
							message		+= "&version_www_" + i + "=" + d8.version_www;
							// A non-empty date is appended after a comma inside the version_www
							// value.
							if ( d8.param_date_txt != "" )	message		+= ", " + d8.param_date_txt;
							message		+= "&netdev_" + i + "=" + d8.net_dev;
							message		+= "&version_kernel_full_" + i + "=" + d8.version_kernel_full;
							message		+= "&version_kernel_" + i + "=" + d8.kernel_version_major.ToString() + "."
																		+ d8.kernel_version_minor.ToString() + "."
																		+ d8.kernel_version_build;
							message		+= "&kernel_file_" + i + "=" + d8.kernel_file;
							message		+= "&version_ramdisk_" + i + "=" + d8.version_ramdisk;

							message		+= "&service_www_" + i + "=" + d8.service_www.ToString();
							message		+= "&service_ssh_" + i + "=" + d8.service_ssh.ToString();
							message		+= "&unlock_uboot_" + i + "=" + d8.unlock_uboot.ToString();
							message		+= "&unlock_console_" + i + "=" + d8.unlock_console.ToString();

							message		+= "&transport_http_" + i + "=" + d8.transport_http.ToString();
							// Only the text before the first space is sent.
							if ( d8.prot_bin_version.Contains( " " ) ) {
								String [] prot_bin_version_splitted	= d8.prot_bin_version.Split( ' ' );
								message	+= "&prot_bin_version_" + i + "=" + prot_bin_version_splitted[0];
							}
							else {
								message	+= "&prot_bin_version_" + i + "=" + d8.prot_bin_version;
							}
						}
					}
				}

				// Printed to the console every time the getter is read.
				Console.WriteLine( message );
				return message;
			}
		} // Message

	}
}
