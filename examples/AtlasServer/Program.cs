// The example Atlas server: does the Atlas server's part for the message store module and no more.
// It sets up the host (users from users.txt, the installation feature MessageStore, the core module
// that hands out the user manager), loads MessageStoreModuleInfo, calls its init, and stops the module
// when its input ends or on Ctrl+C. The log goes to the console.
using System;
using System.IO;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.User;

namespace AtlasServer
{
    internal static class Program
    {
        private static void Main()
        {
            var userManager = new ATUserManager();
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "users.txt")))
            {
                string[] fields = line.Split(';');
                if (!line.StartsWith("#") && fields.Length == 4)
                {
                    userManager.Users.Add(new ATUserSerial { ObjectGuid = new ATGuid(fields[0]), FirstName = fields[1], LastName = fields[2], Description = fields[3] });
                }
            }
            ATInstallation.Features = ATInstallationFeatures.MessageStore;
            ATDataServices.ConnectionStrings["Main"] = "Server=localhost;Database=Atlas;Connect Timeout=3";

            var modules = new ATModuleInfo[] { new ATCoreModuleInfo(userManager), new MessageStoreModuleInfo() };
            foreach (ATModuleInfo module in modules)
            {
                ATLoaderServices.Modules.Add(module);
                Console.WriteLine("Module {0} ({1}): {2}", module.ModuleId, module.ModuleName, module.Init());
            }
            Console.WriteLine("Mailboxes: {0}. The Atlas server runs until its input ends or Ctrl+C.", MessageStoreServices.Instance.NumberOfMailboxes);

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (a_sender, a_e) => { a_e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            stop.Wait();

            for (int i = modules.Length - 1; i >= 0; i--)
            {
                modules[i].Stop();
            }
            Console.WriteLine("Stopped.");
        }
    }
}
