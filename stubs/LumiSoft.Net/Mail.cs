// Stand-in for the part of LumiSoft.Net (not served by any registry) that the message store calls:
// the mail message model, its headers, and SMTP_Client.QuickSendSmartHost, which sends through MailKit.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using LumiSoft.Net.MIME;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// A header field.
    /// </summary>
    public abstract class MIME_h
    {
        public abstract string Name { get; }

        public abstract string Value { get; }
    }

    /// <summary>
    /// A header field whose value is plain text.
    /// </summary>
    public class MIME_h_Unstructured : MIME_h
    {
        private readonly string m_name;
        private readonly string m_value;

        public MIME_h_Unstructured(string a_name, string a_value)
        {
            m_name = a_name;
            m_value = a_value;
        }

        public override string Name
        {
            get { return m_name; }
        }

        public override string Value
        {
            get { return m_value; }
        }
    }

    /// <summary>
    /// The header fields of a message.
    /// </summary>
    public class MIME_h_Collection : Collection<MIME_h>
    {
        /// <summary>
        /// The first field named a_name; null where there is none.
        /// </summary>
        public MIME_h GetFirst(string a_name)
        {
            return this.FirstOrDefault(a_header => string.Equals(a_header.Name, a_name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class MIME_Utils
    {
        /// <summary>
        /// The date as RFC 2822 writes it, e.g. "Fri, 11 Dec 2026 07:32:04 +0100".
        /// </summary>
        public static string DateTimeToRfc2822(DateTime a_dateTime)
        {
            string text = a_dateTime.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture);
            return text.Remove(text.Length - 3, 1);
        }
    }
}

namespace LumiSoft.Net.Mail
{
    /// <summary>
    /// An address of a message.
    /// </summary>
    public abstract class Mail_t_Address
    {
    }

    /// <summary>
    /// A mailbox: display name and address.
    /// </summary>
    public class Mail_t_Mailbox : Mail_t_Address
    {
        public Mail_t_Mailbox(string a_displayName, string a_address)
        {
            DisplayName = a_displayName;
            Address = a_address;
        }

        public string DisplayName { get; private set; }

        public string Address { get; private set; }

        /// <summary>
        /// The part of the address after '@'.
        /// </summary>
        public string Domain
        {
            get { return Address.Substring(Address.IndexOf('@') + 1); }
        }
    }

    public class Mail_t_MailboxList : Collection<Mail_t_Mailbox>
    {
    }

    public class Mail_t_AddressList : Collection<Mail_t_Address>
    {
    }

    /// <summary>
    /// A mail message with a plain text body.
    /// </summary>
    public class Mail_Message
    {
        private readonly MIME_h_Collection m_header = new MIME_h_Collection();

        /// <summary>
        /// Header fields beside From, To and Subject.
        /// </summary>
        public MIME_h_Collection Header
        {
            get { return m_header; }
        }

        public Mail_t_MailboxList From { get; set; }

        public Mail_t_AddressList To { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// The body, sent as UTF-8 plain text.
        /// </summary>
        public string Body { get; set; }
    }
}

namespace LumiSoft.Net.SMTP.Client
{
    using LumiSoft.Net.Mail;

    /// <summary>
    /// SMTP client.
    /// </summary>
    public class SMTP_Client
    {
        /// <summary>
        /// Sends a_message to all its recipients through the SMTP server a_host; throws when that fails.
        /// </summary>
        public static void QuickSendSmartHost(string a_host, int a_port, bool a_ssl, Mail_Message a_message)
        {
            var message = new MimeMessage();
            foreach (MIME_h header in a_message.Header)
            {
                message.Headers.Add(header.Name, header.Value);
            }
            message.From.AddRange(a_message.From.Select(a_mailbox => new MailboxAddress(a_mailbox.DisplayName, a_mailbox.Address)));
            message.To.AddRange(a_message.To.OfType<Mail_t_Mailbox>().Select(a_mailbox => new MailboxAddress(a_mailbox.DisplayName, a_mailbox.Address)));
            message.Subject = a_message.Subject ?? string.Empty;
            var body = new TextPart("plain");
            body.SetText("utf-8", a_message.Body ?? string.Empty);
            message.Body = body;

            using (var client = new SmtpClient())
            {
                client.Connect(a_host, a_port, a_ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
                client.Send(message);
                client.Disconnect(true);
            }
        }
    }
}
