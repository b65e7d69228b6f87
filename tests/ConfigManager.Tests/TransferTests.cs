/*
 * Each test starts its own Session, sends one or more task commands (Convert, Upload,
 * Upload_if_alive, DetectDevices, Download_firmware, Download_settings, Download_all) through Run,
 * and checks the final STATUS reply. The checks cover process_status, file_name and the files left
 * behind. Device tests call Session.DeviceFiles first, so they stop with an exception outside the
 * test network. They also use that directory both to seed what the device hands out and to read
 * what it received. Every file_name starts with ../data because the program runs from bin/.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ConfigManager.Tests
{
    /// <summary>
    /// Convert, and the transfers of ConfigManagerTools with the device stand-in
    /// </summary>
    public class TransferTests
    {
        /// <summary>
        /// Request fragment shared by the TK885 tests: card, protocol, and the card's IP address.
        /// </summary>
        const string tk885 = "card=TK885&protocol=iec104&address=198.51.100.140";
        /// <summary>
        /// Names a TK400 by its MAC address. Each test that uses it runs DetectDevices with force=1
        /// first.
        /// </summary>
        const string tk400_mac = "02-00-00-00-04-01";

        [Fact]
        public void ConvertWritesTheIniAsSettingsXml()
        {
            using (Session session = new Session())
            {
                // The ini has a ';' comment line and a key with spaces around '='. The expected
                // XML drops the comment, trims names and values, turns each section into an
                // element whose keys become attributes, and puts card, protocol and address from
                // the request on the root settings element.
                File.WriteAllText(session.Path_("data/settings/a.ini"), "; card settings\n[general]\nicd_file_name = a.icd\nied_name=IED1\n[net]\nip = 198.51.100.5\n");
                Dictionary<string, string> status = session.Run("command=Convert&card=TK400&protocol=iec104&file_name=../data/settings/a.ini&address=198.51.100.130");
                Assert.Equal("Completed", status["process_status"]);
                // Output names are numbered rather than derived from the ini's name. The first
                // file written here is settings0001.xml even though a.ini already sits in the
                // directory.
                Assert.Equal("../data/settings/settings0001.xml", status["file_name"]);
                string xml = File.ReadAllText(session.Path_("data/settings/settings0001.xml"));
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
                Assert.Contains("<settings card=\"TK400\" protocol=\"iec104\" address=\"198.51.100.130\">", xml);
                Assert.Contains("<general icd_file_name=\"a.icd\" ied_name=\"IED1\" />", xml);
                Assert.Contains("<net ip=\"198.51.100.5\" />", xml);
            }
        }

        [Fact]
        public void ConvertOfAMissingIniReportsFileNotFound()
        {
            using (Session session = new Session())
            {
                // A missing input still lets the task finish. It ends as ErrorExecuted, with
                // file_name quoted exactly as it was sent.
                Dictionary<string, string> status = session.Run("command=Convert&card=TK400&file_name=../data/settings/none.ini");
                Assert.Equal("ErrorExecuted", status["process_status"]);
                Assert.Equal("File not found: ../data/settings/none.ini", status["process_description"]);
            }
        }

        [Fact]
        public void UploadIfAliveFromTK885FallsBackToTheAlternativeLogin()
        {
            string files = Session.DeviceFiles();
            // The file the device serves for a TK885 with iec104. The request gives guest/x first
            // and admin/secret as the alternative, and the upload must arrive unchanged in
            // settings0001.xml.
            File.WriteAllText(Path.Combine(files, "TK885_iec104.xml"), "<settings card=\"TK885\"/>");
            using (Session session = new Session())
            {
                Dictionary<string, string> status = session.Run("command=Upload_if_alive&" + tk885 + "&user=guest&password=x&user_alt=admin&password_alt=secret");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("../data/settings/settings0001.xml", status["file_name"]);
                Assert.Equal("<settings card=\"TK885\"/>", File.ReadAllText(session.Path_("data/settings/settings0001.xml")));
            }
        }

        [Fact]
        public void UploadWithARefusedLoginEndsInAnError()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                Dictionary<string, string> status = session.Run("command=Upload&" + tk885 + "&user=guest&password=x");
                Assert.Equal("ErrorExecuted", status["process_status"]);
                // The description carries the 530 reply of the refused login. Progress still ends
                // at 100 on an error.
                Assert.Contains("530", status["process_description"]);
                Assert.Equal("100", status["progress"]);
                // the error text's line break did not split the reply: the next request gets its own
                Assert.Equal("STATUS", session.Ask("command=STATUS&id=" + status["id"])["command"]);
            }
        }

        [Fact]
        public void UploadIfAliveFromTK400FoundByMac()
        {
            // The content the TK400 hands out as its settings, expected back unchanged in
            // settings0001.xml.
            File.WriteAllText(Path.Combine(Session.DeviceFiles(), "settings"), "settings of the TK400");
            using (Session session = new Session())
            {
                session.Run("command=DetectDevices&card=TK400&force=1");
                Dictionary<string, string> status = session.Run("command=Upload_if_alive&card=TK400&address=" + tk400_mac);
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("settings of the TK400", File.ReadAllText(session.Path_("data/settings/settings0001.xml")));
            }
        }

        [Fact]
        public void UploadFromABootingTK400()
        {
            File.WriteAllText(Path.Combine(Session.DeviceFiles(), "firmware"), "firmware of the TK400");
            using (Session session = new Session())
            {
                // With address=manual, the reply reports the address the card was found at in
                // hint_address_remote. The upload goes to data/firmwares as a .fw file, not to
                // data/settings.
                Dictionary<string, string> status = session.Run("command=Upload&card=TK400&address=manual");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("198.51.100.130", status["hint_address_remote"]);
                Assert.Equal("firmware of the TK400", File.ReadAllText(session.Path_("data/firmwares/firmware0001.fw")));
                // a card given by its address
                Assert.Equal("Completed", session.Run("command=Upload&card=TK400&address=198.51.100.130")["process_status"]);
                // Numbering continues within the session, so the second upload becomes
                // firmware0002.fw.
                Assert.Equal("firmware of the TK400", File.ReadAllText(session.Path_("data/firmwares/firmware0002.fw")));
            }
        }

        [Fact]
        public void DownloadFirmwareToTK400()
        {
            string files = Session.DeviceFiles();
            using (Session session = new Session())
            {
                // The bytes 0 and 255 show the firmware reaches the device byte for byte, with
                // nothing altered as text.
                File.WriteAllBytes(session.Path_("data/firmwares/fw.bin"), new byte[] { 0, 1, 2, 255 });
                Dictionary<string, string> status = session.Run("command=Download_firmware&card=TK400&address=198.51.100.130&file_name=../data/firmwares/fw.bin");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(files, "firmware")));
            }
        }

        [Fact]
        public void DownloadSettingsToTK400()
        {
            string files = Session.DeviceFiles();
            using (Session session = new Session())
            {
                File.WriteAllText(session.Path_("data/settings/s.xml"), "<settings a=\"2\"/>");
                Dictionary<string, string> status = session.Run("command=Download_settings&card=TK400&address=198.51.100.130&file_name=../data/settings/s.xml");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("<settings a=\"2\"/>", File.ReadAllText(Path.Combine(files, "settings")));
            }
        }

        [Fact]
        public void DownloadAllToTK885()
        {
            string files = Session.DeviceFiles();
            using (Session session = new Session())
            {
                File.WriteAllText(session.Path_("data/settings/s.xml"), "<settings b=\"3\"/>");
                // Unlike the upload tests, this uses the admin/secret login directly, with no
                // alternative login.
                Dictionary<string, string> status = session.Run("command=Download_all&" + tk885 + "&user=admin&password=secret&file_name=../data/settings/s.xml");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("<settings b=\"3\"/>", File.ReadAllText(Path.Combine(files, "TK885_iec104.xml")));
            }
        }

        [Fact]
        public void DownloadAllToTK400SendsTheFirmwareOfItsProtocolAndTheSettings()
        {
            string files = Session.DeviceFiles();
            using (Session session = new Session())
            {
                // The firmware is picked from data/firmwares/TK400 by the request's protocol. The
                // test checks that the device's firmware file equals this hex file and its
                // settings file equals s.xml.
                Directory.CreateDirectory(session.Path_("data/firmwares/TK400"));
                File.WriteAllText(session.Path_("data/firmwares/TK400/asciireg104_400v2.hex"), ":00000001FF");
                File.WriteAllText(session.Path_("data/settings/s.xml"), "<settings c=\"4\"/>");
                session.Run("command=DetectDevices&card=TK400&force=1");
                Dictionary<string, string> status = session.Run("command=Download_all&card=TK400&protocol=iec104&address=" + tk400_mac + "&file_name=../data/settings/s.xml");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal(":00000001FF", File.ReadAllText(Path.Combine(files, "firmware")));
                Assert.Equal("<settings c=\"4\"/>", File.ReadAllText(Path.Combine(files, "settings")));
                // a card given by its address
                File.WriteAllText(session.Path_("data/settings/s.xml"), "<settings c=\"5\"/>");
                // Overwriting s.xml first shows that this second run sent the new settings rather
                // than the previous ones.
                status = session.Run("command=Download_all&card=TK400&protocol=iec104&address=198.51.100.130&file_name=../data/settings/s.xml");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("<settings c=\"5\"/>", File.ReadAllText(Path.Combine(files, "settings")));
            }
        }

        [Fact]
        public void ADeviceThatDoesNotAnswerEndsInAnError()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                File.WriteAllText(session.Path_("data/firmwares/fw.bin"), "fw");
                Dictionary<string, string> status = session.Run("command=Download_firmware&card=TK400&address=198.51.100.50&file_name=../data/firmwares/fw.bin", 60);
                Assert.Equal("ErrorExecuted", status["process_status"]);
            }
        }
    }
}
