// Stand-in for the controller cards, which are hosts this machine lacks. It is set up from the card
// files of a folder (an 8xx card as the "NAME: value" lines of its discovery reply, a TK400 as the
// fields of its binary reply, marked "TYPE: TK400") and answers as the cards do: UDP 12000
// (cmd=discover, the TK400 identification request, cmd=set_net, cmd=set_services, and the nboot
// frame of a booting TK400 sent to the PC address), HTTP getfile.cgi and upload.cgi with basic
// authentication, the part transfer of TCP 6543, and FTP through FubarDev.FtpServer. What the cards
// are sent is kept: their state in memory, files in the files folder.
// Use: DeviceStandIn <cards folder> <files folder> <user> <password> [<PC address for nboot frames>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Threading;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

namespace DeviceStandIn
{
    /// <summary>
    /// One card: its "NAME: value" lines in the order of its file
    /// </summary>
    public class Card
    {
        #region attributes

        private List<string> names = new List<string>();
        private Dictionary<string, string> values = new Dictionary<string, string>();

        #endregion attributes
        #region methods

        public Card(string file_name)
        {
            foreach (string line in File.ReadAllLines(file_name))
            {
                int index = line.IndexOf(':');
                if (index > 0)
                    this.Set(line.Substring(0, index).Trim(), line.Substring(index + 1).Trim());
            }
        }

        public string Get(string name)
        {
            return this.values.ContainsKey(name) ? this.values[name] : "";
        }

        public void Set(string name, string value)
        {
            if (!this.values.ContainsKey(name)) this.names.Add(name);
            this.values[name] = value;
        }

        public bool IsTK400 { get { return this.Get("TYPE") == "TK400"; } }

        /// <summary>
        /// The interface (IFACE0..IFACE2) whose HWADDR is the given one, or null
        /// </summary>
        public string FindInterface(string hwaddr)
        {
            for (int i = 0; i < 3; i++)
                if (this.Get("IFACE" + i + "_HWADDR").Equals(hwaddr, StringComparison.OrdinalIgnoreCase)) return "IFACE" + i;
            return null;
        }

        /// <summary>
        /// The reply of an 8xx card: its lines
        /// </summary>
        public byte[] Reply(string request_id)
        {
            StringBuilder text = new StringBuilder();
            foreach (string name in this.names) text.Append(name + ": " + this.values[name] + "\n");
            if (request_id != null) text.Append("REQUEST_ID: " + request_id + "\n");
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        /// <summary>
        /// The identification reply of a TK400; a CSO card of version 143 has its fields 20 bytes on
        /// </summary>
        public byte[] IdentificationReply()
        {
            int version = int.Parse(this.Get("VERSION"));
            int shift = (this.Get("PROTOCOL") == "CSO" && version == 143) ? 20 : 0;
            byte[] reply = new byte[174 + shift];
            Encoding.ASCII.GetBytes(this.Get("PROTOCOL").PadRight(3).Substring(0, 3) + "MAC&IPIDENTIFICATIONOK").CopyTo(reply, 0);
            this.Mac().CopyTo(reply, 25);
            byte[] description = Encoding.ASCII.GetBytes(this.Get("DESCRIPTION"));
            Array.Copy(description, 0, reply, 31, Math.Min(39, description.Length));
            reply[71] = (byte)(version >> 8);
            reply[72] = (byte)version;
            IPAddress.Parse(this.Get("IP")).GetAddressBytes().CopyTo(reply, 130 + shift);
            IPAddress.Parse(this.Get("MASK")).GetAddressBytes().CopyTo(reply, 134 + shift);
            IPAddress.Parse(this.Get("GATE")).GetAddressBytes().CopyTo(reply, 138 + shift);
            this.Pair("NODE").CopyTo(reply, 150 + shift);
            this.Pair("NET0").CopyTo(reply, 154 + shift);
            this.Pair("NET1").CopyTo(reply, 156 + shift);
            byte[] ied_name = Encoding.ASCII.GetBytes(this.Get("IED_NAME"));
            Array.Copy(ied_name, 0, reply, 158 + shift, Math.Min(16, ied_name.Length));
            return reply;
        }

        /// <summary>
        /// The frame of a booting TK400: an 11-byte header, its MAC, IP and mask
        /// </summary>
        public byte[] NbootFrame()
        {
            byte[] frame = new byte[33];
            Encoding.ASCII.GetBytes("#43_CSO_P14").CopyTo(frame, 0);
            this.Mac().CopyTo(frame, 11);
            IPAddress.Parse(this.Get("IP")).GetAddressBytes().CopyTo(frame, 17);
            IPAddress.Parse(this.Get("MASK")).GetAddressBytes().CopyTo(frame, 21);
            return frame;
        }

        private byte[] Mac()
        {
            return Convert.FromHexString(this.Get("MAC").Replace(":", ""));
        }

        /// <summary>
        /// A "n.m" field as two bytes; "unknown" is 255.255
        /// </summary>
        private byte[] Pair(string name)
        {
            string[] parts = this.Get(name).Split('.');
            return parts.Length == 2 ? new byte[] { byte.Parse(parts[0]), byte.Parse(parts[1]) } : new byte[] { 255, 255 };
        }

        #endregion methods
    }

