/*
 * Carries out one transfer per call for a task. ConvertIniToXML rewrites an INI file as XML on the
 * PC. UploadData and DownloadData use FTP when given CommParametersFTP; otherwise they open a
 * serial or TCP stream with Open and run the PUT/GET exchange through Send, Copy, WriteLine and
 * ReadReply. Each public method reports progress and its end through SetStatus, with the task as
 * sender. An exception raised during the work is caught and becomes a log line plus an
 * ErrorExecuted status through SetError. The instance holds only the texts, the log and the event
 * subscribers, so calls share no transfer state.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Moves firmware and settings between the PC and a card, and converts INI settings to XML.
    /// On TCP and serial lines a part is sent as the line "PUT part length" and its bytes, answered
    /// "OK"; it is asked for with "GET part", answered with the line "length" and the bytes; a
    /// refusal is the line "ERROR text". FTP cards are reached through the framework's FTP client.
    /// Failures reach the task as StatusChanged(ErrorExecuted, text).
    /// </summary>
    public class ConfigManagerTools
    {
        #region delegates
        /// <summary>
        /// Subscribers receive the task as sender, not this object, so one handler can tell the
        /// tasks apart.
        /// </summary>
        public delegate void OnStatusChanged(object sender, TaskStatusEventArgs event_args);
        public event OnStatusChanged StatusChanged;
        #endregion delegates
        #region attributes

        /// <summary>
        /// Error texts are looked up by number; here only text 308 is used, as the prefix of the
        /// missing-file message.
        /// </summary>
        LangItems texts = null;
        Log log = null;

        #endregion attributes
        #region methods

        public ConfigManagerTools(LangItems texts, Log log)
        {
            this.texts = texts;
            this.log = log;
        }

        /// <summary>
        /// Writes the INI file (SourceFileName) as the settings XML (CodeFileName): each section an
        /// element, each key an attribute of it, with card, protocol and address on the root
        /// </summary>
        public void ConvertIniToXML(Task task, CommParameters cp, string address)
        {
            try
            {
                // Checking first gives a message built from the language text and the file name,
                // instead of the one ReadAllLines would raise.
                if (!File.Exists(cp.SourceFileName)) throw new FileNotFoundException(this.texts[308].Value + cp.SourceFileName);

                XmlDocument xdoc = new XmlDocument();
                XmlElement root = xdoc.CreateElement("settings");
                root.SetAttribute("card", cp.CardType.ToString());
                root.SetAttribute("protocol", cp.Protocol.ToString());
                root.SetAttribute("address", address);
                xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", "utf-8", null));
                xdoc.AppendChild(root);

                // Keys that come before the first [section] header land on the root element
                // itself, next to card, protocol and address; an INI key named card, protocol or
                // address there overwrites that attribute.
                XmlElement section = root;
                foreach (string text in File.ReadAllLines(cp.SourceFileName))
                {
                    string line = text.Trim();
                    int index = line.IndexOf('=');
                    // Example: "[Serial Port]" becomes an element Serial_x0020_Port, since
                    // EncodeLocalName escapes characters not allowed in names, and "speed = 9600"
                    // then sets speed="9600" on it. A value is split at the first '=' only, so
                    // "a=b=c" gives a="b=c". A repeated header makes a second element and a
                    // repeated key overwrites the earlier value. Lines with '=' at position 0,
                    // lines starting with ';' or '#', and lines of neither form are dropped.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = (XmlElement)root.AppendChild(xdoc.CreateElement(XmlConvert.EncodeLocalName(line.Substring(1, line.Length - 2).Trim())));
                    else if (index > 0 && !line.StartsWith(";") && !line.StartsWith("#"))
                        section.SetAttribute(XmlConvert.EncodeLocalName(line.Substring(0, index).Trim()), line.Substring(index + 1).Trim());
                }

                XmlWriterSettings settings = new XmlWriterSettings();
                // UTF8Encoding(false) writes no byte order mark, so the file starts directly with
                // the XML declaration.
                settings.Encoding = new UTF8Encoding(false);
                settings.Indent = true;
                using (XmlWriter writer = XmlWriter.Create(cp.CodeFileName, settings))
                    xdoc.Save(writer);

                // Completed is reported only after the using block has written and closed the
                // file.
                this.SetStatus(task, new TaskStatusEventArgs(e_process_status.Completed, "", 1));
            }
            catch (Exception ex)
            {
                // Called inside the catch, GetCurrentMethod names this public method for the log
                // line.
                this.SetError(task, ex, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Copies the card's part to the PC (SourceFileName); an FTP card sends its CodeFileName
        /// </summary>
        public void UploadData(Task task, CommParameters cp, e_data_type data_type)
        {
            try
            {
                // FTP is tested first because CommParametersFTP also derives from
                // CommParametersEthernet; in this branch data_type plays no part and the card-side
                // file is CodeFileName.
                if (cp is CommParametersFTP)
                {
                    this.FtpTransfer(task, (CommParametersFTP)cp, false);
                }
                else
                {
                    using (Stream stream = this.Open(cp))
                    {
                        string part = this.PartName(data_type);
                        this.SetStatus(task, new TaskStatusEventArgs(e_process_status.Uploading, "", 1));
                        this.WriteLine(stream, "GET " + part);
                        // The card answers GET with the length as a decimal line. A non-numeric
                        // reply makes long.Parse throw, and an ERROR line throws in ReadReply;
                        // both happen before the PC file is opened, so an existing file is left as
                        // it was.
                        long length = long.Parse(this.ReadReply(stream));
                        // FileMode.Create truncates an existing file before the bytes are copied
                        // in.
                        using (FileStream file = new FileStream(cp.SourceFileName, FileMode.Create))
                            this.Copy(task, stream, file, length, e_process_status.Uploading);
                    }
                }

                this.SetStatus(task, new TaskStatusEventArgs(e_process_status.Completed, "", 0));
            }
            catch (Exception ex)
            {
                this.SetError(task, ex, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Copies the PC's file (SourceFileName) to the card; NONE sends CodeFileName as the
        /// firmware first and SourceFileName as the settings after it
        /// </summary>
        public void DownloadData(Task task, CommParameters cp, e_data_type data_type)
        {
            try
            {
                if (cp is CommParametersFTP)
                {
                    this.FtpTransfer(task, (CommParametersFTP)cp, true);
                }
                else
                {
                    using (Stream stream = this.Open(cp))
                    {
                        // NONE means both parts: firmware from CodeFileName first, then settings.
                        // Each Send waits for the card's reply line, so a refused firmware throws
                        // before the settings are sent.
                        if (data_type == e_data_type.NONE)
                        {
                            this.Send(task, stream, e_data_type.Firmware, cp.CodeFileName);
                            this.Send(task, stream, e_data_type.Settings, cp.SourceFileName);
                        }
                        else
                        {
                            this.Send(task, stream, data_type, cp.SourceFileName);
                        }
                    }
                }

                this.SetStatus(task, new TaskStatusEventArgs(e_process_status.Completed, "", 0));
            }
            catch (Exception ex)
            {
                this.SetError(task, ex, MethodInfo.GetCurrentMethod().Name);
            }
        }

        #region private_methods

        private string PartName(e_data_type data_type)
        {
            // Every value other than Firmware, including Settings, Icd and NONE, maps to the
            // settings part name.
            return data_type == e_data_type.Firmware ? Constants.file_name_cp_firmware : Constants.file_name_cp_settings;
        }

        /// <summary>
        /// Opens the serial port or the TCP connection of the card
        /// </summary>
        private Stream Open(CommParameters cp)
        {
            if (cp is CommParametersSerial)
            {
                // Serial lines run at a fixed 115200 baud. The same reply timeout bounds reads and
                // writes, so a silent card ends in a TimeoutException instead of blocking.
                SerialPort port = new SerialPort(((CommParametersSerial)cp).PortName, 115200);
                port.ReadTimeout = Constants.download_wait_reply;
                port.WriteTimeout = Constants.download_wait_reply;
                port.Open();
                return port.BaseStream;
            }

            // Parameters that are neither serial nor Ethernet fail this cast with
            // InvalidCastException, which the public methods report through SetError.
            CommParametersEthernet cpe = (CommParametersEthernet)cp;
            // Binding to LocalAddress with port 0 selects the PC interface and lets the system
            // choose the local port.
            TcpClient client = new TcpClient(new IPEndPoint(cpe.LocalAddress, 0));
            client.Connect(cpe.RemoteAddress, cpe.Port);
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = Constants.download_wait_reply;
            stream.WriteTimeout = Constants.download_wait_reply;
            return stream;
        }

        /// <summary>
        /// Sends one part of the card's data
        /// </summary>
        private void Send(Task task, Stream stream, e_data_type data_type, string file_name)
        {
            this.SetStatus(task, new TaskStatusEventArgs(e_process_status.Downloading, "", 1));
            using (FileStream file = File.OpenRead(file_name))
            {
                // Order on the line: the PUT header with the byte count, then the raw bytes, then
                // one reply line from the card.
                this.WriteLine(stream, "PUT " + this.PartName(data_type) + " " + file.Length);
                this.Copy(task, file, stream, file.Length, e_process_status.Downloading);
            }
            // The reply text is discarded; only an ERROR line, thrown by ReadReply, counts as a
            // refusal.
            this.ReadReply(stream);
        }

        /// <summary>
        /// Copies length bytes, raising the progress on the way
        /// </summary>
        private void Copy(Task task, Stream from, Stream to, long length, e_process_status status)
        {
            // A read never asks for more than the bytes still owed, so anything after the part on
            // the same stream, such as the next reply line, is left unread.
            byte[] buffer = new byte[8192];
            long done = 0;
            // With length 0 the loop is skipped, so there is no division by zero and no progress
            // event.
            while (done < length)
            {
                int count = from.Read(buffer, 0, (int)Math.Min(buffer.Length, length - done));
                // A read of zero bytes means the other side closed before length bytes arrived.
                if (count <= 0) throw new EndOfStreamException();
                to.Write(buffer, 0, count);
                done += count;
                // Percent for progress: after 4096 of 8192 bytes this gives 50, and it reaches 100
                // only after the last block.
                this.SetStatus(task, new TaskStatusEventArgs(status, (byte)(done * 100 / length)));
            }
            to.Flush();
        }

        private void WriteLine(Stream stream, string line)
        {
            // ASCII with a bare '\n' terminator, the same form ReadReply reads.
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads one reply line; the line "ERROR text" is thrown as its text
        /// </summary>
        private string ReadReply(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            // Reading one byte at a time consumes nothing past the '\n'; the bytes that follow
            // belong to Copy.
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0) throw new EndOfStreamException();
                // Each byte becomes one char, so only single-byte text comes through unchanged;
                // the Trim below also drops a trailing '\r'.
                line.Append((char)b);
            }

            string result = line.ToString().Trim();
            // Example: the line "ERROR no space" throws with the message "no space".
            if (result.StartsWith("ERROR")) throw new ApplicationException(result.Substring(5).Trim());
            return result;
        }

        /// <summary>
        /// Copies SourceFileName to the card's CodeFileName, or back; a refused login is tried
        /// again with the alternative user
        /// </summary>
        private void FtpTransfer(Task task, CommParametersFTP cp, bool to_device)
        {
            // The second login is used only after the first one is refused.
            NetworkCredential[] logins = new NetworkCredential[] { new NetworkCredential(cp.UserName, cp.Password), new NetworkCredential(cp.UserName2, cp.Password2) };
            for (int i = 0; ; i++)
            {
                try
                {
                    this.FtpCopy(task, cp, to_device, logins[i]);
                    return;
                }
                catch (WebException ex)
                {
                    FtpWebResponse response = ex.Response as FtpWebResponse;
                    // A retry happens only on the first attempt and only for an FTP NotLoggedIn
                    // reply. Any other failure, or a refusal of the second login, is rethrown, so
                    // the loop runs at most twice.
                    if (i > 0 || response == null || response.StatusCode != FtpStatusCode.NotLoggedIn) throw;
                }
            }
        }

        private void FtpCopy(Task task, CommParametersFTP cp, bool to_device, NetworkCredential login)
        {
            // Leading slashes are trimmed so that host and path are joined by exactly one '/'.
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + cp.RemoteAddress + "/" + cp.CodeFileName.TrimStart('/'));
            request.Credentials = login;
            // A null proxy gives a direct connection. Binary mode keeps the file's bytes
            // unchanged, and KeepAlive false closes the control connection after this request.
            request.Proxy = null;
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = false;
            request.Timeout = Constants.download_wait_reply;
            request.ReadWriteTimeout = Constants.download_wait_reply;

            e_process_status status = to_device ? e_process_status.Downloading : e_process_status.Uploading;
            this.SetStatus(task, new TaskStatusEventArgs(status, "", 1));
            if (to_device)
            {
                request.Method = WebRequestMethods.Ftp.UploadFile;
                using (FileStream file = File.OpenRead(cp.SourceFileName))
                {
                    request.ContentLength = file.Length;
                    using (Stream stream = request.GetRequestStream())
                        this.Copy(task, file, stream, file.Length, status);
                }
                // GetResponse after the data stream is closed finishes the upload and raises a
                // server rejection as a WebException.
                request.GetResponse().Close();
            }
            else
            {
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (FileStream file = new FileStream(cp.SourceFileName, FileMode.Create))
                    stream.CopyTo(file);
            }
        }

        private void SetStatus(Task task, TaskStatusEventArgs event_args)
        {
            // With no subscribers the status is simply dropped.
            if (this.StatusChanged != null)
                this.StatusChanged(task, event_args);
        }

        private void SetError(Task task, Exception ex, string method)
        {
            // The log line carries the method name; the status carries only the exception message.
            this.log.Write(method + " >> " + ex.Message, Log.eCategory.Error);
            this.SetStatus(task, new TaskStatusEventArgs(e_process_status.ErrorExecuted, ex.Message, 0));
        }

        #endregion private_methods
        #endregion methods
    }
}
