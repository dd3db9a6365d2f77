/*
 * Checks MessageStoreSettingsManager: the defaults of a new settings store, storing values and the
 * change event, rejection of invalid values, a masked password that keeps the stored one, the
 * getters that return values only when their server is checked, and the check of configured ports.
 * Stored values are read back through a new MessageStoreSettingsDirectory. Tests change the shared
 * singleton, and some put values back at the end for later tests.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.MessageStore;
using Xunit;

namespace MessageStore.Tests
{
    public class SettingsTests
    {
        private static MessageStoreSettingsManager Manager
        {
            get { return MessageStoreSettingsManager.Instance; }
        }

        [Fact]
        public void NewStoreGivesDefaults()
        {
            // Uses the settings captured in Host before any test ran, since other tests may have
            // changed the current ones.
            var settings = Host.InitialSettings;
            Assert.True(settings.CheckInternalMailserver);
            Assert.Equal(2511, settings.InternalMailserverPortImap);
            Assert.Equal(25, settings.InternalMailserverPortSmtp);
            Assert.Equal("0.0.0.0", settings.InternalMailserver);
            Assert.StartsWith("XPhoneConnect@", settings.InternalMailserverSenderEmail);
            // The default sender address must equal the manager's default property.
            Assert.Equal(Manager.InternalMailserverSenderEmailDefault, settings.InternalMailserverSenderEmail);
            Assert.Equal("XPhone Meeting", settings.MeetingSenderDisplayName);
            Assert.Equal(MessageStoreCltDefines.SMTPEncryptionModes.None, settings.ExternalMailserverSMTPEncryptionMode);
        }

        [Fact]
        public void SetStoresValuesAndRaisesChangedOnlyOnChange()
        {
            // The event may be raised on another thread, so the handler signals an event that the
            // test waits on for up to five seconds.
            var changed = new ManualResetEventSlim();
            EventHandler handler = (a_sender, a_e) => changed.Set();
            Manager.MessageStoreSettingsChanged += handler;
            try
            {
                // A new name on each run ensures this write really changes a value.
                string name = "Meeting " + Guid.NewGuid();
                Host.ChangeSettings(a_settings =>
                {
                    a_settings.MeetingSenderDisplayName = name;
                    a_settings.IncomingMailservers = new ATStringCollection { "mx1.example", "mx2.example" };
                });
                Assert.True(changed.Wait(5000));
                var stored = new MessageStoreSettingsDirectory("unused@example.com");
                Assert.Equal(name, stored.MeetingSenderDisplayName);
                Assert.Equal(new[] { "mx1.example", "mx2.example" }, stored.IncomingMailservers);

                // Writing the settings back unchanged must not raise the event within half a
                // second.
                changed.Reset();
                Host.ChangeSettings(a_settings => { });
                Assert.False(changed.Wait(500));
            }
            finally
            {
                // Unsubscribed in finally, because the manager is a singleton used by later tests.
                Manager.MessageStoreSettingsChanged -= handler;
            }
        }

        [Fact]
        public void SetRejectsInvalidValuesAndKeepsMaskedPassword()
        {
            // Starts with the external mail server off, so the check after the failed writes shows
            // that none of them was stored.
            Host.ChangeSettings(a_settings => a_settings.CheckExternalMailserver = false);
            Assert.ThrowsAny<Exception>(() => Host.ChangeSettings(a_settings => a_settings.InternalMailserverSenderEmail = "no address"));
            Assert.ThrowsAny<Exception>(() => Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckExternalMailserver = true;
                a_settings.ExternalMailserver = "localhost";
                // Port 0 is rejected when the external mail server is checked.
                a_settings.ExternalMailserverPortSmtp = 0;
            }));
            Assert.ThrowsAny<Exception>(() => Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckExternalMailserver = true;
                a_settings.ExternalMailserver = "localhost";
                a_settings.ExternalMailserverPortSmtp = 25;
                a_settings.CheckExternalMailserverSMTPAuthenticate = true;
                // Authentication without a user name is rejected.
                a_settings.ExternalMailserverSMTPUsername = "";
            }));
            Assert.False(Manager.MessageStoreSettings.CheckExternalMailserver);

            Host.ChangeSettings(a_settings => a_settings.ExternalMailserverSMTPPassword = "secret");
            // A string of asterisks is taken as the masked password and keeps the password stored
            // before.
            Host.ChangeSettings(a_settings => a_settings.ExternalMailserverSMTPPassword = "***************");
            Assert.Equal("secret", new MessageStoreSettingsDirectory("unused@example.com").ExternalMailserverSMTPPassword);
        }

        [Fact]
        public void MeetingSenderAndValuesIfChecked()
        {
            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckInternalMailserver = true;
                a_settings.InternalMailserver = "127.0.0.1";
                a_settings.InternalMailserverPortImap = 2611;
                a_settings.CheckExternalMailserver = true;
                a_settings.ExternalMailserver = "localhost";
                a_settings.ExternalMailserverPortSmtp = 587;
                a_settings.MeetingSenderEmail = "meeting@example.com";
                a_settings.MeetingSenderDisplayName = "Meetings";
            });
            string email, displayName;
            Manager.GetMeetingSender(out email, out displayName);
            Assert.Equal("meeting@example.com", email);
            Assert.Equal("Meetings", displayName);
            Assert.Equal("127.0.0.1", Manager.GetInternalMailserverIfChecked());
            Assert.Equal(2611, Manager.GetInternalMailserverPortImapIfChecked());
            Assert.Equal("localhost", Manager.GetExternalMailserverIfChecked());

            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckInternalMailserver = false;
                a_settings.CheckExternalMailserver = false;
            });
            // With both servers unchecked, the getters return an empty string and 0 rather than
            // the stored values.
            Assert.Equal("", Manager.GetInternalMailserverIfChecked());
            Assert.Equal(0, Manager.GetInternalMailserverPortImapIfChecked());
            Assert.Equal("", Manager.GetExternalMailserverIfChecked());
            // Puts the internal mail server back on for later tests.
            Host.ChangeSettings(a_settings => a_settings.CheckInternalMailserver = true);
        }

        [Fact]
        public void PortCheckNamesTheProcessThatHoldsAPort()
        {
            // Holding a listener keeps this port in use by the test process.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Host.ChangeSettings(a_settings =>
                {
                    a_settings.CheckInternalMailserver = true;
                    a_settings.InternalMailserverPortImap = ((IPEndPoint)listener.LocalEndpoint).Port;
                    a_settings.InternalMailserverPortSmtp = Host.FreePort();
                });
                // Only the IMAP port is taken. The error is expected to name the current process
                // and the quoted setting, and not to name the SMTP port.
                var error = Assert.Throws<ATException>(() => Manager.CheckConfiguredPortsUsedByMailServer());
                Assert.Contains(System.Diagnostics.Process.GetCurrentProcess().ProcessName, error.Message);
                Assert.Contains("\"InternalMailserverPortImap\"", error.Message);
                Assert.DoesNotContain("InternalMailserverPortSmtp", error.Message);
            }
            finally
            {
                listener.Stop();
            }

            // With the IMAP port moved to a free port, the check passes without throwing.
            Host.ChangeSettings(a_settings => a_settings.InternalMailserverPortImap = Host.FreePort());
            Manager.CheckConfiguredPortsUsedByMailServer();
        }
    }
}
