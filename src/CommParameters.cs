using System.Net;
using System.Net.NetworkInformation;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// What a transfer needs: the card, its protocol, the PC-side file (SourceFileName) and the
    /// device-side name (CodeFileName)
    /// </summary>
    public class CommParameters
    {
        #region attributes

        private e_cards card;
        private e_protocols protocol;
        private string source_file_name;
        private string code_file_name;

        #endregion attributes
        #region methods

        public CommParameters(e_cards card, e_protocols protocol, string file_1, string file_2)
        {
            this.card = card;
            this.protocol = protocol;
            this.source_file_name = file_1;
            this.code_file_name = file_2;
        }

        #endregion methods
        #region properties

        public e_cards CardType { get { return this.card; } }
        public e_protocols Protocol { get { return this.protocol; } }
        public string SourceFileName { get { return this.source_file_name; } }
        public string CodeFileName { get { return this.code_file_name; } }

        #endregion properties
    }

    /// <summary>
    /// A card on a serial port
    /// </summary>
    public class CommParametersSerial : CommParameters
    {
        private string port_name;

        public CommParametersSerial(e_cards card, string file_1, string file_2, string port_name)
            : base(card, e_protocols.NONE, file_1, file_2)
        {
            this.port_name = port_name;
        }

        public string PortName { get { return this.port_name; } }
    }

    /// <summary>
    /// A card on the network, reached at RemoteAddress and Port from the PC interface LocalAddress
    /// </summary>
    public class CommParametersEthernet : CommParameters
    {
        #region attributes

        private IPAddress local_address;
        private IPAddress remote_address;
        private ushort port;

        #endregion attributes
        #region methods

        public CommParametersEthernet(e_cards card, string file_1, string file_2, IPAddress local_address, IPAddress remote_address, ushort port)
            : base(card, e_protocols.NONE, file_1, file_2)
        {
            this.local_address = local_address;
            this.remote_address = remote_address;
            this.port = port;
        }

        /// <summary>
        /// A card found by its MAC address that answers at ip. The MAC, mask, gate and flag tell how
        /// the card was found; the transfer itself goes to ip.
        /// </summary>
        public CommParametersEthernet(e_cards card, string file_1, string file_2, IPAddress local_address, PhysicalAddress mac, IPAddress ip, IPAddress mask, IPAddress gate, ushort port, bool found_by_mac = true)
            : this(card, file_1, file_2, local_address, ip, port)
        {
        }

        #endregion methods
        #region properties

        public IPAddress LocalAddress { get { return this.local_address; } }
        public IPAddress RemoteAddress { get { return this.remote_address; } }
        public ushort Port { get { return this.port; } }

        #endregion properties
    }

    /// <summary>
    /// A card reached over FTP (or HTTP, by TransportProtocol), with a login and an alternative one
    /// </summary>
    public class CommParametersFTP : CommParametersEthernet
    {
        #region attributes

        private e_transport_protocols transport_protocol;
        private string user_name;
        private string password;
        private string user_name_2;
        private string password_2;

        #endregion attributes
        #region methods

        public CommParametersFTP(e_cards card, string file_1, string file_2, e_transport_protocols transport_protocol, IPAddress local_address, IPAddress remote_address,
            string user_name, string password, string user_name_2, string password_2)
            : base(card, file_1, file_2, local_address, remote_address, 21)
        {
            this.transport_protocol = transport_protocol;
            this.user_name = user_name;
            this.password = password;
            this.user_name_2 = user_name_2;
            this.password_2 = password_2;
        }

        #endregion methods
        #region properties

        public e_transport_protocols TransportProtocol { get { return this.transport_protocol; } }
        public string UserName { get { return this.user_name; } }
        public string Password { get { return this.password; } }
        public string UserName2 { get { return this.user_name_2; } }
        public string Password2 { get { return this.password_2; } }

        #endregion properties
    }
}
