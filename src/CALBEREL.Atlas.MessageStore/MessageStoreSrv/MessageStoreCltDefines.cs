namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Definitions that the message store shares with the clients.
    /// </summary>
    public static class MessageStoreCltDefines
    {
        /// <summary>
        /// How the clients send e-mails.
        /// </summary>
        public enum ClientSendMailMethods
        {
            MailClient = 0,
            Server = 1
        }

        /// <summary>
        /// Encryption of the connection to the external mail server; the names are written to the mail server's settings.
        /// </summary>
        public enum SMTPEncryptionModes
        {
            None = 0,
            SSL = 1,
            TLS = 2
        }

        /// <summary>
        /// Kind of the external mail server.
        /// </summary>
        public enum ExternalMailserverTypes
        {
            Exchange = 0,
            Smtp = 1
        }
    }
}
