/*
 * Describes a networked device: MAC, IPv4 address, mask and gateway, firmware version strings,
 * protocol and card details. The base constructor copies values from the caller and maps a numeric
 * protocol code to e_protocols. Device8xx parses "NAME: value" text lines into a dictionary and
 * fills the same fields plus two per-interface address sets, the kernel version and service
 * switches. Each Device8xx lookup has its own try block, so a missing key or unparsable value
 * leaves that field at its initial value. IsRecheable compares the device's subnet with the ep_
 * subnet.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;


namespace PRIDALIN.JalviRel
{
    public class Device
    {
        /// <summary>
        /// Stays Undefined unless a protocol code is recognised; transmition is only set for codes
        /// 101 and 102.
        /// </summary>
        public e_protocols protocol = e_protocols.Undefined;
        public e_transmission_types transmition = e_transmission_types.Undefined;

        public PhysicalAddress address_mac = null;
        /// <summary>
        /// Any and None are the placeholders kept when no address or mask is known; None as a mask
        /// is all ones.
        /// </summary>
        public IPAddress address_ip = IPAddress.Any;
        public IPAddress address_mask = IPAddress.None;
        public IPAddress address_gate = IPAddress.Any;
        public string version = "unknown";
        public string version_nboot = "unknown";
        public string version_loader = "unknown";
        public string version_www = "unknown";
        public string version_ramdisk = "unknown";

        public string description = "";
        public string user_card_name = "";
        public string flash_size = "";

        /// <summary>
        /// The ep_ fields are the other side of the subnet comparison in IsRecheable.
        /// </summary>
        public IPAddress ep_address_ip = IPAddress.Any;
        public IPAddress ep_address_mask = IPAddress.None;
        public IPAddress ep_address_gate = IPAddress.Any;

        public IPAddress free_address_ip = null;
        
        protected Device()
        {
        }

        public Device(PhysicalAddress address_mac, IPAddress address_ip, IPAddress address_mask, IPAddress address_gate,
            IPAddress ep_address_ip, IPAddress ep_address_mask, IPAddress ep_address_gate, string protocol, string version, string version_nboot, string version_loader,
            string description, string user_card_name, string flash_size)
        {
            this.address_mac = address_mac;
            this.address_ip = address_ip;
            this.address_mask = address_mask;
            this.address_gate = address_gate;

            this.ep_address_ip = ep_address_ip;
            this.ep_address_mask = ep_address_mask;
            // A null gateway is stored as Any; the other arguments are stored as given.
            this.ep_address_gate = (ep_address_gate == null) ? IPAddress.Any : ep_address_gate;
            
            this.version = version;
            this.version_nboot = version_nboot;
            this.version_loader = version_loader;

            this.description = description;
            this.user_card_name = user_card_name;
            
            this.flash_size = flash_size;

            // Codes "101" and "102" both select EC101 and differ only in transmission, Duplex
            // versus Half_Duplex. An unmatched code, null included, matches no case and leaves
            // protocol Undefined.
            switch (protocol)
            {
                case "CSO":
                    this.protocol = e_protocols.CSO;
                    break;
                case "DNP":
                    this.protocol = e_protocols.DNP;
                    break;
                case "101":
                    this.protocol = e_protocols.EC101;
                    transmition = e_transmission_types.Duplex;
                    break;
                case "102":                    
                    this.protocol = e_protocols.EC101;
                    transmition = e_transmission_types.Half_Duplex;
                    break;
                case "103":                    
                    this.protocol = e_protocols.EC103;
                    break;
                case "104":
                    this.protocol = e_protocols.EC104;
                    break;
            }
        }

        public bool IsRecheable
        {
            get
            {
                return (address_ip.Address & address_mask.Address) == (ep_address_ip.Address & ep_address_mask.Address);
            }
        }

        public override string ToString()
        {
            return "MAC=" + address_mac + ", protocol=" + protocol + ", vesion_protocol=" + version + ", vesion_nboot=" + version_nboot + ", vesion_loader=" + version_loader;
        }
    }

    public class Device8xx : Device
    {
        /// <summary>
        /// One parsed line: the trimmed text before the first colon and the trimmed text after it.
        /// </summary>
        struct dev_parameter
        {
            public string name;
            public string value;

            public dev_parameter(string name, string value)
            {
                this.name = name;
                this.value = value;
            }

            public override string ToString()
            {
                return name + "=" + value;
            }
        }

        /// <summary>
        /// undefined means the key was absent; off means its value was exactly "0"; any other
        /// value, empty text included, means on.
        /// </summary>
        public enum e_param_state
        {
            undefined, off, on
        }

        /// <summary>
        /// Keyed by parameter name with the default case-sensitive comparer, so every lookup below
        /// must match the device's spelling exactly.
        /// </summary>
        private Dictionary<string, dev_parameter> dev_parameters;
        
        /// <summary>
        /// Slot 0 and slot 1 address sets. Which IFACE keys fill them depends on eth_bonding, as
        /// chosen in the branch of the constructor.
        /// </summary>
        public PhysicalAddress address_mac_0 = null;
        public IPAddress address_ip_0 = IPAddress.Any;
        public IPAddress address_mask_0 = IPAddress.None;
        public IPAddress address_gate_0 = IPAddress.Any;

        public PhysicalAddress address_mac_1 = null;
        public IPAddress address_ip_1 = IPAddress.Any;
        public IPAddress address_mask_1 = IPAddress.None;
        public IPAddress address_gate_1 = IPAddress.Any;
                
        public e_cards card = e_cards.Undefined;
        public e_adress_bonding eth_bonding = e_adress_bonding.Unavailable;
        /// <summary>
        /// Stays 1 when ETH_MDIO is missing or is not a number from 0 to 255.
        /// </summary>
        public byte eth_mdio = 1;
        public string net_dev = "";

        public byte kernel_version_major = 0;
        public byte kernel_version_minor = 0;
        public string kernel_file = "";
        public string kernel_version_build = "0";
        public string prot_bin_version = "";
        public string version_kernel_full = "unknown";
        
        public e_param_state service_ssh = e_param_state.undefined;
        public e_param_state service_www = e_param_state.undefined;
        public e_param_state unlock_uboot = e_param_state.undefined;
        public e_param_state unlock_console = e_param_state.undefined;
        public e_param_state transport_http = e_param_state.undefined;

        public DateTime param_date = DateTime.MinValue;
        public string param_date_txt = "";

        public Device8xx(string[] parameters)
        {
            dev_parameters = new Dictionary<string, dev_parameter>(parameters.Length);

            for (int i = 0; i < parameters.Length; i++)
            {
                // Splits at the first colon only, so a value may itself contain colons, as a MAC
                // written with colons does, and stays whole. A line with no colon, or one starting
                // with a colon (index 0), is skipped.
                int index = parameters[i].IndexOf(":");

                if (index > 0)
                {
                    dev_parameter p = new dev_parameter(parameters[i].Substring(0, index).Trim(), parameters[i].Substring(index + 1, parameters[i].Length - index - 1).Trim());
                    // Dictionary.Add throws ArgumentException on a repeated name, and nothing here
                    // catches it, so a duplicated key fails the whole constructor.
                    dev_parameters.Add(p.name, p);
                }
            }
            
            string card_name = "";
            try
            {
                card_name = dev_parameters["RAMDISK_DEVICE"].value;

                // Only the exact strings TK885, TK860 and TK885-1 set card; any other name or a
                // missing key leaves it Undefined.
                if (card_name == "TK885")
                    card = e_cards.TK885;
                else if (card_name == "TK860")
                    card = e_cards.TK860;
                else if (card_name == "TK885-1")
                    card = e_cards.TK8851;

            }
            catch
            {
            }

            // ETHBONDING
            try
            {
                byte val = 0;

                // A numeric value is cast straight to the enum, so any byte is accepted even if no
                // member has that value. Otherwise the text is lowercased and matched by member
                // name, and a failure leaves Unavailable.
                if (byte.TryParse(dev_parameters["ETHBONDING"].value, out val))
                    eth_bonding = (e_adress_bonding)val;
                else
                    eth_bonding = (e_adress_bonding)Enum.Parse(typeof(e_adress_bonding), dev_parameters["ETHBONDING"].value.ToLower());
            }
            catch
            {
            }

            // ETH_MDIO
            try
            {
                eth_mdio = byte.Parse(dev_parameters["ETH_MDIO"].value);
            }
            catch
            {
            }

            // NETDEV
            try
            {
                net_dev = dev_parameters["NETDEV"].value;
            }
            catch
            {
            }

            #region MAC-адреса, IP-адреса, маски и шлюзы IFACES
            // IFACE_USED gives the key prefix for the primary address fields; a value of IFACE1
            // makes the lookups below read IFACE1_HWADDR, IFACE1_IP and IFACE1_MASK. This lookup
            // has no try, so a missing key throws KeyNotFoundException out of the constructor.
            string iface_used = dev_parameters["IFACE_USED"].value;

            // MAC 
            try
            {
                // The colons are removed so PhysicalAddress.Parse receives a plain run of hex
                // digits.
                address_mac = PhysicalAddress.Parse(dev_parameters[iface_used + "_HWADDR"].value.Replace(":", ""));
            }
            catch
            {
            }

            // IP
            try
            {
                address_ip = IPAddress.Parse(dev_parameters[iface_used + "_IP"].value);
            }
            catch
            {
            }

            // MASK
            try
            {
                address_mask = IPAddress.Parse(dev_parameters[iface_used + "_MASK"].value);
            }
            catch
            {
            }

            // GATE
            try
            {
                // The primary gateway comes from ROUTE_DEFAULTGW whichever interface IFACE_USED
                // names.
                address_gate = IPAddress.Parse(dev_parameters["ROUTE_DEFAULTGW"].value);
            }
            catch
            {
            }

            // With bonding enabled, slots 0 and 1 come from IFACE1 and IFACE2; with bonding
            // Unavailable they come from IFACE0 and IFACE1. In both cases slot 0 takes
            // ROUTE_DEFAULTGW and slot 1 takes ROUTE_DEFAULTGW_2.
            if (eth_bonding != e_adress_bonding.Unavailable)
            {
                #region eth_bonding == 1(2) && 2(2)
                // MAC 
                try
                {
                    address_mac_0 = PhysicalAddress.Parse(dev_parameters["IFACE1_HWADDR"].value.Replace(":", ""));
                }
                catch
                {
                }

                // IP
                try
                {
                    address_ip_0 = IPAddress.Parse(dev_parameters["IFACE1_IP"].value);
                }
                catch
                {
                }

                // MASK
                try
                {
                    address_mask_0 = IPAddress.Parse(dev_parameters["IFACE1_MASK"].value);
                }
                catch
                {
                }

                // GATE
                try
                {
                    address_gate_0 = IPAddress.Parse(dev_parameters["ROUTE_DEFAULTGW"].value);
                }
                catch
                {
                }

                // MAC 
                try
                {
                    address_mac_1 = PhysicalAddress.Parse(dev_parameters["IFACE2_HWADDR"].value.Replace(":", ""));
                }
                catch
                {
                }

                // IP
                try
                {
                    address_ip_1 = IPAddress.Parse(dev_parameters["IFACE2_IP"].value);
                }
                catch
                {
                }

                // MASK
                try
                {
                    address_mask_1 = IPAddress.Parse(dev_parameters["IFACE2_MASK"].value);
                }
                catch
                {
                }

                // GATE
                try
                {
                    address_gate_1 = IPAddress.Parse(dev_parameters["ROUTE_DEFAULTGW_2"].value);
                }
                catch
                {
                }
                #endregion
            }
            else
            {
                #region eth_bonding == 0(0)
                // MAC 
                try
                {
                    address_mac_0 = PhysicalAddress.Parse(dev_parameters["IFACE0_HWADDR"].value.Replace(":", ""));
                }
                catch
                {
                }

                // IP
                try
                {
                    address_ip_0 = IPAddress.Parse(dev_parameters["IFACE0_IP"].value);
                }
                catch
                {
                }

                // MASK
                try
                {
                    address_mask_0 = IPAddress.Parse(dev_parameters["IFACE0_MASK"].value);
                }
                catch
                {
                }

                // GATE
                try
                {
                    address_gate_0 = IPAddress.Parse(dev_parameters["ROUTE_DEFAULTGW"].value);
                }
                catch
                {
                }

                // MAC 
                try
                {
                    address_mac_1 = PhysicalAddress.Parse(dev_parameters["IFACE1_HWADDR"].value.Replace(":", ""));
                }
                catch
                {
                }

                // IP
                try
                {
                    address_ip_1 = IPAddress.Parse(dev_parameters["IFACE1_IP"].value);
                }
                catch
                {
                }

                // MASK
                try
                {
                    address_mask_1 = IPAddress.Parse(dev_parameters["IFACE1_MASK"].value);
                }
                catch
                {
                }

                // GATE
                try
                {
                    address_gate_1 = IPAddress.Parse(dev_parameters["ROUTE_DEFAULTGW_2"].value);
                }
                catch
                {
                }
                #endregion
            }
            #endregion

            // Cleared here and rebuilt below from RAMDISK_DEVICE, with HW_SERIAL appended.
            description = "";

            // WWW_VERSION
            try
            {
                version_www = dev_parameters["WWW_VERSION"].value;
            }
            catch
            {
            }

            // PARAM_DATE
            try
            {
                param_date_txt = dev_parameters["PARAM_DATE"].value;
                // Reads four year digits, two month digits and two day digits from the start of
                // the text. param_date_txt keeps the raw text even when this parse fails, and
                // param_date then stays MinValue. Text shorter than eight characters throws from
                // Substring and is caught the same way.
                param_date = new DateTime(int.Parse(param_date_txt.Substring(0, 4)), int.Parse(param_date_txt.Substring(4, 2)), int.Parse(param_date_txt.Substring(6, 2)));
            }
            catch
            {
            }

            // RAMDISK_BUILD_DATE
            try
            {
                // Several base fields hold keys with other names: version_nboot takes
                // RAMDISK_BUILD_DATE here, version_loader takes PARAM_DESCR and version takes
                // APL_DATE further down.
                version_nboot = dev_parameters["RAMDISK_BUILD_DATE"].value;
            }
            catch
            {
            }

            // RAMDISK_DEVICE
            try
            {
                description = dev_parameters["RAMDISK_DEVICE"].value;
            }
            catch
            {
            }

            // RAMDISK_VERSION
            try
            {
                version_ramdisk = dev_parameters["RAMDISK_VERSION"].value;
            }
            catch
            {
            }

            try
            {
                kernel_file = dev_parameters["KERNEL_FILE"].value;
            }
            catch
            {
            }

            // HW_SERIAL
            try
            {
                // A device reporting both keys gets the device name, a comma and space, then the
                // serial. If RAMDISK_DEVICE is missing, the text starts with ", ".
                description += ", " + dev_parameters["HW_SERIAL"].value;
            }
            catch
            {
            }
            
            // APL_PROTOCOLS
            try
            {
                // Entries are tried in order, and the first one that Enum.Parse maps to a member
                // other than Undefined is kept. For example, "XYZ, DNP, CSO" skips XYZ and stops
                // at DNP. Enum.Parse here is case-sensitive and also accepts numeric text.
                string[] protocols = dev_parameters["APL_PROTOCOLS"].value.Split(',');

                for (int i = 0; i < protocols.Length; i++)
                {
                    try
                    {
                        protocol = (e_protocols)Enum.Parse(typeof(e_protocols), protocols[i].Trim());
                    }
                    catch
                    {
                    }

                    if (protocol != e_protocols.Undefined)
                    {
                        break;
                    }
                }
            }
            catch
            {
            }

            // PARAM_DESCR
            try
            {
                version_loader = dev_parameters["PARAM_DESCR"].value;
            }
            catch
            {
            }

            // BOOT_HOSTNAME
            try
            {
                user_card_name = dev_parameters["BOOT_HOSTNAME"].value;
            }
            catch
            {
            }

            // FLASH_SIZE
            try
            {
                flash_size = dev_parameters["FLASH_SIZE"].value;
            }
            catch
            {
            }

            // APL_DATE
            try
            {
                version = dev_parameters["APL_DATE"].value; // по идее должен быть всегда.
            }
            catch
            {
            }

            // KERNEL_VERSION
            try
            {
                version_kernel_full = dev_parameters["KERNEL_VERSION"].value;
            }
            catch
            {
            }

            // For "4.9.88" this gives major 4, minor 9 and build "88"; parts past the third are
            // ignored. When KERNEL_VERSION is missing the field is still "unknown", which has one
            // part and changes nothing. A part that is not a number from 0 to 255 makes TryParse
            // write 0.
            if (version_kernel_full != "")
            {
                string[] version_kernel_parts = version_kernel_full.Split('.');
                if (version_kernel_parts.Length >= 3)
                {
                    byte.TryParse(version_kernel_parts[0], out kernel_version_major);
                    byte.TryParse(version_kernel_parts[1], out kernel_version_minor);
                    kernel_version_build = version_kernel_parts[2];
                }
            }
                       
            // WWW
            try
            {
                // Each switch is on for any value other than the exact text "0" and off for "0".
                // It stays undefined when the key is absent.
                service_www = (dev_parameters["WWW"].value != "0") ? e_param_state.on : e_param_state.off;
            }
            catch
            {
            }

            // SSH
            try
            {
                service_ssh = (dev_parameters["SSH"].value	!= "0") ? e_param_state.on : e_param_state.off;
            }
            catch
            {
            }

            // UNLOCK
            try
            {
                unlock_uboot = (dev_parameters["UNLOCK"].value != "0") ? e_param_state.on : e_param_state.off;
            }
            catch
            {
            }

            // CONSOLE
            try
            {
                unlock_console = (dev_parameters["CONSOLE"].value != "0") ? e_param_state.on : e_param_state.off;
            }
            catch
            {
            }

            // HTTP
            try
            {
                transport_http = (dev_parameters["HTTP"].value != "0") ? e_param_state.on : e_param_state.off;
            }
            catch
            {
            }
            
            // PROT_BIN_VERSION
            try
            {
                prot_bin_version = dev_parameters["PROT_BIN_VERSION"].value;
            }
            catch
            {
            }
        }

        public bool is_bonding
        {
            get
            {
                // True for any bonding value other than Unavailable, the same test that chose
                // IFACE1 and IFACE2 for slots 0 and 1.
                return (eth_bonding != e_adress_bonding.Unavailable);
            }
        }
    }
}
