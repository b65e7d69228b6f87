using System;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Writes the program's log lines to the console
    /// </summary>
    public class Log
    {
        #region enums

        public enum eCategory
        {
            Error, Multicomand
        }

        #endregion enums
        #region attributes

        private object lock_write = new object();

        #endregion attributes
        #region methods

        /// <summary>
        /// Writes one line with its time and category
        /// </summary>
        /// <param name="message">Text</param>
        /// <param name="category">Category</param>
        public void Write(string message, eCategory category)
        {
            lock (this.lock_write)
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + category + ": " + message);
        }

        #endregion methods
    }
}
