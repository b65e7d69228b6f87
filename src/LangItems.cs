using System.Collections.Generic;
using System.Xml;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// One text of the language file
    /// </summary>
    public class LangItem
    {
        private string value;

        public LangItem(string value)
        {
            this.value = value;
        }

        public string Value { get { return this.value; } }
    }

    /// <summary>
    /// Texts by number, loaded from a language file of &lt;text id="N"&gt; elements
    /// </summary>
    public class LangItems : Dictionary<int, LangItem>
    {
        /// <summary>
        /// Loads the texts of a language file
        /// </summary>
        /// <param name="file_name">Language file</param>
        public static LangItems Load(string file_name)
        {
            LangItems result = new LangItems();
            XmlDocument xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.Load(file_name);
            foreach (XmlElement element in xdoc.SelectNodes("/texts/text"))
                result.Add(int.Parse(element.GetAttribute("id")), new LangItem(element.InnerText));

            return result;
        }
    }
}
