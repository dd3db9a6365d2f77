/*
 * Starts a new MessageStoreModuleInfo under different mail server states and checks what Init
 * writes and reports: user mailboxes, bindings, the SMTP access entry, logged relay failures, the
 * settings manager's registration with the object factory, and what GetObject returns. The
 * constructor empties the mail server and turns the internal mail server on and the external and
 * incoming servers off. Later tests depend on that state.
 */
using System.IO;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.User;
using Unity;
using Xunit;

namespace MessageStore.Tests
{
    public class ModuleTests
    {
        public ModuleTests()
        {
            Host.ResetMailServer();
            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckInternalMailserver = true;
                a_settings.CheckExternalMailserver = false;
                a_settings.CheckIncomingMailservers = false;
            });
        }

        [Fact]
        public void StartCreatesMailboxesAndWritesTheMailServerSettings()
        {
            var module = new MessageStoreModuleInfo();
            // Console output is captured because relay failures are only logged.
            string log = Host.CaptureLog(() => module.Init());

            Assert.Equal(ATModuleState.InitSuccessful, module.State);
            Assert.True(MessageStoreServices.Instance.MailboxesReinitialized);
            Assert.Equal(new[] { Host.Anna.ObjectGuid.ToString(), Host.Jonas.ObjectGuid.ToString() }, Host.Values("Users", "Users", "UserName"));
            Assert.Single(Host.Rows("Settings", "SMTP_Bindings"));
            Assert.Single(Host.Rows("Settings", "IMAP_Bindings"));
            // Incoming servers are off, so SMTP access is open to everyone.
            Assert.Equal(new[] { "Allow SMTP access to everyone" }, Host.Values("Security", "Security", "Description"));
            // Each of the three relay updates fails without a SQL server, and each failure is
            // logged under its own name.
            foreach (string relay in new[] { "Fax", "Sms", "VoiceMail" })
            {
                Assert.Contains("Failed to update " + relay + " relay settings", log);
            }
            // Init registers the settings manager singleton in the Unity container of the object
            // factory.
            Assert.Same(MessageStoreSettingsManager.Instance, ATObjectFactory.Instance.ServerObjectConfiguration.Resolve<IMessageStoreSettingsManager>());

            var mia = new ATUserSerial { ObjectGuid = ATGuid.NewGuid(), FirstName = "Mia" };
            Host.UserManager.Users.Add(mia);
            try
            {
                // A second module's Init adds the user who has no mailbox yet.
                new MessageStoreModuleInfo().Init();
            }
            finally
            {
                Host.UserManager.Users.Remove(mia);
            }
            Assert.Equal(3, Host.Values("Users", "Users", "UserName").Length);
            Assert.Equal(3, Host.Values("UserAddresses", "UserAddresses", "Address").Length);

            Host.ResetMailServer();
            Host.ChangeSettings(a_settings =>
            {
                a_settings.CheckExternalMailserver = true;
                a_settings.ExternalMailserver = "localhost";
                a_settings.ExternalMailserverPortSmtp = 25;
                a_settings.CheckIncomingMailservers = true;
                // A name under .invalid never resolves, so the SMTP access entries can't be built
                // and Init reports Failed.
                a_settings.IncomingMailservers = new ATStringCollection { "no-such-host.invalid" };
            });
            Assert.Equal(ATModuleInitResult.Failed, new MessageStoreModuleInfo().Init());
        }

        [Fact]
        public void StartWithoutInternalMailServerWritesOnlyMailServerSettings()
        {
            Host.ChangeSettings(a_settings => a_settings.CheckInternalMailserver = false);
            try
            {
                // Turned back on in finally so later tests start with the internal mail server
                // checked.
                new MessageStoreModuleInfo().Init();
            }
            finally
            {
                Host.ChangeSettings(a_settings => a_settings.CheckInternalMailserver = true);
            }
            // No mailboxes are made, but the SMTP access entry is still written.
            Assert.Empty(Host.Rows("Users", "Users"));
            Assert.Equal(new[] { "Allow SMTP access to everyone" }, Host.Values("Security", "Security", "Description"));
        }

        [Fact]
        public void StartWithoutConfigDirectoryStartsNothing()
        {
            // Without the settings folder, Init logs its path and creates neither it nor the
            // Mailboxes folder. The finally block recreates the folder for later tests.
            Directory.Delete(Host.LocalXml, true);
            try
            {
                string log = Host.CaptureLog(() => new MessageStoreModuleInfo().Init());
                Assert.Contains("config directory was not found: " + Host.LocalXml, log);
                Assert.False(Directory.Exists(Host.LocalXml));
                Assert.False(Directory.Exists(Host.Mailboxes));
            }
            finally
            {
                Directory.CreateDirectory(Host.LocalXml);
            }
        }

        [Fact]
        public void GetObjectAfterInitOnly()
        {
            var module = new MessageStoreModuleInfo();
            Assert.Equal("MessageStore", module.ModuleId);
            Assert.Equal("Message Store", module.ModuleName);
            // Before Init, GetObject returns null.
            Assert.Null(module.GetObject("MessageStoreServices"));

            module.Init();
            // After Init, each known name returns its singleton or sender. An unknown name still
            // returns null.
            Assert.Same(MessageStoreServices.Instance, module.GetObject("MessageStoreServices"));
            Assert.IsAssignableFrom<IMessageStoreMailSender>(module.GetObject("MessageStoreMailSender"));
            Assert.Same(MessageStoreSettingsManager.Instance, module.GetObject("MessageStoreSettingsManager"));
            Assert.Null(module.GetObject("UserManager"));
        }
    }
}
