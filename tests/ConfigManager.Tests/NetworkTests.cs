/*
 * Runs discovery, address, service, transport and copy commands against the device files that
 * Session.DeviceFiles prepares, and reads their effects back through detection. Detect forces a
 * new scan and requires exactly one device. Most tests call it first, since commands that name a
 * card by MAC rely on an earlier detection. random gives values that change between runs, so a
 * result left by an earlier run cannot satisfy an assert. Reply keys end in _0 for the first
 * detected device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace ConfigManager.Tests
{
    /// <summary>
    /// Discovery, addresses, services and copies with the device stand-in
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// MAC written as twelve hex digits without separators, the form used in both requests and
        /// replies.
        /// </summary>
        const string mac = "020000008501";
        /// <summary>
        /// The base copy request. Tests append credentials and source/destination parameter pairs.
        /// </summary>
        const string copy = "command=Copy&card=TK885&address_mac_0=" + mac + "&address=198.51.100.140&transport_protocol=http";
        static Random random = new Random();

        static Dictionary<string, string> Detect(Session session, string card)
        {
            // force=1 makes detection scan again instead of reusing the previous result.
            Dictionary<string, string> status = session.Run("command=DetectDevices&force=1&card=" + card);
            Assert.Equal("1", status["devices_count"]);
            return status;
        }

        [Fact]
        public void DetectDevicesListsTheTK885AndForceScansAgain()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                // Without force, the devices from the last scan are returned.
                Dictionary<string, string> status = session.Run("command=DetectDevices&card=TK885");
                Assert.Equal("1", status["devices_count"]);
                Assert.Equal(mac, status["mac_0"]);
                Assert.Equal("TK885, TQM885 0042", status["description_0"]);
                Assert.Equal("iec104", status["protocol_0"]);
                Assert.Equal("198.51.100.254", status["ep_addr_ip_0"]);
                Assert.Equal("020000008502", status["addr_mac_eth1_0"]);
                Assert.Equal("2.1, 20240315", status["version_www_0"]);
                Assert.Equal("1.2", status["prot_bin_version_0"]);

                // Without force, a TK400 request still returns the TK885 found by the previous
                // scan, so the cached list is reused whatever card is asked for. With force, the
                // TK400 scan finds its own MAC.
                Assert.Equal(mac, session.Run("command=DetectDevices&card=TK400")["mac_0"]);
                Assert.Equal("020000000401", session.Run("command=DetectDevices&card=TK400&force=1")["mac_0"]);
            }
        }

        [Fact]
        public void DetectDevicesListsTheTK400()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                Dictionary<string, string> status = Detect(session, "TK400");
                Assert.Equal("020000000401", status["mac_0"]);
                Assert.Equal("TK400 controller", status["description_0"].Trim());
                Assert.Equal("CSO", status["protocol_0"]);
                Assert.Equal("01.02", status["version_0"]);
                Assert.Equal("198.51.100.130", status["addr_ip_0"]);
                Assert.Equal("IED400", status["user_card_name_0"]);
                Assert.Equal("198.51.100.254", status["ep_addr_ip_0"]);
            }
        }

        [Fact]
        public void SetAddressSetsBothInterfacesOfAnUnbondedTK885()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                Detect(session, "TK885");
                // Next(2, 250) gives 2 to 249, so the second interface gets a new address on most
                // runs and the set really changes something.
                string ip_1 = "192.0.2." + random.Next(2, 250);
                // address_mac names the card, and the _0/_1 fields give each interface its MAC,
                // address, mask and gateway.
                string set = "command=SetAddress&address_mac=" + mac + "&address_mac_0=" + mac + "&address_mac_1=020000008502"
                    + "&address_ip_0=198.51.100.140&address_mask_0=255.255.255.0&address_gate_0=198.51.100.1&address_gate=198.51.100.1"
                    + "&address_ip_1=" + ip_1 + "&address_mask_1=255.255.255.0&address_gate_1=192.0.2.1&host_name=card885";
                Dictionary<string, string> status = session.Run(set);
                Assert.Equal("Completed", status["process_status"]);

                status = Detect(session, "TK885");
                // eth0 and eth1 are read back separately, which shows that both were set on the
                // unbonded card.
                Assert.Equal("198.51.100.140", status["addr_ip_eth0_0"]);
                Assert.Equal(ip_1, status["addr_ip_eth1_0"]);
                // the same addresses again: nothing changed, so no reboot and no wait of param_int
                Assert.Equal("Completed", session.Run(set + "&param_int=60000", 30)["process_status"]);
            }
        }

        [Fact]
        public void SetAddressOfAnUnknownMacEndsInAnError()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                Detect(session, "TK885");
                // This MAC is not among the detected devices.
                Dictionary<string, string> status = session.Run("command=SetAddress&address_mac=020000009999&address_mac_0=020000009999"
                    + "&address_ip_0=198.51.100.141&address_mask_0=255.255.255.0&address_gate_0=198.51.100.1&address_gate=198.51.100.1");
                Assert.Equal("ErrorExecuted", status["process_status"]);
            }
        }

        [Fact]
        public void SetAddressNoMacFindsTheCardByItsAddress()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                // SetAddress_no_mac finds the card by address_ip_0 and gives it address_ip_1. The
                // finally block swaps the two back, so later tests find the card at its usual
                // address.
                string set = "command=SetAddress_no_mac&card=TK885&address_mask_0=255.255.255.0&address_mask_1=255.255.255.0&address_gate_0=198.51.100.1&address_gate_1=198.51.100.1";
                string ip = Detect(session, "TK885")["addr_ip_0"];
                try
                {
                    Assert.Equal("Completed", session.Run(set + "&address_ip_0=" + ip + "&address_ip_1=198.51.100.142")["process_status"]);
                    Assert.Equal("198.51.100.142", Detect(session, "TK885")["addr_ip_0"]);
                }
                finally
                {
                    session.Run(set + "&address_ip_0=198.51.100.142&address_ip_1=198.51.100.140");
                }
            }
        }

        [Fact]
        public void SetServicesChangesTheStatesThatDetectionShows()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                Detect(session, "TK885");
                string[] states = new string[4];
                // Each service gets a random 0 or 1.
                for (int i = 0; i < states.Length; i++) states[i] = random.Next(2).ToString();
                Dictionary<string, string> status = session.Run("command=SetServices&address_mac=" + mac
                    + "&service_www=" + states[0] + "&service_ssh=" + states[1] + "&unlock_uboot=" + states[2] + "&unlock_console=" + states[3]);
                Assert.Equal("Completed", status["process_status"]);

                // Both the cached and the forced detection must show the new states, so
                // SetServices also updates the cached list.
                foreach (string command in new string[] { "command=DetectDevices&card=TK885", "command=DetectDevices&card=TK885&force=1" })
                {
                    status = session.Run(command);
                    Assert.Equal(states[0] == "1" ? "on" : "off", status["service_www_0"]);
                    Assert.Equal(states[1] == "1" ? "on" : "off", status["service_ssh_0"]);
                    Assert.Equal(states[2] == "1" ? "on" : "off", status["unlock_uboot_0"]);
                    Assert.Equal(states[3] == "1" ? "on" : "off", status["unlock_console_0"]);
                }
            }
        }

        [Fact]
        public void SetTransportChangesTheHttpState()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                // Flips the current state, so the command always makes a change.
                string state = Detect(session, "TK885")["transport_http_0"] == "on" ? "0" : "1";
                Assert.Equal("Completed", session.Run("command=SetTransport&address_mac=" + mac + "&transport_http=" + state)["process_status"]);
                Assert.Equal(state == "1" ? "on" : "off", session.Run("command=DetectDevices&card=TK885")["transport_http_0"]);
                Assert.Equal(state == "1" ? "on" : "off", Detect(session, "TK885")["transport_http_0"]);
            }
        }

        [Fact]
        public void CopyFromTK885ToStarAndToANamedFile()
        {
            string files = Session.DeviceFiles();
            Directory.CreateDirectory(Path.Combine(files, "etc"));
            File.WriteAllText(Path.Combine(files, "etc", "model.icd"), "<SCL/>");
            File.WriteAllText(Path.Combine(files, "etc", "settings.xml"), "<settings/>");
            using (Session session = new Session())
            {
                Detect(session, "TK885");
                // Parameters pair as source and destination, 0 to 1 and 2 to 3. A "*" destination
                // gets a generated numbered name with the source's extension, while a named
                // destination is used as given. Reply keys are file_name0 and file_name1, with no
                // underscore.
                Dictionary<string, string> status = session.Run(copy + "&user=admin&password=secret"
                    + "&parameter_0=ftp://etc/model.icd&parameter_1=*&parameter_2=ftp://etc/settings.xml&parameter_3=../data/settings/named.xml");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("../data/settings/settings0001.icd", status["file_name0"]);
                Assert.Equal("../data/settings/named.xml", status["file_name1"]);
                Assert.Equal("<SCL/>", File.ReadAllText(session.Path_("data/settings/settings0001.icd")));
                Assert.Equal("<settings/>", File.ReadAllText(session.Path_("data/settings/named.xml")));
                // over https the certificate check is the request's own, not the whole program's
                session.Run(copy.Replace("=http", "=https") + "&user=admin&password=secret&parameter_0=ftp://etc/settings.xml&parameter_1=../data/settings/named.xml");
                // The process-wide validation callback must still be unset after the https copy.
                Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
            }
        }

        [Fact]
        public void CopyToTK885FallsBackToTheAlternativePassword()
        {
            string files = Session.DeviceFiles();
            using (Session session = new Session())
            {
                // Random content, so a file left by an earlier run cannot pass the check.
                string text = "<settings d=\"" + random.Next() + "\"/>";
                File.WriteAllText(session.Path_("data/settings/up.xml"), text);
                Detect(session, "TK885");
                // The first credentials are wrong, and the copy succeeds only by retrying with
                // user_alt and password_alt.
                Dictionary<string, string> status = session.Run(copy + "&user=guest&password=x&user_alt=admin&password_alt=secret"
                    + "&parameter_0=../data/settings/up.xml&parameter_1=ftp://etc/up.xml");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal(text, File.ReadAllText(Path.Combine(files, "etc", "up.xml")));
            }
        }

        [Fact]
        public void CopyToACardOfAnotherTypeEndsInAnError()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                File.WriteAllText(session.Path_("data/settings/up.xml"), "<settings/>");
                // a card that detection has not found
                Dictionary<string, string> status = session.Run(copy + "&parameter_0=../data/settings/up.xml&parameter_1=ftp://etc/other.xml");
                // Before any detection, the copy is refused on the address.
                Assert.Equal("The device address is not valid", status["process_description"]);
                Detect(session, "TK885");
                // After detection, the MAC belongs to a TK885, so a request naming TK601L is
                // refused as a card of another type.
                status = session.Run(copy.Replace("card=TK885", "card=TK601L") + "&user=admin&password=secret"
                    + "&parameter_0=../data/settings/up.xml&parameter_1=ftp://etc/other.xml");
                Assert.Equal("ErrorExecuted", status["process_status"]);
                Assert.Equal("The device is a card of another type", status["process_description"]);
            }
        }

        [Fact]
        public void CopySbsSendsTheFilesOverFtpAndSetsTheAddressBack()
        {
            string files = Session.DeviceFiles();
            Directory.CreateDirectory(Path.Combine(files, "etc"));
            using (Session session = new Session())
            {
                string text = "<settings e=\"" + random.Next() + "\"/>";
                File.WriteAllText(session.Path_("data/settings/sbs.xml"), text);
                Detect(session, "TK885");
                // Run is given 180 here, longer than the other calls. Afterwards the test checks
                // that eth0 is back at the copy address.
                Dictionary<string, string> status = session.Run("command=Copy_SBS&card=TK885&address_mac_0=" + mac + "&user=admin&password=secret"
                    + "&parameter_0=../data/settings/sbs.xml&parameter_1=ftp://etc/sbs.xml&address_ip_1=198.51.100.140&address_mask_1=255.255.255.0", 180);
                Assert.Equal("Ready", status["result"]);
                Assert.Equal(text, File.ReadAllText(Path.Combine(files, "etc", "sbs.xml")));
                Assert.Equal("198.51.100.140", Detect(session, "TK885")["addr_ip_eth0_0"]);
            }
        }

        [Fact]
        public void MultiCommandRunsCopySleepAndSetNet()
        {
            string files = Session.DeviceFiles();
            Directory.CreateDirectory(Path.Combine(files, "etc"));
            File.WriteAllText(Path.Combine(files, "etc", "settings.xml"), "<settings f=\"5\"/>");
            using (Session session = new Session())
            {
                // The value holds several command= groups, each starting a step: a copy with two
                // retries one unit apart, a sleep of t=1 and a set_net. It is escaped as one value
                // so its "&" and "=" do not split the outer request.
                string steps = "command=copy&card=TK885&address_mac_0=" + mac + "&address=198.51.100.140&transport_protocol=http&user=admin&password=secret"
                    + "&src_file_name=ftp://etc/settings.xml&dst_file_name=../data/settings/multi.xml&retry=2&retry_time=1"
                    + "&command=sleep&t=1&command=set_net&address_mac=" + mac + "&address_ip=198.51.100.140&address_mask=255.255.255.0";
                Dictionary<string, string> status = session.Run("command=MultiCommand&multicommand=" + Uri.EscapeDataString(steps));
                Assert.Equal("Ready", status["result"]);
                // Step 3 means all three steps ran.
                Assert.Equal("3", status["step"]);
                Assert.Equal("<settings f=\"5\"/>", File.ReadAllText(session.Path_("data/settings/multi.xml")));
            }
        }

        [Fact]
        public void MultiCommandGivesUpAfterItsRetries()
        {
            Session.DeviceFiles();
            using (Session session = new Session())
            {
                string steps = "command=copy&card=TK885&address_mac_0=" + mac + "&address=198.51.100.140&transport_protocol=http&user=admin&password=secret"
                    + "&src_file_name=ftp://etc/none.xml&dst_file_name=../data/settings/none.xml&retry=2&retry_time=1&descr=fetching";
                Detect(session, "TK885");
                Dictionary<string, string> status = session.Run("command=MultiCommand&multicommand=" + Uri.EscapeDataString(steps));
                // After the retries run out, process_status carries the step's descr text instead
                // of a status word.
                Assert.Equal("fetching", status["process_status"]);
                // The destination may exist only as an empty file.
                Assert.False(File.Exists(session.Path_("data/settings/none.xml")) && new FileInfo(session.Path_("data/settings/none.xml")).Length > 0);
            }
        }
    }
}
