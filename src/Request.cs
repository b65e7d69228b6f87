/*
 * Parses a request line once, in the constructor, into a map from names to values. Each property
 * reads that map again on every access and converts the value, so a malformed number or enum name
 * throws when its property is read, not when the Request is built. Missing strings read as empty
 * and missing booleans as false. Missing enums take the default given in their property, and
 * numbered lists stop at the first gap.
 */
using System;
using System.Collections.Generic;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// One client request: name=value pairs joined by '&amp;', values URL-encoded, one line.
    /// A name that is not given keeps the default that the task's field starts with.
    /// </summary>
    public class Request
    {
        #region attributes

        private Dictionary<string, string> values = new Dictionary<string, string>();

        #endregion attributes
        #region methods

        /// <summary>
        /// Parses a request line; a value that does not fit its name throws
        /// </summary>
        /// <param name="message">Request line</param>
        public Request(string message)
        {
            // Empty pieces from "&&" or a trailing '&' are skipped, and a repeated name keeps its
            // last value.
            foreach (string pair in message.Trim().Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = pair.IndexOf('=');
                // A piece without '=' becomes a name with an empty value; "force" alone therefore
                // reads as false. Names are only trimmed, never unescaped.
                string name = (index < 0 ? pair : pair.Substring(0, index)).Trim();
                string value = (index < 0 ? "" : pair.Substring(index + 1));
                // '+' is turned into a space before unescaping, so "a+b%2Bc" gives "a b+c": only
                // an escaped plus stays a plus.
                this.values[name] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
        }

        private string GetString(string name)
        {
            return this.values.ContainsKey(name) ? this.values[name] : "";
        }

        private bool GetBool(string name)
        {
            // The test ignores case: "1", "true" or "TRUE" give true, while a missing name, "0",
            // "yes" or anything else gives false.
            string value = this.GetString(name).ToLower();
            return value == "1" || value == "true";
        }

        private T GetEnum<T>(string name, T default_value)
        {
            if (!this.values.ContainsKey(name))
                return default_value;

            // Hyphens are removed first, so "TK-400" matches TK400. IsDefined matches names
            // case-sensitively, and a name that is present never falls back to the default, so
            // "tk400", an empty value or a number such as "3" throws.
            string value = this.values[name].Replace("-", "");
            if (!Enum.IsDefined(typeof(T), value))
                throw new ArgumentException(name + "=" + value);

            // Aliased names parse to their shared value; for e_adress_bonding, "Unavailable" and
            // "NONE" give the same value.
            return (T)Enum.Parse(typeof(T), value);
        }

        /// <summary>
        /// Values of the numbered names prefix_0, prefix_1, ... up to the first that is missing
        /// </summary>
        private string[] GetList(string prefix)
        {
            // Example: parameter_0=a, parameter_1=b and parameter_3=d give { a, b }, because the
            // gap at parameter_2 ends the search. With no parameter_0 the result is an empty
            // array.
            List<string> list = new List<string>();
            while (this.values.ContainsKey(prefix + "_" + list.Count))
                list.Add(this.values[prefix + "_" + list.Count]);

            return list.ToArray();
        }

        #endregion methods
        #region properties

        /// <summary>
        /// An unknown command name throws ArgumentException here rather than falling back to NONE.
        /// </summary>
        public e_commands Command { get { return this.GetEnum("command", e_commands.NONE); } }
        /// <summary>
        /// A missing id gives 0; a given id must parse as uint, so a negative or non-numeric id
        /// throws on read.
        /// </summary>
        public uint Key { get { return this.values.ContainsKey("id") ? uint.Parse(this.values["id"]) : 0; } }
        public string EventMessage { get { return this.GetString("message"); } }
        public e_cards Card { get { return this.GetEnum("card", e_cards._NONE); } }
        public e_comm_lines CommLine { get { return this.GetEnum("comm_line", e_comm_lines.Ethernet); } }
        public string Address { get { return this.GetString("address"); } }
        public string FileName { get { return this.GetString("file_name"); } }
        public e_protocols Protocol { get { return this.GetEnum("protocol", e_protocols.NONE); } }
        public string[] Parameters { get { return this.GetList("parameter"); } }
        public string User { get { return this.GetString("user"); } }
        public string Password { get { return this.GetString("password"); } }
        public string UserAlt { get { return this.GetString("user_alt"); } }
        public string PasswordAlt { get { return this.GetString("password_alt"); } }
        public e_transmission_types TransmissionType { get { return this.GetEnum("transmission", e_transmission_types.NONE); } }
        public e_card_types CardType { get { return this.GetEnum("card_type", e_card_types.NONE); } }
        public e_export_modes ExportMode { get { return this.GetEnum("export_mode", e_export_modes.ExcelSettings); } }
        public bool Force { get { return this.GetBool("force"); } }
        public string ExportParameter { get { return this.GetString("export_parameter"); } }

        public string AddressMAC { get { return this.GetString("address_mac"); } }
        public string AddressMAC_0 { get { return this.GetString("address_mac_0"); } }
        public string AddressMAC_1 { get { return this.GetString("address_mac_1"); } }
        public string AddressIP_0 { get { return this.GetString("address_ip_0"); } }
        public string AddressIP_1 { get { return this.GetString("address_ip_1"); } }
        public string AddressMask_0 { get { return this.GetString("address_mask_0"); } }
        public string AddressMask_1 { get { return this.GetString("address_mask_1"); } }
        public string AddressGate { get { return this.GetString("address_gate"); } }
        public string AddressGate_0 { get { return this.GetString("address_gate_0"); } }
        public string AddressGate_1 { get { return this.GetString("address_gate_1"); } }
        public e_adress_bonding AddressBonding { get { return this.GetEnum("address_bonding", e_adress_bonding.NONE); } }

        /// <summary>
        /// A missing param_int gives 0; otherwise int.Parse throws on text that is not a whole
        /// number in int range.
        /// </summary>
        public int ParamInt { get { return this.values.ContainsKey("param_int") ? int.Parse(this.values["param_int"]) : 0; } }
        public string HostName { get { return this.GetString("host_name"); } }
        public string MultiCommand { get { return this.GetString("multicommand"); } }
        public string ProcessFileName { get { return this.GetString("process_file_name"); } }
        public string[] WriteReg { get { return this.GetList("write_reg"); } }
        public string NetDev { get { return this.GetString("net_dev"); } }
        public e_transport_protocols TransferProtocol { get { return this.GetEnum("transport_protocol", e_transport_protocols.NONE); } }
        public bool ServiceSSH { get { return this.GetBool("service_ssh"); } }
        public bool ServiceWWW { get { return this.GetBool("service_www"); } }
        public bool UnlockUBoot { get { return this.GetBool("unlock_uboot"); } }
        public bool UnlockConsole { get { return this.GetBool("unlock_console"); } }
        public bool TransportHTTP { get { return this.GetBool("transport_http"); } }

        #endregion properties
    }
}
