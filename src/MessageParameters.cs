using System.Collections.Generic;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// One "NAME: value" line of a device reply
    /// </summary>
    public class MessageParameter
    {
        public string name;
        public string value;

        public MessageParameter(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    /// <summary>
    /// A device reply read as its "NAME: value" lines, split at the first colon as Device8xx reads them
    /// </summary>
    public class MessageParameters : Dictionary<string, MessageParameter>
    {
        public MessageParameters(string message)
        {
            foreach (string line in message.Split(new char[] { '\n' }))
            {
                int index = line.IndexOf(":");
                if (index > 0)
                {
                    MessageParameter p = new MessageParameter(line.Substring(0, index).Trim(), line.Substring(index + 1).Trim());
                    this[p.name] = p;
                }
            }
        }
    }
}
