using System;
using LumiSoft.Net.Mail;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Builds mail messages for the mail sender.
    /// </summary>
    internal static class MailSenderHelper
    {
        /// <summary>
        /// Creates the mail message of a mail item: sender, recipients, subject and a plain text body.
        /// </summary>
        /// <param name="a_mailItem">The mail item</param>
        public static Mail_Message CreateMailMessageFromMailItem(MailItem a_mailItem)
        {
            var mailMessage = new Mail_Message();
            if (!string.IsNullOrWhiteSpace(a_mailItem.From))
            {
                mailMessage.From = new Mail_t_MailboxList
                {
                    new Mail_t_Mailbox(a_mailItem.FromDisplayName, a_mailItem.From.Trim())
                };
            }

            mailMessage.To = new Mail_t_AddressList();
            foreach (string address in (a_mailItem.To ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrWhiteSpace(address))
                {
                    mailMessage.To.Add(new Mail_t_Mailbox(null, address.Trim()));
                }
            }

            mailMessage.Subject = a_mailItem.Subject;
            mailMessage.Body = a_mailItem.Body;
            return mailMessage;
        }
    }
}
