namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// A plain e-mail that other modules hand to the mail sender.
    /// </summary>
    public class MailItem
    {
        /// <summary>
        /// Recipients' addresses, separated by ';' or ','.
        /// </summary>
        public string To { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// Plain text body.
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Sender's address; empty for the internal mail server's sender.
        /// </summary>
        public string From { get; set; }

        public string FromDisplayName { get; set; }
    }
}