    /// <summary>
    /// Lets in the one user of the stand-in
    /// </summary>
    public class LoginMembershipProvider : IMembershipProvider
    {
        public System.Threading.Tasks.Task<MemberValidationResult> ValidateUserAsync(string user, string password)
        {
            if (user != Program.user || password != Program.password)
                return System.Threading.Tasks.Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));

            ClaimsIdentity identity = new ClaimsIdentity("ftp");
            identity.AddClaim(new Claim(ClaimTypes.Name, user));
            return System.Threading.Tasks.Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity)));
        }
    }

    public static class Program
    {
        #region attributes

        static List<Card> cards = new List<Card>();
        static string files;
        public static string user;
        public static string password;
        static object lock_cards = new object();

        #endregion attributes
        #region methods

        public static void Main(string[] args)
        {
            foreach (string file_name in Directory.GetFiles(args[0], "*.card"))
                cards.Add(new Card(file_name));
            files = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(files);
            user = args[2];
            password = args[3];

            ServiceCollection services = new ServiceCollection();
            services.Configure<DotNetFileSystemOptions>(options => options.RootPath = files);
            services.AddFtpServer(builder => builder.UseDotNetFileSystem());
            services.AddSingleton<IMembershipProvider, LoginMembershipProvider>();
            services.Configure<FtpServerOptions>(options => { options.ServerAddress = "0.0.0.0"; options.Port = 21; });
            ServiceProvider provider = services.BuildServiceProvider();
            provider.GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None).Wait();

            Start(ListenUdp);
            Start(ListenTransfer);
            Start(ListenHttp);
            if (args.Length > 4) Start(delegate () { Announce(IPAddress.Parse(args[4])); });
            Console.WriteLine("device stand-in: " + cards.Count + " cards, files in " + files);
            Thread.Sleep(Timeout.Infinite);
        }

        static void Start(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Answers discovery, identification, set_net and set_services
        /// </summary>
        static void ListenUdp()
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 12000));
            udp.EnableBroadcast = true;
            while (true)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udp.Receive(ref remote);
                string text = Encoding.ASCII.GetString(request);
                lock (lock_cards)
                {
                    foreach (byte[] reply in Answer(text))
                        udp.Send(reply, reply.Length, remote);
                }
            }
        }

        static List<byte[]> Answer(string text)
        {
            List<byte[]> replies = new List<byte[]>();
            if (text.StartsWith("???MAC&IPIDENTIFICATION"))
            {
                foreach (Card card in cards) if (card.IsTK400) replies.Add(card.IdentificationReply());
                return replies;
            }
            if (!text.StartsWith("cmd=")) return replies;

            Dictionary<string, string> query = new Dictionary<string, string>();
            foreach (string pair in text.Split('&'))
            {
                int index = pair.IndexOf('=');
                if (index > 0) query[pair.Substring(0, index)] = pair.Substring(index + 1);
            }

            if (query["cmd"] == "discover")
            {
                foreach (Card card in cards) if (!card.IsTK400) replies.Add(card.Reply(null));
                return replies;
            }

            foreach (Card card in cards)
            {
                string iface = card.IsTK400 || !query.ContainsKey("hwaddr") ? null : card.FindInterface(query["hwaddr"]);
                if (iface == null) continue;

                if (query["cmd"] == "set_net")
                {
                    Take(card, query, "ip", iface + "_IP");
                    Take(card, query, "mask", iface + "_MASK");
                    Take(card, query, "defaultgw", "ROUTE_DEFAULTGW");
                    Take(card, query, "defaultgw2", "ROUTE_DEFAULTGW_2");
                    Take(card, query, "hostname", "BOOT_HOSTNAME");
                    Take(card, query, "bonding", "ETHBONDING");
                    Take(card, query, "netdev", "NETDEV");
                }
                else if (query["cmd"] == "set_services")
                {
                    Take(card, query, "www", "WWW");
                    Take(card, query, "ssh", "SSH");
                    Take(card, query, "unlock", "UNLOCK");
                    Take(card, query, "console", "CONSOLE");
                    Take(card, query, "http", "HTTP");
                }
                replies.Add(card.Reply(query.ContainsKey("request_id") ? query["request_id"] : null));
            }
            return replies;
        }

        static void Take(Card card, Dictionary<string, string> query, string key, string name)
        {
            if (query.ContainsKey(key)) card.Set(name, query[key]);
        }

        /// <summary>
        /// Sends the nboot frame of each TK400 to the PC every second
        /// </summary>
        static void Announce(IPAddress pc)
        {
            UdpClient udp = new UdpClient();
            while (true)
            {
                foreach (Card card in cards)
                {
                    if (!card.IsTK400) continue;
                    byte[] frame = card.NbootFrame();
                    try { udp.Send(frame, frame.Length, new IPEndPoint(pc, 12000)); } catch (SocketException) { }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The part transfer of TCP 6543: "GET part" and "PUT part length"
        /// </summary>
        static void ListenTransfer()
        {
            TcpListener listener = new TcpListener(IPAddress.Any, 6543);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Start(delegate () { Transfer(client); });
            }
        }

        static void Transfer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                string line;
                while ((line = ReadLine(stream)) != null)
                {
                    string[] words = line.Split(' ');
                    string file_name = Path.Combine(files, Path.GetFileName(words[1]));
                    if (words[0] == "GET" && File.Exists(file_name))
                    {
                        byte[] data = File.ReadAllBytes(file_name);
                        Write(stream, data.Length + "\n");
                        stream.Write(data, 0, data.Length);
                    }
                    else if (words[0] == "PUT")
                    {
                        byte[] data = new byte[long.Parse(words[2])];
                        stream.ReadExactly(data, 0, data.Length);
                        File.WriteAllBytes(file_name, data);
                        Write(stream, "OK\n");
                    }
                    else
                    {
                        Write(stream, "ERROR no " + words[1] + "\n");
                    }
                }
            }
        }

        static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0) return null;
                line.Append((char)b);
            }
            return line.ToString().Trim();
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// getfile.cgi and upload.cgi, for the one user of the stand-in
        /// </summary>
        static void ListenHttp()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:80/");
            listener.Start();
            string login = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                try
                {
                    string file_name = context.Request.QueryString["filename"] ?? "";
                    file_name = Path.Combine(files, file_name.TrimStart('/'));
                    if (context.Request.Headers["Authorization"] != login)
                    {
                        response.StatusCode = 401;
                        response.AddHeader("WWW-Authenticate", "Basic realm=\"card\"");
                    }
                    else if (context.Request.Url.AbsolutePath == "/getfile.cgi" && File.Exists(file_name))
                    {
                        byte[] data = File.ReadAllBytes(file_name);
                        response.ContentLength64 = data.Length;
                        response.OutputStream.Write(data, 0, data.Length);
                    }
                    else if (context.Request.Url.AbsolutePath == "/upload.cgi")
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(file_name));
                        using (FileStream file = new FileStream(file_name, FileMode.Create))
                            context.Request.InputStream.CopyTo(file);
                        Write(response.OutputStream, "OK");
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("http >> " + ex.Message);
                    response.StatusCode = 500;
                }
                response.Close();
            }
        }

        #endregion methods
    }
}
