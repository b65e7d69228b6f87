namespace PRIDALIN.JalviRel
{
    public class XMLComparer
    {
        public delegate void OnStatusChanged(object sender, TaskStatusEventArgs event_args);
        public event OnStatusChanged StatusChanged;
        public XMLComparer(string file_1, string file_2, Task task, LangItems texts, Log log) { }
        public void Compare(string export_parameter) { }
    }
}
