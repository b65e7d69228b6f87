/*
 * Runs one requested job on its own thread and publishes its state as query-string text. Jobs
 * convert or import settings, move data to or from a device over serial, UDP or HTTP, find devices
 * by broadcast, change a device's network or service settings, or prepare ICD, SCD and zip files.
 * Start picks a task_ method from command and passes this instance to it; most such methods go
 * from Ready to Process, then through Busy to Finished in their finally block. Scans fill the
 * shared tasks.Devices table and set its Mre event, which copy, network and multicommand jobs wait
 * on before looking a device up by MAC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Cache;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using C1.C1Zip;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// A Task gets its key and the shared device table from its Tasks owner. Jobs that read
    /// tasks.Devices or call Remove need a non-null owner, while file-only jobs such as
    /// task_run_process never touch it.
    /// </summary>
    public  class Task
    {
        /// <summary>
        /// One name=value pair of a multicommand step; ToString rebuilds the pair for log lines.
        /// </summary>
        private class multi_param 
        { 
            public string name; 
            public string value; 
            public override string ToString() { return name + "=" + value; }
        }
        /// <summary>
        /// Parameters of one multicommand step in the order they were written; the capacity only
        /// presizes the list.
        /// </summary>
        private class multi_params : List<multi_param>
        {
            public multi_params(int capacity) : base(capacity) {}
            public override string ToString() { return "count=" + this.Count; }
        }
        /// <summary>
        /// A parsed multicommand step: the command word, such as copy, sleep or set_net, and its
        /// parameters.
        /// </summary>
        private class multi_command
        {
            public string command;
            public multi_params parameters;
            public override string ToString() { return command; }
        }
        /// <summary>
        /// Steps in request order; the two-argument Add wraps a command word and its parameters
        /// into a multi_command.
        /// </summary>
        private class multi_commands : List<multi_command>
        {
            public multi_commands(int capacity) : base(capacity) { }
            public void Add(string command, multi_params parameters) { this.Add(new multi_command() { command = command, parameters = parameters }); }
            public override string ToString() { return "count=" + this.Count; }
        }

        /// <summary>
        /// Reserves a scratch file named wc0000.tmp to wc9999.tmp in the user's application-data
        /// folder. It takes the first number not present and creates that file empty, so the next
        /// reservation skips it. With all 10000 names taken the constructor throws
        /// ApplicationException. The files stay on disk until task_multicommand deletes them in its
        /// finally block.
        /// </summary>
        private class temp_file
        {
            private string _key;
            private string _file;
            public temp_file(string key)
            {
                bool okFlag = false;
                // The loop appends a four-digit number and .tmp to this prefix, e.g. number 7
                // gives a path ending in wc0007.tmp.
                _key = key; _file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "wc");
                for (int i = 0; i < 10000; i++)
                {
                    if (!System.IO.File.Exists(_file + i.ToString().PadLeft(4, '0') + ".tmp"))
                    {
                        // Creating and closing at once claims the name without keeping a handle
                        // open, so later copy steps can write to the file.
                        _file = _file + i.ToString().PadLeft(4, '0') + ".tmp"; System.IO.File.Create(_file).Close();
                        okFlag = true; break;
                    }
                }
                if (!okFlag) throw new ApplicationException("Temporery file not exists.");
            }
            public string key { get { return _key; } }
            public string file { get { return _file; } }
            public override string ToString() { return _key + "=" + _file; }
        }
        private class temp_files : Dictionary<string, temp_file>
        {
            /// <summary>
            /// Creates the scratch file before adding it, so a key already present makes
            /// Dictionary.Add throw ArgumentException after the file already exists on disk.
            /// </summary>
            public temp_file Add(string key) { temp_file tf = new temp_file(key); this.Add(key, tf); return tf; }
        }

        /// <summary>
        /// Source and destination of one copy pair, taken from consecutive task parameters.
        /// </summary>
        private struct names { public string source; public string destination; }

        /// <summary>
        /// One received UDP datagram with its sender endpoint and the local interface that received
        /// it. The constructor only sizes Response; callers copy the received bytes in afterwards.
        /// </summary>
        private struct dev_response
        {
            private IPEndPoint end_point;
            private byte[] response;
            private IP interface_infos;

            public dev_response(IPEndPoint end_point, IP interface_infos, int responce_len)
            {
                this.interface_infos = interface_infos;
                this.end_point = end_point;
                this.response = new byte[responce_len];
            }

            public IPEndPoint EndPoint { get { return end_point; } }
            public IP InterfaceInfos { get { return interface_infos; } }
            public byte[] Response { get { return response; } }
            public int ResponseLength { get { return response.Length; } }

            /// <summary>
            /// True when the datagram has at least 33 bytes and its first 11 bytes, read as ASCII,
            /// equal the first 11 characters of Constants.message_nboot_TK400. GetAddressNboot then
            /// reads bytes 11 to 24, and the 33-byte minimum keeps those reads inside the buffer.
            /// </summary>
            public bool IsNbootTK400
            {
                get
                {
                    bool result = false;
                    if (ResponseLength >= 33)
                    {
                        byte[] b = new byte[11];
                        Array.Copy(response, b, b.Length);
                        string str = Encoding.ASCII.GetString(b);
                        result = str == Constants.message_nboot_TK400.Substring(0, b.Length);
                    }
                    return result;
                }
            }

            public override string ToString()
            {
                string str = "";
                // Maps each byte to the char with the same code, so text replies read normally in
                // logs and other bytes show as control or Latin-1 characters.
                for (int i = 0; i < response.Length; i++) str = str + (char)response[i];
                return str;
            }
        }

        /// <summary>
        /// One IPv4 address with its mask, gateway and an optional UDP socket. The socket binds to
        /// this address on Constants.nboot_remote_port and sends to the limited broadcast address
        /// on that same port, so requests and replies use one port number. GetAddressNboot also
        /// uses an instance to carry a detected device's address, mask and MAC.
        /// </summary>
        public class IP
        {
            private string interface_name = "";
            private IPAddress ip = null;
            private IPAddress mask = null;
            private IPAddress gate = null;
            private System.Net.Sockets.Socket socket = null;
            private EndPoint end_point_local = null;
            private EndPoint end_point_remote = null;
            /// <summary>
            /// Set only on the device-side entry built by GetAddressNboot; entries for local
            /// interfaces leave it null.
            /// </summary>
            public PhysicalAddress mac = null;

            public IP(IPAddress ip, IPAddress mask)
            {
                this.ip = ip;
                this.mask = mask;
                // Both endpoints are fixed here. Assigning Ip later changes what ToString and
                // IsRange see, but not the address SocketOpen binds to.
                end_point_local = new IPEndPoint(ip, Constants.nboot_remote_port);
                end_point_remote = new IPEndPoint(IPAddress.Broadcast, Constants.nboot_remote_port);
            }
            public IP(string address) : this(IPAddress.Parse(address), new IPAddress(new byte[] { 255, 255, 255, 0 })) { }
            public IP(string address, string mask) : this(IPAddress.Parse(address), IPAddress.Parse(mask)) { }

            public string InterfaceName { get { return interface_name; } set { interface_name = value; } }
            public IPAddress Ip { get { return ip; } set { ip = value; } }
            public IPAddress Mask { get { return mask; } set { mask = value; } }
            public IPAddress Gate { get { return gate; } set { gate = value; } }
            public System.Net.Sockets.Socket Socket { get { return socket; } }

            private static uint bytes2uint(byte[] value)
            {
                uint result = ((uint)value[0] << 24) + ((uint)value[1] << 16) + ((uint)value[2] << 8) + value[3];
                return result;
            }
            /// <summary>
            /// Inverse of bytes2uint: 0xC0A801FE gives the bytes 192, 168, 1, 254.
            /// </summary>
            private static byte[] uint2bytes(uint value)
            {
                byte[] result = new byte[4];
                result[3] = (byte)(value & 0x000000FF);
                result[2] = (byte)((value & 0x0000FF00) >> 8);
                result[1] = (byte)((value & 0x00FF0000) >> 16);
                result[0] = (byte)((value & 0xFF000000) >> 24);
                return result;
            }

            public static IPAddress GetFreeAddress(IPAddress ip, IPAddress mask)
            {
                if (ip != null)
                {
                    uint u_mask = bytes2uint(mask.GetAddressBytes());
                    uint u_ip = bytes2uint(ip.GetAddressBytes());
                    uint u_net = u_mask & u_ip;
                    uint u_host = ~u_mask - 1;
                    while (u_host != 0)
                    {
                        uint u_address = u_net | u_host;
                        byte[] b_address = uint2bytes(u_address);
                        IPAddress address = new IPAddress(b_address);
                        if ((address.Address & mask.Address) == (ip.Address & mask.Address))
                        {
                            Ping ping = new Ping();
                            // TTL 1 limits the probe to directly reachable hosts, and the four
                            // address bytes serve as the ping payload.
                            PingOptions options = new PingOptions(1, true);
                            PingReply reply = ping.Send(address, 100, b_address, options);
                            // Any status other than Success, a timeout included, counts the
                            // address as free.
                            if (reply.Status != IPStatus.Success) return address;
                        }
                        u_host--;
                    }
                }
                return null;
            }

            /// <summary>
            /// Deletes the ARP cache entry for IP with arp -d, waits 500 ms, lists the cache with
            /// arp -a, and repeats while the address text still appears, for at most five rounds.
            /// Every exception is swallowed, so a missing arp tool or missing rights leave the
            /// cache unchanged without any report. Callers run it after readdressing a device, so
            /// the next packet resolves the device's MAC again.
            /// </summary>
            public static void RemoveARPRecord(IPAddress IP)
            {
                int tryes = 5;
                string arps = "";
                try
                {
                    do
                    {
                        ExecuteARPCommand(ref arps, "-d " + IP.ToString(), 0);
                        Thread.Sleep(500);
                        ExecuteARPCommand(ref arps, "-a ", 0);
                        if (arps.Contains(IP.ToString())) tryes--; else break;
                    } while (tryes > 0);
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Runs arp with the given arguments, returns its exit code and puts its standard
            /// output in arps. Reading starts asynchronously before the wait, so a long listing
            /// cannot fill the pipe and stall the child process. Timeout 0 waits without limit;
            /// with a limit, the output of a process that is still running is discarded and arps is
            /// left empty.
            /// </summary>
            private static int ExecuteARPCommand(ref string arps, string command, int Timeout)
            {
                int exit_code = 0;
                ProcessStartInfo psi = null;
                Process process = null;

                psi = new ProcessStartInfo("arp", command);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                process = Process.Start(psi);
                StreamReader output = process.StandardOutput;
                System.Threading.Tasks.Task<string> reading = output.ReadToEndAsync();
                if (Timeout == 0) process.WaitForExit(); else process.WaitForExit(Timeout);
                if (process.HasExited)
                {
                    arps = reading.Result;
                }
                else arps = "";
                exit_code = process.ExitCode;
                process.Close();
                return exit_code;
            }

            public bool IsRange(IP value)
            {
                return (ip.Address & mask.Address) == (value.ip.Address & value.mask.Address);
            }
            /// <summary>
            /// Masks value with this interface's mask, so the result tells whether value falls
            /// inside this interface's subnet.
            /// </summary>
            public bool IsRange(IPAddress value)
            {
                return (ip.Address & mask.Address) == (value.Address & mask.Address);
            }

            public void SocketOpen()
            {
                socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, true);
                socket.Bind(end_point_local);
                socket.ReceiveTimeout = 100;
            }
            /// <summary>
            /// A second call finds socket null and does nothing.
            /// </summary>
            public void SocketClose()
            {
                if (socket != null) { socket.Close(); socket = null; }
            }
            /// <summary>
            /// SocketOpen must run first, because socket is null until then.
            /// </summary>
            public void Send(byte[] message)
            {
                socket.SendTo(message, SocketFlags.DontRoute, end_point_remote);
            }

            public override string ToString()
            {
                return interface_name + ": " + ip.ToString() + " / " + mask.ToString();
            }
        }

        /// <summary>
        /// All IPv4 addresses that have a mask, on every network interface of the PC, read once
        /// when the list is built. Sockets for all entries are opened, used and closed together,
        /// and replies are gathered with Socket.Select.
        /// </summary>
        private class IPs : List<IP>
        {
            private List<IP> invalid_ips = new List<IP>();

            public IPs()
            {
                IPAddress gate = null;
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < interfaces.Length; i++)
                {
                    IPInterfaceProperties properties = interfaces[i].GetIPProperties();
                    for (int j = 0; j < properties.UnicastAddresses.Count; j++)
                    {
                        // Entries without an IPv4 mask are skipped; non-IPv4 addresses are left
                        // out by the AddressFamily test below.
                        if (properties.UnicastAddresses[j].IPv4Mask == null) continue;
                        // gate is overwritten for each masked address whose interface has a
                        // gateway. After the loop it holds the first gateway of the last such
                        // interface enumerated.
                        if (properties.GatewayAddresses.Count > 0) gate = properties.GatewayAddresses[0].Address;
                        if (properties.UnicastAddresses[j].Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            IP ip = new IP(properties.UnicastAddresses[j].Address, properties.UnicastAddresses[j].IPv4Mask);
                            ip.InterfaceName = interfaces[i].Name;
                            this.Add(ip);
                        }
                    }
                }
                // Every entry gets that one gateway, including interfaces that have none of their
                // own.
                for (int i = 0; i < this.Count; i++) this[i].Gate = gate;
            }

            public bool InterfacesSettingsValid
            {
                get
                {
                    invalid_ips.Clear();
                    for (int i = 0; i < this.Count; i++)
                    {
                        for (int j = 0; j < this.Count; j++)
                        {
                            if (j == i) continue;
                            if ((this[i].Ip.Address & this[i].Mask.Address) == (this[j].Ip.Address & this[j].Mask.Address))
                            {
                                if (!invalid_ips.Contains(this[i])) invalid_ips.Add(this[i]);
                                if (!invalid_ips.Contains(this[j])) invalid_ips.Add(this[j]);
                            }
                        }
                    }
                    return invalid_ips.Count == 0;
                }
            }

            public string InvalidInterfaces
            {
                get
                {
                    if (invalid_ips.Count < 1) return "";
                    string str = "@";
                    for (int i = 0; i < invalid_ips.Count; i++) str = str + invalid_ips[i].ToString() + "#";
                    return str.TrimEnd(new char[] { '#' });
                }
            }

            /// <summary>
            /// True when any local interface shares a network with value under IP.IsRange; an empty
            /// list gives false.
            /// </summary>
            public bool ContainsRange(IP value)
            {
                bool result = false;
                for (int i = 0; i < this.Count; i++) if (this[i].IsRange(value)) { result = true; break; }
                return result;
            }
            public bool ContainsRange(IPAddress value)
            {
                bool result = false;
                for (int i = 0; i < this.Count; i++) if (this[i].IsRange(value)) { result = true; break; }
                return result;
            }

            public void SocketsOpen() { for (int i = 0; i < this.Count; i++) this[i].SocketOpen(); }
            public void SocketsClose() { for (int i = 0; i < this.Count; i++) this[i].SocketClose(); }
            public void SocketsSend(byte[] message) { for (int i = 0; i < this.Count; i++) this[i].Send(message); }

            /// <summary>
            /// A new list is built on each read because Socket.Select removes the sockets that are
            /// not ready from the list passed to it.
            /// </summary>
            public ArrayList Sockets
            {
                get
                {
                    ArrayList list = new ArrayList(this.Count);
                    for (int i = 0; i < this.Count; i++) list.Add(this[i].Socket);
                    return list;
                }
            }

            /// <summary>
            /// Matches the socket's local endpoint address against each entry's Ip; null when none
            /// matches.
            /// </summary>
            public IP GetInterface(IPEndPoint point)
            {
                IP result = null;
                for (int i = 0; i < this.Count; i++) if (this[i].Ip.Equals(point.Address)) { result = this[i]; break; }
                return result;
            }

            /// <summary>
            /// Gathers every datagram that reaches any open socket during 8000 ms, each with its
            /// sender and receiving interface. Elapsed milliseconds from Environment.TickCount are
            /// summed on each pass, so the window follows wall time. Receive errors are swallowed
            /// and the loop goes on.
            /// </summary>
            public List<dev_response> GetResponses(byte[] buffer_req)
            {
                List<dev_response> responses = new List<dev_response>();
                int timeout = 8000;
                int timeout_tmp = 0;
                int time_start = 0;
                byte[] response = new byte[1500];
                while (timeout_tmp < timeout)
                {
                    time_start = Environment.TickCount;
                    try
                    {
                        ArrayList ar = this.Sockets;
                        // The last argument is in microseconds, so each pass waits at most 10
                        // microseconds before the elapsed time is checked.
                        System.Net.Sockets.Socket.Select(ar, null, null, 10);
                        if (ar.Count > 0)
                        {
                            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                            for (int i = 0; i < ar.Count; i++)
                            {
                                int b_len = ((System.Net.Sockets.Socket)ar[i]).ReceiveFrom(response, ref ep);
                                IP ip_local = GetInterface((IPEndPoint)((System.Net.Sockets.Socket)ar[i]).LocalEndPoint);
                                dev_response dr = new dev_response((IPEndPoint)ep, ip_local, b_len);
                                // Copies only the received length out of the shared 1500-byte
                                // buffer, which the next ReceiveFrom overwrites.
                                Array.Copy(response, dr.Response, dr.ResponseLength);
                                responses.Add(dr);
                            }
                        }
                    }
                    catch (Exception) { }
                    timeout_tmp += Environment.TickCount - time_start;
                }
                return responses;
            }

            public override string ToString()
            {
                string str = "count=" + this.Count;
                for (int i = 0; i < this.Count; i++) str = str + "\n" + this[i].ToString();
                return str;
            }
        }

        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
        private static extern int BringWindowToTop(int hWnd);

        #region Variables

        /// <summary>
        /// Owner that issued key and holds the shared device table tasks.Devices with its Mre
        /// event.
        /// </summary>
        private Tasks tasks;
        private ConfigManager manager = null;
        /// <summary>
        /// Localized texts looked up by number; they feed the status texts and the messages of
        /// thrown exceptions.
        /// </summary>
        private LangItems Texts = null;

        /// <summary>
        /// All four stamps start at creation. The Status setter restamps the start time on Ready to
        /// Process and the finish time on Busy to Finished. date_last_request is rewritten from
        /// local time on each MessageStatus read.
        /// </summary>
        private DateTime date_created = DateTime.UtcNow;
        private DateTime date_last_request = DateTime.UtcNow;
        private DateTime date_task_started = DateTime.UtcNow;
        private DateTime date_task_finished = DateTime.UtcNow;
        /// <summary>
        /// Key from tasks.CreateKey, or 0 without an owner. It appears as id in status messages,
        /// and Remove uses it to drop the task from its owner.
        /// </summary>
        private uint key;

        private e_cards card = e_cards._NONE;
        private e_protocols protocol = e_protocols.NONE;
        private e_commands command = e_commands.NONE;
        private e_comm_lines comm_line = e_comm_lines.Ethernet;
        private e_transmission_types transmission = e_transmission_types.NONE;
        private e_card_types card_type = e_card_types.NONE;
        private e_export_modes export_mode = e_export_modes.ExcelSettings;

        /// <summary>
        /// Target of the job. Depending on the command it holds a serial port number, an IP
        /// address, a MAC address, the word manual, or a file path for compare, export and import.
        /// </summary>
        private string address = "";
        private string user = "";
        private string password = "";
        private string user_alt = "";
        private string password_alt = "";

        /// <summary>
        /// Text from a multicommand copy step, echoed as phase in status messages.
        /// </summary>
        private string phase = "";

        /// <summary>
        /// Makes DetectDevices scan again even when a device list is cached.
        /// </summary>
        private bool force = false;
        /// <summary>
        /// Filled by SetDetectedRemoteAddress after nboot detection and sent as address hints; both
        /// must be non-empty for IsAddressHint.
        /// </summary>
        private string address_manual_remote = "";
        private string address_manual_local = "";
        private string export_parameter = "";
        /// <summary>
        /// Stage counter reported as step. Jobs raise it, and copy steps inside a multicommand
        /// lower it again when a stage failed and will be retried.
        /// </summary>
        private byte step = 0;
        /// <summary>
        /// Percent of the current stage. The Progress setter caps it at 100, while a few loops
        /// write this field directly.
        /// </summary>
        private byte progress = 0;
        private e_task_status status = e_task_status.NONE;
        private e_results result = e_results.NONE;
        private e_process_status inner_status = e_process_status.NONE;
        private string inner_status_description = "";
        /// <summary>
        /// Job arguments whose meaning depends on the command. They are command-line words for
        /// process jobs, source and destination pairs for copies, file paths for ICD and zip work,
        /// and four extra values for a settings import.
        /// </summary>
        private string[] parameters = null;
        private Thread thread = null;
        private object lock_status = new object();
        private object lock_progress = new object();

        private Log log;

        /// <summary>
        /// Main file of the job. It is input for several commands and, once the job is Finished,
        /// the result path that MessageStatus reports; for GetIedName it holds the IED name itself.
        /// </summary>
        public string file_name_1 = null;
        /// <summary>
        /// Second file of the job, such as the SCD path, the ICD taken from an archive, the
        /// converted XML, or the later files of a copy.
        /// </summary>
        public string file_name_2 = "";

        #endregion

        #region Multicomand

        /// <summary>
        /// Values for set_net, set_net without MAC and copy jobs; the _0 and _1 suffixes refer to a
        /// device's first and second Ethernet ports.
        /// </summary>
        string address_mac = "";
        string address_mac_0 = ""; string address_mac_1 = "";
        string address_ip_0 = ""; string address_ip_1 = "";
        string address_mask_0 = ""; string address_mask_1 = "";
        string address_gate = "";
        string address_gate_0 = ""; string address_gate_1 = "";
        e_adress_bonding address_bonding = e_adress_bonding.NONE;
        
        /// <summary>
        /// Milliseconds to wait after a copy to a device, or after a network change sent with
        /// reboot; negative values count as zero.
        /// </summary>
        int param_int = 0;

        string host_name = "";
        /// <summary>
        /// Raw multicommand text. When it is non-empty, inner Completed states are ignored, failed
        /// copies turn into ErrorWaiting, set_net omits restore_timeout, and errors are shown as
        /// multicommand_descr.
        /// </summary>
        string multicommand = "";
        /// <summary>
        /// Set by the descr parameter of a copy step and shown as process_status in place of an
        /// error text, unless the error is critical.
        /// </summary>
        string multicommand_descr = "";
        
        /// <summary>
        /// Program that ProcessApp and ConvertSclToIcd run; a relative name resolves against the
        /// working directory.
        /// </summary>
        string process_file_name = "";
        /// <summary>
        /// Registry writes made before ProcessApp starts its program, each written as
        /// path=kind:value; the array must not be null for that command.
        /// </summary>
        private string[] write_reg = null;

        string net_dev = "";
        /// <summary>
        /// Its enum name becomes the URL scheme of HTTP transfers, and it is passed on to
        /// CommParametersFTP.
        /// </summary>
        e_transport_protocols transport_protocol = e_transport_protocols.NONE;
        
        /// <summary>
        /// Requested service and console flags; task_set_services sends each one as 1 or 0.
        /// </summary>
        bool service_www = false;
        bool service_ssh = false;
        bool unlock_uboot = false;
        bool unlock_console = false;

        /// <summary>
        /// Requested transport flag, sent as http=1 or http=0 by task_set_transport.
        /// </summary>
        bool transport_http = false;

        /// <summary>
        /// Display text for each inner status, built once in the constructor and read by both
        /// status messages.
        /// </summary>
        Dictionary<e_process_status, string> process_status_messages = null;

        /// <summary>
        /// Set once by Dispose; long loops and multicommand steps poll it to stop early.
        /// </summary>
        private bool disposing = false;
        /// <summary>
        /// Set on an interface subnet clash or an HTTP 401 failure. It stops multicommand retries
        /// and makes the status show the real process text instead of multicommand_descr.
        /// </summary>
        bool is_critical_error = false;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds a job from a command and an argument list alone; the address, file and network
        /// fields keep their defaults.
        /// </summary>
        public Task(Tasks tasks, e_cards card, e_commands command, string[] parameters, LangItems texts, Log _log)
            : this(texts, _log)
        {
            this.tasks = tasks;
            this.card = card;
            this.command = command;
            this.parameters = parameters;

            if (tasks != null) this.key = tasks.CreateKey(); else this.key = 0;
        }
        /// <summary>
        /// Copies every field of the parsed request as given; checks happen only when the job runs.
        /// </summary>
        public Task(Tasks tasks, Request request, LangItems texts, Log _log)
            : this(texts, _log)
        {
            this.tasks = tasks;

            this.card = request.Card;
            this.command = request.Command;
            this.comm_line = request.CommLine;
            this.address = request.Address;
            this.file_name_1 = request.FileName;
            this.protocol = request.Protocol;
            this.parameters = request.Parameters;
            this.user = request.User;
            this.password = request.Password;
            this.user_alt = request.UserAlt;
            this.password_alt = request.PasswordAlt;
            this.transmission = request.TransmissionType;
            this.card_type = request.CardType;
            this.export_mode = request.ExportMode;
            this.force = request.Force;
            this.export_parameter = request.ExportParameter;

            this.address_mac = request.AddressMAC;
            this.address_mac_0 = request.AddressMAC_0; this.address_mac_1 = request.AddressMAC_1;
            this.address_ip_0 = request.AddressIP_0; this.address_ip_1 = request.AddressIP_1;
            this.address_mask_0 = request.AddressMask_0; this.address_mask_1 = request.AddressMask_1;
            this.address_gate = request.AddressGate;
            this.address_gate_0 = request.AddressGate_0; this.address_gate_1 = request.AddressGate_1;
            this.address_bonding = request.AddressBonding;

            this.param_int = request.ParamInt;

            this.host_name = request.HostName;
            this.multicommand = request.MultiCommand;
            this.process_file_name = request.ProcessFileName;
            this.write_reg = request.WriteReg;
            this.net_dev = request.NetDev;
            this.transport_protocol = request.TransferProtocol;
            this.service_ssh = request.ServiceSSH;
            this.service_www = request.ServiceWWW;
            this.unlock_uboot = request.UnlockUBoot;
            this.unlock_console = request.UnlockConsole;
            this.transport_http = request.TransportHTTP;

            if (tasks != null) this.key = tasks.CreateKey(); else this.key = 0;
        }
        /// <summary>
        /// Builds the display text for each e_process_status value from Texts; ErrorRetries and
        /// ErrorExecuted show their enum names. A value with no case here gets no entry, so looking
        /// it up in MessageStatus fails there, and that getter returns an empty string.
        /// </summary>
        protected Task(LangItems texts, Log _log) 
        {
            log = _log;

            #region Process Message Status
            Texts = texts;
            process_status_messages = new Dictionary<e_process_status, string>(Enum.GetValues(typeof(e_process_status)).Length);
            foreach (e_process_status e in Enum.GetValues(typeof(e_process_status)))
            {
                switch (e)
                {
                    case e_process_status.NONE: process_status_messages.Add(e, Texts[500].Value); break;
                    case e_process_status.Uploading: process_status_messages.Add(e, Texts[501].Value); break;
                    case e_process_status.Downloading: process_status_messages.Add(e, Texts[502].Value); break;
                    case e_process_status.Preparing: process_status_messages.Add(e, Texts[503].Value); break;
                    case e_process_status.Completed: process_status_messages.Add(e, Texts[504].Value); break;
                    case e_process_status.Interrupted: process_status_messages.Add(e, Texts[505].Value); break;
                    case e_process_status.Detecting: process_status_messages.Add(e, Texts[506].Value); break;
                    case e_process_status.WaitingNboot: process_status_messages.Add(e, Texts[507].Value); break;
                    case e_process_status.WaitingReply: process_status_messages.Add(e, Texts[524].Value); break;
                    case e_process_status.ErrorRetries: process_status_messages.Add(e, e.ToString()); break;
                    case e_process_status.ErrorExecuted: process_status_messages.Add(e, e.ToString()); break;
                    case e_process_status.ErrorWaiting: process_status_messages.Add(e, Texts[527].Value); break;
                }
            }
            #endregion
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Доступ к уникальному ключу Задачи
        /// </summary>
        public uint Key { get { return this.key; } }
        /// <summary>
        /// Доступ к свойству выбора карты
        /// </summary>
        public e_cards Card { get { return card; } }
        /// <summary>
        /// The same array the job reads and, in some jobs, rewrites in place.
        /// </summary>
        public string[] Parameters { get { return this.parameters; } }

        /// <summary>
        /// Время прошедшее с момента создания задачи
        /// </summary>
        public TimeSpan TimeSpanCreated { get { return DateTime.UtcNow - date_created; } }
        /// <summary>
        /// Время прошедшее с момента завершения задачи
        /// </summary>
        public TimeSpan TimeSpanFinished { get { return DateTime.UtcNow - date_task_finished; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Stops the job through Dispose, then removes the key from the owner. Dispose calls back
        /// into Remove, and the disposing flag makes that nested Dispose return at once instead of
        /// recursing.
        /// </summary>
        public void Remove()
        {
            this.Dispose();
            tasks.Remove(key);
        }

        #endregion

        #region Get Request Status

        /// <summary>
        /// Stores the pair from GetAddressNboot as text for the status hints: index 0 is the local
        /// interface and index 1 the device. A short or null array is logged, not thrown.
        /// </summary>
        void SetDetectedRemoteAddress(IP[] values)
        {
            try
            {
                this.address_manual_remote = values[1].Ip.ToString();
                this.address_manual_local = values[0].Ip.ToString();
            }
            catch (Exception ex)
            {
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
        }
        /// <summary>
        /// True only after SetDetectedRemoteAddress has stored both addresses.
        /// </summary>
        bool IsAddressHint { get { return (address_manual_local != "" && address_manual_remote != ""); } }

        /// <summary>
        /// Доступ к дополнительному статусу 
        /// </summary>
        public e_process_status InnerStatus { get { return this.inner_status; } set { this.inner_status = value; } }
        public string InnerStatusDescription { get { return this.inner_status_description; } set { this.inner_status_description = value; } }
        /// <summary>
        /// Inside a multicommand, Completed from a step is dropped, so the overall job does not
        /// look finished before its last step. Every other state, errors included, is stored with
        /// its description.
        /// </summary>
        public void SetInnerStatus(e_process_status status, string description)
        {
            if (multicommand != "" && status == e_process_status.Completed) return;
            this.inner_status_description = description;
            this.InnerStatus = status;
        }

        /// <summary>
        /// Доступ к результату выполнения Задачи
        /// </summary>
        public e_results Result { get { return this.result; } set { this.result = value; } }

        /// <summary>
        /// Доступ к статусу выполнения Задачи
        /// </summary>
        public e_task_status Status
        {
            get { return this.status; }
            // The order of the checks matters. Finished forces progress to 100 even when it is
            // repeated, and an unchanged value stops there. Ready to Process stamps the start time
            // and Busy to Finished stamps the finish time, which is why finally blocks set Busy
            // just before Finished. Setting Ready resets inner status to Preparing, progress to 0
            // and result to Ready. The new value is stored in finally, so it is kept even if a
            // step above throws.
            set
            {
                try
                {
                    if (value == e_task_status.Finished) this.Progress = 100;
                    if (value == this.status) return;

                    if (this.status == e_task_status.Ready && value == e_task_status.Process)
                    {
                        date_task_started = DateTime.UtcNow;
                    }

                    if (this.status == e_task_status.Busy && value == e_task_status.Finished)
                    {
                        date_task_finished = DateTime.UtcNow;
                    }

                    if (value == e_task_status.Ready)
                    {
                        this.inner_status = e_process_status.Preparing;
                        this.Progress = 0; this.result = e_results.Ready;
                    }
                }
                catch { }
                finally { this.status = value; }
            }
        }

        /// <summary>
        /// Доступ к состоянию выполнения текущего шага Задачи
        /// </summary>        
        public byte Progress
        {
            get { return this.progress; }
            // Values above 100 become 100, e.g. 130 gives 100; loops that add a fixed step to
            // Progress rely on this cap.
            set
            {
                this.progress = value > 100 ? (byte)100 : value;
            }
        }

        /// <summary>
        /// Доступ к состоянию выполнения текущей Задачи
        /// </summary>
        public byte Step
        {
            get { return this.step; }
            set { this.step = value; }
        }
        #endregion

        #region Start Task

        /// <summary>
        /// Runs the method chosen by command on a new thread and passes this task as its argument.
        /// A command without a case, such as ExportIcdFromIcdXml, starts nothing and leaves Status
        /// as it was.
        /// </summary>
        public void Start()
        {
            ParameterizedThreadStart task = null;
            switch (this.command)
            {
                case e_commands.Convert: task = new ParameterizedThreadStart(this.task_convert); break;
                case e_commands.Upload: task = new ParameterizedThreadStart(this.task_upload_data); break;
                case e_commands.Upload_if_alive: task = new ParameterizedThreadStart(this.task_upload_data); break;
                case e_commands.Download_all: task = new ParameterizedThreadStart(this.task_download_all); break;
                case e_commands.Download_settings: task = new ParameterizedThreadStart(this.task_download_settings); break;
                case e_commands.Download_firmware: task = new ParameterizedThreadStart(this.task_download_firmware); break;
                case e_commands.Copy: task = new ParameterizedThreadStart(this.task_copy); break;
                case e_commands.Copy_SBS: task = new ParameterizedThreadStart(this.task_copy_sbs); break;
                case e_commands.Export: task = new ParameterizedThreadStart(this.task_export); break;
                case e_commands.Compare: task = new ParameterizedThreadStart(this.task_compare); break;
                case e_commands.Import: task = new ParameterizedThreadStart(this.task_import); break;
                case e_commands.DetectDevices: task = new ParameterizedThreadStart(this.task_get_devices); break;
                case e_commands.SetAddress: task = new ParameterizedThreadStart(this.task_set_net); break;
                case e_commands.SetAddress_no_mac: task = new ParameterizedThreadStart(this.task_set_net_no_mac); break;
                case e_commands.MultiCommand: task = new ParameterizedThreadStart(this.task_multicommand); break;
                case e_commands.ProcessApp: task = new ParameterizedThreadStart(this.task_run_process); break;
                case e_commands.ConvertSclToIcd: task = new ParameterizedThreadStart(this.task_run_process_scl); break;
                case e_commands.ExtractZip: task = new ParameterizedThreadStart(this.task_extract_zip); break;
                case e_commands.CompressToZip: task = new ParameterizedThreadStart(this.task_compress_to_zip); break;
                case e_commands.GetIedName: task = new ParameterizedThreadStart(this.task_get_ied_name); break;
                case e_commands.Test: task = new ParameterizedThreadStart(this.task_test); break;
                case e_commands.SetServices: task = new ParameterizedThreadStart(this.task_set_services); break;
                case e_commands.SetTransport: task = new ParameterizedThreadStart(this.task_set_transport); break;
            }
            if (task == null) return;
            this.thread = new Thread(task);
            this.thread.Start(this);
        }

        #endregion  
      
        #region Task Run Process

        /// <summary>
        /// Quotes one argument for a Windows command line. Backslashes before a quote are doubled
        /// and the quote is escaped, and trailing backslashes are doubled so the closing quote
        /// stays a delimiter. For example, C:\dir\ becomes "C:\dir\\" and a\"b becomes "a\\\"b";
        /// null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null) value = "";
            value = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            value = Regex.Replace(value, "(\\\\+)$", "$1$1");
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Applies the registry writes from write_reg under HKEY_CURRENT_USER, then starts
        /// process_file_name with the parameters from index 1 quoted, and waits for it to exit.
        /// Result becomes Ready whenever the program ends, whatever its exit code. Exceptions such
        /// as a missing program or a bad registry entry give ErrorExecuted with their message.
        /// </summary>
        public void task_run_process(object parameters)
        {
            Process process = null;

            try
            {
                this.Status = e_task_status.Ready;

                RegistryKey RK = null;
                RegistryValueKind RVK = RegistryValueKind.Unknown;
                for (int i = 0; i < write_reg.Length; i++)
                {
                    string[] reg_keys = write_reg[i].Split(new char[] { '=' });
                    string[] path_keys = reg_keys[0].Split(new char[] { '\\' });
                    string RK_path = "";
                    string RK_name = path_keys[path_keys.Length - 1];
                    // Each entry is split at = into path and kind:value, and the path is split at
                    // backslashes. Segment 0, the hive name, is skipped because the key is always
                    // opened under HKEY_CURRENT_USER. For example,
                    // HKEY_CURRENT_USER\Software\Tool\Mode=dword:1 gives key path Software\Tool
                    // and value name Mode.
                    for (int k = 1; k < path_keys.Length - 1; k++) RK_path += (RK_path.Length == 0 ? "" : "\\") + path_keys[k];

                    object key_obj = null;
                    string[] key_param = reg_keys[1].Split(new char[] { ':' });
                    switch (key_param[0])
                    {
                        // Parsed as a 16-bit short and stored with kind DWord; text outside -32768
                        // to 32767 throws and ends the job as Error.
                        case "dword": key_obj = short.Parse(key_param[1]);
                            RVK = RegistryValueKind.DWord;
                            break;
                        // Drops the first and last characters of the value, such as surrounding
                        // quote marks. The rest is resolved against the working directory and
                        // stored as a full path string.
                        case "fullpath": key_obj = new DirectoryInfo(Path.Combine(new DirectoryInfo(Environment.CurrentDirectory).FullName, key_param[1].Substring(1, key_param[1].Length - 2))).FullName;
                            RVK = RegistryValueKind.String;
                            break;
                    }
                    // A key that does not exist is skipped, and an unknown kind leaves key_obj
                    // null, so nothing is written.
                    if (key_obj != null) { RK = Registry.CurrentUser.OpenSubKey(RK_path, true); if (RK != null) RK.SetValue(RK_name, key_obj, RVK); }
                }

                this.Status = e_task_status.Process;

                string str_param = ""; 
                // parameters[0] is left out; every later argument is quoted and followed by a
                // space.
                if (this.parameters != null) for (int i = 1; i < this.parameters.Length; i++) str_param += QuoteArgument(this.parameters[i]) + " ";
                process = new Process();
                process.StartInfo.FileName = new FileInfo(process_file_name).FullName;
                process.StartInfo.Arguments = str_param;
                process.Start();

                // Polls every 200 ms until the program exits; this worker thread stays blocked the
                // whole time.
                while (true) { if (process.HasExited) break; Thread.Sleep(200); }

                this.Result = e_results.Ready;

                SetInnerStatus(e_process_status.Completed, "");
                
            }
            catch (Exception ex)
            {
                this.Result = e_results.Error;

                SetInnerStatus(e_process_status.ErrorExecuted, ex.Message); log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                // Busy first, then Finished, so the Status setter stamps date_task_finished.
                this.Status = e_task_status.Busy;
                this.Status = e_task_status.Finished;
            }
        }
        /// <summary>
        /// Renames an SCD and its settings XML after the XML's icd_file_name, runs the external
        /// converter with every parameter, then reports the XML in file_name_1 and the SCD in
        /// file_name_2. parameters[1] and parameters[3] must be the SCD and XML paths. A -j flag
        /// after index 0 skips the renaming and leaves both result names empty.
        /// </summary>
        public void task_run_process_scl(object parameters)
        {
            Process process = null;

            try
            {
                this.Status = e_task_status.Ready;
                string path = new DirectoryInfo(Environment.CurrentDirectory).Parent.FullName;

                string path_file_copy = Path.GetDirectoryName(this.parameters[1]);
                if (path_file_copy.StartsWith("..")) path_file_copy = path_file_copy.Substring(2);
                // Relative paths arrive as ..\dir. The .. is dropped and the rest is combined with
                // the parent of the working directory, so ..\data\settings resolves to the
                // data\settings folder beside the working directory.
                string path_file_copy_to = new DirectoryInfo(Path.Combine(path, "." + path_file_copy)).FullName;

                string file_scd = Path.Combine(path_file_copy_to, Path.GetFileName(this.parameters[1]));
                string file_icd = Path.Combine(path_file_copy_to, Path.GetFileName(this.parameters[3]));

                this.Status = e_task_status.Process;
                string scd_new_name = "";
                string icd_new_name = "";

                // IndexOf gives -1 when the flag is absent, and this test also treats a flag at
                // index 0 as absent.
                if (Array.IndexOf<string>(this.parameters, "-j") <= 0)
                {
                    // The SCD goes in as modify_icd's ICD argument, so its IED names are rewritten
                    // from the XML's ied_name. The return is the XML's icd_file_name, e.g.
                    // IED1.icd, whose stem IED1 also names the XML copy.
                    scd_new_name = modify_icd(file_scd, file_icd);
                    icd_new_name = Path.GetFileNameWithoutExtension(scd_new_name);
                    if (Path.GetFileName(file_scd) != scd_new_name)
                    {
                        // Copying through a .cpy intermediate means no single File.Copy has the
                        // same file as source and target. That matters when the names differ only
                        // in letter case on a case-insensitive file system.
                        File.Copy(file_scd, Path.Combine(path_file_copy_to, scd_new_name + ".cpy"), true);
                        File.Copy(Path.Combine(path_file_copy_to, scd_new_name + ".cpy"), Path.Combine(path_file_copy_to, scd_new_name), true);
                        File.Delete(Path.Combine(path_file_copy_to, scd_new_name + ".cpy"));
                    }
                    // Compared without regard to case, so a name that differs only in case is not
                    // copied again.
                    if (Path.GetFileName(file_icd).ToLower() != (icd_new_name.ToLower() + ".xml")) File.Copy(file_icd, Path.Combine(path_file_copy_to, icd_new_name + ".xml"), true);
                    // Rewritten in place so the converter receives the new names; the .. prefix
                    // restores the caller's relative form.
                    this.parameters[1] = ".." + Path.Combine(path_file_copy, scd_new_name);
                    this.parameters[3] = ".." + Path.Combine(path_file_copy, icd_new_name + ".xml");
                }

                string str_param = "";
                for (int i = 0; i < this.parameters.Length; i++) str_param += QuoteArgument(this.parameters[i]) + " ";
                process = new Process();
                process.StartInfo.FileName = new FileInfo(process_file_name).FullName;
                process.StartInfo.Arguments = str_param;
                process.Start();

                while (true) { if (process.HasExited) break; Thread.Sleep(200); }

                if (icd_new_name != "")
                {
                    this.file_name_1 = Path.Combine(path_file_copy, icd_new_name + ".xml");
                    this.file_name_2 = Path.Combine(path_file_copy, scd_new_name);
                }
                else
                {
                    this.file_name_1 = "";
                    this.file_name_2 = "";
                }

                this.Result = e_results.Ready;

                SetInnerStatus(e_process_status.Completed, "");

            }
            catch (Exception ex)
            {
                this.Result = e_results.Error;

                SetInnerStatus(e_process_status.ErrorExecuted, ex.Message); log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;
                this.Status = e_task_status.Finished;
            }
        }
        /// <summary>
        /// Unpacks the archive named by file_name_1 into its resolved folder and aligns the IED
        /// name between the XML and the ICD. It leaves file_name_1 as &lt;archive stem&gt;.xml and
        /// file_name_2 as &lt;archive stem&gt;.icd, e.g. A.zip gives A.xml and A.icd. A missing
        /// archive finishes at once with Texts[308] and the path as an error state, while Result
        /// stays Ready.
        /// </summary>
        public void task_extract_zip(object parameters)
        {
            try
            {
                this.Status = e_task_status.Ready;
                if (!File.Exists(this.file_name_1))
                {
                    SetInnerStatus(e_process_status.ErrorExecuted, Texts[308].Value + this.file_name_1);
                    this.Status = e_task_status.Finished;
                    return;
                }

                this.Status = e_task_status.Process;

                string zip_file = this.file_name_1;
                if (zip_file.StartsWith("..")) zip_file = zip_file.Substring(2);
                string path = new DirectoryInfo(Environment.CurrentDirectory).Parent.FullName;
                string path_file_copy = Path.GetDirectoryName(zip_file);
                string path_file_copy_to = new DirectoryInfo(Path.Combine(path, "." + path_file_copy)).FullName;

                string icd_fn = string.Empty;
                C1ZipFile zip = new C1ZipFile(this.file_name_1);
                for (int i = 0; i < zip.Entries.Count; i++)
                {
                    string file_fn = Path.GetFileName(zip.Entries[i].FileName);
                    // Every .xml entry is extracted to the same target name, so when there are
                    // several the last one wins; .icd entries behave the same way.
                    if (file_fn.EndsWith(".xml", StringComparison.CurrentCultureIgnoreCase))
                    {
                        this.file_name_1 = Path.GetFileNameWithoutExtension(zip_file) + ".xml";
                        zip.Entries.Extract(zip.Entries[i].FileName, Path.Combine(path_file_copy_to, this.file_name_1));
                    }
                    if (file_fn.EndsWith(".icd", StringComparison.CurrentCultureIgnoreCase))
                    {
                        this.file_name_2 = Path.GetFileNameWithoutExtension(zip_file) + ".icd";
                        icd_fn = Path.GetFileNameWithoutExtension(zip_file);
                        zip.Entries.Extract(zip.Entries[i].FileName, Path.Combine(path_file_copy_to, this.file_name_2));
                    }
                }
                zip.Close();
                // modify_icd first stamps the XML's ied_name into the ICD. modify_xml then reads
                // back the first iedName of the ICD, writes it into both files, and points the
                // XML's icd_file_name at the extracted ICD.
                this.modify_icd(Path.Combine(path_file_copy_to, this.file_name_2), Path.Combine(path_file_copy_to, this.file_name_1));
                this.modify_xml(Path.Combine(path_file_copy_to, this.file_name_2), Path.Combine(path_file_copy_to, this.file_name_1));
                if (this.file_name_1.Substring(0, this.file_name_1.LastIndexOf('.')).ToLower() != icd_fn.ToLower()) File.Copy(Path.Combine(path_file_copy_to, this.file_name_1), Path.Combine(path_file_copy_to, icd_fn + ".xml"), true);
                this.file_name_1 = icd_fn + ".xml";
                this.Result = e_results.Ready;

                SetInnerStatus(e_process_status.Completed, "");

            }
            catch (Exception ex)
            {
                this.Result = e_results.Error;

                SetInnerStatus(e_process_status.ErrorExecuted, ex.Message); log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;
                this.Status = e_task_status.Finished;
            }
        }
        /// <summary>
        /// Takes parameters[0] as the settings XML and parameters[1] as the ICD, and renames the
        /// ICD after the XML's icd_file_name. It copies the XML as &lt;IED stem&gt;.xml and zips
        /// both files into &lt;IED stem&gt;.zip in the ICD's folder. file_name_1 becomes the
        /// archive path in the caller's .. form, e.g. ..\data\settings\IED1.zip for IED1.icd.
        /// </summary>
        public void task_compress_to_zip(object parameters)
        {
            try
            {
                this.Status = e_task_status.Ready;

                DirectoryInfo di = new DirectoryInfo(Environment.CurrentDirectory).Parent;
                FileInfo fi_xml = new FileInfo(Path.Combine(di.FullName, "." + this.parameters[0]));
                FileInfo fi_icd = new FileInfo(Path.Combine(di.FullName, "." + this.parameters[1]));

                string path = new DirectoryInfo(Environment.CurrentDirectory).Parent.FullName;
                string path_file_copy = Path.GetDirectoryName(this.parameters[1]);
                if (path_file_copy.StartsWith("..")) path_file_copy = path_file_copy.Substring(2);
                string path_file_copy_to = new DirectoryInfo(Path.Combine(path, "." + path_file_copy)).FullName;

                this.Status = e_task_status.Process;
                // Stamps the XML's ied_name into the ICD and returns the XML's icd_file_name,
                // whose stem names both the XML copy and the archive.
                string icd_new_name = modify_icd(fi_icd.FullName, fi_xml.FullName);
                string icd_ied_name = Path.GetFileNameWithoutExtension(icd_new_name);
                File.Copy(fi_xml.FullName, Path.Combine(path_file_copy_to, icd_ied_name + ".xml"), true);
                // The same two-step .cpy copy as in task_run_process_scl, used only when the name
                // changes.
                if (fi_icd.Name != icd_new_name)
                {
                    File.Copy(fi_icd.FullName, Path.Combine(path_file_copy_to, icd_new_name + ".cpy"), true);
                    File.Copy(Path.Combine(path_file_copy_to, icd_new_name + ".cpy"), Path.Combine(path_file_copy_to, icd_new_name), true);
                    File.Delete(Path.Combine(path_file_copy_to, icd_new_name + ".cpy"));
                }

                C1ZipFile zip = new C1ZipFile(Path.Combine(path_file_copy_to, icd_ied_name + ".zip"), true);
                zip.Entries.Add(Path.Combine(path_file_copy_to, icd_ied_name + ".xml"));
                zip.Entries.Add(Path.Combine(path_file_copy_to, icd_new_name));
                zip.Close();

                this.file_name_1 = ".." + Path.Combine(path_file_copy, icd_ied_name + ".zip");
                this.Result = e_results.Ready;

                SetInnerStatus(e_process_status.Completed, "");

            }
            catch (Exception ex)
            {
                this.Result = e_results.Error;

                SetInnerStatus(e_process_status.ErrorExecuted, ex.Message); log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;
                this.Status = e_task_status.Finished;
            }
        }

        /// <summary>
        /// Does the same renaming as task_run_process_scl without running a program. parameters[0]
        /// gets the IED name and is copied under the icd_file_name read from parameters[1], which
        /// is itself copied as &lt;stem&gt;.xml. file_name_1 and file_name_2 receive the new paths
        /// without the .. prefix. The returned string is always empty; callers read the file names
        /// instead.
        /// </summary>
        public string task_export_icd()
        {
            string result = "";

            try
            {
                this.Status = e_task_status.Ready;

                DirectoryInfo di = new DirectoryInfo(Environment.CurrentDirectory).Parent;
                FileInfo fi_xml = new FileInfo(Path.Combine(di.FullName, "." + this.parameters[0]));
                FileInfo fi_icd = new FileInfo(Path.Combine(di.FullName, "." + this.parameters[1]));

                string path = new DirectoryInfo(Environment.CurrentDirectory).Parent.FullName;
                string path_file_copy = Path.GetDirectoryName(this.parameters[1]);
                if (path_file_copy.StartsWith("..")) path_file_copy = path_file_copy.Substring(2);
                string path_file_copy_to = new DirectoryInfo(Path.Combine(path, "." + path_file_copy)).FullName;

                string file_xml = Path.Combine(path_file_copy_to, Path.GetFileName(this.parameters[0]));
                string file_icd = Path.Combine(path_file_copy_to, Path.GetFileName(this.parameters[1]));

                this.Status = e_task_status.Process;
                string icd_new_name = modify_icd(file_xml, file_icd);
                string icd_ied_name = Path.GetFileNameWithoutExtension(icd_new_name);
                if (Path.GetFileName(file_xml) != icd_new_name)
                {
                    File.Copy(file_xml, Path.Combine(path_file_copy_to, icd_new_name + ".cpy"), true);
                    File.Copy(Path.Combine(path_file_copy_to, icd_new_name + ".cpy"), Path.Combine(path_file_copy_to, icd_new_name), true);
                    File.Delete(Path.Combine(path_file_copy_to, icd_new_name + ".cpy"));
                }
                if (Path.GetFileName(file_icd).ToLower() != (icd_ied_name.ToLower() + ".xml")) File.Copy(file_icd, Path.Combine(path_file_copy_to, icd_ied_name + ".xml"), true);
                this.file_name_1 = Path.Combine(path_file_copy, icd_ied_name + ".xml");
                this.file_name_2 = Path.Combine(path_file_copy, icd_new_name);
                SetInnerStatus(e_process_status.Completed, "");
                this.Result = e_results.Ready;
            }
            catch (Exception ex)
            {
                SetInnerStatus(e_process_status.ErrorExecuted, ex.Message);
                this.Result = e_results.Error;
                this.log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;
                this.Status = e_task_status.Finished;
            }

            return result;
        }

        /// <summary>
        /// Reads the first iedName attribute of the ICD named by file_name_1, resolved against the
        /// parent of the working directory, and puts the name itself in file_name_1 for
        /// MessageStatus. An unreadable file gives an empty name with Completed status, because
        /// get_ied_name_from_icd logs its errors and returns empty.
        /// </summary>
        public void task_get_ied_name(object parameters)
        {
            try
            {
                this.Status = e_task_status.Ready;

                DirectoryInfo di = new DirectoryInfo(Environment.CurrentDirectory).Parent;
                FileInfo fi_icd = new FileInfo(Path.Combine(di.FullName, "." + this.file_name_1));

                this.Status = e_task_status.Process;

                this.file_name_1 = get_ied_name_from_icd(fi_icd.FullName);

                SetInnerStatus(e_process_status.Completed, "");
                this.Result = e_results.Ready;
            }
            catch (Exception ex)
            {
                SetInnerStatus(e_process_status.ErrorExecuted, ex.Message);
                this.Result = e_results.Error;
                this.log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;
                this.Status = e_task_status.Finished;
            }
        }
      
        #endregion

        #region Task Test

        /// <summary>
        /// Raises progress from 0 to 99 and step once per 100 ms tick, about ten seconds in all. It
        /// then sets the device table's Mre so anything waiting on a scan is released; Finished
        /// then shows 100.
        /// </summary>
        public void task_test(object parameters)
        {
            try
            {
                this.Status = e_task_status.Ready;
                this.Status = e_task_status.Process;

                for (int i = 0; i < 100; i++) { this.Progress = (byte)i; this.step++; Thread.Sleep(100); }

                this.Result = e_results.Ready;
                this.tasks.Devices.Mre.Set();
            }
            catch (Exception ex)
            {
                this.Result = e_results.Error;
                this.log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;
                this.Status = e_task_status.Finished;
            }
        }

        #endregion

        /// <summary>
        /// Picks the local file for a transfer. Download commands use the new naming: for Firmware,
        /// a path or search pattern under the card's firmware folder built from card, protocol,
        /// transmission and card type. Every other command reserves the next free numbered file,
        /// such as settings0003.xml, by creating it empty. Errors are logged and give null.
        /// </summary>
        private string GetFileName(e_data_type data_type)
        {
            string path = null;
            string file_name = null;
            string file_ext = null;
            string file_path = null;
            string[] files = null;

            try
            {
                // Only the three Download commands take the new naming.
                bool new_format = (this.command == e_commands.Download_firmware || this.command == e_commands.Download_settings) || this.command == e_commands.Download_all;
                if (new_format)
                {
                    switch (data_type)
                    {
                        case e_data_type.Firmware:
                            path = Constants.path_firmwares; file_ext = Constants.file_ext_firmware;
                            if (this.protocol == e_protocols.iec101 || this.protocol == e_protocols.iec104)
                            {
                                if (this.card != e_cards.TK400 && this.card != e_cards.TK401L && this.card != e_cards.TK460)
                                {
                                    // The path ends in <card>/<protocol>.fw under the firmware
                                    // folder, built from the enum names.
                                    file_name = Path.Combine(path, this.card.ToString() + "/" + this.protocol.ToString() + file_ext);
                                }
                                else
                                {
                                    // Builds a search pattern from the protocol name after its
                                    // first three characters, a transmission letter, and either
                                    // the card's model digits or the first three characters of the
                                    // card type. For example, iec104, Binary and TK400 give
                                    // asciireg104b400v*.hex; a transmission other than Binary or
                                    // UART adds _ instead of a letter.
                                    file_name = "asciireg" + this.protocol.ToString().Trim().Substring(3);
                                    if (this.transmission == e_transmission_types.Binary) file_name += "b";
                                    else if (this.transmission == e_transmission_types.UART) file_name += "u";
                                    else file_name += "_";
                                    if (this.card == e_cards.TK460) file_name += this.card_type.ToString().Trim().Substring(0, 3); else file_name += this.card.ToString().Trim().Substring(2);
                                    file_name += "v*.hex";
                                    // The first path Directory.GetFiles returns wins. With no
                                    // match, the bare pattern, still holding *, is returned and
                                    // the caller's existence check fails.
                                    files = Directory.GetFiles(Constants.path_debug_correction + Constants.path_firmwares + this.card.ToString() + "/", file_name);
                                    if (files.Length > 0) file_name = files[0];
                                }
                            }
                            else if (this.protocol == e_protocols.roundrobin)
                            {
                                // The same search for round-robin firmware, with the protocol name
                                // followed by v*.hex as the pattern.
                                file_name = this.protocol.ToString().Trim() + "v*.hex";
                                files = Directory.GetFiles(Constants.path_debug_correction + Constants.path_firmwares + this.card.ToString() + "/", file_name);
                                if (files.Length > 0) file_name = files[0];
                            }
                            else if (this.protocol == e_protocols.modbus)
                            {
                                // For TK460, the first three characters of card_type are added
                                // before the extension.
                                if (this.card != e_cards.TK460)
                                    file_name = Constants.path_debug_correction + Path.Combine(path, this.card.ToString() + "/" + this.protocol.ToString() + file_ext);
                                else
                                    file_name = Constants.path_debug_correction + Path.Combine(path, this.card.ToString() + "/" + this.protocol.ToString() + this.card_type.ToString().Trim().Substring(0, 3) + file_ext);
                            }
                            else
                                file_name = Constants.path_debug_correction + Path.Combine(path, this.card.ToString() + "/" + this.protocol.ToString() + file_ext);
                            break;
                    }
                    // In this branch only Firmware sets file_name; any other data type returns
                    // null.
                    file_path = file_name;
                }
                else
                {
                    switch (data_type)
                    {
                        // Old naming: firmware, settings XML or settings ICD base name and
                        // extension. Other data types leave file_name null, so null is returned.
                        case e_data_type.Firmware:
                            path = Constants.path_firmwares; file_name = Constants.file_name_firmware; file_ext = Constants.file_ext_firmware;
                            break;
                        case e_data_type.NONE:
                            path = Constants.path_settings; file_name = Constants.file_name_settings; file_ext = Constants.file_ext_settings;
                            break;
                        case e_data_type.Icd:
                            path = Constants.path_settings; file_name = Constants.file_name_settings; file_ext = Constants.file_ext_icd;
                            break;
                    }
                    if (file_name != null)
                    {
                        // Numbers 0001 to 9999 are tried in order, and the first name not on disk
                        // is created empty to reserve it. For example, with settings0001.xml and
                        // settings0002.xml present, settings0003.xml is created and returned
                        // without the path_debug_correction prefix.
                        for (int i = 1; i < 10000; i++)
                        {
                            file_path = Path.Combine(path, file_name + i.ToString().PadLeft(4, '0') + file_ext);
                            if (!File.Exists(Constants.path_debug_correction + file_path))
                            {
                                File.Create(Constants.path_debug_correction + file_path).Close();
                                break;
                            }
                            // Cleared so that a fully used range ends with null.
                            file_path = null;
                        }
                    }
                }
                return file_path;
            }
            catch (Exception ex)
            {
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                return null;
            }
        }

        /// <summary>
        /// Removes bytes in front of the XML declaration when it starts within the first 20 bytes
        /// but not at byte 0. For example, a three-byte UTF-8 byte-order mark gives index 3, and
        /// the first 3 bytes are cut. Files of 20 bytes or fewer, or without the declaration that
        /// early, stay as they are; errors are only logged.
        /// </summary>
        private void CheckFileXML(string name)
        {
            try
            {
                int index = -1;
                if (File.Exists(name))
                {
                    byte[] data = File.ReadAllBytes(name);
                    char[] s = new char[20];
                    if (data.Length > s.Length)
                    {
                        // Bytes are widened to chars one to one, so the search works on raw bytes
                        // whatever the file's encoding.
                        for (int i = 0; i < s.Length; i++) { s[i] = (char)data[i]; }
                        string str = new string(s);
                        index = str.IndexOf("<?xml version=");
                        if (index > 0)
                        {
                            byte[] bytes = new byte[data.Length - index];
                            System.Array.Copy(data, index, bytes, 0, bytes.Length);
                            File.WriteAllBytes(name, bytes);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
        }


        /// <summary>
        /// Copies the ICD template named by the settings XML's icd_file_name from
        /// ../data/templates/&lt;card_type&gt;/&lt;name without its last four
        /// characters&gt;/&lt;name&gt; to ../data/settings/&lt;name&gt;, so IED1.icd comes from the
        /// IED1 folder. It then writes the XML's ied_name into the copy. Returns the local path
        /// without its leading .. and a device-side path ending in the same name; null when the XML
        /// has no icd_file_name or any step fails.
        /// </summary>
        private string[] create_icd_tmp(string tempxml_file, string card_type)
        {
            string[] result = null;

            try
            {
                string path_xml = "../data/settings/" + tempxml_file;
                XmlDocument xdoc = new XmlDocument();
                xdoc.XmlResolver = null;
                xdoc.Load(path_xml);
                const string xpath_filename = "//@icd_file_name";
                XmlNode node = xdoc.SelectSingleNode(xpath_filename);
                if (node == null) return null;
                const string xpath_iedname = "//@ied_name";
                XmlNode node_ied_name = xdoc.SelectSingleNode(xpath_iedname);
                string new_ied_name = node_ied_name.Value;

                string cardIcdFile = "../data/templates/" + card_type + "/" + node.Value.Substring(0, node.Value.Length - 4) + "/" + node.Value;
                string clientIcdFile = "../data/settings/" + node.Value;
                File.Copy(cardIcdFile, clientIcdFile, true);
                // Clears attributes copied from the template, such as read-only, so the rewrites
                // below can save.
                File.SetAttributes(clientIcdFile, FileAttributes.Normal);


                // Greedy .* runs to the last name=" on a line containing <IED , and the quoted
                // value after it is replaced. For example, <IED type="T" name="OLD"> with ied_name
                // NEW becomes <IED type="T" name="NEW">. The second pattern does the same for
                // iedName on <ConnectedAP lines; all other lines are untouched.
                File.WriteAllText(clientIcdFile, Regex.Replace(File.ReadAllText(clientIcdFile), "(<IED .*name=\")[^\"]*\"", "$1" + new_ied_name + "\""));
                File.WriteAllText(clientIcdFile, Regex.Replace(File.ReadAllText(clientIcdFile), "(<ConnectedAP .*iedName=\")[^\"]*\"", "$1" + new_ied_name + "\""));

                result = new string[2] { clientIcdFile.Substring(2), "ftp://xload/new/" + node.Value };
            }
            catch (Exception ex)
            {
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }

            return result;
        }

        /// <summary>
        /// Reads icd_file_name and ied_name from the first such attributes in xml_file and writes
        /// ied_name into the IED and ConnectedAP names of icd_file, using the same patterns as
        /// create_icd_tmp. It returns icd_file_name. Without icd_file_name it returns empty and
        /// changes nothing; a missing ied_name or any read or write error is logged and rethrown,
        /// so the calling job ends as Error.
        /// </summary>
        private string modify_icd(string icd_file, string xml_file)
        {
            string result = "";

            try
            {
                // With XmlResolver null, external references in the file are not resolved while
                // loading.
                XmlDocument xdoc_xml = new XmlDocument(); xdoc_xml.XmlResolver = null; xdoc_xml.PreserveWhitespace = true; xdoc_xml.Load(xml_file);

                const string xpath0 = "//@icd_file_name";
                XmlNode n0 = xdoc_xml.SelectSingleNode(xpath0); if (n0 == null) return "";
                result = n0.Value;

                const string xpath1 = "//@ied_name";
                XmlNode n1 = xdoc_xml.SelectSingleNode(xpath1);
                string ied_name = n1.Value;

                // The ICD is edited as text rather than through the DOM, so everything outside the
                // replaced values is written back as it was read.
                File.WriteAllText(icd_file, Regex.Replace(File.ReadAllText(icd_file), "(<IED .*name=\")[^\"]*\"", "$1" + ied_name + "\""));
                File.WriteAllText(icd_file, Regex.Replace(File.ReadAllText(icd_file), "(<ConnectedAP .*iedName=\")[^\"]*\"", "$1" + ied_name + "\""));

            }
            catch (Exception ex)
            {
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                throw;
            }

            return result;
        }
        /// <summary>
        /// Takes the first iedName attribute of icd_file and writes it back into the ICD's IED and
        /// ConnectedAP names. It also stores that name in xml_file's ied_name and the ICD's file
        /// name in icd_file_name. Without any iedName both files stay unchanged; a missing
        /// attribute in the XML or any I/O error is logged and rethrown.
        /// </summary>
        private void modify_xml(string icd_file, string xml_file)
        {
            try
            {
                FileInfo fi_icd = new FileInfo(icd_file);

                XmlDocument xdoc_icd = new XmlDocument();
                xdoc_icd.XmlResolver = null;
                xdoc_icd.Load(icd_file);

                const string xpath0 = "//@iedName";
                string new_ied_name = string.Empty;

                XmlNodeList nl = xdoc_icd.SelectNodes(xpath0);
                // The loop breaks at the first match, so only the first iedName in document order
                // is used.
                foreach (XmlAttribute node in nl)
                {
                    if (new_ied_name == string.Empty)
                    {
                        new_ied_name = node.Value; break;
                    }
                }
                if (new_ied_name == string.Empty) return;

                File.WriteAllText(icd_file, Regex.Replace(File.ReadAllText(icd_file), "(<IED .*name=\")[^\"]*\"", "$1" + new_ied_name + "\""));
                File.WriteAllText(icd_file, Regex.Replace(File.ReadAllText(icd_file), "(<ConnectedAP .*iedName=\")[^\"]*\"", "$1" + new_ied_name + "\""));

                XmlDocument xdoc_xml = new XmlDocument();
                xdoc_xml.XmlResolver = null;
                xdoc_xml.Load(xml_file);

                const string xpath1 = "//@icd_file_name";
                XmlNode n1 = xdoc_xml.SelectSingleNode(xpath1);
                n1.Value = fi_icd.Name;

                const string xpath2 = "//@ied_name";
                XmlNode n2 = xdoc_xml.SelectSingleNode(xpath2);
                n2.Value = new_ied_name;
                // Unlike the text edits on the ICD above, the XML is saved through the DOM.
                xdoc_xml.Save(xml_file);
            }
            catch (Exception ex)
            {
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns the value of the first iedName attribute in icd_file. A file without one, or any
        /// load error, gives an empty string; errors are logged.
        /// </summary>
        private string get_ied_name_from_icd(string icd_file)
        {
            try
            {
                FileInfo fi_icd = new FileInfo(icd_file);
                XmlDocument xdoc_icd = new XmlDocument();
                xdoc_icd.XmlResolver = null;
                xdoc_icd.Load(icd_file);

                const string xpath0 = "//@iedName";
                string new_ied_name = string.Empty;

                XmlNodeList nl = xdoc_icd.SelectNodes(xpath0);
                foreach (XmlAttribute node in nl)
                {
                    new_ied_name = node.Value; break;
                }

                return new_ied_name;
            }
            catch (Exception ex)
            {
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }

            return "";

        }
  
        #region Task MultiCommand
        /// <summary>
        /// Task MultiCommand
        /// </summary>
        /// <param name="parameters"></param>
        public void task_multicommand(object parameters)
        {
            // Runs a list of steps given as text, such as
            // command=sleep&time=3&command=copy&address_mac_0=00-11-22-33-44-55&..., one after
            // another on this task. The real work goes through task_copy, set_net and
            // task_scan_devices. Each copy or set_net step is tried up to retry times with
            // retry_time pauses between tries, rescanning when the device is missing from the
            // table. retry and retry_time start at 1 and zero and keep their last values for later
            // steps. Running out of tries ends the whole list with ErrorRetries.
            ushort retry = 1; TimeSpan retry_time = TimeSpan.Zero;
            temp_files temp_names = new temp_files();

            PhysicalAddress mac = null;
            byte tmp_step = 0;
            ushort iRetry = 0;
            bool complete = false;

            // An ICD file name carried from a .icd destination to the next file-name parameter of
            // the same copy step.
            string modify_head = ""; 
            
            log.Write("------------------------------------------------------------------------------------------------------------------", Log.eCategory.Multicomand);
            log.Write("Multicommand started ..." , Log.eCategory.Multicomand);
            try
            {
                this.Status = e_task_status.Ready;

                // Splitting on command= and dropping empty pieces gives one text per step, e.g.
                // sleep&time=3& and copy&address_mac_0=...
                string[] command_texts = multicommand.Split(new string[]{ "command=" }, StringSplitOptions.RemoveEmptyEntries);
                multi_commands commands = new multi_commands(command_texts.Length);
                
                // Dispose may already have been called while the text was parsed; the finally
                // block still runs on this return.
                if(disposing) return;

                for (int i = 0; i < command_texts.Length; i++) 
                {
                    // Part 0 is the command word. Pairs that do not split into exactly two
                    // non-empty pieces, such as retry= or a=b=c, are dropped.
                    string[] command_parts = command_texts[i].Split(new char[] {'&'}, StringSplitOptions.RemoveEmptyEntries);
                    multi_params mp = new multi_params(command_parts.Length - 1);
                    for (int j = 1; j < command_parts.Length; j++) 
                    {
                        string[] name_value = command_parts[j].Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                        if (name_value.Length == 2) mp.Add(new multi_param() { name = name_value[0], value = name_value[1] });
                    }
                    commands.Add(command_parts[0], mp);                  
                }

                this.Status = e_task_status.Process;
                
                for (int i = 0; i < commands.Count; i++) 
                {
                    if(disposing) return;
                    log.Write("-- command " + i.ToString().PadLeft(3, '0') + ": " + commands[i].ToString(), Log.eCategory.Multicomand);

                    if(disposing) return;
                    // The PC's interfaces are checked before every step; a subnet clash stops the
                    // list at once as a critical error, without retries.
                    if (!this.IsInterfacesSettingsValid)
                    {
                        SetInnerStatus(e_process_status.ErrorExecuted, Texts[526].Value);
                        this.is_critical_error = true;
                        this.Status = e_task_status.Finished;
                        return;
                    }


                    // Step value to roll back to when a copy attempt fails and is tried again.
                    tmp_step = step;
                    string mp_str = "";
                    for (int j = 0; j < commands[i].parameters.Count; j++) mp_str += commands[i].parameters[j].name + "=" + commands[i].parameters[j].value + "; ";
                    if(mp_str.Length > 0) log.Write("---- parameters: " + mp_str, Log.eCategory.Multicomand);
                    switch (commands[i].command)
                    {
                        case "copy":
                            if (disposing) return;

                            // After a sleep step the device may have restarted, so the table is
                            // refreshed before copying.
                            if (i > 0 && commands[i - 1].command == "sleep")
                            {
                                step++; log.Write("------ step=" + step.ToString().PadLeft(2, '0'), Log.eCategory.Multicomand);
                                if (disposing) return;

                                log.Write("------ scanning devices ...", Log.eCategory.Multicomand);
                                task_scan_devices(this);
                                log.Write("------ ... completed", Log.eCategory.Multicomand);
                            }

                            // Resets to Process and Preparing because the previous step may have
                            // left Finished or an error state.
                            Status = e_task_status.Process; inner_status = e_process_status.Preparing;
                            List<string> copy_params = new List<string>();
                            // command and comm_line are switched so that task_copy and
                            // MessageStatus treat this task as a copy while the step runs.
                            this.command = e_commands.Copy;
                            this.comm_line = e_comm_lines.Ethernet;
                            for (int k = 0; k < commands[i].parameters.Count; k++)
                            {
                                switch (commands[i].parameters[k].name)
                                {
                                    // Parsed by enum name; an unknown name throws and ends the
                                    // whole list as Error.
                                    case "transport_protocol": transport_protocol = (e_transport_protocols)Enum.Parse(typeof(e_transport_protocols), commands[i].parameters[k].value); break;
                                    case "phase": phase = commands[i].parameters[k].value; break;
                                    case "address_mac_0": address_mac_0 = commands[i].parameters[k].value; break;
                                    // Dashes are removed before parsing, so TK-885 is read as
                                    // TK885.
                                    case "card": card = (e_cards)Enum.Parse(typeof(e_cards), commands[i].parameters[k].value.Replace("-", "")); break;
                                    case "user": user = commands[i].parameters[k].value; break;
                                    case "password": password = commands[i].parameters[k].value; break;
                                    case "user_alt": user_alt = commands[i].parameters[k].value; break;
                                    case "password_alt": password_alt = commands[i].parameters[k].value; break;
                                    case "address": address = commands[i].parameters[k].value; break;
                                    // A value that fails to parse is ignored, and the previous
                                    // value stays.
                                    case "retry": try { retry = ushort.Parse(commands[i].parameters[k].value); }catch{} break;
                                    // Given in whole seconds, e.g. 5 waits five seconds between
                                    // tries.
                                    case "retry_time": try { retry_time = TimeSpan.FromSeconds(Int32.Parse(commands[i].parameters[k].value)); }catch{} break;
                                    case "descr": multicommand_descr = commands[i].parameters[k].value; break;
                                    default:
                                        // Any parameter whose name contains _file_name is a copy
                                        // path, added in the order written, so pairs must
                                        // alternate between source and destination.
                                        if (commands[i].parameters[k].name.Contains("_file_name"))
                                        {
                                            if (commands[i].parameters[k].value.Contains("$$file:"))
                                            {
                                                // $$file:key reserves a new scratch file under the
                                                // text after the colon and uses its path, e.g.
                                                // $$file:cfg stores key cfg.
                                                temp_file tf = temp_names.Add(commands[i].parameters[k].value.Substring(commands[i].parameters[k].value.IndexOf(':') + 1));
                                                commands[i].parameters[k].value = tf.file;
                                            }
                                            else if (commands[i].parameters[k].value.Contains("$"))
                                            {
                                                // A value of $key reuses the scratch file reserved
                                                // earlier under that key; an unknown key keeps the
                                                // text as written.
                                                string key = commands[i].parameters[k].value.Substring(1);
                                                if (temp_names.ContainsKey(key)) commands[i].parameters[k].value = temp_names[key].file;
                                            }

                                            // Each file name gets modify_head appended, then
                                            // modify_head is cleared, so an ICD name found for one
                                            // destination is added only to the next file-name
                                            // value.
                                            copy_params.Add(commands[i].parameters[k].value + modify_head); modify_head = "";
                                            string file_dest = copy_params[copy_params.Count - 1].Trim();

                                            // A local .icd destination, one not starting with ftp,
                                            // gets the IED name of the file two entries earlier,
                                            // the previous pair's destination. modify_icd's return
                                            // value, the icd_file_name, becomes modify_head. At
                                            // least two earlier file names must exist.
                                            if (file_dest.ToLower().EndsWith(".icd") && !file_dest.StartsWith("ftp"))
                                            {
                                                modify_head = this.modify_icd(".." + file_dest, ".." + copy_params[copy_params.Count - 3]);
                                            }
                                        }
                                        break;
                                }
                            }

                            // A MAC that fails to parse leaves mac null.
                            this.parameters = copy_params.ToArray(); complete = false; mac = null; try { mac = PhysicalAddress.Parse(address_mac_0); } catch { }
                            for (iRetry = 0; iRetry < retry; iRetry++)
                            {
                                if (disposing) break;
                                log.Write("---- retry: " + iRetry.ToString().PadLeft(2, '0') + ", started", Log.eCategory.Multicomand);

                                if (disposing) return;
                                tmp_step = step;
                                // The device must be in the table from a scan; otherwise this try
                                // only sleeps and rescans.
                                if (tasks.Devices.ContainsKey(mac))
                                {
                                    try
                                    {
                                        // task_copy runs on this thread and uses this task's
                                        // fields, so its Status, step and inner status changes
                                        // show directly in this task.
                                        this.task_copy(this);

                                        // A try counts as done only when the result is Ready and
                                        // inner status is not ErrorExecuted or ErrorWaiting.
                                        complete = (this.result == e_results.Ready && this.inner_status != e_process_status.ErrorExecuted && this.inner_status != e_process_status.ErrorWaiting);
                                        // A failed copy with a critical error ends the list at
                                        // once without further tries; finally still runs.
                                        if (!complete && this.is_critical_error) return;

                                        // task_copy ends by setting Finished, so Process is set
                                        // again to keep the multicommand visibly running.
                                        this.Status = e_task_status.Process;

                                    }
                                    catch(Exception ex) { }

                                    if (complete) break;

                                    if (disposing) return;

                                    // Undoes the step increments of the failed try so the retry
                                    // shows the same step numbers.
                                    step = tmp_step;
                                    log.Write("------ step=" + step.ToString().PadLeft(2, '0'), Log.eCategory.Multicomand);

                                    log.Write("------ sleeping ...", Log.eCategory.Multicomand);
                                    // With the default retry_time of zero, retries follow each
                                    // other immediately.
                                    Thread.Sleep(retry_time);
                                    log.Write("------ ... completed", Log.eCategory.Multicomand);

                                    if (disposing) return;
                                    
                                } 
                                else
                                {
                                    if (disposing) return;
                                    log.Write("------ sleeping ...", Log.eCategory.Multicomand);
                                    Thread.Sleep(retry_time);
                                    log.Write("------ ... completed", Log.eCategory.Multicomand);
                                    if (disposing) return;

                                    log.Write("------ scanning devices ...", Log.eCategory.Multicomand);
                                    task_scan_devices(this);
                                    log.Write("------ ... completed", Log.eCategory.Multicomand);
                                    if (disposing) return;

                                    this.Status = e_task_status.Process;
                                }
                            }
                            // Leaving the loop through break keeps iRetry below retry, so reaching
                            // retry means every try failed, e.g. 3 after tries 0, 1 and 2. A retry
                            // of 0 fails at once without any try.
                            if (iRetry >= retry)
                            {
                                log.Write("---- retry: " + iRetry.ToString().PadLeft(2, '0') + ", exceeded the maximum number", Log.eCategory.Multicomand);
                                log.Write("------ error: " + Texts[527].Value, Log.eCategory.Multicomand);
                                this.Status = e_task_status.Finished;
                                SetInnerStatus(e_process_status.ErrorRetries, Texts[527].Value);
                                return;
                            }

                            this.Status = e_task_status.Process;
                            log.Write("---- retry: " + iRetry.ToString().PadLeft(2, '0') + ", completed successfully", Log.eCategory.Multicomand);
                            
                            break;
                        // The first parameter is read as a count of seconds whatever its name.
                        // Each value is multiplied by 10 and slept 100 times, so 3 gives 100
                        // sleeps of 30 ms, three seconds in all, with progress rising by 1 per
                        // sleep.
                        case "sleep":
                            if (disposing) return;
                            step++; log.Write("------ step=" + step.ToString().PadLeft(2, '0'), Log.eCategory.Multicomand);
                            this.inner_status = e_process_status.WaitingReply; this.progress = 0;
                            // Without parameters, indexing throws and is caught, ms stays 0, and
                            // the step ends at once with progress 100.
                            int ms = 0; try { ms = Int32.Parse(commands[i].parameters[0].value); }
                            catch { }
                            if (commands[i].parameters.Count > 0)
                            {
                                if (ms > 0)
                                {
                                    ms *= 10;
                                    // Dispose is checked between the short sleeps, so a long sleep
                                    // step stops within one slice.
                                    for (int j = 0; j < 100; j++) { if (disposing) return; Thread.Sleep(TimeSpan.FromMilliseconds(ms)); this.progress++; }
                                }
                            }
                            this.progress = 100;
                            break;
                        case "set_net":
                            step++; log.Write("------ step=" + step.ToString().PadLeft(2, '0'), Log.eCategory.Multicomand);

                            // As in copy, a preceding sleep triggers a rescan before the device is
                            // looked up.
                            if (i > 0 && commands[i - 1].command == "sleep")
                            {
                                log.Write("------ scanning devices ...", Log.eCategory.Multicomand);
                                task_scan_devices(this);
                                log.Write("------ ... completed", Log.eCategory.Multicomand);
                            }

                            Status = e_task_status.Process; inner_status = e_process_status.Preparing;
                            IPAddress ip0 = null;
                            IPAddress mask0 = null;
                            IPAddress gate = null;
                            this.command = e_commands.SetAddress;
                            this.comm_line = e_comm_lines.Ethernet;
                            for (int k = 0; k < commands[i].parameters.Count; k++)
                            {
                                switch (commands[i].parameters[k].name)
                                {
                                    // Values that fail to parse are left null.
                                    case "address_mac": mac = null; try { mac = PhysicalAddress.Parse(commands[i].parameters[k].value); }catch{} break;
                                    case "address_ip": ip0 = null; try { ip0 = IPAddress.Parse(commands[i].parameters[k].value); } catch { } break;
                                    case "address_mask": mask0 = null; try { mask0 = IPAddress.Parse(commands[i].parameters[k].value); } catch { } break;
                                    case "address_gate": gate = null; try { gate = IPAddress.Parse(commands[i].parameters[k].value); } catch { } break;
                                }
                            }

                            complete = false;
                            for (iRetry = 0; iRetry < retry; iRetry++)
                            {
                                log.Write("---- retry: " + iRetry.ToString().PadLeft(2, '0') + ", started", Log.eCategory.Multicomand);
                                if (disposing) return;
                                if (tasks.Devices.ContainsKey(mac))
                                {
                                    try
                                    {
                                        // to_flash true stores the address permanently, and the
                                        // request is sent from the PC interface the device was
                                        // found on.
                                        complete = this.set_net(mac, ip0, mask0, tasks.Devices[mac].ep_address_ip, true);
                                        this.Status = e_task_status.Process;
                                    }
                                    catch (Exception ex) { }

                                    if (complete) break;

                                    if (disposing) return;
                                    log.Write("------ sleeping ...", Log.eCategory.Multicomand);
                                    Thread.Sleep(retry_time);
                                    log.Write("------ ... completed", Log.eCategory.Multicomand);
                                    if (disposing) return;
                                }
                                else
                                {
                                    if (disposing) return;
                                    log.Write("------ sleeping ...", Log.eCategory.Multicomand);
                                    Thread.Sleep(retry_time);
                                    log.Write("------ ... completed", Log.eCategory.Multicomand);
                                    if (disposing) return;

                                    log.Write("------ scanning devices ...", Log.eCategory.Multicomand);
                                    task_scan_devices(this);
                                    log.Write("------ ... completed", Log.eCategory.Multicomand);
                                    this.Status = e_task_status.Process;
                                }
                                if (disposing) return;
                            }
                            if (iRetry >= retry)
                            {
                                log.Write("---- retry: " + iRetry.ToString().PadLeft(2, '0') + ", exceeded the maximum number", Log.eCategory.Multicomand);
                                log.Write("------ error: " + Texts[527].Value, Log.eCategory.Multicomand);
                                this.Status = e_task_status.Finished;
                                SetInnerStatus(e_process_status.ErrorRetries, Texts[527].Value);
                                return;
                            }

                            this.Status = e_task_status.Process;
                            log.Write("---- retry: " + iRetry.ToString().PadLeft(2, '0') + ", completed successfully", Log.eCategory.Multicomand);

                            break;
                    }
                    log.Write("-- command " + i.ToString().PadLeft(3, '0') + " finished.", Log.eCategory.Multicomand);
                }
                this.Result = e_results.Ready;

                tasks.Devices.Mre.Set();
            }
            catch (Exception ex)
            {
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                this.Result = e_results.Error;
            }
            finally
            {
                // Set even after an early return or an error, so jobs waiting for a scan are not
                // left blocked.
                tasks.Devices.Mre.Set();

                if (temp_names.Count > 0)
                {
                    // Scratch files made by $$file: are deleted whatever happened; a failed delete
                    // is ignored.
                    foreach (KeyValuePair<string, temp_file> kv in temp_names) 
                    { 
                        try{ System.IO.File.Delete(kv.Value.file); }catch{}
                    }
                }

                this.Status = e_task_status.Busy;
                this.Status = e_task_status.Finished;

                log.Write("Multicommand finished.", Log.eCategory.Multicomand);
                log.Write("------------------------------------------------------------------------------------------------------------------", Log.eCategory.Multicomand);
            }
        }

        #endregion

        #region Task Convert Ini to Xml
        /// <summary>
        /// Task Convert Ini to Xml
        /// </summary>
        /// <param name="parameters"></param>
        public void task_convert(object parameters)
        {
            // Converts the INI named by file_name_1 into a newly reserved settingsNNNN.xml held in
            // file_name_2. The conversion runs through ConfigManagerTools, whose status events
            // drive this task's progress, and any bytes before the XML declaration are then
            // stripped. Both paths are relative and get Constants.path_debug_correction in front.
            ConfigManagerTools cmt = null;
            CommParameters cp = null;

            try
            {
                this.Status = e_task_status.Ready;

                e_data_type data_type = e_data_type.NONE;

                file_name_2 = GetFileName(data_type);

                cmt = new ConfigManagerTools(Texts, log);
                cmt.StatusChanged += new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged);

                this.Status = e_task_status.Process; step++;
                if(disposing) return;
                cp = new CommParameters(this.card, this.protocol, 
                    Constants.path_debug_correction + file_name_1, 
                    Constants.path_debug_correction + file_name_2);
                cmt.ConvertIniToXML(this, cp, address);

                if(disposing) return;
                this.CheckFileXML(Constants.path_debug_correction + file_name_2);
                this.CheckFileXML(Constants.path_debug_correction + file_name_2);

                this.Result = e_results.Ready;
            }
            catch (Exception ex)
            {
                this.log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                this.Result = e_results.Error;
            }
            finally
            {
                this.Status = e_task_status.Busy;
                // Detaching the handler stops the tools object from calling back into this
                // finished task.
                if (cmt != null) { cmt.StatusChanged -= new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged); cmt = null; }
                this.Status = e_task_status.Finished;
            }
        }

        #endregion

        #region Task Scan Devices

        #region GetAddressFromNboot

        /// <summary>
        /// Listens up to 20 seconds on every local IPv4 interface for an nboot datagram that
        /// IsNbootTK400 accepts, and returns a pair. Index 0 is the receiving local interface;
        /// index 1 is the device, with its MAC from bytes 11 to 16, address from 17 to 20 and mask
        /// from 21 to 24. Progress follows the elapsed share of the 20 seconds, e.g. 25 after 5
        /// seconds. Throws ApplicationException with Texts[508] when nothing is heard.
        /// </summary>
        public IP[] GetAddressNboot()
        {
            IP[] interface_infos = new IP[2];

            byte[] buffer_bootp_answer = new byte[1500];
            int timeout = 20000;
            int timeout_tmp = 0;
            int time_start = 0;

            inner_status = e_process_status.WaitingNboot;
            try
            {
                IPs ips = new IPs();
                ips.SocketsOpen();
                byte[] ip = new byte[4];
                byte[] mask = new byte[4];
                IP ip_local = null;
                while (timeout_tmp < timeout)
                {
                    time_start = Environment.TickCount;
                    try
                    {
                        ArrayList ar = ips.Sockets;
                        System.Net.Sockets.Socket.Select(ar, null, null, 10);
                        if (ar.Count > 0)
                        {
                            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                            for (int i = 0; i < ar.Count; i++)
                            {
                                int b_len = ((System.Net.Sockets.Socket)ar[i]).ReceiveFrom(buffer_bootp_answer, ref ep);
                                ip_local = ips.GetInterface((IPEndPoint)((System.Net.Sockets.Socket)ar[i]).LocalEndPoint);
                                dev_response dr = new dev_response((IPEndPoint)ep, ip_local, b_len);
                                Array.Copy(buffer_bootp_answer, dr.Response, dr.ResponseLength);
                                // Other datagrams are ignored; the for loop stops at the first
                                // match, and the check below ends the wait.
                                if (dr.IsNbootTK400)
                                {
                                    Array.Copy(dr.Response, 17, ip, 0, ip.Length);
                                    Array.Copy(dr.Response, 21, mask, 0, mask.Length);
                                    interface_infos[0] = ip_local;
                                    interface_infos[1] = new IP(new IPAddress(ip), new IPAddress(mask));
                                    byte[] mac = new byte[6];
                                    Array.Copy(dr.Response, 11, mac, 0, mac.Length);
                                    interface_infos[1].mac = new PhysicalAddress(mac);
                                    break;
                                }
                            }
                            if (interface_infos[0] != null && interface_infos[1] != null) break;
                        }
                    }
                    catch (Exception ex) { }
                    timeout_tmp += Environment.TickCount - time_start;
                    Progress = (byte)Math.Round((double)timeout_tmp / timeout * 100, 0);
                }
                ips.SocketsClose();

            }
            catch (Exception ex) { log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error); }

            // Set before the throws below, so a failed detection still shows 100.
            Progress = 100;

            if (interface_infos[0] == null || interface_infos[1] == null) throw new ApplicationException(Texts[508].Value);

            if (interface_infos[0].Ip != null && interface_infos[0].Mask != null && interface_infos[1].Ip != null && interface_infos[1].Mask != null)
            {
                if ((interface_infos[0].Ip.Address & interface_infos[0].Mask.Address) != (interface_infos[1].Ip.Address & interface_infos[1].Mask.Address))
                {
                    interface_infos[1].Ip = IP.GetFreeAddress(interface_infos[0].Ip, interface_infos[0].Mask);
                    interface_infos[1].Mask = interface_infos[0].Mask;
                    if (interface_infos[1].Ip == null)
                    {
                        throw new ApplicationException(Texts[525].Value);
                    }
                }
            }

            return interface_infos;
        }
        #endregion

        #region Task Upload Data

        /// <summary>
        /// Task Upload Data
        /// </summary>
        /// <param name="parameters"></param>
        public void task_upload_data(object parameters)
        {
            // Reads data from a device into a freshly reserved local file: firmware for Upload,
            // settings for Upload_if_alive. Serial lines use COM<address>, and 8xx cards use
            // CommParametersFTP. Other cards use CommParametersEthernet, with an IP address, a MAC
            // from the device table, or manual, which first waits for an nboot datagram.
            // ConfigManagerTools.UploadData does the transfer and reports through
            // cmt_StatusChanged. Any exception sets Error with the message as inner status.
            ConfigManagerTools cmt = null;

            try
            {             
                this.Status = e_task_status.Ready;

                CommParameters cp = null;
                e_data_type data_type = e_data_type.NONE;
                switch (this.command)
                {
                    case e_commands.Upload:
                    case e_commands.Download_firmware:
                        data_type = e_data_type.Firmware;
                        break;
                    case e_commands.Upload_if_alive:
                    case e_commands.Download_settings:
                        data_type = e_data_type.NONE;
                        break;
                }

                // Fixed device port handed to CommParametersEthernet.
                ushort socket_port = 6543;

                this.Status = e_task_status.Process;
                if (disposing) return;

                // Upload commands use the old naming in GetFileName, so this reserves a new empty
                // file such as firmware0001.fw or settings0001.xml.
                file_name_1 = GetFileName(data_type);

                switch (this.comm_line)
                {
                    case e_comm_lines.Serial:
                        byte com;
                        // The address must be a number from 0 to 255, e.g. 3 gives the port name
                        // COM3.
                        if (!Byte.TryParse(this.address.Trim(), out com)) throw new ArgumentException(Texts[509].Value);
                        cp = new CommParametersSerial(this.card, 
                            Constants.path_debug_correction + file_name_1, "", 
                            "COM" + this.address.Trim());

                        break;
                    case e_comm_lines.Ethernet:
                        IPAddress ip = null;
                        IP[] interface_infos = null;
                        switch (card)
                        {
                            case e_cards.TK860:
                            case e_cards.TK885:
                            case e_cards.TK8851:

                                if (!IPAddress.TryParse(address.Trim(), out ip)) throw new ArgumentException(Texts[513].Value);

                                // The device-side settings name is <card>_<protocol>.xml, built
                                // from the enum names.
                                file_name_2 = card.ToString() + "_" + protocol.ToString() + ".xml";
                                cp = new CommParametersFTP(this.card, 
                                    Constants.path_debug_correction + file_name_1, 
                                    file_name_2,
                                    this.transport_protocol,
                                    IPAddress.Any, IPAddress.Parse(address), user, password, user_alt, password_alt);

                                break;

                            case e_cards.TK601L:
                            case e_cards.TK602L:                            
                            default:
                                PhysicalAddress mac = null;
                                // With address manual, the job waits for the device's nboot
                                // datagram, then replaces address with the device's detected or
                                // newly assigned IP and records the hint pair.
                                if (address == "manual") 
                                { 
                                    step++; interface_infos = this.GetAddressNboot(); 
                                    if (interface_infos != null && interface_infos.Length == 2 && interface_infos[0] != null && interface_infos[1] != null)
                                    {
                                        address = interface_infos[1].Ip.ToString(); SetDetectedRemoteAddress(interface_infos);
                                    }                                    
                                }


                                if (IPAddress.TryParse(address, out ip))
                                {
                                    // Without detection the local side is IPAddress.Any; after
                                    // detection the local interface, device MAC, address and mask
                                    // all come from GetAddressNboot.
                                    if (interface_infos == null) cp = new CommParametersEthernet(this.card, Constants.path_debug_correction + file_name_1, this.file_name_2, IPAddress.Any, ip, socket_port);
                                    else cp = new CommParametersEthernet(this.card, 
                                        Constants.path_debug_correction + file_name_1, 
                                        this.file_name_2,
                                        interface_infos[0].Ip, interface_infos[1].mac, interface_infos[1].Ip, interface_infos[1].Mask, interface_infos[1].Ip, 
                                        socket_port, false);
                                }
                                else
                                {
                                    // Anything that is not an IP is taken as the MAC of a device
                                    // found by an earlier scan; text that is not a MAC throws
                                    // FormatException.
                                    mac = PhysicalAddress.Parse(address);
                                    // A device with no free address in the PC's subnet stops the
                                    // job with Texts[525].
                                    if (tasks.Devices[mac].free_address_ip == null) 
                                    { 
                                        Progress = 100; 
                                        throw new ApplicationException(Texts[525].Value);
                                    }
                                    
                                    if (tasks.Devices.ContainsKey(mac))
                                    {

                                        cp = new CommParametersEthernet(this.card, 
                                                Constants.path_debug_correction + file_name_1,
                                                this.file_name_2, tasks.Devices[mac].ep_address_ip, mac, tasks.Devices[mac].free_address_ip, tasks.Devices[mac].address_mask, tasks.Devices[mac].address_gate, socket_port);
                                    }
                                    else
                                    {
                                        throw new Exception();
                                    }

                                }
                                break;
                        }

                        // Clears any cached MAC for the target, so the first packet is resolved
                        // afresh, e.g. after a detected device was just given a free address.
                        IP.RemoveARPRecord(((CommParametersEthernet)cp).RemoteAddress);

                        break;

                }

                cmt = new ConfigManagerTools(Texts, log);
                // Progress, step and inner status from the transfer arrive through
                // cmt_StatusChanged while UploadData runs.
                cmt.StatusChanged += new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged);

                this.Status = e_task_status.Process; step++;
                if(disposing) return;
                cmt.UploadData(this, cp, data_type);
                this.Result = e_results.Ready;

            }
            catch (Exception ex)
            {
                this.Result = e_results.Error;
                SetInnerStatus(e_process_status.ErrorExecuted, ex.Message);
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                // Progress is forced to 100 whatever the outcome.
                Progress = 100;
                this.Status = e_task_status.Busy;
                // Detaching the handler stops the tools object from calling back into this
                // finished task.
                if (cmt != null) { cmt.StatusChanged -= new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged); cmt = null; }
                this.Status = e_task_status.Finished;
            }
        }

        #endregion

        #region Task Download Firmware

        /// <summary>
        /// Task Download Firmware
        /// </summary>
        /// <param name="parameters"></param>
        public void task_download_firmware(object parameters)
        {
            // Sends the local firmware file file_name_1 to the device over serial or Ethernet
            // through ConfigManagerTools.DownloadData. A missing file records ErrorExecuted with
            // Texts[511] while Result stays Ready, so clients see the problem through
            // process_status and process_description rather than through result.
            CommParameters cp = null;
            ConfigManagerTools cmt = null;

            ushort socket_port = 6543;

            try
            {
                this.Status = e_task_status.Ready;
                this.Status = e_task_status.Process;
                // The path is taken relative to Constants.path_debug_correction.
                if (!File.Exists(Constants.path_debug_correction + file_name_1))
                {
                    SetInnerStatus(e_process_status.ErrorExecuted, Texts[511].Value);
                    this.Result = e_results.Ready;
                    return;
                }

                switch (this.comm_line)
                {
                    case e_comm_lines.Serial:
                        byte com;
                        if (!Byte.TryParse(this.address.Trim(), out com)) throw new ArgumentException(Texts[509].Value);
                        cp = new CommParametersSerial(this.card, Constants.path_debug_correction + file_name_1, this.file_name_2, "COM" + this.address.Trim());
                        break;
                    case e_comm_lines.Ethernet:
                        IPAddress ip;
                        // A non-IP address records ErrorExecuted with Texts[510] and leaves cp
                        // null, so nothing is sent and Result stays Ready.
                        if (IPAddress.TryParse(this.address, out ip))
                        {
                            cp = new CommParametersEthernet(this.card, Constants.path_debug_correction + file_name_1, this.file_name_2, IPAddress.Any, IPAddress.Parse(this.address), socket_port);
                        }
                        else
                        {
                            SetInnerStatus(e_process_status.ErrorExecuted, Texts[510].Value);
                        }

                        break;
                }

                if (cp != null)
                {
                    cmt = new ConfigManagerTools(Texts, log);
                    cmt.StatusChanged += new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged);

                    this.Status = e_task_status.Process;
                    
                    if(disposing) return;
                    cmt.DownloadData(this, cp, e_data_type.Firmware);
                    this.Result = e_results.Ready;
                }
            }
            catch (Exception ex)
            {
                this.Result = e_results.Error;
                SetInnerStatus(e_process_status.ErrorExecuted, ex.Message);
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;
                if (cmt != null) { cmt.StatusChanged -= new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged); cmt = null; }
                this.Status = e_task_status.Finished;
            }
        }

        #endregion

        #region Task Download Settings

        /// <summary>
        /// Task Download Settings
        /// </summary>
        /// <param name="parameters"></param>
        public void task_download_settings(object parameters)
        {
            // Same flow as task_download_firmware, using the settings file, and Texts[512] when
            // that file is missing.
            CommParameters cp = null;
            ConfigManagerTools cmt = null;

            ushort socket_port = 6543;

            try
            {
                this.Status = e_task_status.Ready;
                this.Status = e_task_status.Process;
                if (!File.Exists(Constants.path_debug_correction + file_name_1))
                {
                    SetInnerStatus(e_process_status.ErrorExecuted, Texts[512].Value);
                    this.Result = e_results.Ready;
                    return;
                }

                switch (this.comm_line)
                {
                    case e_comm_lines.Serial:
                        byte com;
                        if (!Byte.TryParse(this.address.Trim(), out com)) throw new ArgumentException(Texts[509].Value);
                        cp = new CommParametersSerial(this.card, Constants.path_debug_correction + file_name_1, this.file_name_2, "COM" + this.address.Trim());
                        break;
                    case e_comm_lines.Ethernet:
                        IPAddress ip;
                        if (IPAddress.TryParse(this.address, out ip))
                        {
                            cp = new CommParametersEthernet(this.card, Constants.path_debug_correction + file_name_1, this.file_name_2, IPAddress.Any, IPAddress.Parse(this.address), socket_port);
                        }
                        else
                        {
                            SetInnerStatus(e_process_status.ErrorExecuted, Texts[510].Value);
                        }

                        break;
                }

                if (cp != null)
                {
                    cmt = new ConfigManagerTools(Texts, log);
                    cmt.StatusChanged += new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged);

                    this.Status = e_task_status.Process;
                    
                    if(disposing) return;
                    cmt.DownloadData(this, cp, e_data_type.Settings);
                    this.Result = e_results.Ready;
                }
            }
            catch (Exception ex)
            {
                this.Result = e_results.Error;
                SetInnerStatus(e_process_status.ErrorExecuted, ex.Message);
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;
                if (cmt != null) { cmt.StatusChanged -= new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged); cmt = null; }
                this.Status = e_task_status.Finished;
            }
        }

        #endregion

        #region Task Download Firmware + Settings

        /// <summary>
        /// Task Download Data
        /// </summary>
        /// <param name="parameters"></param>
        public void task_download_all(object parameters)
        {
            // Sends firmware and settings to a device in one transfer, with file_name_1 as the
            // settings and file_name_2 as the firmware. Non-8xx cards need the firmware found by
            // GetFileName to exist; otherwise the job stops with Texts[511] in inner status and
            // Result Ready. Ethernet address handling follows task_upload_data, including manual
            // nboot detection and MAC lookup.
            CommParameters cp = null;
            ConfigManagerTools cmt = null;

            IP[] interface_infos = null;
            ushort socket_port = 6543;

            try
            {
                this.Status = e_task_status.Ready;
                this.Status = e_task_status.Process;
                // Download_all takes the new naming in GetFileName, so this is the firmware found
                // in the card's folder, not a reserved file.
                string string_files2 = GetFileName(e_data_type.Firmware);
                // 8xx cards skip the firmware check; on Ethernet they get a <card>_<protocol>.xml
                // name in file_name_2 below.
                if (card != e_cards.TK860 && card != e_cards.TK885 && card != e_cards.TK8851 && !File.Exists(Constants.path_debug_correction + string_files2))
                {
                    SetInnerStatus(e_process_status.ErrorExecuted, Texts[511].Value);
                    this.Result = e_results.Ready;
                    return;
                }
                file_name_2 = string_files2;
                switch (this.comm_line)
                {
                    case e_comm_lines.Serial:
                        byte com;
                        if (!Byte.TryParse(this.address.Trim(), out com)) throw new ArgumentException(Texts[509].Value);
                        cp = new CommParametersSerial(this.card, Constants.path_debug_correction + file_name_1, file_name_2, "COM" + this.address.Trim());
                        break;
                    case e_comm_lines.Ethernet:
                        IPAddress ip;
                        
                        switch (card)
                        {
                            case e_cards.TK860:
                            case e_cards.TK885:
                            case e_cards.TK8851:
                                if (!IPAddress.TryParse(address.Trim(), out ip)) throw new ArgumentException(Texts[513].Value);
                                file_name_2 = card.ToString() + "_" + protocol.ToString() + ".xml";
                                cp = new CommParametersFTP(this.card, Constants.path_debug_correction + file_name_1, file_name_2, this.transport_protocol, IPAddress.Any, IPAddress.Parse(address), user, password, user_alt, password_alt);
                                break;
                            case e_cards.TK601L:
                            case e_cards.TK602L:
                            default:
                                PhysicalAddress mac = null;
                                if (address == "manual")
                                {
                                    step++; interface_infos = this.GetAddressNboot();
                                    if (interface_infos != null && interface_infos.Length == 2 && interface_infos[0] != null && interface_infos[1] != null)
                                    {
                                        address = interface_infos[1].Ip.ToString();  SetDetectedRemoteAddress(interface_infos);                                   
                                    }                                    
                                }
                                if (IPAddress.TryParse(address, out ip))
                                {
                                    if (interface_infos == null) cp = new CommParametersEthernet(this.card, Constants.path_debug_correction + file_name_1, file_name_2, IPAddress.Any, ip, socket_port);
                                    else cp = new CommParametersEthernet(this.card, Constants.path_debug_correction + file_name_1, file_name_2, interface_infos[0].Ip, interface_infos[1].mac, interface_infos[1].Ip, interface_infos[1].Mask, interface_infos[1].Ip, socket_port, false);
                                }
                                else
                                {
                                    mac = PhysicalAddress.Parse(address);

                                    // A device without a free address in the PC's subnet stops the
                                    // job with Texts[525] in both the inner status and the
                                    // exception.
                                    if (tasks.Devices[mac].free_address_ip == null) 
                                    {
                                        SetInnerStatus(e_process_status.ErrorExecuted, Texts[525].Value);
                                        throw new ApplicationException(Texts[525].Value);
                                    }

                                    if (tasks.Devices.ContainsKey(mac))
                                    {
                                        if (tasks.Devices[mac].free_address_ip == null)
                                        {
                                            SetInnerStatus(e_process_status.ErrorExecuted, Texts[525].Value);
                                            throw new ApplicationException(Texts[525].Value);
                                        }
                                        cp = new CommParametersEthernet(this.card, Constants.path_debug_correction + file_name_1, file_name_2, tasks.Devices[mac].ep_address_ip, mac, tasks.Devices[mac].free_address_ip, tasks.Devices[mac].ep_address_mask, tasks.Devices[mac].free_address_ip, socket_port);
                                    }
                                    else
                                    {
                                        throw new Exception();
                                    }

                                }
                                break;
                        }

                        // Clears the cached MAC for the target address before the transfer starts.
                        IP.RemoveARPRecord(((CommParametersEthernet)cp).RemoteAddress);

                        break;

                }

                if (disposing) return;
                if (cp != null)
                {
                    cmt = new ConfigManagerTools(Texts, log);
                    cmt.StatusChanged += new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged);
                    
                    this.Status = e_task_status.Process;
                    
                    cmt.DownloadData(this, cp, e_data_type.NONE);
                    this.Result = e_results.Ready;
                }
            }
            catch (Exception ex)
            {
                this.Result = e_results.Error;
                SetInnerStatus(e_process_status.ErrorExecuted, ex.Message);
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;
                if (cmt != null) { cmt.StatusChanged -= new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged); cmt = null; }
                this.Status = e_task_status.Finished;
            }
        }

        #endregion

        /// <summary>
        /// Re-reads the PC's interfaces on every call, so adapters added or changed since the task
        /// began are seen.
        /// </summary>
        private bool IsInterfacesSettingsValid { get { return (new IPs()).InterfacesSettingsValid; } }

        public bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }
        public void HTTPTransportToPC(string sLocalFilename, string sRemoteFilename, e_transport_protocols transport_protocol, string sHTTPAddress, string sUsername, string sPassword)
        {
            HTTPTransportToPC("0.0.0.0", sLocalFilename, sRemoteFilename, transport_protocol, sHTTPAddress, sUsername, sPassword);
        }
        /// <summary>
        /// Downloads one file from the device over HTTP or HTTPS into sLocalFilename, in 8 KB
        /// blocks, with progress. The first character of sRemoteFilename is dropped; a path that
        /// then starts with ! is requested as it is, and any other path through getfile.cgi.
        /// Failures are logged and recorded as ErrorExecuted with the message but not thrown, so
        /// callers must check inner_status.
        /// </summary>
        public void HTTPTransportToPC(string interface_ip, string sLocalFilename, string sRemoteFilename, e_transport_protocols transport_protocol, string sHTTPAddress, string sUsername, string sPassword)
        {
            byte[] DataBlock = null;
            int intDataLength;

            Stream myStream = null;
            FileStream bin = null;
            System.Net.HttpWebRequest request = null;
            WebResponse myResponse = null;
            UInt32 iContentLength;
            UInt32 iWritten;            

            System.Net.BindIPEndPoint BindIPEndPoint_Delegate = null;

            DataBlock = null;
            myStream = null;
            bin = null;
            request = null;
            myResponse = null;
            iContentLength = 0;
            iWritten = 0;

            inner_status = e_process_status.Uploading;

            try
            {
                if (disposing) return;
                DataBlock = new byte[8192];
                sRemoteFilename = sRemoteFilename.Remove(0, 1);
                // For example, /etc/a.xml becomes /getfile.cgi?filename=/etc/a.xml, while /!status
                // becomes /status.
                if (sRemoteFilename[0] != '!') sRemoteFilename = "/getfile.cgi?filename=/" + sRemoteFilename;
                else sRemoteFilename = '/' + sRemoteFilename.Remove(0, 1);


                // The scheme is the enum name of transport_protocol, followed by the device
                // address and the path built above.
                request = (HttpWebRequest)WebRequest.Create(
                    transport_protocol.ToString() + "://" + sHTTPAddress + sRemoteFilename);
                request.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                #region Basic Authentication
                // One user and password pair is used for every request of this download.
                request.Credentials = new NetworkCredential(sUsername, sPassword);
                #endregion                          
                request.Proxy = null;
                // 1000000 ms is about 16.7 minutes.
                request.Timeout = 1000000;
                request.Method = "GET";
                request.ContentType = "application/octet-stream";
                request.KeepAlive = false;
                // No caching, so a repeated download always reaches the device.
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                if (interface_ip != "0.0.0.0")
                {
                    // Binding to interface_ip makes the connection leave through the adapter on
                    // the device's subnet; port 0 lets the system pick the local port.
                    if (BindIPEndPoint_Delegate == null) BindIPEndPoint_Delegate = new System.Net.BindIPEndPoint(delegate(System.Net.ServicePoint sp, System.Net.IPEndPoint remote, int retryCount) { return new System.Net.IPEndPoint(IPAddress.Parse(interface_ip), 0); });
                    request.ServicePoint.BindIPEndPointDelegate = BindIPEndPoint_Delegate;
                }
                myResponse = request.GetResponse();
                if (disposing) return;
                myStream = myResponse.GetResponseStream();
                myStream.WriteTimeout = -1; myStream.ReadTimeout = -1;
                bin = new System.IO.FileStream(sLocalFilename, System.IO.FileMode.Create);
                // When the device sends no length, ContentLength is -1 and the cast gives
                // 4294967295, so Progress stays near 0 until the end.
                iContentLength = (UInt32)myResponse.ContentLength;
                iWritten = 0;
                inner_status = e_process_status.Downloading;
                // Each block is written and flushed at once; e.g. 40960 of 102400 bytes written
                // gives Progress 40.
                while ((intDataLength = myStream.Read(DataBlock, 0, DataBlock.Length)) > 0)
                {
                    // Dispose stops the copy after the current block, leaving a partial file.
                    if (disposing) { break; }
                    bin.Write(DataBlock, 0, intDataLength);
                    bin.Flush();
                    iWritten += (UInt32)intDataLength;
                    this.Progress = (byte)((float)iWritten * 100 / iContentLength);
                }
                inner_status = e_process_status.Completed;
            }
            catch (Exception ex)
            {
                // Not rethrown: the error reaches the caller only through inner_status and its
                // description.
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                SetInnerStatus(e_process_status.ErrorExecuted, "HTTP upload file error - " + ex.Message);
            }
            finally
            {
                // Closed in reverse order of opening; Abort releases the connection even when the
                // response was never read.
                if (myStream != null) { myStream.Close(); myStream.Dispose(); }
                if (bin != null) { bin.Close(); bin.Dispose(); }
                if (myResponse != null) myResponse.Close();
                if (request != null) request.Abort();
            }
        }

        public bool HTTPTransportFromPC(string sLocalFilename, string sRemoteFilename, e_transport_protocols transport_protocol, string sHTTPAddress, string sUsername, string sPassword, string sUsername2, string sPassword2)
        {
            return HTTPTransportFromPC("0.0.0.0", sLocalFilename, sRemoteFilename, transport_protocol, sHTTPAddress, sUsername, sPassword, sUsername2, sPassword2);
        }

        /// <summary>
        /// Sends sLocalFilename to the device's upload.cgi with POST, or with GET when the file is
        /// empty. Returns true on success, or false when Dispose interrupts. The first credential
        /// pair is tried, and a failure whose message contains 401 is repeated once with the second
        /// pair. Any other failure is logged, stored as ErrorExecuted with Texts[332] and the
        /// message, and rethrown as ApplicationException.
        /// </summary>
        public bool HTTPTransportFromPC(string interface_ip, string sLocalFilename, string sRemoteFilename, e_transport_protocols transport_protocol, string sHTTPAddress, string sUsername, string sPassword, string sUsername2, string sPassword2)
        {
            byte[] DataBlock = null;
            int intDataLength;

            Stream ReqStream = null;
            FileStream bin = null;
            System.IO.StreamReader reader = null;
            System.Net.HttpWebRequest request = null;
            WebResponse response = null;
            UInt32 iContentLength;
            UInt32 iWritten;

            NetworkCredential credentialsAP = new NetworkCredential(sUsername, sPassword);
            NetworkCredential credentialsApp = new NetworkCredential(sUsername2, sPassword2);
            bool appAuth = false;

            System.Net.BindIPEndPoint BindIPEndPoint_Delegate=null;

            DataBlock = null;
            ReqStream = null;
            bin = null;
            reader = null;
            request = null;
            response = null;
            iContentLength = 0;
            iWritten = 0;

            try
            {
                inner_status = e_process_status.Uploading;

                DataBlock = new byte[8192];
                sRemoteFilename = sRemoteFilename.Replace('\\', '/');
                sRemoteFilename = sRemoteFilename.Remove(0, 1);
                bin = System.IO.File.OpenRead(sLocalFilename.Trim());
                // Runs at most twice: once with the first credentials, and once more after a 401.
                while (true)
                {
                    if (disposing)
                    {
                        break;
                    }
                    // Rewound so a retry sends the whole file again.
                    bin.Position = 0;
                    request = (HttpWebRequest)WebRequest.Create(transport_protocol.ToString() + "://" + sHTTPAddress +
                        "/upload.cgi?filename=" + sRemoteFilename);
                    #region Basic Authentication
                    request.Credentials = appAuth ? credentialsApp : credentialsAP;
                    #endregion
                    request.Proxy = null; request.Timeout = 1000000;

                    if (interface_ip != "0.0.0.0")
                    {
                        if (BindIPEndPoint_Delegate == null) BindIPEndPoint_Delegate = new System.Net.BindIPEndPoint(delegate(System.Net.ServicePoint sp, System.Net.IPEndPoint remote, int retryCount) { return new System.Net.IPEndPoint(IPAddress.Parse(interface_ip), 0); });
                        request.ServicePoint.BindIPEndPointDelegate = BindIPEndPoint_Delegate;
                    }

                    // An empty file sends no body and uses GET.
                    if (bin.Length == 0)
                    {
                        request.Method = "GET";
                    }
                    else
                    {
                        request.Method = "POST";
                        request.ContentType = "application/octet-stream";
                        request.ContentLength = (UInt32)bin.Length;
                        // GetRequestStream connects before any data is written, so connection
                        // errors surface here and go to the outer catch.
                        ReqStream = request.GetRequestStream();

                        inner_status = e_process_status.Downloading;

                        ReqStream.WriteTimeout = -1; ReqStream.ReadTimeout = -1;
                        iContentLength = (UInt32)bin.Length;
                        while ((intDataLength = bin.Read(DataBlock, 0, DataBlock.Length)) > 0)
                        {
                            if (disposing)
                            {
                                break;
                            }
                            ReqStream.Write(DataBlock, 0, intDataLength);
                            ReqStream.Flush();
                            iWritten += (UInt32)intDataLength;
                            // e.g. 8192 of 16384 bytes gives 50.
                            this.Progress = (byte)((float)iWritten * 100 / iContentLength);
                        }
                        ReqStream.Close();
                    }
                    if (disposing)
                    {
                        break;
                    }
                    try
                    {
                        response = request.GetResponse();
                    }
                    catch (Exception ex)
                    {
                        if (disposing) { break; }

                        if (appAuth) throw new Exception(ex.Message, ex);
                        // Only the first credentials get a second chance. WebException messages
                        // include the HTTP status, such as (401) Unauthorized, and task_copy looks
                        // for (401) in the description to mark the error critical.
                        if (!appAuth && ex.Message.Contains("401"))
                        {
                            appAuth = true;
                            continue;
                        }
                        else
                        {
                            throw new Exception(ex.Message, ex);
                        }                        
                    }
                    break;
                };

                
                if (disposing) return false;
                // The reply body is read to the end and discarded.
                reader = new System.IO.StreamReader(response.GetResponseStream());
                reader.ReadToEnd();
                inner_status = e_process_status.Completed;
                return true;
            }
            catch (Exception ex1)
            {
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex1.Message, Log.eCategory.Error);
                SetInnerStatus(e_process_status.ErrorExecuted, Texts[332].Value + ex1.Message);

                // Rethrown without a message because the localized text is already in
                // inner_status_description; task_copy's catch records the failure as Error.
                throw new ApplicationException();
            }
            finally
            {
                if (ReqStream != null)
                {
                    ReqStream.Close();
                    ReqStream.Dispose();
                }
                if (bin != null)
                {
                    bin.Close();
                    bin.Dispose();
                }
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Task Copy
        /// </summary>
        /// <param name="parameters"></param>
        public void task_copy(object parameters)
        {
            // Copies file pairs between the PC and a device from the scan table; parameters hold
            // source, destination, source, destination and so on. Through set_net the device first
            // gets a temporary address in the PC's subnet, and its other port is cleared when
            // needed. Copies from a device restore its addresses afterwards; copies to a device
            // check the card type and may wait param_int ms. With fewer than two parameters
            // nothing runs and Status stays Ready.
            this.Status = e_task_status.Ready;

            Thread task_scan = null;
            ConfigManagerTools cmt = null;
            CommParameters cp = null;
            e_data_type data_type = e_data_type.NONE;

            bool from_device = true;
            bool change_ip_back = false;
            bool change_ip_if_change = false;
            int eth_param = -1;
            int counter = this.parameters.Length / 2;
            names[] file_names = new names[counter];
            // Negative param_int counts as no wait.
            int net_restore_timeout = Math.Max(0, this.param_int);

            PhysicalAddress address_mac_if_change = null;
            IPAddress address_ip_if_change = null;
            IPAddress address_mask_if_change = null;

            // Reset here; results are filled only when copying from a device.
            file_name_1 = file_name_2 = "";
            if (counter > 0)
            {
                try
                {
                    this.Status = e_task_status.Process;

                    for (int i = 0; i < this.parameters.Length; i++)
                    {
                        if (i % 2 == 0) 
                        { 
                            from_device = this.parameters[i].Trim().Substring(0, 6) == "ftp://";
                            file_names[i / 2].source = this.parameters[i].Replace("ftp:/", ""); 
                        }
                        else 
                        {
                            file_names[i / 2].destination = this.parameters[i].Replace("ftp:/", "");
                            if (file_names[i / 2].destination == "*")
                            {
                                // A * destination reserves a new numbered local file, an ICD one
                                // when the source mentions icd in any letter case.
                                if (Regex.IsMatch(this.parameters[i - 1], "[Ii][Cc][Dd]")) data_type = e_data_type.Icd; else data_type = e_data_type.NONE;
                                file_names[i / 2].destination = GetFileName(data_type);
                            }
                        }
                    }

                    cmt = new ConfigManagerTools(this.Texts, this.log);
                    cmt.StatusChanged += new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged);

                    // The device is always chosen by address_mac_0 and must be in tasks.Devices
                    // with a free address in the PC's subnet.
                    PhysicalAddress mac = PhysicalAddress.Parse(address_mac_0);
                    if (mac == null) 
                    { 
                        SetInnerStatus(e_process_status.ErrorExecuted, Texts[510].Value);
                        throw new ApplicationException(Texts[510].Value);
                    }

                    if (!tasks.Devices.ContainsKey(mac)) { SetInnerStatus(e_process_status.ErrorExecuted, Texts[510].Value); throw new ApplicationException(Texts[510].Value); }
                    if (tasks.Devices[mac].free_address_ip == null) { SetInnerStatus(e_process_status.ErrorExecuted, Texts[525].Value); throw new ApplicationException(Texts[525].Value); }

                    // Before sending to a device outside a multicommand, the table is rescanned on
                    // a separate thread. The first WaitOne lets a scan already running end. Reset
                    // comes before Start, so the second WaitOne waits for this scan, which sets
                    // Mre when done.
                    if (!from_device && multicommand == "")
                    {
                        if (disposing) return;

                        inner_status = e_process_status.Detecting;
                        step++;log.Write("-------- step=" + step.ToString().PadLeft(2, '0'), Log.eCategory.Multicomand);
                        tasks.Devices.Mre.WaitOne();
                        task_scan = new Thread(task_scan_devices);
                        tasks.Devices.Mre.Reset();
                        task_scan.Start(this);
                        tasks.Devices.Mre.WaitOne();
                    }

                    // Moves the device temporarily to its free address with the PC interface's
                    // mask, without writing to flash; outside a multicommand, set_net also adds
                    // restore_timeout=600.
                    if (set_net(mac, tasks.Devices[mac].free_address_ip, tasks.Devices[mac].ep_address_mask, tasks.Devices[mac].ep_address_ip, false))
                    {
                        change_ip_back = true;
                        if (((Device8xx)tasks.Devices[mac]).card == e_cards.TK885 && !((Device8xx)tasks.Devices[mac]).is_bonding )
                        {
                            // When the device was found through its first port, the second port's
                            // settings are taken, and the other way round; a MAC matching neither
                            // also selects the first port.
                            eth_param = ((Device8xx)tasks.Devices[mac]).address_mac.Equals(((Device8xx)tasks.Devices[mac]).address_mac_0) ? 1 : 0;
                            switch (eth_param) 
                            {
                                case 0: address_mac_if_change = ((Device8xx)tasks.Devices[mac]).address_mac_0;
                                        address_ip_if_change = ((Device8xx)tasks.Devices[mac]).address_ip_0;
                                        address_mask_if_change = ((Device8xx)tasks.Devices[mac]).address_mask_0;
                                        break;
                                case 1: address_mac_if_change = ((Device8xx)tasks.Devices[mac]).address_mac_1;
                                        address_ip_if_change = ((Device8xx)tasks.Devices[mac]).address_ip_1;
                                        address_mask_if_change = ((Device8xx)tasks.Devices[mac]).address_mask_1;
                                        break;
                            }
                            if((address_mask_if_change.Address & address_ip_if_change.Address) == (address_mask_if_change.Address & tasks.Devices[mac].free_address_ip.Address))
                            if (set_net(address_mac_if_change, IPAddress.Any, IPAddress.Any, tasks.Devices[mac].ep_address_ip, false)) { change_ip_if_change = true; }
                            else { SetInnerStatus(e_process_status.ErrorExecuted, Texts[515].Value); throw new ApplicationException(Texts[515].Value); }
                        }
                    }
                    else
                    {
                        SetInnerStatus(e_process_status.ErrorExecuted, Texts[515].Value); 
                        throw new ApplicationException(Texts[515].Value);
                    }

                    if (disposing) return;

                    if (!from_device)
                    {
                        // Sending to a device requires the scanned card type to equal the
                        // requested card; otherwise Texts[523] is thrown.
                        if (((Device8xx)tasks.Devices[mac]).card != card) 
                        { 
                            SetInnerStatus(e_process_status.ErrorExecuted, Texts[523].Value);
                            throw new ApplicationException(Texts[523].Value);
                        }
                    }

                    for (int i = 0; i < file_names.Length; i++)
                    {
                        #region Check if need execut command
                        if (disposing) return;

                        step++; log.Write("-------- step=" + step.ToString().PadLeft(2, '0'), Log.eCategory.Multicomand);

                        // Rechecked before every file; a clash is a critical error that also stops
                        // multicommand retries.
                        if (!this.IsInterfacesSettingsValid)
                        {
                            SetInnerStatus(e_process_status.ErrorExecuted, Texts[526].Value);
                            this.is_critical_error = true;
                            throw new ApplicationException(Texts[526].Value);
                        }
                        #endregion

                        if (from_device)
                        {
                            if (i == 0)
                            {
                                // A destination containing a colon, such as C:\x, is taken as
                                // absolute; others get Constants.path_debug_correction in front.
                                // The first pair's destination becomes file_name_1 and later ones
                                // file_name_2, so with three pairs the third one wins.
                                file_name_1 = (file_names[i].destination.Contains(":") ? "" : Constants.path_debug_correction) + file_names[i].destination;
                                cp = new CommParametersFTP(this.card, 
                                    file_name_1, file_names[i].source,
                                    this.transport_protocol,
                                    tasks.Devices[mac].ep_address_ip,
                                    tasks.Devices[mac].free_address_ip,
                                    user, password, user_alt, password_alt); 
                            }
                            else
                            {
                                file_name_2 = (file_names[i].destination.Contains(":") ? "" : Constants.path_debug_correction) + file_names[i].destination;

                                cp = new CommParametersFTP(this.card, 
                                    file_name_2, file_names[i].source, this.transport_protocol,
                                    tasks.Devices[mac].ep_address_ip,
                                    tasks.Devices[mac].free_address_ip,
                                    user, password, user_alt, password_alt);
                            }
                        }
                        else
                        {
                            file_names[i].source = (file_names[i].source.Contains(":") ? "" : Constants.path_debug_correction) + file_names[i].source;

                            cp = new CommParametersFTP(this.card, 
                                file_names[i].source, file_names[i].destination,
                                this.transport_protocol,
                                tasks.Devices[mac].ep_address_ip,
                                tasks.Devices[mac].free_address_ip,
                                user, password, user_alt, password_alt);
                        }

                        if (from_device)
                        {
                            // TK860, TK885, TK8851 and TK601L go over HTTP; other cards go through
                            // ConfigManagerTools.
                            if (cp.CardType == e_cards.TK860 || cp.CardType == e_cards.TK885 || cp.CardType == e_cards.TK8851 || cp.CardType == e_cards.TK601L)
                            {
                                CommParametersFTP cpftp = (CommParametersFTP)cp;
                                this.HTTPTransportToPC(cpftp.SourceFileName, cpftp.CodeFileName, cpftp.TransportProtocol, cpftp.RemoteAddress.ToString(), cpftp.UserName, cpftp.Password);
                            }
                            else
                            {
                                cmt.UploadData(this, cp, data_type);
                            }

                            // HTTPTransportToPC reports failure only through inner_status. Inside
                            // a multicommand the step is rolled back, and ErrorWaiting makes the
                            // retry loop try again.
                            if (inner_status == e_process_status.ErrorExecuted)
                            {
                                if (this.multicommand != "") 
                                { 
                                    step -= 1; log.Write("-------- step=" + step.ToString().PadLeft(2, '0'), Log.eCategory.Multicomand);
                                    this.inner_status = e_process_status.ErrorWaiting; 
                                }
                                // If no PC interface is in this.address's network, the description
                                // is replaced by Texts[514]; this.address must be an IP here.
                                IPs ips = new IPs(); if (!ips.ContainsRange(IPAddress.Parse(this.address))) { inner_status_description = Texts[514].Value; }
                            }

                        }
                        else
                        {
                            if (cp.CardType == e_cards.TK860 || cp.CardType == e_cards.TK885 || cp.CardType == e_cards.TK8851 || cp.CardType == e_cards.TK601L)
                            {
                                CommParametersFTP cpftp = (CommParametersFTP)cp;
                                this.HTTPTransportFromPC(cpftp.SourceFileName, cpftp.CodeFileName, cpftp.TransportProtocol, cpftp.RemoteAddress.ToString(), cpftp.UserName, cpftp.Password, cpftp.UserName2, cpftp.Password2);
                            }
                            else
                            {
                                cmt.DownloadData(this, cp, data_type);
                            }
                            if (inner_status == e_process_status.ErrorExecuted && this.multicommand != "") 
                            {  
                                step -= 1; log.Write("-------- step=" + step.ToString().PadLeft(2, '0'), Log.eCategory.Multicomand);
                                this.inner_status = e_process_status.ErrorWaiting; 
                            }
                        }
                    }
                    // Only copies from a device restore addresses; after a copy to a device no
                    // address is set back here.
                    if (from_device)
                    {
                        if (change_ip_back)
                        {
                            // The device returns to this.address, which must be an IP, with the PC
                            // interface's mask.
                            if (!set_net(mac, IPAddress.Parse(this.address), tasks.Devices[mac].ep_address_mask, tasks.Devices[mac].ep_address_ip, false))
                            {
                                SetInnerStatus(e_process_status.ErrorExecuted, Texts[515].Value);
                                throw new ApplicationException(Texts[515].Value);
                            }
                        }
                        if(change_ip_if_change)
                        {
                            if (!set_net(address_mac_if_change, address_ip_if_change, address_mask_if_change, tasks.Devices[mac].ep_address_ip, false))
                            {
                                SetInnerStatus(e_process_status.ErrorExecuted, Texts[515].Value);
                                throw new ApplicationException(Texts[515].Value);
                            }
                        }
                    }

                    // Waits in half-second steps, e.g. param_int 3000 gives six sleeps with
                    // Progress 16, 33, 50, 66, 83 and 100.
                    if (!from_device && net_restore_timeout > 0)
                    {
                        inner_status = e_process_status.WaitingReply;
                        step++; log.Write("-------- step=" + step.ToString().PadLeft(2, '0'), Log.eCategory.Multicomand);
                        counter = 0;
                        while (counter < net_restore_timeout)
                        {
                            Thread.Sleep(500);
                            counter += 500;
                            this.Progress = (byte)((float)counter / net_restore_timeout * 100);
                        }
                    }

                    this.Result = e_results.Ready;
                }
                catch (Exception ex)
                {
                    this.Result = e_results.Error;

                    // An HTTP 401 text in the description marks the failure critical, so a
                    // multicommand stops instead of retrying with the same credentials.
                    if (this.inner_status_description.Contains("(401)")) this.is_critical_error = true;

                    this.log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                }
                finally
                {
                    this.Status = e_task_status.Busy;
                    if (cmt != null) { cmt.StatusChanged -= new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged); cmt = null; }
                    this.Status = e_task_status.Finished;
                }
            }
        }


        /// <summary>
        /// Task Copy to sbs device
        /// </summary>
        /// <param name="parameters"></param>
        public void task_copy_sbs(object parameters)
        {
            #region Variables

            // Works like task_copy to a device, without a rescan. Every pair is sent with
            // ConfigManagerTools. Then, when address_ip_1 is set, address_ip_1 and address_mask_1
            // are written to the device's flash, and a fixed 60-second wait follows. Sources
            // always get Constants.path_debug_correction in front, and a * destination reserves a
            // numbered settings XML.
            this.Status = e_task_status.Ready;
            
            ConfigManagerTools cmt = null;
            CommParameters cp = null;                                

            e_data_type data_type = e_data_type.NONE;

            int eth_param = -1;

            int counter = this.parameters.Length / 2;
            names[] file_names = new names[counter];
            // Fixed 60 seconds, unlike task_copy, which uses param_int.
            int net_restore_timeout = 60000;

            PhysicalAddress address_mac_if_change = null;
            IPAddress address_ip_if_change = null;
            IPAddress address_mask_if_change = null;

            #endregion

            if (counter > 0)
            {
                try
                {
                    #region Parse parameters
                    this.Status = e_task_status.Process;

                    for (int i = 0; i < this.parameters.Length; i++)
                    {
                        if (i % 2 == 0)
                        {
                            file_names[i / 2].source = this.parameters[i].Replace("ftp:/", "");
                        }
                        else
                        {
                            file_names[i / 2].destination = this.parameters[i].Replace("ftp:/", "");
                            if (file_names[i / 2].destination == "*")
                            {
                                // data_type is always NONE here, so a * destination is a numbered
                                // settings XML.
                                file_names[i / 2].destination = GetFileName(data_type);
                            }
                        }
                    }
                    #endregion

                    cmt = new ConfigManagerTools(this.Texts, this.log);
                    cmt.StatusChanged += new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged);

                    #region Check connected device
                    PhysicalAddress mac = PhysicalAddress.Parse(address_mac_0);
                    if (mac == null)
                    {
                        SetInnerStatus(e_process_status.ErrorExecuted, Texts[510].Value);
                        throw new ApplicationException(Texts[510].Value);
                    }
                    if (!tasks.Devices.ContainsKey(mac)) { SetInnerStatus(e_process_status.ErrorExecuted, Texts[510].Value); throw new ApplicationException(Texts[510].Value); }
                    if (tasks.Devices[mac].free_address_ip == null)
                    {
                        SetInnerStatus(e_process_status.ErrorExecuted, Texts[525].Value);
                        throw new ApplicationException(Texts[525].Value);
                    }
                    
                    if (disposing) return;
                    #endregion

                    #region Set same network ip address
                    if (set_net(mac, tasks.Devices[mac].free_address_ip, tasks.Devices[mac].ep_address_mask, tasks.Devices[mac].ep_address_ip, false))
                    {
                        if (((Device8xx)tasks.Devices[mac]).card == e_cards.TK885 && !((Device8xx)tasks.Devices[mac]).is_bonding)
                        {
                            eth_param = ((Device8xx)tasks.Devices[mac]).address_mac.Equals(((Device8xx)tasks.Devices[mac]).address_mac_0) ? 1 : 0;
                            switch (eth_param)
                            {
                                case 0: address_mac_if_change = ((Device8xx)tasks.Devices[mac]).address_mac_0;
                                    address_ip_if_change = ((Device8xx)tasks.Devices[mac]).address_ip_0;
                                    address_mask_if_change = ((Device8xx)tasks.Devices[mac]).address_mask_0;
                                    break;
                                case 1: address_mac_if_change = ((Device8xx)tasks.Devices[mac]).address_mac_1;
                                    address_ip_if_change = ((Device8xx)tasks.Devices[mac]).address_ip_1;
                                    address_mask_if_change = ((Device8xx)tasks.Devices[mac]).address_mask_1;
                                    break;
                            }
                            if ((address_mask_if_change.Address & address_ip_if_change.Address) == (address_mask_if_change.Address & tasks.Devices[mac].free_address_ip.Address))
                                if (set_net(address_mac_if_change, IPAddress.Any, IPAddress.Any, tasks.Devices[mac].ep_address_ip, false)) { }
                                else { SetInnerStatus(e_process_status.ErrorExecuted, Texts[515].Value); throw new ApplicationException(Texts[515].Value); }
                        }
                    }
                    else
                    {
                        SetInnerStatus(e_process_status.ErrorExecuted, Texts[515].Value);
                        throw new ApplicationException(Texts[515].Value);
                    }
                    #endregion

                    #region Check Card Type
                    if (((Device8xx)tasks.Devices[mac]).card != card)
                    {
                        SetInnerStatus(e_process_status.ErrorExecuted, Texts[523].Value);
                        throw new ApplicationException(Texts[523].Value);
                    }
                    #endregion

                    for (int i = 0; i < file_names.Length; i++)
                    {
                        #region Copy files to sbs device
                        if (disposing) return;
                        step++;

                        file_names[i].source = Constants.path_debug_correction + file_names[i].source;

                        cp = new CommParametersFTP(this.card,
                            file_names[i].source, file_names[i].destination,
                            this.transport_protocol,
                            tasks.Devices[mac].ep_address_ip,
                            tasks.Devices[mac].free_address_ip,
                            user, password, user_alt, password_alt);

                        cmt.DownloadData(this, cp, data_type);
                        #endregion
                    }
                    #region Set old ip
                    if (disposing) return;
                    step++;

                    // Written to flash with to_flash true; a missing or mismatched reply throws
                    // Texts[515].
                    if (this.address_ip_1 != "")
                    {
                        if (!set_net(mac, IPAddress.Parse(this.address_ip_1), IPAddress.Parse(this.address_mask_1), tasks.Devices[mac].ep_address_ip, true))
                        {
                            SetInnerStatus(e_process_status.ErrorExecuted, Texts[515].Value);
                            throw new ApplicationException(Texts[515].Value);
                        }                        
                    }
                    #endregion

                    if (net_restore_timeout > 0)
                    {
                        inner_status = e_process_status.WaitingReply;
                        step++;
                        counter = 0;
                        // 120 half-second sleeps. One sleep is under one percent of 60000 ms, so
                        // Progress first shows 1 after one second and reaches 100 at the end.
                        while (counter < net_restore_timeout)
                        {
                            Thread.Sleep(500);
                            counter += 500;
                            this.Progress = (byte)((float)counter / net_restore_timeout * 100);
                        }
                    }

                    this.Result = e_results.Ready;
                }
                catch (Exception ex)
                {
                    this.Result = e_results.Error;                  
                    this.log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                }
                finally
                {
                    this.Status = e_task_status.Busy;
                    if (cmt != null) { cmt.StatusChanged -= new ConfigManagerTools.OnStatusChanged(cmt_StatusChanged); cmt = null; }
                    this.Status = e_task_status.Finished;
                }
            }
        }

        /// <summary>
        /// Task Compare Targer Settings With XML File
        /// </summary>
        /// <param name="parameters"></param>
        public void task_compare(object parameters)
        {
            // Compares the XML file_name_1 with the file named by address through XMLComparer,
            // passing export_parameter. Both must be non-blank; otherwise nothing runs and Status
            // stays Ready.
            XMLComparer xmlc = null;

            this.Status = e_task_status.Ready;
            if (file_name_1.Trim().Length > 0 && address.Trim().Length > 0)
            {
                try
                {
                    this.Status = e_task_status.Process;
                    step++;
                    xmlc = new XMLComparer(Constants.path_debug_correction + file_name_1, Constants.path_debug_correction + address, this, Texts, log);
                    xmlc.StatusChanged += new XMLComparer.OnStatusChanged(cmt_StatusChanged);

                    this.Status = e_task_status.Process;
                    if(disposing) return;
                    xmlc.Compare(export_parameter);
                    this.Result = e_results.Ready;
                }
                catch (Exception ex)
                {
                    SetInnerStatus(e_process_status.ErrorExecuted, ex.Message); 
                    this.Result = e_results.Error;
                    this.log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                }
                finally
                {
                    this.Status = e_task_status.Busy;
                    if (xmlc != null) { xmlc = null; }
                    this.Status = e_task_status.Finished;
                }
            }
        }


        /// <summary>
        /// Task Export
        /// </summary>
        /// <param name="parameters"></param>
        public void task_export(object parameters)
        {
            // Exports the XML file_name_1 to a spreadsheet through XMLToExcelExportImport in
            // export_mode, with address as the second argument. A blank file_name_1 does nothing
            // and leaves Status Ready.
            XMLToExcelExportImport xxeei = null;

            this.Status = e_task_status.Ready;
            if (file_name_1.Trim().Length > 0)
            {
                if (disposing) return;

                try
                {
                    xxeei = new XMLToExcelExportImport(e_xml_to_excel_modes.export, Constants.path_debug_correction + file_name_1, this, Texts, log);
                    xxeei.StatusChanged += new XMLToExcelExportImport.OnStatusChanged(cmt_StatusChanged);

                    this.Status = e_task_status.Process;
                    step++;
                    
                    if(disposing) return;
                    // When ExportToExcel returns false, Result is Error without any description in
                    // inner status.
                    if (!xxeei.ExportToExcel(this.export_mode, address)) { this.Result = e_results.Error; }
                    else
                    {
                        this.Result = e_results.Ready;
                    }
                }
                catch (Exception ex)
                {
                    SetInnerStatus(e_process_status.ErrorExecuted, ex.Message);
                    this.Result = e_results.Error;
                    this.log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                }
                finally
                {
                    this.Status = e_task_status.Busy;
                    if (xxeei != null) { xxeei.Dispose(); xxeei = null; }
                    this.Status = e_task_status.Finished;
                }
            }
        }

        /// <summary>
        /// Task Import
        /// </summary>
        /// <param name="parameters"></param>
        public void task_import(object parameters)
        {
            // Imports from the spreadsheet named by address. ExcelDevices reads a device list and
            // puts what GetDevicesFromExcel returns in file_name_1. ExcelSettings fills a newly
            // reserved settings XML using the first four parameters, then strips bytes before its
            // declaration.
            XMLToExcelExportImport xxeei = null;

            this.Status = e_task_status.Ready;
            file_name_2 = address;
            // A placeholder so the blank check below passes; the real value comes from
            // GetDevicesFromExcel.
            if (export_mode == e_export_modes.ExcelDevices) { file_name_1 = "dummy"; }
            if (export_mode == e_export_modes.ExcelSettings) { file_name_1 = GetFileName(e_data_type.NONE); }

            if (file_name_1.Trim().Length > 0)
            {
                try
                {
                    this.step++;
                    if (disposing) return;
                    if (export_mode == e_export_modes.ExcelDevices)
                    {
                        xxeei = new XMLToExcelExportImport(e_xml_to_excel_modes.import_xml, Constants.path_debug_correction + file_name_2, this, Texts, log);
                        xxeei.StatusChanged += new XMLToExcelExportImport.OnStatusChanged(cmt_StatusChanged);
                        this.Status = e_task_status.Process;
                        file_name_1 = xxeei.GetDevicesFromExcel(export_parameter);
                    	this.Result = e_results.Ready;
                    }
                    else
                    {
                        xxeei = new XMLToExcelExportImport(e_xml_to_excel_modes.import_excel, Constants.path_debug_correction + file_name_2, this, Texts, log);
                        xxeei.StatusChanged += new XMLToExcelExportImport.OnStatusChanged(cmt_StatusChanged);

                        this.Status = e_task_status.Process;
                        
                        xxeei.ImportFromExcel(this.export_mode, Constants.path_debug_correction + file_name_1, 
                            this.Parameters[0], this.Parameters[1], this.Parameters[2], this.Parameters[3]);
                        if (export_mode == e_export_modes.ExcelSettings)
                        {
                            this.CheckFileXML(Constants.path_debug_correction + file_name_1);
                        }
                        this.Result = e_results.Ready;
                    }
                }
                catch (Exception ex)
                {
                    this.Result = e_results.Error;
                    this.log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                }
                finally
                {
                    this.Status = e_task_status.Busy;
                    if (xxeei != null) { xxeei.Dispose(); xxeei = null; }
                    this.Status = e_task_status.Finished;
                }
            }
        }

        /// <summary>
        /// True only when both arrays have the same length and equal bytes; two empty arrays count
        /// as equal.
        /// </summary>
        private bool BytesEquals(byte[] b1, byte[] b2)
        {
            bool result = false;
            if (b1.Length == b2.Length)
            {
                result = true;
                for (int i = 0; i < b1.Length; i++) if (b1[i] != b2[i]) { result = false; break; }
            }

            return result;
        }

        /// <summary>
        /// Broadcasts a discovery request for the current card type on every local IPv4 interface,
        /// listens for 8 seconds, and rebuilds tasks.Devices from the replies, keeping the first
        /// reply per MAC. It runs on its own thread when another job starts it, or inline inside a
        /// multicommand. It sets Mre when done.
        /// </summary>
        public void task_scan_devices(object parameters)
        {
            // IsDetecting keeps DetectDevices from starting a second scan. status is written to
            // the field directly, so no start time is stamped, and Status is never set to Finished
            // here.
            tasks.Devices.IsDetecting = true;
            this.status = e_task_status.Process;
            inner_status = e_process_status.Detecting;

            IPs ips = null;
            byte[] response = new byte[1500];
            byte[] buffer_req = null;
            int timeout = 8000;
            int timeout_tmp = 0;
            int time_start = 0;
            string str_param = "";
            int send_tryes = 4;
            int send_count = 0;
            int send_period = 1000;
            int send_timeout = 0;
            List<dev_response> responses = new List<dev_response>();
            
            try
            {
                // The table stays empty until results are added after listening, so lookups by
                // other jobs find nothing meanwhile.
                tasks.Devices.Clear();

                ips = new IPs();
                if (!ips.InterfacesSettingsValid)
                {
                    SetInnerStatus(e_process_status.ErrorExecuted, Texts[526].Value + ips.InvalidInterfaces);
                    this.is_critical_error = true;
                    throw new ApplicationException(Texts[526].Value + ips.InvalidInterfaces);
                }

                // TK400 gets a text request with the broadcast MAC FF-FF-FF-FF-FF-FF in its last 6
                // bytes, while 8xx and TK601L cards get cmd=discover. Any other card leaves
                // buffer_req null, the Length test below throws, and the scan ends as Error.
                switch (this.card)
                {
                    case e_cards.TK400: str_param = "???MAC&IPIDENTIFICATION";
                        PhysicalAddress mac100 = PhysicalAddress.Parse("FFFFFFFFFFFF");
                        buffer_req = new byte[str_param.Length + 6];
                        Array.Copy(Encoding.ASCII.GetBytes(str_param), buffer_req, str_param.Length);
                        Array.Copy(mac100.GetAddressBytes(), 0, buffer_req, buffer_req.Length - 6, 6);                        
                        break;

                    case e_cards.TK860:
                    case e_cards.TK885:
                    case e_cards.TK601L:
                    case e_cards.TK8851:
                        str_param = "cmd=discover";
                        buffer_req = new byte[str_param.Length];
                        Array.Copy(Encoding.ASCII.GetBytes(str_param), buffer_req, str_param.Length);
                        break;
                }

                if (buffer_req.Length > 0)
                {
                    ips.SocketsOpen();
                    ips.SocketsSend(buffer_req);

                    while (timeout_tmp < timeout)
                    {
                        time_start = Environment.TickCount;
                        try
                        {
                            ArrayList ar = ips.Sockets;
                            System.Net.Sockets.Socket.Select(ar, null, null, 10);
                            if (ar.Count > 0)
                            {
                                EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                                for (int i = 0; i < ar.Count; i++)
                                {
                                    int b_len = ((System.Net.Sockets.Socket)ar[i]).ReceiveFrom(response, ref ep);
                                    IP ip_local = ips.GetInterface((IPEndPoint)((System.Net.Sockets.Socket)ar[i]).LocalEndPoint);                                   
                                    dev_response dr = new dev_response((IPEndPoint)ep, ip_local, b_len);
                                    Array.Copy(response, dr.Response, dr.ResponseLength);
                                    // The sockets listen on the port they broadcast to, so the PC
                                    // receives its own request; an exact copy of it is dropped.
                                    if (!BytesEquals(dr.Response, buffer_req))
                                    {
                                        responses.Add(dr);
                                    }
                                }

                            }
                        }
                        catch (Exception ex) { }
                        timeout_tmp += Environment.TickCount - time_start;
                        // Up to three resends follow the first send, each after more than 1000 ms
                        // of listening since the last, i.e. at about 1, 2 and 3 seconds into the
                        // 8-second window.
                        if (send_count < send_tryes - 1 && timeout_tmp - send_timeout > send_period)
                        {
                            ips.SocketsSend(buffer_req);
                            send_timeout = timeout_tmp;
                            send_count++;
                        }

                        // Progress is the elapsed share of the 8 seconds, e.g. 50 after 4 seconds.
                        this.Progress = (byte)Math.Round((double)timeout_tmp / timeout * 100, 0);
                    }                        
                }
                ips.SocketsClose();
                
                string bufstr="";
                for (int i = 0; i < responses.Count; i++)
                {
                    switch (this.card)
                    {
                        case e_cards.TK400:
                            string str_node = "unknown";
                            string str_net_0 = "unknown";
                            string str_net_1 = "unknown";

                            // A TK400 reply counts only when it is longer than 25 bytes and bytes
                            // 7 to 24 read IPIDENTIFICATIONOK; the MAC follows at bytes 25 to 30.
                            if (responses[i].Response.Length > 25 && Encoding.ASCII.GetString(responses[i].Response, 7, 18) == "IPIDENTIFICATIONOK")
                            {
                                byte[] field = new byte[6];
                                Array.Copy(responses[i].Response, 25, field, 0, 6);
                                PhysicalAddress mac = new PhysicalAddress(field);
                                field = new byte[3];
                                Array.Copy(responses[i].Response, 0, field, 0, 3);
                                string protocol_code = Encoding.ASCII.GetString(field);
                                // The protocol code is bytes 0 to 2, and the version is bytes 71
                                // and 72, high byte first. For the one code and version tested
                                // below, the fields from 130 on sit 20 bytes later.
                                short protocol_version = (short)((responses[i].Response[71] << 8) + responses[i].Response[72]);

                                int shift = 0;
                                if (protocol_code == "CSO" && protocol_version == 143) { shift = 20; }

                                // The node text joins two bytes padded to two digits, e.g. 3 and 7
                                // give 03.07. The net texts are built the same way, and 255 with
                                // 255 reads as unknown.
                                str_node = responses[i].Response[150 + shift].ToString().PadLeft(2, '0') + "." + responses[i].Response[151 + shift].ToString().PadLeft(2, '0');
                                
                                if (responses[i].ResponseLength >= 158 + shift)
                                {
                                    str_net_0 =
                                        responses[i].Response[154 + shift] == 255 && responses[i].Response[155 + shift] == 255 ?
                                        "unknown" : responses[i].Response[154 + shift].ToString().PadLeft(2, '0') + "." + responses[i].Response[155 + shift].ToString().PadLeft(2, '0');
                                    str_net_1 =
                                        responses[i].Response[156 + shift] == 255 && responses[i].Response[157 + shift] == 255 ?
                                        "unknown" : responses[i].Response[156 + shift].ToString().PadLeft(2, '0') + "." + responses[i].Response[157 + shift].ToString().PadLeft(2, '0');
                                }

                                // Address, mask and gateway are four bytes each, at 130, 134 and
                                // 138 plus shift.
                                field = new byte[4];
                                Array.Copy(responses[i].Response, 130 + shift, field, 0, 4);
                                IPAddress ipaddr = new IPAddress(field);
                                Array.Copy(responses[i].Response, 134 + shift, field, 0, 4);
                                IPAddress ipmask = new IPAddress(field);
                                Array.Copy(responses[i].Response, 138 + shift, field, 0, 4);
                                IPAddress ipgate = new IPAddress(field);

                                // 39 bytes from byte 31 form the description, with zero bytes
                                // turned into spaces. The IED name is 16 bytes at 158 plus shift,
                                // when the reply is long enough.
                                field = new byte[39];
                                Array.Copy(responses[i].Response, 31, field, 0, field.Length);
                                for (int j = 0; j < field.Length; j++)
                                {
                                    if (field[j] == 0) field[j] = 32;
                                }
                                string description = Encoding.ASCII.GetString(field);
                                string iedname = "unknown";
                                string bondingmode = "";
                                if (responses[i].Response.Length - (158 + shift) >= 16)
                                {
                                    field = new byte[16];
                                    Array.Copy(responses[i].Response, 158 + shift, field, 0, field.Length);
                                    for (int j = 0; j < field.Length; j++)
                                    {
                                        if (field[j] == 0) field[j] = 32;
                                    }
                                    iedname = Encoding.ASCII.GetString(field);
                                }
                                // The first reply per MAC wins; the entry also keeps the PC
                                // interface it arrived on.
                                if (!tasks.Devices.ContainsKey(mac))
                                {
                                    tasks.Devices.Add(mac,
                                        new Device(mac, ipaddr, ipmask, ipgate,
                                        responses[i].InterfaceInfos.Ip, responses[i].InterfaceInfos.Mask, responses[i].InterfaceInfos.Gate,
                                        protocol_code, str_node, str_net_0, str_net_1, description, iedname, bondingmode));
                                }
                            }
                            break;
                        case e_cards.TK860:
                            // 8xx replies are text. Bytes become chars one to one, and the reply
                            // must carry the HW_SERIAL line for this card type.
                            char[] respCharArr = new char[responses[i].Response.Length];
                            responses[i].Response.CopyTo(respCharArr, 0);
                            bufstr = new string(respCharArr);
                            if (bufstr != null && bufstr.Length > 11 && bufstr.Contains("HW_SERIAL: TQM860"))
                            {
                                string[] str_lines = bufstr.Split(new char[] { '\n' });
                                // Device8xx reads the reply line by line. The ep_ fields record
                                // the PC interface that received it, which later set_net calls
                                // bind to.
                                Device8xx dev = new Device8xx(str_lines);
                                dev.ep_address_ip = responses[i].InterfaceInfos.Ip;
                                dev.ep_address_mask = responses[i].InterfaceInfos.Mask;
                                dev.ep_address_gate = responses[i].InterfaceInfos.Gate;
                                if (!tasks.Devices.ContainsKey(dev.address_mac))
                                {
                                    tasks.Devices.Add(dev.address_mac, dev);
                                }
                            }
                            break;
                        case e_cards.TK885:
                            respCharArr = new char[responses[i].Response.Length];
                            responses[i].Response.CopyTo(respCharArr, 0);
                            bufstr = new string(respCharArr);
                            // TK885 and TK8851 share a HW_SERIAL value and are told apart by the
                            // RAMDISK_DEVICE line.
                            if (bufstr != null && bufstr.Length > 11 && (bufstr.Contains("HW_SERIAL: TQM885") && bufstr.Contains("RAMDISK_DEVICE: TK885\n")))
                            {
                                string[] str_lines = bufstr.Split(new char[] { '\n' });
                                Device8xx dev = new Device8xx(str_lines);
                                dev.ep_address_ip = responses[i].InterfaceInfos.Ip;
                                dev.ep_address_mask = responses[i].InterfaceInfos.Mask;
                                dev.ep_address_gate = responses[i].InterfaceInfos.Gate;
                                if (!tasks.Devices.ContainsKey(dev.address_mac))
                                {
                                    tasks.Devices.Add(dev.address_mac, dev);
                                }                                
                            }
                            break;
                        case e_cards.TK8851:
                            respCharArr = new char[responses[i].Response.Length];
                            responses[i].Response.CopyTo(respCharArr, 0);
                            bufstr = new string(respCharArr);
                            if (bufstr != null && bufstr.Length > 11 && (bufstr.Contains("HW_SERIAL: TQM885") && bufstr.Contains("RAMDISK_DEVICE: TK885-1")))
                            {
                                string[] str_lines = bufstr.Split(new char[] { '\n' });
                                Device8xx dev = new Device8xx(str_lines);
                                dev.ep_address_ip = responses[i].InterfaceInfos.Ip;
                                dev.ep_address_mask = responses[i].InterfaceInfos.Mask;
                                dev.ep_address_gate = responses[i].InterfaceInfos.Gate;
                                if (!tasks.Devices.ContainsKey(dev.address_mac))
                                {
                                    tasks.Devices.Add(dev.address_mac, dev);
                                }
                            }
                            break;
                        case e_cards.TK601L:
                            respCharArr = new char[responses[i].Response.Length];
                            responses[i].Response.CopyTo(respCharArr, 0);
                            bufstr = new string(respCharArr);
                            // TK601L accepts any HW_SERIAL starting with TQM8.
                            if (bufstr != null && bufstr.Length > 11 && bufstr.Contains("HW_SERIAL: TQM8"))
                            {
                                string[] str_lines = bufstr.Split(new char[] { '\n' });
                                Device8xx dev = new Device8xx(str_lines);
                                dev.ep_address_ip = responses[i].InterfaceInfos.Ip;
                                dev.ep_address_mask = responses[i].InterfaceInfos.Mask;
                                dev.ep_address_gate = responses[i].InterfaceInfos.Gate;
                                if (!tasks.Devices.ContainsKey(dev.address_mac))
                                {
                                    tasks.Devices.Add(dev.address_mac, dev);
                                }
                            }
                            break;
                    }
                }
                inner_status = e_process_status.Completed;
                this.Result = e_results.Ready;
            }
            catch (Exception ex) 
            {
                this.Result = e_results.Error;
                string err = ex.Message;
                // Inner exception messages are appended line by line, so the status shows the
                // whole chain; the log gets only the innermost message.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                    err += "\n" + ex.Message;
                }
                SetInnerStatus(e_process_status.ErrorExecuted, err);
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                // Mre is set even on failure, so jobs waiting for the scan can go on.
                tasks.Devices.IsDetecting = false;
                tasks.Devices.Mre.Set();

                if (ips != null) { ips.SocketsClose(); ips.Clear(); ips = null; }
            }
        }

        /// <summary>
        /// Task Get Devices
        /// </summary>
        /// <param name="parameters"></param>
        public void task_get_devices(object parameters)
        {
            this.Status = e_task_status.Ready;
            inner_status = e_process_status.Preparing;

            Thread task = null;

            try
            {
                this.Status = e_task_status.Process;
                inner_status = e_process_status.Detecting;

                if ((tasks.Devices.IsEmpty && !tasks.Devices.DetectionExecuted || this.force) && !tasks.Devices.IsDetecting)
                {
                    this.step++;
                    task = new Thread(task_scan_devices);
                    tasks.Devices.Mre.Reset();
                    task.Start(this);
                }
                else
                {
                    inner_status = e_process_status.Completed;
                    this.Result = e_results.Ready;
                }
                tasks.Devices.Mre.WaitOne();
            }
            catch (Exception ex)
            {
                inner_status = e_process_status.ErrorExecuted;
                this.Result = e_results.Error;
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;
                this.Status = e_task_status.Finished;
            }
        }

        #endregion

        #region Task Set Net

        bool set_net(PhysicalAddress mac, IPAddress ip, IPAddress mask, IPAddress ip_loc, bool to_flash)
        {
            byte[] b = new byte[10000];
            byte[] mac_bytes = null;
            byte[] b_send = null;
            string hwaddr = "";
            string iface = "";
            string str_param = "";
            int timeout = 1000;
            int iterator = 10;
            bool answered = false;

            System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            System.Net.IPEndPoint ep_remote = new IPEndPoint(IPAddress.Broadcast, Constants.nboot_remote_port);

            System.Random rnd = new System.Random();
            try
            {
                int request_id = rnd.Next(Int32.MinValue, Int32.MaxValue);
                str_param = "cmd=set_net&request_id=" + request_id;

                mac_bytes = mac.GetAddressBytes();
                for (int i = 0; i < mac_bytes.Length; i++)
                {
                    if (i == 0) str_param += "&hwaddr="; else if (i < mac_bytes.Length) hwaddr += ":";
                    hwaddr += mac_bytes[i].ToString("X2");
                }
                str_param += hwaddr;
                for (int i = mac_bytes.Length - 1; i >= 0; i--)
                {
                    if (i == (mac_bytes.Length - 1)) str_param += "&hwaddrrev="; else if (i >= 0) str_param += ":";
                    str_param += mac_bytes[i].ToString("X2");
                }
                str_param += "&ip=" + ip.ToString();
                str_param += "&mask=" + mask.ToString();
                if(to_flash) str_param += "&toflash=1"; else if(multicommand == "") str_param += "&restore_timeout=600";

                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);
                IPEndPoint ep_local = new IPEndPoint(ip_loc, 0);
                socket.Bind(ep_local);
                socket.ReceiveTimeout = timeout;
                iterator = 10000 / timeout;
                b_send = System.Text.Encoding.UTF8.GetBytes(str_param);
                int bytes_len = 0;
                for (int i = 0; i < iterator; i++)
                {
                    socket.SendTo(b_send, ep_remote);
                    bytes_len = 0;
                    socket.Blocking = true;
                    try
                    {
                        bytes_len = socket.Receive(b);
                    }
                    catch (Exception ex) { }
                    if (bytes_len > 0)
                    {
                        string str = System.Text.Encoding.UTF8.GetString(b, 0, bytes_len);
                        MessageParameters mp = new MessageParameters(str);
                        if (mp["IFACE0_HWADDR"].value == hwaddr) iface = "IFACE0";
                        else if (mp["IFACE1_HWADDR"].value == hwaddr) iface = "IFACE1";
                        else if (mp["IFACE2_HWADDR"].value == hwaddr) iface = "IFACE2";
                        else return false;
                        if (mp[iface + "_HWADDR"].value == hwaddr && (!mp.ContainsKey("REQUEST_ID") || (mp.ContainsKey("REQUEST_ID") && mp["REQUEST_ID"].value == request_id.ToString())))
                        {
                            string key = iface + "_IP";
                            if (!mp.ContainsKey(key) || !((mp[key].value == "" ? "0.0.0.0" : mp[key].value) == ip.ToString())) return false;
                            key = iface + "_MASK";
                            if (!mp.ContainsKey(key) || !((mp[key].value == "" ? "0.0.0.0" : mp[key].value) == mask.ToString())) return false;
                            answered = true;
                            break;
                        }
                    }
                }               
            }
            catch (Exception ex) { log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error); return false; }
            finally 
            {
                socket.Close();
                if (!ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.None) && !ip.Equals(IPAddress.Broadcast))
                    IP.RemoveARPRecord(ip);
            }

            return answered; 
        }

        /// <summary>
        /// Task Set Net
        /// </summary>
        /// <param name="parameters"></param>
        public void task_set_net(object parameters)
        {
            this.Result = e_results.Ready;
            this.Status = e_task_status.Ready;
            inner_status = e_process_status.Preparing;

            bool bonding_changed = false;
            bool net_changed = false;

            string str_param = "";
            PhysicalAddress mac = null;
            PhysicalAddress mac0 = null;
            PhysicalAddress mac1 = null;

            IPAddress ip = null;

            int bytes_len = 0;
            int send_total = 10;
            byte progress = 10;
            int timeout = 1000;


            System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            System.Net.IPEndPoint ep_remote = new IPEndPoint(IPAddress.Broadcast, Constants.nboot_remote_port);
            byte[] b = new byte[10000];
            byte[] b_mac = null;
            byte[] b_send = null;
            string str_mac_display = "";
            e_adress_bonding bonding = e_adress_bonding.NONE;

            try
            {

                this.Status = e_task_status.Process;
                inner_status = e_process_status.Downloading;
                this.step++;

                System.Random rnd = new System.Random();
                int request_id = rnd.Next(Int32.MinValue, Int32.MaxValue);
                str_param = "cmd=set_net&request_id=" + request_id;

                mac = PhysicalAddress.Parse(address_mac.Replace(":", ""));
                mac0 = PhysicalAddress.Parse(address_mac_0.Replace(":", ""));
                this.card = ((Device8xx)tasks.Devices[mac]).card;
                int bondings = 1;
                if (this.card == e_cards.TK885 && this.address_bonding == e_adress_bonding.NONE)
                {
                    bondings = 2;
                    mac1 = PhysicalAddress.Parse(address_mac_1.Replace(":", ""));
                }

                bonding = ((Device8xx)tasks.Devices[mac]).eth_bonding;
                bonding_changed = !(((Device8xx)tasks.Devices[mac]).eth_bonding == this.address_bonding);

                if (!net_changed && bonding_changed) net_changed = true;
                if (!net_changed) if (!((Device8xx)tasks.Devices[mac]).address_ip_0.Equals(IPAddress.Parse(address_ip_0))) net_changed = true;
                if (!net_changed) if (!((Device8xx)tasks.Devices[mac]).address_mask_0.Equals(IPAddress.Parse(address_mask_0))) net_changed = true;
                if (!net_changed) if (!((Device8xx)tasks.Devices[mac]).address_gate.Equals(IPAddress.Parse(address_gate_0))) net_changed = true;

                if (!net_changed) if (((Device8xx)tasks.Devices[mac]).address_mac_1 != null) if (!((Device8xx)tasks.Devices[mac]).address_ip_1.Equals(IPAddress.Parse(address_ip_1))) net_changed = true;
                if (!net_changed) if (((Device8xx)tasks.Devices[mac]).address_mac_1 != null) if (!((Device8xx)tasks.Devices[mac]).address_mask_1.Equals(IPAddress.Parse(address_mask_1))) net_changed = true;
                if (!net_changed) if (((Device8xx)tasks.Devices[mac]).address_mac_1 != null) if (!((Device8xx)tasks.Devices[mac]).address_gate_1.Equals(IPAddress.Parse(address_gate_1))) net_changed = true;


                b_mac = mac0.GetAddressBytes();
                for (int i = 0; i < b_mac.Length; i++)
                {
                    if (i == 0) str_param += "&hwaddr="; else if (i < b_mac.Length) str_mac_display += ":";
                    str_mac_display += b_mac[i].ToString("X2");
                }
                str_param += str_mac_display;
                for (int i = b_mac.Length - 1; i >= 0; i--)
                {
                    if (i == (b_mac.Length - 1)) str_param += "&hwaddrrev="; else if (i >= 0) str_param += ":";
                    str_param += b_mac[i].ToString("X2");
                }
                ip = IPAddress.Parse(this.address_ip_0);
                str_param += "&ip=" + ip.ToString();
                ip = IPAddress.Parse(this.address_mask_0);
                str_param += "&mask=" + ip.ToString();
                ip = IPAddress.Parse(this.address_gate);
                str_param += "&defaultgw=" + ip.ToString();
                str_param += "&hostname=" + this.host_name.Replace(' ', '_');
                switch (this.address_bonding)
                {
                    case e_adress_bonding.NONE: 
                    case e_adress_bonding._0: str_param += "&bonding=" + ((byte)this.address_bonding).ToString(); break;
                    default: str_param += "&bonding=" + this.address_bonding.ToString().ToUpper(); break;
                }
                
                if (this.net_dev != "") str_param += "&netdev=" + this.net_dev;

                str_param += "&toflash=1";
                
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);
                IPEndPoint ep_local = new IPEndPoint(((Device8xx)tasks.Devices[mac]).ep_address_ip, 0);
                socket.Bind(ep_local);
                socket.ReceiveTimeout = timeout;
                send_total = 30000 / timeout;
                progress = (byte)((this.address_bonding == e_adress_bonding.NONE ? 50 : 100) / send_total);
                b_send = System.Text.Encoding.UTF8.GetBytes(str_param);
                for (int i = 0; i < send_total; i++)
                {
                    socket.SendTo(b_send, ep_remote);
                    bytes_len = 0;
                    try
                    {
                        bytes_len = socket.Receive(b);
                    }
                    catch (Exception ex) { }
                    this.Progress += progress;
                    if (bytes_len > 0)
                    {
                        string str = System.Text.Encoding.UTF8.GetString(b, 0, bytes_len);
                        MessageParameters mp = new MessageParameters(str);
                        if (mp["IFACE0_HWADDR"].value == str_mac_display && (!mp.ContainsKey("REQUEST_ID") || (mp.ContainsKey("REQUEST_ID") && mp["REQUEST_ID"].value == request_id.ToString())))
                        {
                            string key = "IFACE0_IP";
                            if (!mp.ContainsKey(key) || !(mp[key].value == this.address_ip_0)) throw new ApplicationException(Texts[515].Value);
                            key = "IFACE0_MASK";
                            if (!mp.ContainsKey(key) || !(mp[key].value == this.address_mask_0)) throw new ApplicationException(Texts[516].Value);
                            break;
                        }
                    }

                }
                if (bytes_len == 0) throw new ApplicationException(Texts[517].Value);


                ((Device8xx)tasks.Devices[mac]).eth_bonding = this.address_bonding;
                ((Device8xx)tasks.Devices[mac]).address_ip_0 = IPAddress.Parse(address_ip_0);
                ((Device8xx)tasks.Devices[mac]).address_mask_0 = IPAddress.Parse(address_mask_0);
                ((Device8xx)tasks.Devices[mac]).address_gate_0 = IPAddress.Parse(address_gate_0);
                ((Device8xx)tasks.Devices[mac]).address_ip = IPAddress.Parse(address_ip_0);
                ((Device8xx)tasks.Devices[mac]).address_mask = IPAddress.Parse(address_mask_0);
                ((Device8xx)tasks.Devices[mac]).address_gate = IPAddress.Parse(address_gate);

                if (!((Device8xx)tasks.Devices[mac]).is_bonding && bondings == 2)
                {
                    this.Progress = 50;
                    request_id = rnd.Next(Int32.MinValue, Int32.MaxValue);
                    str_param = "cmd=set_net&request_id=" + request_id;

                    b_mac = mac1.GetAddressBytes();
                    str_mac_display = "";
                    for (int i = 0; i < b_mac.Length; i++)
                    {
                        if (i == 0) str_param += "&hwaddr="; else if (i < b_mac.Length) str_mac_display += ":";
                        str_mac_display += b_mac[i].ToString("X2");
                    }
                    str_param += str_mac_display;
                    for (int i = b_mac.Length - 1; i >= 0; i--)
                    {
                        if (i == (b_mac.Length - 1)) str_param += "&hwaddrrev="; else if (i >= 0) str_param += ":";
                        str_param += b_mac[i].ToString("X2");
                    }
                    ip = IPAddress.Parse(this.address_ip_1);
                    str_param += "&ip=" + ip.ToString();
                    ip = IPAddress.Parse(this.address_mask_1);
                    str_param += "&mask=" + ip.ToString();
                    ip = IPAddress.Parse(this.address_gate_1);
                    str_param += "&defaultgw2=" + ip.ToString();
                    str_param += "&hostname=" + this.host_name;
                    str_param += "&toflash=1";
                    b_send = System.Text.Encoding.UTF8.GetBytes(str_param);
                    socket.ReceiveTimeout = 100;
                    while (true) { try { bytes_len = socket.Receive(b); } catch { break; } }
                    socket.ReceiveTimeout = 1000;
                    for (int i = 0; i < send_total; i++)
                    {
                        socket.SendTo(b_send, ep_remote);
                        bytes_len = 0;
                        try
                        {
                            bytes_len = socket.Receive(b);
                        }
                        catch (Exception ex) { }
                        this.Progress += progress;
                        if (bytes_len > 0)
                        {
                            string str = System.Text.Encoding.UTF8.GetString(b, 0, bytes_len);
                            MessageParameters mp = new MessageParameters(str);
                            byte ip_num = 1; if (bonding != e_adress_bonding.NONE) ip_num = 2;
                            if (mp["IFACE" + ip_num.ToString() + "_HWADDR"].value == str_mac_display && (!mp.ContainsKey("REQUEST_ID") || (mp.ContainsKey("REQUEST_ID") && mp["REQUEST_ID"].value == request_id.ToString())))
                            {
                                string key = "IFACE" + ip_num.ToString() + "_IP";
                                if (!mp.ContainsKey(key) || !(mp[key].value == this.address_ip_1)) throw new ApplicationException(Texts[518].Value);
                                key = "IFACE" + ip_num.ToString() + "_MASK";
                                if (!mp.ContainsKey(key) || !(mp[key].value == this.address_mask_1)) throw new ApplicationException(Texts[519].Value);
                                break;
                            }
                        }
                    }
                    if (bytes_len == 0) throw new ApplicationException(Texts[520].Value);
                    ((Device8xx)tasks.Devices[mac]).address_ip_1 = IPAddress.Parse(address_ip_1);
                    ((Device8xx)tasks.Devices[mac]).address_mask_1 = IPAddress.Parse(address_mask_1);
                    ((Device8xx)tasks.Devices[mac]).address_gate_1 = IPAddress.Parse(address_gate_1);
                }

                int counter = 0;

                this.step++;
                inner_status = e_process_status.WaitingReply;

                if (net_changed)
                {
                    str_param += "&reboot=1";
                    b_send = System.Text.Encoding.UTF8.GetBytes(str_param);
                    socket.SendTo(b_send, ep_remote);
                    counter = Math.Max(0, this.param_int);
                    if (counter > 0)
                    {
                        int elapsed = 0;
                        while (elapsed < counter)
                        {
                            Thread.Sleep(500);
                            elapsed += 500;
                            this.Progress = (byte)((float)elapsed / counter * 100);
                        }
                    }
                }

                inner_status = e_process_status.Completed;
            }
            catch (Exception ex)
            {
                inner_status = e_process_status.ErrorExecuted;
                this.InnerStatusDescription = ex.Message;
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error); 
            }
            finally
            {
                this.Status = e_task_status.Busy;

                if (socket != null) { socket.Close(); socket = null; }
                this.Status = e_task_status.Finished;
            }
        }

        /// <summary>
        /// Task Set Net - no mac
        /// </summary>
        /// <param name="parameters"></param>
        public void task_set_net_no_mac(object parameters)
        {
            this.Result = e_results.Ready;
            this.Status = e_task_status.Ready;
            inner_status = e_process_status.Preparing;

            bool bonding_changed = false;
            bool net_changed = false;

            string str_param = "";
            PhysicalAddress mac = null;

            IPAddress ip = null;

            int bytes_len = 0;
            int send_total = 10;
            byte progress = 10;
            int timeout = 1000;


            System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            System.Net.IPEndPoint ep_remote = new IPEndPoint(IPAddress.Broadcast, Constants.nboot_remote_port);
            byte[] b = new byte[10000];
            byte[] b_mac = null;
            byte[] b_send = null;
            string str_mac_display = "";
            Thread task = null;

            try
            {

                this.Status = e_task_status.Process;
                inner_status = e_process_status.Detecting;
                this.step++;

                #region Get Device Physical Address
                tasks.Devices.Mre.WaitOne();
                task = new Thread(task_scan_devices);
                tasks.Devices.Mre.Reset();
                task.Start(this);
                tasks.Devices.Mre.WaitOne();

                PhysicalAddress[] macs = new PhysicalAddress[tasks.Devices.Count];
                tasks.Devices.Keys.CopyTo(macs, 0);
                mac = null;
                for (int i = 0; i < macs.Length; i++)
                {
                    if (tasks.Devices[macs[i]].address_ip.ToString() == this.address_ip_0) { mac = macs[i]; break; } 
                }
                if (mac == null) { throw new ApplicationException(Texts[517].Value); }
                #endregion
                
                inner_status = e_process_status.Downloading;
                this.step++;

                System.Random rnd = new System.Random();
                int request_id = rnd.Next(Int32.MinValue, Int32.MaxValue);
                str_param = "cmd=set_net&request_id=" + request_id;

                bonding_changed = !(((Device8xx)tasks.Devices[mac]).eth_bonding == this.address_bonding);

                if (!net_changed && bonding_changed) net_changed = true;
                if (!net_changed) if (!((Device8xx)tasks.Devices[mac]).address_ip_0.Equals(IPAddress.Parse(address_ip_0))) net_changed = true;
                if (!net_changed) if (!((Device8xx)tasks.Devices[mac]).address_mask_0.Equals(IPAddress.Parse(address_mask_0))) net_changed = true;
                if (!net_changed) if (!((Device8xx)tasks.Devices[mac]).address_gate_0.Equals(IPAddress.Parse(address_gate_0))) net_changed = true;

                if (!net_changed) if (((Device8xx)tasks.Devices[mac]).address_mac_1 != null) if (!((Device8xx)tasks.Devices[mac]).address_ip_1.Equals(IPAddress.Parse(address_ip_1))) net_changed = true;
                if (!net_changed) if (((Device8xx)tasks.Devices[mac]).address_mac_1 != null) if (!((Device8xx)tasks.Devices[mac]).address_mask_1.Equals(IPAddress.Parse(address_mask_1))) net_changed = true;
                if (!net_changed) if (((Device8xx)tasks.Devices[mac]).address_mac_1 != null) if (!((Device8xx)tasks.Devices[mac]).address_gate_1.Equals(IPAddress.Parse(address_gate_1))) net_changed = true;

                b_mac = mac.GetAddressBytes();
                for (int i = 0; i < b_mac.Length; i++)
                {
                    if (i == 0) str_param += "&hwaddr="; else if (i < b_mac.Length) str_mac_display += ":";
                    str_mac_display += b_mac[i].ToString("X2");
                }
                str_param += str_mac_display;
                for (int i = b_mac.Length - 1; i >= 0; i--)
                {
                    if (i == (b_mac.Length - 1)) str_param += "&hwaddrrev="; else if (i >= 0) str_param += ":";
                    str_param += b_mac[i].ToString("X2");
                }
                ip = IPAddress.Parse(this.address_ip_1);
                str_param += "&ip=" + ip.ToString();
                ip = IPAddress.Parse(this.address_mask_1);
                str_param += "&mask=" + ip.ToString();
                ip = IPAddress.Parse(this.address_gate_1);
                str_param += "&defaultgw=" + ip.ToString();

                if (this.net_dev != "") str_param += "&netdev=" + this.net_dev;

                str_param += "&toflash=1";

                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);
                IPEndPoint ep_local = new IPEndPoint(((Device8xx)tasks.Devices[mac]).ep_address_ip, 0);
                socket.Bind(ep_local);
                socket.ReceiveTimeout = timeout;
                send_total = 30000 / timeout;
                progress = (byte)((this.address_bonding == e_adress_bonding.NONE ? 50 : 100) / send_total);
                b_send = System.Text.Encoding.UTF8.GetBytes(str_param);
                for (int i = 0; i < send_total; i++)
                {
                    socket.SendTo(b_send, ep_remote);
                    bytes_len = 0;
                    try
                    {
                        bytes_len = socket.Receive(b);
                    }
                    catch (Exception ex) { }
                    this.Progress += progress;
                    if (bytes_len > 0)
                    {
                        string str = System.Text.Encoding.UTF8.GetString(b, 0, bytes_len);
                        MessageParameters mp = new MessageParameters(str);
                        if (mp["IFACE0_HWADDR"].value == str_mac_display && (!mp.ContainsKey("REQUEST_ID") || (mp.ContainsKey("REQUEST_ID") && mp["REQUEST_ID"].value == request_id.ToString())))
                        {
                            string key = "IFACE0_IP";
                            if (!mp.ContainsKey(key) || !(mp[key].value == this.address_ip_1)) throw new ApplicationException(Texts[515].Value);
                            key = "IFACE0_MASK";
                            if (!mp.ContainsKey(key) || !(mp[key].value == this.address_mask_1)) throw new ApplicationException(Texts[516].Value);
                            break;
                        }
                    }

                }
                if (bytes_len == 0) throw new ApplicationException(Texts[517].Value);


                ((Device8xx)tasks.Devices[mac]).address_ip_0 = IPAddress.Parse(address_ip_1);
                ((Device8xx)tasks.Devices[mac]).address_mask_0 = IPAddress.Parse(address_mask_1);
                ((Device8xx)tasks.Devices[mac]).address_gate_0 = IPAddress.Parse(address_gate_1);
                ((Device8xx)tasks.Devices[mac]).address_ip = IPAddress.Parse(address_ip_1);
                ((Device8xx)tasks.Devices[mac]).address_mask = IPAddress.Parse(address_mask_1);
                ((Device8xx)tasks.Devices[mac]).address_gate = IPAddress.Parse(address_gate_1);

                inner_status = e_process_status.Completed;
            }
            catch (Exception ex)
            {
                inner_status = e_process_status.ErrorExecuted;
                this.InnerStatusDescription = ex.Message;
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;

                if (socket != null) { socket.Close(); socket = null; }

                this.Status = e_task_status.Finished;
            }
        }

        public void task_set_services(object parameters)
        {
            this.Result = e_results.Ready;
            this.Status = e_task_status.Ready;
            inner_status = e_process_status.Preparing;

            string str_param = "";
            PhysicalAddress mac = null;

            int bytes_len = 0;
            int send_total = 10;
            byte progress = 10;
            int timeout = 15000;


            System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            System.Net.IPEndPoint ep_remote = new IPEndPoint(IPAddress.Broadcast, Constants.nboot_remote_port);
            byte[] b = new byte[10000];
            byte[] b_mac = null;
            byte[] b_send = null;
            string str_mac_display = "";

            try
            {

                this.Status = e_task_status.Process;
                inner_status = e_process_status.Downloading;
                this.step++;

                System.Random rnd = new System.Random();
                int request_id = rnd.Next(Int32.MinValue, Int32.MaxValue);
                str_param = "cmd=set_services&request_id=" + request_id;

                mac = PhysicalAddress.Parse(address_mac.Replace(":", ""));

                this.card = ((Device8xx)tasks.Devices[mac]).card;

                b_mac = mac.GetAddressBytes();
                for (int i = 0; i < b_mac.Length; i++)
                {
                    if (i == 0) str_param += "&hwaddr="; else if (i < b_mac.Length) str_mac_display += ":";
                    str_mac_display += b_mac[i].ToString("X2");
                }
                str_param += str_mac_display;
                for (int i = b_mac.Length - 1; i >= 0; i--)
                {
                    if (i == (b_mac.Length - 1)) str_param += "&hwaddrrev="; else if (i >= 0) str_param += ":";
                    str_param += b_mac[i].ToString("X2");
                }

                str_param += "&www=" + (service_www ? "1" : "0");
                str_param += "&ssh=" + (service_ssh ? "1" : "0");
                str_param += "&unlock=" + (unlock_uboot ? "1" : "0");
                str_param += "&console=" + (unlock_console ? "1" : "0");

                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);
                IPEndPoint ep_local = new IPEndPoint(((Device8xx)tasks.Devices[mac]).ep_address_ip, 0);
                socket.Bind(ep_local);
                socket.ReceiveTimeout = timeout;
                send_total = 30000 / timeout;
                progress = (byte)(100 / send_total);
                b_send = System.Text.Encoding.UTF8.GetBytes(str_param);
                for (int i = 0; i < send_total; i++)
                {
                    socket.SendTo(b_send, ep_remote);
                    bytes_len = 0;
                    try
                    {
                        bytes_len = socket.Receive(b);
                    }
                    catch (Exception ex) { }
                    this.Progress += progress;
                    if (bytes_len > 0)
                    {
                        string str = System.Text.Encoding.UTF8.GetString(b, 0, bytes_len);
                        MessageParameters mp = new MessageParameters(str);
                        if (mp["IFACE0_HWADDR"].value == str_mac_display && (!mp.ContainsKey("REQUEST_ID") || (mp.ContainsKey("REQUEST_ID") && mp["REQUEST_ID"].value == request_id.ToString())))
                        {
                            string key = "WWW";
                            if (mp.ContainsKey(key) && mp[key].value != (service_www ? "1" : "0")) throw new ApplicationException(Texts[529].Value);
                            key = "SSH";
                            if (mp.ContainsKey(key) && mp[key].value != (service_ssh ? "1" : "0")) throw new ApplicationException(Texts[530].Value);
                            key = "UNLOCK";
                            if (mp.ContainsKey(key) && mp[key].value != (unlock_uboot ? "1" : "0")) throw new ApplicationException(Texts[531].Value);
                            key = "CONSOLE";
                            if (mp.ContainsKey(key) && mp[key].value != (unlock_console ? "1" : "0")) throw new ApplicationException(Texts[532].Value);
                            break;
                        }
                    }

                }
                if (bytes_len == 0) throw new ApplicationException(Texts[528].Value);

                ((Device8xx)tasks.Devices[mac]).service_www = this.service_www ? Device8xx.e_param_state.on : Device8xx.e_param_state.off;
                ((Device8xx)tasks.Devices[mac]).service_ssh = this.service_ssh ? Device8xx.e_param_state.on : Device8xx.e_param_state.off;
                ((Device8xx)tasks.Devices[mac]).unlock_uboot = this.unlock_uboot ? Device8xx.e_param_state.on : Device8xx.e_param_state.off;
                ((Device8xx)tasks.Devices[mac]).unlock_console = this.unlock_console ? Device8xx.e_param_state.on : Device8xx.e_param_state.off;

                inner_status = e_process_status.Completed;
            }
            catch (Exception ex)
            {
                inner_status = e_process_status.ErrorExecuted;
                this.InnerStatusDescription = ex.Message;
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;

                if (socket != null) { socket.Close(); socket = null; }
                this.Status = e_task_status.Finished;
            }
        }

        public void task_set_transport(object parameters)
        {
            this.Result = e_results.Ready;
            this.Status = e_task_status.Ready;
            inner_status = e_process_status.Preparing;

            string str_param = "";
            PhysicalAddress mac = null;

            int bytes_len = 0;
            int send_total = 10;
            byte progress = 10;
            int timeout = 15000;


            System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            System.Net.IPEndPoint ep_remote = new IPEndPoint(IPAddress.Broadcast, Constants.nboot_remote_port);
            byte[] b = new byte[10000];
            byte[] b_mac = null;
            byte[] b_send = null;
            string str_mac_display = "";

            try
            {

                this.Status = e_task_status.Process;
                inner_status = e_process_status.Downloading;
                this.step++;

                System.Random rnd = new System.Random();
                int request_id = rnd.Next(Int32.MinValue, Int32.MaxValue);
                str_param = "cmd=set_services&request_id=" + request_id;

                mac = PhysicalAddress.Parse(address_mac.Replace(":", ""));

                this.card = ((Device8xx)tasks.Devices[mac]).card;

                b_mac = mac.GetAddressBytes();
                for (int i = 0; i < b_mac.Length; i++)
                {
                    if (i == 0) str_param += "&hwaddr="; else if (i < b_mac.Length) str_mac_display += ":";
                    str_mac_display += b_mac[i].ToString("X2");
                }
                str_param += str_mac_display;
                for (int i = b_mac.Length - 1; i >= 0; i--)
                {
                    if (i == (b_mac.Length - 1)) str_param += "&hwaddrrev="; else if (i >= 0) str_param += ":";
                    str_param += b_mac[i].ToString("X2");
                }

                str_param += "&http=" + (transport_http ? "1" : "0");

                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, true);
                IPEndPoint ep_local = new IPEndPoint(((Device8xx)tasks.Devices[mac]).ep_address_ip, 0);
                socket.Bind(ep_local);
                socket.ReceiveTimeout = timeout;
                send_total = 30000 / timeout;
                progress = (byte)(100 / send_total);
                b_send = System.Text.Encoding.UTF8.GetBytes(str_param);
                for (int i = 0; i < send_total; i++)
                {
                    socket.SendTo(b_send, ep_remote);
                    bytes_len = 0;
                    try
                    {
                        bytes_len = socket.Receive(b);
                    }
                    catch (Exception ex) { }
                    this.Progress += progress;
                    if (bytes_len > 0)
                    {
                        string str = System.Text.Encoding.UTF8.GetString(b, 0, bytes_len);
                        MessageParameters mp = new MessageParameters(str);
                        if (mp["IFACE0_HWADDR"].value == str_mac_display && (!mp.ContainsKey("REQUEST_ID") || (mp.ContainsKey("REQUEST_ID") && mp["REQUEST_ID"].value == request_id.ToString())))
                        {
                            string key = "HTTP";
                            if (mp.ContainsKey(key) && mp[key].value != (transport_http ? "1" : "0")) throw new ApplicationException(Texts[533].Value);
                            break;
                        }
                    }

                }
                if (bytes_len == 0) throw new ApplicationException(Texts[534].Value);

                ((Device8xx)tasks.Devices[mac]).transport_http = this.transport_http ? Device8xx.e_param_state.on : Device8xx.e_param_state.off;

                inner_status = e_process_status.Completed;
            }
            catch (Exception ex)
            {
                inner_status = e_process_status.ErrorExecuted;
                this.InnerStatusDescription = ex.Message;
                log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
            }
            finally
            {
                this.Status = e_task_status.Busy;

                if (socket != null) { socket.Close(); socket = null; }
                this.Status = e_task_status.Finished;
            }
        }
        #endregion

        #region Comm Events

        /// <summary>
        /// ConfigManager Events hendler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="event_args"></param>
        private void cmt_StatusChanged(object sender, TaskStatusEventArgs event_args)
        {
            Task task = (Task)sender;

            if (event_args.ProgressUsed) task.Progress = event_args.Progress;
            task.SetInnerStatus(event_args.Status, event_args.Description);
            task.Step += event_args.StepDifference;
        }

        public string MessageStatusDvl(int index)
        {
            string str = index.ToString();
            string message = "&id_" + str + "=" + key.ToString();
            message += "&command_" + str + "=" + command.ToString();
            message += "&task_status_" + str + "=" + status.ToString();
            message += "&process_status_" + str + "=" + process_status_messages[inner_status];
            message += "&phase_" + str + "=" + phase;
            message += "&inner_status_" + str + "=" + inner_status_description;
            message += "&step_" + str + "=" + step.ToString();
            message += "&progress_" + str + "=" + progress.ToString();
            message += "&result_" + str + "=" + result.ToString();
            message += "&date_created_" + str + "=" + date_created.ToString("hh:mm:ss.fff");
            message += "&date_task_started_" + str + "=" + date_task_started.ToString("hh:mm:ss.fff");
            message += "&date_task_finished_" + str + "=" + date_task_finished.ToString("hh:mm:ss.fff");
            message += "&date_last_request_" + str + "=" + date_last_request.ToString("hh:mm:ss.fff");

            return message;
        }

        /// <summary>
        /// Доступ к значению состояния задчи для DVL-таблицы
        /// </summary>
        public string MessageStatus
        {
            get
            {
                try
                {
                    date_last_request = DateTime.Now;
                    string message = "";

                    message = "result=" + (status == e_task_status.Finished ? result.ToString() : e_results.Ready.ToString());
                    message += result == e_results.Error ? "&description=" + this.inner_status_description : "";
                    message += "&id=" + key.ToString();

                    if (status != e_task_status.NONE)
                    {
                        #region General parameters status
                        message += "&task_status=" + status.ToString();
                        if (multicommand == "" || is_critical_error) message += "&process_status=" + process_status_messages[inner_status];
                        else if (inner_status == e_process_status.ErrorExecuted || inner_status == e_process_status.ErrorRetries)
                                message += "&process_status=" + multicommand_descr;
                        else message += "&process_status=" + process_status_messages[inner_status];
                        message += "&phase=" + phase;
                        message += inner_status == e_process_status.ErrorExecuted ? "&process_description=" + inner_status_description : "";
                        message += "&step=" + this.step.ToString();
                        message += "&progress=" + this.progress.ToString();
                        message += "&hint_address=" + this.IsAddressHint.ToString();
                        if (this.IsAddressHint)
                        {
                            message += "&hint_address_remote=" + this.address_manual_remote;
                            message += "&hint_address_local=" + this.address_manual_local;
                        }
                        #endregion
                    }

                    switch (this.command)
                    {
                        case e_commands.Upload:
                        case e_commands.Download_all:
                        case e_commands.Download_firmware:
                        case e_commands.Download_settings:
                        case e_commands.ProcessApp:
                            break;
                        case e_commands.Upload_if_alive:
                            if (this.status == e_task_status.Finished && this.inner_status == e_process_status.Completed)
                            {
                                message += "&file_name=" + file_name_1.Replace('\\', '/');
                            }
                            break;
                        case e_commands.Copy:
                            if (this.status == e_task_status.Finished && this.inner_status == e_process_status.Completed)
                            {
                                message += "&file_name=" + file_name_1.Replace('\\', '/') + "&file_name0=" + file_name_1.Replace('\\', '/') + "&file_name1=" + file_name_2.Replace('\\', '/');
                            }
                            break;
                        case e_commands.Convert:
                            if (this.status == e_task_status.Finished && this.inner_status == e_process_status.Completed)
                            {
                                message += "&file_name=" + file_name_2.Replace('\\', '/');
                            }
                            break;                            
                        case e_commands.DetectDevices:
                            if (Status == e_task_status.Finished)
                            {
                                message += "&devices_count=" + tasks.Devices.Count + 
                                    "&" + tasks.Devices.Message;
                            }
                            break;
                        case e_commands.Import: 
                            if (this.export_mode == e_export_modes.ExcelSettings)
                            {
                                if (this.status == e_task_status.Finished && this.inner_status == e_process_status.Completed)
                                {
                                    message += "&file_name=" + file_name_1.Replace('\\', '/');
                                }
                            }
                            else if (this.export_mode == e_export_modes.ExcelDevices)
                            {
                                if (this.status == e_task_status.Finished)
                                {
                                    message += "&file_name=" + file_name_1;
                                }
                            }
                            break;
                        case e_commands.CompressToZip:
                            if (this.status == e_task_status.Finished && this.inner_status == e_process_status.Completed)
                            {
                                message += "&file_name=" + Uri.EscapeDataString(file_name_1.Replace('\\', '/'));
                            }
                            break;
                        case e_commands.ConvertSclToIcd:
                        case e_commands.ExportIcdFromIcdXml:
                        case e_commands.ExtractZip:
                            if (this.status == e_task_status.Finished)
                            {
                                message += "&xml_file_name=" + Uri.EscapeDataString(file_name_1.Replace('\\', '/'));
                                message += "&icd_file_name=" + Uri.EscapeDataString(file_name_2.Replace('\\', '/'));
                            }
                            break;
                        case e_commands.GetIedName:
                            if (this.status == e_task_status.Finished)
                            {
                                message += "&ied_name=" + this.file_name_1;
                            }
                            break;
                    }

                    return message;
                }
                catch (Exception ex)
                {
                    log.Write(MethodInfo.GetCurrentMethod().Name + " >> " + ex.Message, Log.eCategory.Error);
                    return "";
                }
            }
        }

        #endregion

        #region Destructor

        public void Dispose()
        {
            if (!this.disposing)
            {
                disposing = true;
                Thread.Sleep(100);
                if (thread != null) thread.Abort();

                Remove();
            }
        }

        #endregion
    }
}
