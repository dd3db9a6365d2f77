/*
 * Each test starts a netDumbster SMTP server on a free loopback port, points the internal mail
 * server settings at it and inits a new message store module to get its mail sender. Mails sent
 * through that sender, or through the services' test mail, are then looked up on the SMTP server
 * by the end of their subject. Dispose stops the server after each test. Settings changed here are
 * not reset, so they carry over into later test classes.
 */
using System;
using System.Linq;
using System.Reflection;
using CALBEREL.Atlas.MessageStore;
using LumiSoft.Net.Mail;
using netDumbster.smtp;
using Xunit;

namespace MessageStore.Tests
{
    /// <summary>
    /// Sends through the module's mail sender to an SMTP server on this machine.
    /// </summary>
    public class MailSenderTests : IDisposable
    {
        private readonly SimpleSmtpServer m_smtpServer;
        private readonly MessageStoreModuleInfo m_module = new MessageStoreModuleInfo();
        private readonly IMessageStoreMailSender m_sender;

        /// <summary>
        /// The order matters: the server must listen before the settings name its port, and the
        /// settings must be set before Init so the module starts with them.
        /// </summary>
        public MailSenderTests()
        {
            int port = Host.FreePort();
            m_smtpServer = SimpleSmtpServer.Start(port);
            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckInternalMailserver = true;
                a_settings.CheckExternalMailserver = false;
                a_settings.InternalMailserver = "127.0.0.1";
                a_settings.InternalMailserverPortSmtp = port;
                a_settings.InternalMailserverSenderEmail = "connect@example.com";
            });
            m_module.Init();
            // GetObject returns object, so the sender is cast to its interface.
            m_sender = (IMessageStoreMailSender)m_module.GetObject("MessageStoreMailSender");
        }

        public void Dispose()
        {
            m_smtpServer.Dispose();
        }

        /// <summary>
        /// Matches on the end of the subject because test mails carry extra subject text, such as
        /// "(1/2)". Single also fails if the subject arrived twice.
        /// </summary>
        private SmtpMessage Received(string a_subject)
        {
            Assert.True(Host.WaitFor(() => m_smtpServer.ReceivedEmail.Any(a_mail => a_mail.Subject.EndsWith(a_subject))));
            return m_smtpServer.ReceivedEmail.Single(a_mail => a_mail.Subject.EndsWith(a_subject));
        }

        [Fact]
        public void SendEmailMailItemArrivesFromInternalSender()
        {
            // The non-ASCII body checks that text survives encoding on its way through SMTP.
            m_sender.SendEmail(new MailItem { To = "anna@IVMailServer.local", Subject = "Hello", Body = "Grüße" });

            var mail = Received("Hello");
            Assert.Equal("anna@IVMailServer.local", mail.ToAddresses.Single().Address);
            Assert.Equal("connect@example.com", mail.FromAddress.Address);
            // The From header carries a fixed display name next to the configured sender address.
            Assert.Contains("XPhone Connect", mail.Headers["From"]);
            Assert.NotNull(mail.Headers["Date"]);
            Assert.Contains("Grüße", mail.MessageParts[0].BodyData);
        }

        [Fact]
        public void SendEmailMailMessageKeepsSenderAndTakesOutSpaces()
        {
            // The addresses contain spaces, and the expected addresses below have them removed.
            // The display name "Jonas" is kept.
            var message = new Mail_Message
            {
                From = new Mail_t_MailboxList { new Mail_t_Mailbox("Jonas", "jonas keller@example.com") },
                To = new Mail_t_AddressList { new Mail_t_Mailbox(null, "anna berger@IVMailServer.local"), new Mail_t_Mailbox(null, "jonas@IVMailServer.local") },
                Subject = "Own sender"
            };
            m_sender.SendEmail(message);

            var mail = Received("Own sender");
            Assert.Equal("jonaskeller@example.com", mail.FromAddress.Address);
            Assert.Contains("Jonas", mail.Headers["From"]);
            Assert.Equal(new[] { "annaberger@IVMailServer.local", "jonas@IVMailServer.local" }, mail.ToAddresses.Select(a_to => a_to.Address));
        }

        [Fact]
        public void OutsideRecipientsAreDroppedWithoutSmartHost()
        {
            // With the external mail server off, the sender is expected to report itself
            // unavailable.
            Assert.False(m_sender.IsAvailable());
            // Recipients are split on semicolons here and on commas below, and the outside address
            // is dropped from the mail that is sent.
            m_sender.SendEmail(new MailItem { To = "anna@IVMailServer.local; bob@outside.example", Subject = "Inside" });
            Assert.Equal(new[] { "anna@IVMailServer.local" }, Received("Inside").ToAddresses.Select(a_to => a_to.Address));

            // Only an outside recipient: nothing should arrive. The count of two at the end proves
            // this mail was never sent.
            m_sender.SendEmail(new MailItem { To = "bob@outside.example", Subject = "Outside only" });

            // After this, a smart host is set, so the sender reports itself available and keeps
            // outside recipients. The mail with both recipients still arrives at the test SMTP
            // server.
            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckExternalMailserver = true;
                a_settings.ExternalMailserver = "localhost";
                a_settings.ExternalMailserverPortSmtp = 25;
            });
            Assert.True(m_sender.IsAvailable());
            m_sender.SendEmail(new MailItem { To = "anna@IVMailServer.local, bob@outside.example", Subject = "Both" });
            Assert.Equal(2, Received("Both").ToAddresses.Length);
            Assert.Equal(2, m_smtpServer.ReceivedEmailCount);
        }

        [Fact]
        public void SendEmailThrowsWithoutSmtpServer()
        {
            // Points the internal port at a port with nothing listening, so the synchronous send
            // is expected to throw.
            Host.ChangeSettings(a_settings => a_settings.InternalMailserverPortSmtp = Host.FreePort());
            Assert.ThrowsAny<Exception>(() => m_sender.SendEmail(new MailItem { To = "anna@IVMailServer.local", Subject = "Lost" }));
        }

        [Fact]
        public void SendEmailAsyncDeliversWhileTheModuleRuns()
        {
            // Mail queued while the module runs is expected to be delivered.
            m_sender.SendEmailAsync(new MailItem { To = "anna@IVMailServer.local", Subject = "Queued" });
            Received("Queued");

            // After Stop, queued mail must not go out. WaitFor gives up after about five seconds,
            // and the count is compared with 1 because the earlier mail already counts.
            m_module.Stop();
            m_sender.SendEmailAsync(new MailItem { To = "anna@IVMailServer.local", Subject = "After stop" });
            Assert.False(Host.WaitFor(() => m_smtpServer.ReceivedEmailCount > 1));

            // A new Init sends the mail that was queued while the module was stopped.
            m_module.Init();
            Received("After stop");
        }

        [Fact]
        public void SendTestEMailSendsTwoMails()
        {
            // Sets a smart host with authentication and a meeting sender. These are the values
            // that the first test mail should describe and the second should use.
            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckExternalMailserver = true;
                a_settings.ExternalMailserver = "localhost";
                a_settings.ExternalMailserverPortSmtp = 587;
                a_settings.CheckExternalMailserverSMTPAuthenticate = true;
                a_settings.ExternalMailserverSMTPUsername = "relayuser";
                a_settings.MeetingSenderEmail = "meeting@example.com";
                a_settings.MeetingSenderDisplayName = "Meetings";
            });
            // the relay settings are up to date, as after the 70 second timer
            typeof(MessageStoreServices).GetField("m_configActual", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(MessageStoreServices.Instance, true);

            // Both test mails arrive at the internal test server, even though the recipient is
            // outside.
            MessageStoreServices.Instance.SendTestEMail("admin@outside.example");

            // The first comes from the internal sender, and its body names the relay host, port
            // and user name.
            var first = Received("(1/2)");
            Assert.Equal("connect@example.com", first.FromAddress.Address);
            Assert.Contains("localhost, port: 587", first.MessageParts[0].BodyData);
            Assert.Contains("relayuser", first.MessageParts[0].BodyData);
            // The second uses the meeting sender address and display name.
            var second = Received("(2/2)");
            Assert.Equal("meeting@example.com", second.FromAddress.Address);
            Assert.Contains("Meetings", second.Headers["From"]);
        }
    }
}
