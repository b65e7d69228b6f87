/*
 * Starts the program's Main on its own thread, in the bin/ directory of a new temporary web root
 * that holds data/settings and data/firmwares, and connects a TCP client to the config manager
 * port. Requests are single lines of key=value pairs joined by '&', and each reply is read up to
 * its newline and parsed into a dictionary. Run sends a task request and then polls STATUS until
 * that task reports Finished. Dispose asks the program to close, waits for Main to return, then
 * deletes the root. Parallel tests are disabled because each session changes the process-wide
 * current directory and listens on one fixed port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PRIDALIN.JalviRel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConfigManager.Tests
{
    /// <summary>
    /// The program started as its Main starts it, working beside the data/ of a new web root, and a
    /// client connected to its port
    /// </summary>
    public sealed class Session : IDisposable
    {
        public const string user = "admin";
        public const string password = "secret";

        /// <summary>
        /// Unique per session. Every Path_ result lies under it, and Dispose deletes the whole
        /// tree.
        /// </summary>
        public readonly string root;
        private Thread main;
        private TcpClient client;
        private NetworkStream stream;

        public Session()
        {
            this.root = Path.Combine(Path.GetTempPath(), "cm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(this.root, "data", "settings"));
            Directory.CreateDirectory(Path.Combine(this.root, "data", "firmwares"));
            Directory.CreateDirectory(Path.Combine(this.root, "bin"));
            // The program runs from bin/, so a request's ../data/settings/x reaches the same file
            // as Path_("data/settings/x").
            Environment.CurrentDirectory = Path.Combine(this.root, "bin");

            // A new Thread is a foreground thread by default, so Dispose joins it rather than
            // leaving Main running.
            this.main = new Thread(delegate () { Program.Main(new string[0]); });
            this.main.Start();
            // Retries until the program's listener accepts. The attempt with i = 101 rethrows, so
            // the test gives up after 102 attempts and 101 sleeps of 100 ms, about 10 seconds.
            for (int i = 0; this.client == null; i++)
            {
                try { this.client = new TcpClient("127.0.0.1", Constants.config_manager_port); }
                catch (SocketException) { if (i > 100) throw; Thread.Sleep(100); }
            }
            this.stream = this.client.GetStream();
            // A reply that never arrives makes the read fail after 30 s instead of hanging the
            // test.
            this.stream.ReadTimeout = 30000;
        }

        /// <summary>
        /// A path under the web root, such as data/settings/a.xml
        /// </summary>
        public string Path_(string relative)
        {
            return Path.Combine(this.root, relative);
        }

        /// <summary>
        /// True once Main has returned within the given time.
        /// </summary>
        public bool Stopped(int milliseconds)
        {
            return this.main.Join(milliseconds);
        }

        public void Write(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            this.stream.Write(bytes, 0, bytes.Length);
        }

        public string Send(string line)
        {
            this.Write(line);
            List<byte> reply = new List<byte>();
            int b;
            // Reads single bytes so that a multi-byte UTF-8 character is decoded only once the
            // whole line has arrived. The newline is not kept. A result of -1 means the program
            // closed the connection.
            while ((b = this.stream.ReadByte()) != '\n')
            {
                if (b < 0) throw new EndOfStreamException();
                reply.Add((byte)b);
            }
            return Encoding.UTF8.GetString(reply.ToArray());
        }

        public Dictionary<string, string> Ask(string line)
        {
            return Parse(this.Send(line));
        }

        /// <summary>
        /// Splits on '&amp;' and then on the first '='. A value may therefore contain '='. A pair
        /// without '=' or with an empty key is dropped, and a repeated key keeps its last value.
        /// For example, "result=Ready&amp;a=b=c&amp;x" gives {result: Ready, a: b=c}.
        /// </summary>
        public static Dictionary<string, string> Parse(string reply)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string pair in reply.Split('&'))
            {
                int index = pair.IndexOf('=');
                if (index > 0) result[pair.Substring(0, index)] = pair.Substring(index + 1);
            }
            return result;
        }

        /// <summary>
        /// Sends a task request and polls STATUS until the task has finished
        /// </summary>
        public Dictionary<string, string> Run(string line, int seconds = 120)
        {
            // The first reply must carry result=Ready and the task's id. A missing key throws
            // KeyNotFoundException.
            Dictionary<string, string> reply = this.Ask(line);
            Assert.Equal("Ready", reply["result"]);
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                Dictionary<string, string> status = this.Ask("command=STATUS&id=" + reply["id"]);
                // The deadline is checked only after a poll that did not report Finished.
                if (status.ContainsKey("task_status") && status["task_status"] == "Finished") return status;
                Assert.True(DateTime.Now < end, "task still running: " + line);
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // No reply is awaited. An IOException is ignored in case the connection has already
            // dropped.
            try { this.Write("command=WINDOW_CLOSE"); } catch (IOException) { }
            this.main.Join(30000);
            this.client.Close();
            // An IOException is ignored, for example when a file in the tree is still held open.
            try { Directory.Delete(this.root, true); } catch (IOException) { }
        }

        /// <summary>
        /// The device stand-in's files (stubs/device/files), for the device tests, which run only in
        /// the PC namespace of stubs/netns.sh: the program's broadcasts never reach a real network
        /// </summary>
        public static string DeviceFiles()
        {
            // Fails unless some local interface has 198.51.100.1. This keeps the device tests from
            // broadcasting anywhere else.
            bool in_test_network = false;
            foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation address in iface.GetIPProperties().UnicastAddresses)
                    in_test_network |= address.Address.ToString() == "198.51.100.1";
            if (!in_test_network) throw new InvalidOperationException("device tests run in the cm-pc namespace of stubs/netns.sh");

            // Walks up from the test binaries' directory to the first ancestor that contains
            // stubs/device.
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "device"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs", "device", "files");
        }
    }
}
