using LumiSoft.Net.Mail;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Sends e-mails through the internal mail server.
    /// </summary>
    public interface IMessageStoreMailSender
    {
        /// <summary>
        /// Returns true if the mail sender is able to send e-mails to outside recipients.
        /// </summary>
        bool IsAvailable();

        void SendEmail(MailItem a_mailItem);

        void SendEmail(MailItem a_mailItem, bool a_checkSmartHost);

        void SendEmailAsync(MailItem a_mailItem);

        void SendEmail(Mail_Message a_mailMessage);

        void SendEmail(Mail_Message a_mailMessage, bool a_checkSmartHost);
    }
}
