/*
 * Prepares process-wide state once, before any test runs: it empties the mail server folders,
 * points the directory store at a fresh temporary path, enables the message store feature, sets a
 * connection string to a loopback port that had no listener when picked, and registers a user
 * manager holding fixed users as a core module. Tests then read the mail server's XML data files
 * through Rows and Values, capture console output with CaptureLog and poll with WaitFor. All of
 * this state is static and shared, so the assembly attribute below turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Directory;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.User;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MessageStore.Tests
{
    /// <summary>
    /// Sets up the Atlas host stand-in once, as the example server does, and reads what the mail server stores.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Shared by every test. Tests that add a user for a moment remove it in a finally block,
        /// so later tests still see only the fixed list.
        /// </summary>
        public static readonly ATUserManager UserManager = new ATUserManager();

        /// <summary>
        /// A new guid is drawn on each run, and mailbox folders and user rows are named by it.
        /// </summary>
        public static readonly ATUserSerial Anna = new ATUserSerial { ObjectGuid = ATGuid.NewGuid(), FirstName = "Anna", LastName = "Berger", Description = "Sales" };

        public static readonly ATUserSerial Jonas = new ATUserSerial { ObjectGuid = ATGuid.NewGuid(), FirstName = "Jonas", LastName = "Keller" };

        public static readonly string LocalXml = Path.Combine(AppContext.BaseDirectory, "MailServer", "Settings", "local_xml");

        /// <summary>
        /// Holds one folder per user, named by the user's guid, with subfolders such as Inbox.
        /// </summary>
        public static readonly string Mailboxes = Path.Combine(AppContext.BaseDirectory, "MailServer", "MailStore", "Mailboxes");

        /// <summary>
        /// The settings of the new directory store, read before any test changed them.
        /// </summary>
        public static MessageStoreSettings InitialSettings;

        /// <summary>
        /// Runs once when the test assembly loads, before any test class is built.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            ResetMailServerFiles();
            // A unique path on each run gives the settings store no saved values, so the settings
            // read at the end are defaults.
            ATDirectoryServices.StorePath = Path.Combine(Path.GetTempPath(), "atlas-directory-" + Guid.NewGuid());
            ATInstallation.Features = ATInstallationFeatures.MessageStore;
            ATDataServices.ConnectionStrings["Main"] = "Server=127.0.0.1," + FreePort() + ";Connect Timeout=2";
            // Besides Anna and Jonas, adds users with an empty guid and the two service guids.
            // MailboxTests expect two mailboxes from these five users.
            UserManager.Users.AddRange(new[]
            {
                Anna, Jonas,
                new ATUserSerial { ObjectGuid = new ATGuid(Guid.Empty), FirstName = "Nobody" },
                new ATUserSerial { ObjectGuid = ATServices.UserXSAtlasAdminGuid, FirstName = "Admin" },
                new ATUserSerial { ObjectGuid = ATServices.UserXSExternalSystemAccessGuid, FirstName = "External" }
            });
            ATLoaderServices.Modules.Add(new ATCoreModuleInfo(UserManager));
            // Read last, after the feature, connection string and module are in place, and before
            // any test can change the settings.
            InitialSettings = MessageStoreSettingsManager.Instance.MessageStoreSettings;
        }

        /// <summary>
        /// Empties the mail server: its data files and its mail store.
        /// </summary>
        public static void ResetMailServer()
        {
            ResetMailServerFiles();
            // Makes the server API read the emptied data folder again after its files were
            // deleted.
            MessageStoreServices.Instance.ServerApi.ReadSettings();
        }

        private static void ResetMailServerFiles()
        {
            string mailServer = Path.Combine(AppContext.BaseDirectory, "MailServer");
            if (Directory.Exists(mailServer))
                Directory.Delete(mailServer, true);
            // Recreates only the settings folder and its parents. Mailboxes is left missing until
            // the module creates it.
            Directory.CreateDirectory(LocalXml);
        }

        public static void ChangeSettings(Action<MessageStoreSettings> a_change)
        {
            // Reads the current settings, lets the caller change them, then writes them back
            // through the setter. SettingsTests show that this setter validates the values, throws
            // on bad ones and raises the change event. When it throws, the stored settings stay as
            // they were.
            var settings = MessageStoreSettingsManager.Instance.MessageStoreSettings;
            a_change(settings);
            MessageStoreSettingsManager.Instance.MessageStoreSettings = settings;
        }

        /// <summary>
        /// The rows of a_table in the mail server's file a_file.
        /// </summary>
        public static XElement[] Rows(string a_file, string a_table)
        {
            string path = Path.Combine(LocalXml, a_file + ".xml");
            // A missing file gives an empty array rather than an exception, so a file never
            // written and a file with no rows look alike.
            return File.Exists(path) ? XDocument.Load(path).Root.Elements(a_table).ToArray() : new XElement[0];
        }

        public static string[] Values(string a_file, string a_table, string a_column)
        {
            // A row without the column yields null, because the explicit string cast of a missing
            // element is null.
            return Rows(a_file, a_table).Select(a_row => (string)a_row.Element(a_column)).ToArray();
        }

        /// <summary>
        /// What the module logs while a_action runs.
        /// </summary>
        public static string CaptureLog(Action a_action)
        {
            // Keeps the current writer so it can be put back.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // Synchronized, because the module may write from other threads while a_action runs.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                a_action();
            }
            finally
            {
                // Restored in finally so a throwing action doesn't leave console output
                // redirected. Anything written after this line is not captured.
                Console.SetOut(console);
            }
            return log.ToString();
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopped at once so the caller can bind that port itself.
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to five seconds for a_condition.
        /// </summary>
        public static bool WaitFor(Func<bool> a_condition)
        {
            // Checks up to 50 times with 100 ms between checks, about five seconds in all. A
            // condition that is already true causes no sleep.
            for (int i = 0; i < 50 && !a_condition(); i++)
            {
                Thread.Sleep(100);
            }
            // One last check, so a condition that turns true during the final sleep still counts.
            return a_condition();
        }
    }
}
