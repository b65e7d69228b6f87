/*
 * Tests the manager's reply protocol and task list through a Session, and tests Request parsing on
 * its own. Send returns the raw reply line and Ask returns it parsed into keys. Run returns a
 * final status, as the asserts on progress 100 and on finished results show. Started tasks stay in
 * LIST until REMOVE takes them out or the finished-task timeout expires. RequestTests builds
 * Request objects straight from request lines, and an unknown enum value throws only when its
 * property is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using PRIDALIN.JalviRel;
using Xunit;

namespace ConfigManager.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void EmptyLineUnknownCommandAndBadValueGetTheErrorReply()
        {
            using (Session session = new Session())
            {
                // An empty line, an unknown command and a card name outside the enum all get the
                // bare error reply, and none of them creates a task.
                Assert.Equal("result=Error", session.Send(""));
                Assert.Equal("result=Error", session.Send("command=Foo"));
                Assert.Equal("result=Error", session.Send("command=Test&card=TK999"));
                Assert.Equal("0", session.Ask("command=LIST")["count"]);
            }
        }

        [Fact]
        public void TestTaskReportsRisingProgressAndFinishesReady()
        {
            using (Session session = new Session())
            {
                // Two polls one second apart must both show growing progress and step, so the Test
                // task has to still be running at the second poll.
                string id = session.Ask("command=Test")["id"];
                Thread.Sleep(1000);
                Dictionary<string, string> first = session.Ask("command=STATUS&id=" + id);
                Thread.Sleep(1000);
                Dictionary<string, string> second = session.Ask("command=STATUS&id=" + id);
                Assert.True(int.Parse(second["progress"]) > int.Parse(first["progress"]));
                Assert.True(int.Parse(second["step"]) > int.Parse(first["step"]));

                // List entries use numbered keys, so command_0 is the first task's command.
                Dictionary<string, string> list = session.Ask("command=LIST");
                Assert.Equal("1", list["count"]);
                Assert.Equal("Test", list["command_0"]);

                Dictionary<string, string> status = session.Run("command=Test");
                Assert.Equal("Ready", status["result"]);
                Assert.Equal("100", status["progress"]);
            }
        }

        [Fact]
        public void StatusAndRemoveOfAMissingTaskAnswerNotFound()
        {
            using (Session session = new Session())
            {
                // Both commands report the missing id in the description.
                Assert.Equal("result=Error&description=Task 7 not found", session.Send("command=STATUS&id=7"));
                Assert.Equal("result=Error&description=Task 7 not found", session.Send("command=REMOVE&id=7"));
            }
        }

        [Fact]
        public void RemoveStopsARunningTask()
        {
            using (Session session = new Session())
            {
                string id = session.Ask("command=Test")["id"];
                // A Test task is in Process state right after it starts. Removing it while it runs
                // answers Ready with its id and empties the list.
                Assert.Equal("Process", session.Ask("command=STATUS&id=" + id)["task_status"]);
                Assert.Equal("result=Ready&id=" + id, session.Send("command=REMOVE&id=" + id));
                Assert.Equal("0", session.Ask("command=LIST")["count"]);
            }
        }

        [Fact]
        public void EventMessageIsPrinted()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The message may be printed from another thread, so the writer is synchronized. The
            // finally block restores the console even if the assert fails.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using (Session session = new Session())
                    Assert.Equal("Ready", session.Ask("command=EVENT&message=card%20885%20is%20ready")["result"]);
            }
            finally
            {
                Console.SetOut(console);
            }
            // The output is checked after the session has been disposed.
            Assert.Contains("card 885 is ready", output.ToString());
        }

        [Fact]
        public void FinishedTaskIsRemovedAfterItsTimeout()
        {
            // task_timeout_finished is static and shared, so it is saved here and restored in
            // finally.
            TimeSpan timeout = Constants.task_timeout_finished;
            using (Session session = new Session())
            {
                try
                {
                    // Removing the Test task leaves only the failed GetIedName task. A count of 1
                    // shows that finished tasks are kept.
                    session.Send("command=REMOVE&id=" + session.Ask("command=Test")["id"]);
                    session.Run("command=GetIedName&file_name=/data/settings/none.icd");
                    Assert.Equal("1", session.Ask("command=LIST")["count"]);
                    Constants.task_timeout_finished = TimeSpan.FromMilliseconds(200);
                    // With the timeout cut to 200 ms, two check periods plus 500 ms give the
                    // cleanup at least one full pass. task_check_period is in milliseconds here,
                    // as Thread.Sleep(int) requires.
                    Thread.Sleep(Constants.task_check_period * 2 + 500);
                    Assert.Equal("0", session.Ask("command=LIST")["count"]);
                }
                finally
                {
                    Constants.task_timeout_finished = timeout;
                }
            }
        }

        [Fact]
        public void ClientsThatResetBeforeTheirReplyLeaveNoSocketOpen()
        {
            using (Session session = new Session())
            {
                // Counts this process's open descriptors through /proc/self/fd to get a baseline.
                int open = Directory.GetFileSystemEntries("/proc/self/fd").Length;
                for (int i = 0; i < 20; i++)
                {
                    TcpClient client = new TcpClient("127.0.0.1", Constants.config_manager_port);
                    // A zero linger time makes Close reset the connection right after the newline
                    // is sent, before any reply is read.
                    client.LingerState = new LingerOption(true, 0);
                    client.GetStream().Write(new byte[] { (byte)'\n' }, 0, 1);
                    client.Close();
                }
                Thread.Sleep(1000);
                // Twenty connections must leave fewer than 10 extra descriptors after a second.
                Assert.True(Directory.GetFileSystemEntries("/proc/self/fd").Length < open + 10);
            }
        }

        [Fact]
        public void WindowCloseStopsTheProgramWithItsTasks()
        {
            using (Session session = new Session())
            {
                // Two Test tasks are running when the close arrives. Write sends it without
                // waiting for a reply, and Stopped is given 10000 to wait for the program to end.
                session.Ask("command=Test");
                session.Ask("command=Test");
                session.Write("command=WINDOW_CLOSE");
                Assert.True(session.Stopped(10000));
            }
        }
    }

    public class RequestTests
    {
        [Fact]
        public void NamesNumberedListsAndEncodedValuesAreRead()
        {
            // parameter_3 is dropped after the gap at parameter_2, so the numbered list stops at
            // the first missing index. %26 becomes "&", "+" becomes a space, and the encoded
            // write_reg decodes to a backslash, "=" and ":". TK885-1 maps to TK8851, and the
            // trailing newline is ignored.
            Request request = new Request("command=Copy&id=12&card=TK885-1&parameter_0=a%26b&parameter_1=x+y&parameter_3=lost"
                + "&write_reg_0=HKCU%5Cx%3Ddword%3A1&force=1&service_www=0&param_int=-5&address_bonding=_0\n");
            Assert.Equal(e_commands.Copy, request.Command);
            Assert.Equal(12u, request.Key);
            Assert.Equal(e_cards.TK8851, request.Card);
            Assert.Equal(new string[] { "a&b", "x y" }, request.Parameters);
            Assert.Equal(new string[] { "HKCU\\x=dword:1" }, request.WriteReg);
            Assert.True(request.Force);
            Assert.False(request.ServiceWWW);
            Assert.Equal(-5, request.ParamInt);
            Assert.Equal(e_adress_bonding._0, request.AddressBonding);
        }

        [Fact]
        public void NamesNotGivenKeepTheTaskDefaults()
        {
            // Every field this line leaves out keeps its default, and the lists are empty rather
            // than null.
            Request request = new Request("command=Test");
            Assert.Equal(e_cards._NONE, request.Card);
            Assert.Equal(e_comm_lines.Ethernet, request.CommLine);
            Assert.Equal(e_export_modes.ExcelSettings, request.ExportMode);
            Assert.Equal(e_adress_bonding.NONE, request.AddressBonding);
            Assert.Equal("", request.FileName);
            Assert.Empty(request.Parameters);
        }

        [Fact]
        public void ATK885x1CardReadsAsTheTK8851OfTheRequests()
        {
            // Device8xx reads "KEY: value" lines. A TK885-1 named in RAMDISK_DEVICE must map to
            // the same enum member as a request's card=TK885-1.
            Device8xx device = new Device8xx(new string[] { "RAMDISK_DEVICE: TK885-1", "IFACE_USED: IFACE0", "IFACE0_HWADDR: 02:00:00:00:85:11" });
            Assert.Equal(new Request("card=TK885-1").Card, device.card);
        }

        [Fact]
        public void AnEnumValueThatIsNotAMemberIsRefused()
        {
            // The exception comes when the property is read, not from the constructor. A number
            // such as protocol=3 is refused too when it is not a defined member.
            Assert.Throws<ArgumentException>(() => new Request("card=TK999").Card);
            Assert.Throws<ArgumentException>(() => new Request("protocol=3").Protocol);
        }
    }
}
