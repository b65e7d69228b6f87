/*
 * Loads two XML files, walks both trees side by side from the root, and collects one text line for
 * each difference it finds. Each line starts with a path of steps such as /root/child[2]. Compare
 * clears the list, runs the recursive CompareElements, can write the lines to a file, and then
 * reports the outcome through StatusChanged with the task as sender. The public static Children
 * and Step also build the element paths of XMLToExcelExportImport, so both classes name elements
 * the same way.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Compares two XML files element by element and attribute by attribute
    /// </summary>
    public class XMLComparer
    {
        #region delegates
        public delegate void OnStatusChanged(object sender, TaskStatusEventArgs event_args);
        public event OnStatusChanged StatusChanged;
        #endregion delegates
        #region attributes

        string file_1 = "";
        string file_2 = "";
        Task task = null;
        LangItems texts = null;
        Log log = null;
        List<string> differences = new List<string>();

        #endregion attributes
        #region methods

        public XMLComparer(string file_1, string file_2, Task task, LangItems texts, Log log)
        {
            this.file_1 = file_1;
            this.file_2 = file_2;
            this.task = task;
            this.texts = texts;
            this.log = log;
        }

        /// <summary>
        /// Compares the files and writes their differences, one a line, to the file export_parameter
        /// names, when given; differences are reported as ErrorExecuted with their count
        /// </summary>
        public void Compare(string export_parameter)
        {
            // With XmlResolver set to null, no external entities or DTDs are fetched while
            // loading. A missing or malformed file makes Load throw out of Compare, and no status
            // is raised.
            XmlDocument xdoc_1 = new XmlDocument(); xdoc_1.XmlResolver = null; xdoc_1.Load(this.file_1);
            XmlDocument xdoc_2 = new XmlDocument(); xdoc_2.XmlResolver = null; xdoc_2.Load(this.file_2);

            // Clearing first means a reused instance counts only this call's differences.
            this.differences.Clear();
            // The root path takes its name from the first file. If the two root names differ, this
            // gives a single element line and nothing below the roots is compared.
            this.CompareElements(xdoc_1.DocumentElement, xdoc_2.DocumentElement, "/" + xdoc_1.DocumentElement.Name);

            // export_parameter must not be null. A blank value skips the file. Otherwise the file
            // is written even when the list is empty, and its name is appended directly to the
            // Constants.path_debug_correction prefix.
            if (export_parameter.Trim() != "")
                File.WriteAllLines(Constants.path_debug_correction + export_parameter, this.differences.ToArray());

            // With no subscriber the differences are still collected and written, but nothing is
            // reported.
            if (this.StatusChanged == null) return;
            // For example, 3 differences give ErrorExecuted with the description "3 differences".
            // Both outcomes carry a step difference of 1.
            if (this.differences.Count > 0)
                this.StatusChanged(this.task, new TaskStatusEventArgs(e_process_status.ErrorExecuted, this.differences.Count + " differences", 1));
            else
                this.StatusChanged(this.task, new TaskStatusEventArgs(e_process_status.Completed, "", 1));
        }

        #region private_methods

        /// <summary>
        /// Elements with different names are not treated as the same node, so their attributes and
        /// children are skipped.
        /// </summary>
        private void CompareElements(XmlElement element_1, XmlElement element_2, string path)
        {
            if (element_1.Name != element_2.Name)
            {
                this.differences.Add(path + ": element " + element_1.Name + " / " + element_2.Name);
                return;
            }

            // Attributes are matched by name and their order is ignored. This pass reports
            // attributes missing from or changed in element_2, and the next pass reports only
            // those missing from element_1, so each changed value appears once. For example, a="1"
            // against a="2" gives "/root/@a: 1 / 2".
            foreach (XmlAttribute attribute in element_1.Attributes)
            {
                if (!element_2.HasAttribute(attribute.Name))
                    this.differences.Add(path + "/@" + attribute.Name + ": " + attribute.Value + " / (none)");
                else if (element_2.GetAttribute(attribute.Name) != attribute.Value)
                    this.differences.Add(path + "/@" + attribute.Name + ": " + attribute.Value + " / " + element_2.GetAttribute(attribute.Name));
            }
            foreach (XmlAttribute attribute in element_2.Attributes)
            {
                if (!element_1.HasAttribute(attribute.Name))
                    this.differences.Add(path + "/@" + attribute.Name + ": (none) / " + attribute.Value);
            }

            // Children are paired by position among element children only. An element inserted
            // early shifts every later pair, which can then be reported as different.
            List<XmlElement> children_1 = Children(element_1);
            List<XmlElement> children_2 = Children(element_2);
            // Children beyond the shorter list get one line each and are not descended into. For
            // example, 3 children against 1 compares index 0 and reports indices 1 and 2 as
            // "element / (none)".
            for (int i = 0; i < System.Math.Max(children_1.Count, children_2.Count); i++)
            {
                if (i >= children_2.Count)
                    this.differences.Add(path + Step(children_1, i) + ": element / (none)");
                else if (i >= children_1.Count)
                    this.differences.Add(path + Step(children_2, i) + ": (none) / element");
                else
                    this.CompareElements(children_1[i], children_2[i], path + Step(children_1, i));
            }
        }

        #endregion private_methods

        /// <summary>
        /// The child elements of an element, in order
        /// </summary>
        public static List<XmlElement> Children(XmlElement element)
        {
            List<XmlElement> result = new List<XmlElement>();
            // Text, CDATA, comment and processing-instruction nodes are dropped, and document
            // order is kept.
            foreach (XmlNode node in element.ChildNodes)
                if (node is XmlElement) result.Add((XmlElement)node);
            return result;
        }

        /// <summary>
        /// The path step of the child at index: its name and its number among the children of that name
        /// </summary>
        public static string Step(List<XmlElement> children, int index)
        {
            // Same-named siblings are counted up to and including index, so the number starts at
            // 1. For example, children a, b, a give "/a[2]" at index 2 and "/b[1]" at index 1.
            int number = 0;
            for (int i = 0; i <= index; i++)
                if (children[i].Name == children[index].Name) number++;
            return "/" + children[index].Name + "[" + number + "]";
        }

        #endregion methods
    }
}
