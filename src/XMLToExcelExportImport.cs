/*
 * Converts between XML files and ClosedXML workbooks in two layouts. The settings sheet has a row
 * for each element path and each attribute. The devices sheet has a row for each child of the root
 * and a column for each attribute name. ExportToExcel reads file_name as XML, while the import
 * methods read it as a workbook through OpenSheet. Paths are built with XMLComparer.Children and
 * Step, which lets GetElement rebuild elements at the same positions. Each public method reports
 * Completed, or logs the error and reports ErrorExecuted through StatusChanged. The workbook stays
 * in a field until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using ClosedXML.Excel;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Exports XML files to workbooks and imports them back (ClosedXML).
    /// Settings: one row for each element path (with its text) and for each attribute, in the
    /// columns Element, Attribute, Value. Devices: one row for each device element, a column for
    /// each attribute; the sheet is named after the root element.
    /// </summary>
    public class XMLToExcelExportImport
    {
        #region delegates
        public delegate void OnStatusChanged(object sender, TaskStatusEventArgs event_args);
        public event OnStatusChanged StatusChanged;
        #endregion delegates
        #region attributes

        e_xml_to_excel_modes mode;
        string file_name = "";
        Task task = null;
        LangItems texts = null;
        Log log = null;
        /// <summary>
        /// Set by ExportToExcel or OpenSheet and released by Dispose.
        /// </summary>
        XLWorkbook workbook = null;

        #endregion attributes
        #region methods

        /// <summary>
        /// file_name is the XML file to export, or the workbook to import
        /// </summary>
        public XMLToExcelExportImport(e_xml_to_excel_modes mode, string file_name, Task task, LangItems texts, Log log)
        {
            this.mode = mode;
            this.file_name = file_name;
            this.task = task;
            this.texts = texts;
            this.log = log;
        }

        /// <summary>
        /// Writes the XML file to the workbook excel_file
        /// </summary>
        public bool ExportToExcel(e_export_modes export_mode, string excel_file)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument(); xdoc.XmlResolver = null; xdoc.Load(this.file_name);
                this.workbook = new XLWorkbook();
                // Any export mode other than ExcelSettings produces the devices layout.
                if (export_mode == e_export_modes.ExcelSettings)
                {
                    IXLWorksheet sheet = this.workbook.Worksheets.Add("Settings");
                    // The header takes row 1. The row counter is passed by ref so that each
                    // recursive ExportElement call continues below the rows already written.
                    int row = 1;
                    this.SetRow(sheet, row++, "Element", "Attribute", "Value");
                    // For example, <settings a="1"><net>x</net></settings> gives the rows
                    // (/settings, "", ""), (/settings, a, 1) and (/settings/net[1], "", x).
                    this.ExportElement(sheet, xdoc.DocumentElement, "/" + xdoc.DocumentElement.Name, ref row);
                }
                else
                {
                    IXLWorksheet sheet = this.workbook.Worksheets.Add(xdoc.DocumentElement.Name);
                    // Column 1 holds the device element's name. Attribute columns are added in the
                    // order their names first appear, so a device without an attribute leaves that
                    // cell empty. For example, dev1(a, b) and dev2(b, c) give the columns element,
                    // a, b, c, and dev2's b goes to column 3.
                    List<string> columns = new List<string>();
                    columns.Add("element");
                    int row = 2;
                    // Only direct children of the root become rows; their text and their own
                    // children are not exported.
                    foreach (XmlElement device in XMLComparer.Children(xdoc.DocumentElement))
                    {
                        sheet.Cell(row, 1).SetValue(device.Name);
                        foreach (XmlAttribute attribute in device.Attributes)
                        {
                            if (!columns.Contains(attribute.Name)) columns.Add(attribute.Name);
                            sheet.Cell(row, columns.IndexOf(attribute.Name) + 1).SetValue(attribute.Value);
                        }
                        row++;
                    }
                    // The header is written last because the full column list is known only after
                    // every device has been seen.
                    this.SetRow(sheet, 1, columns.ToArray());
                }
                this.workbook.SaveAs(Constants.path_debug_correction + excel_file);
                this.SetStatus(new TaskStatusEventArgs(e_process_status.Completed, "", 0));
                return true;
            }
            catch (Exception ex)
            {
                // Export failures return false, whereas both import methods rethrow after the same
                // logging.
                this.SetError(ex, MethodInfo.GetCurrentMethod().Name);
                return false;
            }
        }

        /// <summary>
        /// Writes the devices table of the workbook to the XML file xml_file and returns its name
        /// </summary>
        public string GetDevicesFromExcel(string xml_file)
        {
            try
            {
                IXLWorksheet sheet = this.OpenSheet();
                XmlDocument xdoc = new XmlDocument();
                xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", "utf-8", null));
                XmlElement root = (XmlElement)xdoc.AppendChild(xdoc.CreateElement(sheet.Name));
                // The column count comes from the whole used range, header included. Data rows
                // start at 2.
                int columns = sheet.LastColumnUsed().ColumnNumber();
                for (int row = 2; row <= sheet.LastRowUsed().RowNumber(); row++)
                {
                    // The name cell must hold a valid element name. An empty cell makes
                    // CreateElement throw, and the catch below ends the import.
                    XmlElement device = (XmlElement)root.AppendChild(xdoc.CreateElement(sheet.Cell(row, 1).GetString()));
                    for (int column = 2; column <= columns; column++)
                        if (!sheet.Cell(row, column).IsEmpty()) device.SetAttribute(sheet.Cell(1, column).GetString(), sheet.Cell(row, column).GetString());
                }
                // The file is saved under the Constants.path_debug_correction prefix, but the name
                // is returned exactly as passed.
                xdoc.Save(Constants.path_debug_correction + xml_file);
                this.SetStatus(new TaskStatusEventArgs(e_process_status.Completed, "", 0));
                return xml_file;
            }
            catch (Exception ex)
            {
                this.SetError(ex, MethodInfo.GetCurrentMethod().Name);
                throw;
            }
        }

        /// <summary>
        /// Writes the settings sheet of the workbook to the XML file xml_file. What the sheet can't
        /// give comes from the request: card, protocol and address go on the root element, and
        /// ied_name replaces every ied_name attribute; an empty one leaves the sheet's value.
        /// </summary>
        public void ImportFromExcel(e_export_modes export_mode, string xml_file, string card, string protocol, string address, string ied_name)
        {
            try
            {
                IXLWorksheet sheet = this.OpenSheet();
                XmlDocument xdoc = new XmlDocument();
                xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", "utf-8", null));
                // Column 1 holds the path, column 2 the attribute and column 3 the value. A row
                // with no attribute and no value still creates its element through GetElement.
                for (int row = 2; row <= sheet.LastRowUsed().RowNumber(); row++)
                {
                    XmlElement element = this.GetElement(xdoc, sheet.Cell(row, 1).GetString());
                    string attribute = sheet.Cell(row, 2).GetString();
                    string value = sheet.Cell(row, 3).GetString();
                    // Export writes an element's text row before the rows of its children, so
                    // InnerText is set before any children exist. Setting it later would replace
                    // them.
                    if (attribute != "") element.SetAttribute(attribute, value);
                    else if (value != "") element.InnerText = value;
                }

                // These are applied after the sheet, so non-empty request values override root
                // attributes of the same name.
                string[] names = new string[] { "card", "protocol", "address" };
                string[] values = new string[] { card, protocol, address };
                for (int i = 0; i < names.Length; i++)
                    if (values[i] != "") xdoc.DocumentElement.SetAttribute(names[i], values[i]);
                if (ied_name != "")
                    foreach (XmlAttribute attribute in xdoc.SelectNodes("//@ied_name")) attribute.Value = ied_name;

                // Unlike the other methods, the file is saved at xml_file exactly as given, with
                // no Constants prefix.
                xdoc.Save(xml_file);
                this.SetStatus(new TaskStatusEventArgs(e_process_status.Completed, "", 0));
            }
            catch (Exception ex)
            {
                this.SetError(ex, MethodInfo.GetCurrentMethod().Name);
                throw;
            }
        }

        public void Dispose()
        {
            // Clearing the field makes a second call do nothing.
            if (this.workbook != null)
            {
                this.workbook.Dispose();
                this.workbook = null;
            }
        }

        #region private_methods

        /// <summary>
        /// Only direct text and CDATA children are joined and trimmed, because text inside child
        /// elements goes with those children's rows. Each element gets a row even when its text is
        /// empty, so import recreates it.
        /// </summary>
        private void ExportElement(IXLWorksheet sheet, XmlElement element, string path, ref int row)
        {
            string text = "";
            foreach (XmlNode node in element.ChildNodes)
                if (node is XmlText || node is XmlCDataSection) text += node.Value;
            this.SetRow(sheet, row++, path, "", text.Trim());
            foreach (XmlAttribute attribute in element.Attributes)
                this.SetRow(sheet, row++, path, attribute.Name, attribute.Value);

            List<XmlElement> children = XMLComparer.Children(element);
            for (int i = 0; i < children.Count; i++)
                this.ExportElement(sheet, children[i], path + XMLComparer.Step(children, i), ref row);
        }

        private void SetRow(IXLWorksheet sheet, int row, params string[] values)
        {
            for (int i = 0; i < values.Length; i++)
                sheet.Cell(row, i + 1).SetValue(values[i]);
        }

        /// <summary>
        /// The first worksheet is used whatever its name. For devices, that name becomes the root
        /// element's name.
        /// </summary>
        private IXLWorksheet OpenSheet()
        {
            this.workbook = new XLWorkbook(this.file_name);
            return this.workbook.Worksheet(1);
        }

        /// <summary>
        /// The element of a path such as /settings/net[2], made with the elements before it as needed
        /// </summary>
        private XmlElement GetElement(XmlDocument xdoc, string path)
        {
            // For example, "/settings/net[2]" gives the steps "settings" and "net[2]". The first
            // step names the root without an index. Every later step needs "[n]", otherwise
            // Substring throws. The root is created only once, so root names in later rows are
            // ignored.
            string[] steps = path.Trim('/').Split('/');
            if (xdoc.DocumentElement == null) xdoc.AppendChild(xdoc.CreateElement(steps[0]));
            XmlElement element = xdoc.DocumentElement;
            for (int i = 1; i < steps.Length; i++)
            {
                int index = steps[i].IndexOf('[');
                string name = steps[i].Substring(0, index);
                int position = int.Parse(steps[i].Substring(index + 1, steps[i].Length - index - 2));
                // SelectNodes(name) returns the direct children with that name. Missing siblings
                // are appended until position is reached: net[3] with one net present appends two
                // and returns the last.
                XmlNodeList same = element.SelectNodes(name);
                while (same.Count < position)
                {
                    element.AppendChild(xdoc.CreateElement(name));
                    same = element.SelectNodes(name);
                }
                element = (XmlElement)same[position - 1];
            }
            return element;
        }

        private void SetStatus(TaskStatusEventArgs event_args)
        {
            if (this.StatusChanged != null)
                this.StatusChanged(this.task, event_args);
        }

        private void SetError(Exception ex, string method)
        {
            // The exception message goes both to the log, prefixed with the method name, and into
            // the status description.
            this.log.Write(method + " >> " + ex.Message, Log.eCategory.Error);
            this.SetStatus(new TaskStatusEventArgs(e_process_status.ErrorExecuted, ex.Message, 0));
        }

        #endregion private_methods
        #endregion methods
    }
}
