/*
 * Runs settings and device XML through Excel workbooks and back, and checks the Compare command,
 * all through requests sent to a Session. Each round-trip test writes XML under data/settings and
 * exports it to a workbook. ChangeCell then edits one cell with ClosedXML, and the test imports
 * the workbook and reads the XML that comes out. Requests give paths with a "../" prefix, while
 * Path_ takes the same path without it. Success shows as process_status "Completed" and failure as
 * "ErrorExecuted".
 */
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;
using Xunit;

namespace ConfigManager.Tests
{
    public class ExcelCompareTests
    {
        /// <summary>
        /// Holds two net elements, the second with text content, so the round trip covers both a
        /// self-closing element and one with text. The diff test also uses the second one, which it
        /// addresses by index.
        /// </summary>
        const string settings = "<?xml version=\"1.0\"?>\n<settings card=\"TK400\" protocol=\"iec104\">"
            + "<general icd_file_name=\"a.icd\" ied_name=\"IED1\"/><net ip=\"198.51.100.5\"/><net ip=\"198.51.100.6\">text</net></settings>";
        /// <summary>
        /// The two devices carry different attributes; the device test changes the cell holding the
        /// name "B" to "C".
        /// </summary>
        const string devices = "<?xml version=\"1.0\"?>\n<devices><device mac=\"02-00-00-00-04-01\" node=\"01\"/><device mac=\"02-00-00-00-85-01\" name=\"B\"/></devices>";

        /// <summary>
        /// Finds the cell that holds the value and gives it another
        /// </summary>
        static void ChangeCell(string workbook, string value, string new_value)
        {
            // The workbook is opened, edited and saved over the same file. Every used cell on the
            // first sheet whose text equals value is changed, so duplicates all change. If no cell
            // matches, the file is saved unchanged.
            using (XLWorkbook book = new XLWorkbook(workbook))
            {
                foreach (IXLCell cell in book.Worksheet(1).CellsUsed())
                    if (cell.GetString() == value) cell.SetValue(new_value);
                book.Save();
            }
        }

        [Fact]
        public void SettingsGoToTheWorkbookAndComeBackWithTheChange()
        {
            using (Session session = new Session())
            {
                File.WriteAllText(session.Path_("data/settings/s.xml"), settings);
                // No export_mode is given here, so Export uses its default mode, the settings
                // layout.
                Assert.Equal("Completed", session.Run("command=Export&file_name=../data/settings/s.xml&address=../data/settings/s.xlsx")["process_status"]);
                ChangeCell(session.Path_("data/settings/s.xlsx"), "198.51.100.6", "198.51.100.9");

                // The asserts below show what these parameters do: parameter_0 replaces the card,
                // parameter_2 adds an address attribute and parameter_3 replaces ied_name.
                // parameter_1 is empty and leaves no trace in the output.
                Dictionary<string, string> status = session.Run("command=Import&address=../data/settings/s.xlsx"
                    + "&parameter_0=TK885&parameter_1=&parameter_2=198.51.100.140&parameter_3=IED9");
                Assert.Equal("Completed", status["process_status"]);
                // No export_parameter is given, so the import picks a numbered name itself, here
                // settings0001.xml.
                Assert.Equal("../data/settings/settings0001.xml", status["file_name"]);
                string xml = File.ReadAllText(session.Path_("data/settings/settings0001.xml"));
                // These checks depend on the writer's format: a space before "/>", original
                // attribute order, and new attributes appended last.
                Assert.Contains("<settings card=\"TK885\" protocol=\"iec104\" address=\"198.51.100.140\">", xml);
                Assert.Contains("<general icd_file_name=\"a.icd\" ied_name=\"IED9\" />", xml);
                Assert.Contains("<net ip=\"198.51.100.5\" />", xml);
                Assert.Contains("<net ip=\"198.51.100.9\">text</net>", xml);
            }
        }

        [Fact]
        public void DevicesGoToTheWorkbookAndComeBackWithTheChange()
        {
            using (Session session = new Session())
            {
                File.WriteAllText(session.Path_("data/settings/d.xml"), devices);
                Assert.Equal("Completed", session.Run("command=Export&export_mode=ExcelDevices&file_name=../data/settings/d.xml&address=../data/settings/d.xlsx")["process_status"]);
                ChangeCell(session.Path_("data/settings/d.xlsx"), "B", "C");

                // export_parameter names the output file, and the reply echoes it back as
                // file_name.
                Dictionary<string, string> status = session.Run("command=Import&export_mode=ExcelDevices&address=../data/settings/d.xlsx&export_parameter=../data/settings/d2.xml");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("../data/settings/d2.xml", status["file_name"]);
                // Writes the same change by hand into the original, so Compare completes only if
                // the round trip kept everything else intact.
                File.WriteAllText(session.Path_("data/settings/d.xml"), devices.Replace("\"B\"", "\"C\""));
                Assert.Equal("Completed", session.Run("command=Compare&file_name=../data/settings/d.xml&address=../data/settings/d2.xml")["process_status"]);
            }
        }

        [Fact]
        public void CompareOfEqualFilesCompletes()
        {
            using (Session session = new Session())
            {
                File.WriteAllText(session.Path_("data/settings/a.xml"), settings);
                // b.xml differs only by whitespace between elements, so Compare must ignore it and
                // still write an empty diff file.
                File.WriteAllText(session.Path_("data/settings/b.xml"), settings.Replace("><", ">\n  <"));
                Dictionary<string, string> status = session.Run("command=Compare&file_name=../data/settings/a.xml&address=../data/settings/b.xml&export_parameter=../data/settings/diff.txt");
                Assert.Equal("Completed", status["process_status"]);
                Assert.Equal("", File.ReadAllText(session.Path_("data/settings/diff.txt")));
            }
        }

        [Fact]
        public void CompareOfFilesThatDifferReportsTheDifferences()
        {
            using (Session session = new Session())
            {
                File.WriteAllText(session.Path_("data/settings/a.xml"), settings);
                // One attribute differs, so the report holds one line of the form "path: left /
                // right" with a 1-based element index.
                File.WriteAllText(session.Path_("data/settings/b.xml"), settings.Replace("198.51.100.6", "198.51.100.7"));
                Dictionary<string, string> status = session.Run("command=Compare&file_name=../data/settings/a.xml&address=../data/settings/b.xml&export_parameter=../data/settings/diff.txt");
                Assert.Equal("ErrorExecuted", status["process_status"]);
                Assert.Equal("1 differences", status["process_description"]);
                Assert.Equal("/settings/net[2]/@ip: 198.51.100.6 / 198.51.100.7", File.ReadAllText(session.Path_("data/settings/diff.txt")).Trim());
            }
        }

        [Fact]
        public void AMissingInputFileEndsInAnError()
        {
            using (Session session = new Session())
            {
                // With no input file, the reply carries both result "Error" and process_status
                // "ErrorExecuted". The import of the workbook that was never written fails the
                // same way.
                Dictionary<string, string> status = session.Run("command=Export&file_name=../data/settings/none.xml&address=../data/settings/none.xlsx");
                Assert.Equal("Error", status["result"]);
                Assert.Equal("ErrorExecuted", status["process_status"]);
                Assert.Equal("Error", session.Run("command=Import&address=../data/settings/none.xlsx&parameter_0=&parameter_1=&parameter_2=&parameter_3=")["result"]);
            }
        }
    }
}
