/*
 * Calls MessageStoreServices methods that turn the message store settings into the mail server's
 * XML data files: bindings, smart host, relay and SMTP access entries, routes and logging. Each
 * test reads the files back through Host.Rows and Host.Values. xUnit builds a new instance for
 * each test, so the constructor empties the mail server before every test. The settings themselves
 * are not reset, so values left by earlier tests carry over unless a test sets them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.Net;
using Xunit;

namespace MessageStore.Tests
{
    public class MailServerSettingsTests
    {
        private static MessageStoreServices Services
        {
            get { return MessageStoreServices.Instance; }
        }

        public MailServerSettingsTests()
        {
            Host.ResetMailServer();
        }

        /// <summary>
        /// Description column of the Security table, in file order.
        /// </summary>
        private static string[] Security()
        {
            return Host.Values("Security", "Security", "Description");
        }

        [Fact]
        public void UpdateMailServerSettingsWritesBindingsAndSmartHost()
        {
            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckInternalMailserver = true;
                a_settings.InternalMailserver = "127.0.0.1";
                a_settings.InternalMailserverPortImap = 2611;
                a_settings.InternalMailserverPortSmtp = 2525;
                a_settings.CheckExternalMailserver = true;
                a_settings.ExternalMailserver = "localhost";
                a_settings.ExternalMailserverPortSmtp = 587;
                a_settings.ExternalMailserverSMTPEncryptionMode = MessageStoreCltDefines.SMTPEncryptionModes.TLS;
                a_settings.CheckExternalMailserverSMTPAuthenticate = true;
                a_settings.ExternalMailserverSMTPUsername = "relayuser";
                a_settings.ExternalMailserverSMTPPassword = "secret";
            });
            // Writes the SMTP and IMAP bindings from the internal host and ports, and the smart
            // host from the external settings.
            Services.UpdateMailServerSettings();

            // Single also asserts that exactly one binding of each kind was written.
            XElement smtp = Host.Rows("Settings", "SMTP_Bindings").Single(), imap = Host.Rows("Settings", "IMAP_Bindings").Single();
            Assert.Equal(new[] { "127.0.0.1", "2525" }, new[] { (string)smtp.Element("IP"), (string)smtp.Element("Port") });
            Assert.Equal(new[] { "127.0.0.1", "2611" }, new[] { (string)imap.Element("IP"), (string)imap.Element("Port") });
            XElement settings = Host.Rows("Settings", "Settings").Single();
            // The encryption mode is stored by its enum name, and the user name and password are
            // stored because authentication is on.
            Assert.Equal(new[] { "True", "localhost", "587", "TLS", "relayuser", "secret" },
                new[] { "UseSmartHost", "SmartHost", "SmartHostPort", "SmartHost_SSLMode", "SmartHostUserName", "SmartHostPassword" }.Select(a_name => (string)settings.Element(a_name)));

            // Turning authentication off must blank the stored credentials, not keep the old ones.
            Host.ChangeSettings(a_settings => a_settings.CheckExternalMailserverSMTPAuthenticate = false);
            Services.UpdateMailServerSettings();
            settings = Host.Rows("Settings", "Settings").Single();
            Assert.Equal("", (string)settings.Element("SmartHostUserName"));
            Assert.Equal("", (string)settings.Element("SmartHostPassword"));
        }

        [Fact]
        public void UpdateMailServerRelaySettingsReplacesRelayEntries()
        {
            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckInternalMailserver = true;
                a_settings.CheckExternalMailserver = true;
                a_settings.ExternalMailserver = "localhost";
                a_settings.ExternalMailserverPortSmtp = 25;
                a_settings.CheckIncomingMailservers = false;
            });
            // Called twice. Exactly two entries afterwards shows that the second call replaces the
            // relay entries rather than adding to them. One entry names the smart host, with
            // localhost resolved to 127.0.0.1. The other allows relay to any server because
            // incoming servers are unchecked.
            Services.UpdateMailServerRelaySettings();
            Services.UpdateMailServerRelaySettings();
            Assert.Equal(new[] { "Allow relay to External Mailserver: 127.0.0.1", "Allow relay to every External Mailserver." }, Security());

            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckIncomingMailservers = true;
                // Once a list of incoming servers is checked, the allow-all entry gives way to an
                // entry for the listed host, stored by its resolved address. Both Content values
                // therefore read 127.0.0.1.
                a_settings.IncomingMailservers = new ATStringCollection { "localhost" };
            });
            Services.UpdateMailServerRelaySettings();
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, Host.Values("Security", "Security", "Content"));

            Host.ChangeSettings(a_settings => a_settings.CheckExternalMailserver = false);
            // With the external mail server off, every relay entry is removed.
            Services.UpdateMailServerRelaySettings();
            Assert.Empty(Security());
        }

        [Fact]
        public void UpdateSecuritySMTPSettingsAllowsIncomingMailServersOrEveryone()
        {
            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckIncomingMailservers = true;
                a_settings.IncomingMailservers = new ATStringCollection { "localhost" };
            });
            Services.UpdateSecuritySMTPSettings();
            var expected = new[] { "Allow SMTP access to: 127.0.0.1", "Allow SMTP access to localhost" }
                .Concat(ATIPServices.LocalIPs.Where(a_ip => a_ip.AddressFamily == AddressFamily.InterNetwork).Select(a_ip => "Allow SMTP access to: " + a_ip));
            Assert.Equal(expected, Security());

            Host.ChangeSettings(a_settings => a_settings.CheckIncomingMailservers = false);
            Services.UpdateSecuritySMTPSettings();
            // With incoming servers unchecked, the list shrinks to a single allow-everyone entry.
            Assert.Equal(new[] { "Allow SMTP access to everyone" }, Security());

            // The feature flag is process-wide and is restored in finally for later tests. Without
            // the message store feature, checking incoming servers is expected to leave the
            // allow-everyone entry.
            ATInstallation.Features = ATInstallationFeatures.None;
            try
            {
                Host.ChangeSettings(a_settings => a_settings.CheckIncomingMailservers = true);
                Services.UpdateSecuritySMTPSettings();
            }
            finally
            {
                ATInstallation.Features = ATInstallationFeatures.MessageStore;
            }
            Assert.Equal(new[] { "Allow SMTP access to everyone" }, Security());
        }

        [Fact]
        public void LoggingSwitchesLogsOnInFolder()
        {
            // A unique folder that doesn't exist yet, so the assertion below shows that Logging
            // created it.
            string folder = Path.Combine(Path.GetTempPath(), "atlas-logs-" + Guid.NewGuid());
            Services.Logging(true, folder);

            Assert.True(Directory.Exists(folder));
            XElement settings = Host.Rows("Settings", "Settings").Single();
            // Turns on SMTP command logging, and both the SMTP and server log paths are set to the
            // folder.
            Assert.Equal("True", (string)settings.Element("LogSMTPCmds"));
            Assert.Equal(folder, (string)settings.Element("SMTP_LogPath"));
            Assert.Equal(folder, (string)settings.Element("Server_LogPath"));
        }

        [Fact]
        public void RoutesForFaxSmsAndVoiceMail()
        {
            Services.UpdateFaxSettings("fax.example", "127.0.0.1", 2025);
            // The second fax call replaces the first, so only one fax route remains, with port
            // 2026.
            Services.UpdateFaxSettings("fax.example", "127.0.0.1", 2026);
            Services.UpdateSMSSettings("sms.example", "127.0.0.1", 2027);
            // Voice mail adds a relay entry but no routing row.
            Services.UpdateVoiceMailSettings("localhost");

            Assert.Equal(new[] { "Forward fax mails to 127.0.0.1:2026", "Forward sms mails to 127.0.0.1:2027" }, Host.Values("Routing", "Routing", "Description"));
            // ActionData is stored as Base64. Decoding it as UTF-8 gives XML that holds the target
            // port.
            string actionData = Encoding.UTF8.GetString(Convert.FromBase64String(Host.Values("Routing", "Routing", "ActionData")[0]));
            Assert.Contains("<Port>2026</Port>", actionData);
            // The routing domains come from the fax and SMS routes.
            Assert.Equal(new[] { "fax.example", "sms.example" }, Services.GetRoutingDomains());
            Assert.Equal(new[] { "Allow relay to Fax Service: 127.0.0.1", "Allow relay to SMS Service: 127.0.0.1", "Allow relay to VoiceMail Service: 127.0.0.1" }, Security());

            // An empty domain, an empty host or an empty voice mail host each removes that
            // service's route and relay entry.
            Services.UpdateFaxSettings("", "127.0.0.1", 2025);
            Services.UpdateSMSSettings("sms.example", "", 2027);
            Services.UpdateVoiceMailSettings("");
            Assert.Empty(Host.Rows("Routing", "Routing"));
            Assert.Empty(Security());
        }

        [Fact]
        public void CleanUpMessagesRemovesOldMailsAndLogs()
        {
            Services.AddMessageStoreUser(Host.Anna);
            string inbox = Path.Combine(Host.Mailboxes, Host.Anna.ObjectGuid.ToString(), "Inbox");
            string logs = Path.Combine(Path.GetTempPath(), "atlas-logs-" + Guid.NewGuid());
            Services.Logging(true, logs);
            // The test also sets creation times: the old mail three days back and the old log six
            // days back, against a cutoff two days back. The new files keep their current creation
            // time.
            string oldMail = Path.Combine(inbox, "20250101000000_1.eml"), newMail = Path.Combine(inbox, "20260101000000_2.eml");
            string oldLog = Path.Combine(logs, "server.log"), newLog = Path.Combine(logs, "smtpCmds_1.log");
            foreach (string file in new[] { oldMail, newMail, oldLog, newLog })
            {
                File.WriteAllText(file, "x");
            }
            File.SetCreationTimeUtc(oldMail, DateTime.UtcNow.AddDays(-3));
            File.SetCreationTimeUtc(oldLog, DateTime.UtcNow.AddDays(-6));

            Host.ChangeSettings(a_settings => a_settings.CheckInternalMailserver = false);
            // With the internal mail server off, cleanup still reports success but deletes
            // nothing.
            Assert.True(Services.CleanUpMessages(DateTime.UtcNow.AddDays(-2)));
            Assert.True(File.Exists(oldMail));

            Host.ChangeSettings(a_settings => a_settings.CheckInternalMailserver = true);
            Assert.True(Services.CleanUpMessages(DateTime.UtcNow.AddDays(-2)));
            // With it on, only the old mail and the old log are deleted.
            Assert.Equal(new[] { false, true, false, true }, new[] { oldMail, newMail, oldLog, newLog }.Select(File.Exists));
        }

        [Fact]
        public void UpdateRelaySettingsLogsItsFailureWithoutSqlServer()
        {
            // Writes a fax route first, so the test can check that the failed update below leaves
            // it untouched.
            Services.UpdateFaxSettings("fax.example", "127.0.0.2", 2025);

            // The connection string set in Host points at a loopback port where nothing answered,
            // so the update fails. The failure is expected in console output, not as an exception.
            string log = Host.CaptureLog(() => Services.UpdateRelaySettings(RelayTypes.Fax));

            Assert.Contains("Failed to update Fax relay settings", log);
            Assert.Equal(new[] { "Forward fax mails to 127.0.0.2:2025" }, Host.Values("Routing", "Routing", "Description"));
        }
    }
}
