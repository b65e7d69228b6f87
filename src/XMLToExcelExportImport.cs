namespace PRIDALIN.JalviRel
{
    public class XMLToExcelExportImport
    {
        public delegate void OnStatusChanged(object sender, TaskStatusEventArgs event_args);
        public event OnStatusChanged StatusChanged;
        public XMLToExcelExportImport(e_xml_to_excel_modes mode, string file, Task task, LangItems texts, Log log) { }
        public bool ExportToExcel(e_export_modes mode, string file) { return false; }
        public string GetDevicesFromExcel(string file) { return ""; }
        public void ImportFromExcel(e_export_modes mode, string xml_file, string p0, string p1, string p2, string p3) { }
        public void Dispose() { }
    }
}
