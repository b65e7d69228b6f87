/*
 * Tests file jobs that rename an ICD's IED after a settings file, pack and unpack zips, read an
 * IED name, run an external program and write registry values. WriteFiles puts an ICD whose IED is
 * OLD1 next to settings whose general element names new.icd and NEW1. The jobs are expected to
 * produce files named after icd_file_name with the IED renamed. WriteScript makes a shell script
 * that records its own arguments, so a test can read back the command line a job used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using Xunit;

namespace ConfigManager.Tests
{
    public class FileJobTests
    {
        /// <summary>
        /// OLD1 appears both as the IED name and as the ConnectedAP iedName, and the tests check
        /// that both become NEW1.
        /// </summary>
        const string icd = "<?xml version=\"1.0\"?>\n<SCL><IED name=\"OLD1\" type=\"x\"/><Communication><SubNetwork>"
            + "<ConnectedAP iedName=\"OLD1\" apName=\"S1\"/></SubNetwork></Communication></SCL>\n";
        /// <summary>
        /// icd_file_name gives the base name of the output files, and ied_name gives the new IED
        /// name.
        /// </summary>
        const string settings = "<?xml version=\"1.0\"?><settings><general icd_file_name=\"new.icd\" ied_name=\"NEW1\"/></settings>";

        static void WriteFiles(Session session)
        {
            File.WriteAllText(session.Path_("data/settings/m.icd"), icd);
            File.WriteAllText(session.Path_("data/settings/s.xml"), settings);
        }

        /// <summary>
        /// A script that writes its arguments to args.txt in the web root
        /// </summary>
        static string WriteScript(Session session)
        {
            // echo "$@" writes all arguments on one line, space separated, and overwrites args.txt
            // on each run.
            string script = session.Path_("run.sh");
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > " + session.Path_("args.txt") + "\n");
            // The script must be executable before a job can start it. WaitForExit makes sure the
            // mode is set before the path is returned.
            Process.Start("chmod", "+x " + script).WaitForExit();
            return script;
        }

        [Fact]
        public void AvtodeleteRenamesTheIcdAndCopiesItBesideTheSettings()
        {
            using (Session session = new Session())
            {
                WriteFiles(session);
                // File parameters here start with "/" rather than "../". The ICD comes first, then
                // the settings.
                Assert.Equal("Ready", session.Ask("command=AVTODELETE&parameter_0=/data/settings/m.icd&parameter_1=/data/settings/s.xml")["result"]);
                string result = File.ReadAllText(session.Path_("data/settings/new.icd"));
                Assert.Contains("<IED name=\"NEW1\"", result);
                Assert.Contains("iedName=\"NEW1\"", result);
                // The settings are copied byte for byte under the new base name.
                Assert.Equal(settings, File.ReadAllText(session.Path_("data/settings/new.xml")));
            }
        }

        [Fact]
        public void CompressToZipPacksTheRenamedFiles()
        {
            using (Session session = new Session())
            {
                WriteFiles(session);
                // CompressToZip takes the settings first and the ICD second, the reverse of
                // AVTODELETE.
                Dictionary<string, string> status = session.Run("command=CompressToZip&parameter_0=/data/settings/s.xml&parameter_1=/data/settings/m.icd");
                Assert.Equal("Completed", status["process_status"]);
                // The reply escapes file_name, so it is unescaped before the comparison.
                Assert.Equal("../data/settings/new.zip", Uri.UnescapeDataString(status["file_name"]));
                using (ZipArchive zip = ZipFile.OpenRead(session.Path_("data/settings/new.zip")))
                {
                    Assert.NotNull(zip.GetEntry("new.xml"));
                    Assert.Contains("NEW1", new StreamReader(zip.GetEntry("new.icd").Open()).ReadToEnd());
                }
                // settings that cannot be read end in an error, and no file is written under an empty name
                File.WriteAllText(session.Path_("data/settings/s.xml"), "<settings>");
                // An unclosed root element makes the settings unreadable.
                Assert.Equal("ErrorExecuted", session.Run("command=CompressToZip&parameter_0=/data/settings/s.xml&parameter_1=/data/settings/m.icd")["process_status"]);
                // ".xml" is the name an empty icd_file_name base would give.
                Assert.False(File.Exists(session.Path_("data/settings/.xml")));
            }
        }

        [Fact]
        public void ExtractZipGivesTheSettingsAndIcdNames()
        {
            using (Session session = new Session())
            {
                // The entries are named any.*, and extraction must rename them after the zip
                // itself, pack.*.
                using (ZipArchive zip = ZipFile.Open(session.Path_("data/settings/pack.zip"), ZipArchiveMode.Create))
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("any.xml").Open())) writer.Write(settings);
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("any.icd").Open())) writer.Write(icd);
                }
                Dictionary<string, string> status = session.Run("command=ExtractZip&file_name=../data/settings/pack.zip");
                Assert.Equal("Completed", status["process_status"]);
                // The reply gives the names without a directory.
                Assert.Equal("pack.xml", status["xml_file_name"]);
                Assert.Equal("pack.icd", status["icd_file_name"]);
                // The extracted settings get icd_file_name rewritten to the new ICD name while
                // ied_name stays, and the ICD's IED takes the name from the settings.
                Assert.Contains("icd_file_name=\"pack.icd\" ied_name=\"NEW1\"", File.ReadAllText(session.Path_("data/settings/pack.xml")));
                Assert.Contains("<IED name=\"NEW1\"", File.ReadAllText(session.Path_("data/settings/pack.icd")));
                // the zip is closed again: it can be written over
                File.WriteAllText(session.Path_("data/settings/pack.zip"), "");
            }
        }

        [Fact]
        public void ExtractZipOfAMissingZipReportsFileNotFound()
        {
            using (Session session = new Session())
            {
                // The description repeats the path exactly as the request gave it.
                Dictionary<string, string> status = session.Run("command=ExtractZip&file_name=../data/settings/none.zip");
                Assert.Equal("ErrorExecuted", status["process_status"]);
                Assert.Equal("File not found: ../data/settings/none.zip", status["process_description"]);
            }
        }

        [Fact]
        public void GetIedNameReadsTheIcd()
        {
            using (Session session = new Session())
            {
                WriteFiles(session);
                // With no settings involved, the name is read from the ICD unchanged.
                Assert.Equal("OLD1", session.Run("command=GetIedName&file_name=/data/settings/m.icd")["ied_name"]);
            }
        }

        [Fact]
        public void ConvertSclToIcdRunsTheProgramOnTheRenamedFiles()
        {
            using (Session session = new Session())
            {
                WriteFiles(session);
                string script = WriteScript(session);
                // The script path is escaped so it survives as one request value. Flags and files
                // alternate in the parameters: the files are renamed to new.* and passed to the
                // program with a "../" prefix. The reply reports them with "/".
                Dictionary<string, string> status = session.Run("command=ConvertSclToIcd&process_file_name=" + Uri.EscapeDataString(script)
                    + "&parameter_0=-i&parameter_1=/data/settings/m.icd&parameter_2=-o&parameter_3=/data/settings/s.xml");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("/data/settings/new.xml", Uri.UnescapeDataString(status["xml_file_name"]));
                Assert.Equal("/data/settings/new.icd", Uri.UnescapeDataString(status["icd_file_name"]));
                Assert.Equal("-i ../data/settings/new.icd -o ../data/settings/new.xml", File.ReadAllText(session.Path_("args.txt")).Trim());
            }
        }

        [Fact]
        public void ProcessAppWritesTheRegistryAndRunsTheProgram()
        {
            // Creates the key before the job writes to it. Close releases the handle.
            Registry.CurrentUser.CreateSubKey("Software\\ConfigManagerTests").Close();
            using (Session session = new Session())
            {
                string script = WriteScript(session);
                // The args file shows that parameter_0 is not passed to the program and that %20
                // decodes to a space. The write_reg value has the form key\name=dword:number.
                Dictionary<string, string> status = session.Run("command=ProcessApp&process_file_name=" + Uri.EscapeDataString(script)
                    + "&parameter_0=skipped&parameter_1=a%20b&parameter_2=c"
                    + "&write_reg_0=" + Uri.EscapeDataString("HKEY_CURRENT_USER\\Software\\ConfigManagerTests\\level=dword:7"));
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("a b c", File.ReadAllText(session.Path_("args.txt")).Trim());
                // GetValue returns an object, so the stored DWORD is converted before the
                // comparison.
                Assert.Equal(7, Convert.ToInt32(Registry.CurrentUser.OpenSubKey("Software\\ConfigManagerTests").GetValue("level")));
                // a value that cannot be written ends the task before the program runs
                File.Delete(session.Path_("args.txt"));
                // "dword:x" is not a number. Because args.txt was deleted just before, its absence
                // afterwards shows the script never ran.
                status = session.Run("command=ProcessApp&process_file_name=" + Uri.EscapeDataString(script)
                    + "&write_reg_0=" + Uri.EscapeDataString("HKEY_CURRENT_USER\\Software\\ConfigManagerTests\\level=dword:x"));
                Assert.Equal("ErrorExecuted", status["process_status"]);
                Assert.False(File.Exists(session.Path_("args.txt")));
            }
        }
    }
}
