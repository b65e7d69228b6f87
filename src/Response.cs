namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Reply to one client request: name=value pairs joined by '&amp;', one line ending in '\n'
    /// </summary>
    public class Response
    {
        #region attributes

        private string message;

        #endregion attributes
        #region methods

        /// <summary>
        /// Nothing matched or the request failed
        /// </summary>
        public Response()
        {
            this.message = "result=" + e_results.Error;
        }

        /// <summary>
        /// The request was taken for the task with this key
        /// </summary>
        public Response(uint key)
        {
            this.message = "result=" + e_results.Ready + "&id=" + key;
        }

        /// <summary>
        /// The command answered with a status message
        /// </summary>
        public Response(e_commands command, string message)
        {
            this.message = "command=" + command + "&" + message;
        }

        /// <summary>
        /// The request failed for the reason in the text
        /// </summary>
        public Response(string text)
        {
            this.message = "result=" + e_results.Error + "&description=" + text;
        }

        #endregion methods
        #region properties

        /// <summary>
        /// The reply line; a line break inside the message (an error text, say) is written as a space
        /// </summary>
        public string Message
        {
            get
            {
                return this.message.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ') + "\n";
            }
        }

        #endregion properties
    }
}
