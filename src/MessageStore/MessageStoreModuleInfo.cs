/*
 * Hooks the message store into the module loader. InitInternal first registers the
 * settings-manager singleton in the server object configuration. If the mail-server settings
 * directory under the application base exists, it pushes mailbox, relay and security settings to
 * the mail server, then starts the message store service and the async mail sender. StopInternal
 * stops only that sender. GetObjectInternal hands out the three singletons by name once
 * initialisation has succeeded.
 */
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Resource;
using Microsoft.Practices.Unity;
using System;
using System.Diagnostics;
using System.IO;

namespace CALBEREL.Atlas.MessageStore
{
    public class MessageStoreModuleInfo: ATModuleInfo
    {
        public override string ModuleId
        {
            get { return "MessageStore"; }
        }

        public override string ModuleName
        {
            get 
            {
                return ResX.Ids_ModuleDispName;
            }
        }

        protected override ATModuleInitResult InitInternal()
        {
            // This registration sits outside the try block, so an exception here propagates to the
            // loader instead of being logged and turned into Failed.
            ATObjectFactory.Instance.ServerObjectConfiguration.RegisterInstance<IMessageStoreSettingsManager>(MessageStoreSettingsManager.Instance);

            // Create and start the message store services here
            try
            {
                string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MailServer", "Settings", "local_xml");
                // A missing directory is only logged: no service or sender is started, yet
                // execution still reaches base.InitInternal() rather than returning Failed.
                if (!System.IO.Directory.Exists(directory))
                {
                    Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.MessageStoreModuleInfo", new ATFormatString(ResX.Ids_ConfigDirectoryNotFound(directory)));
                }
                else
                {
                    // With the internal mail server enabled, a store with zero mailboxes is
                    // treated as fresh: the reinitialised flag is set, every user is added and
                    // server and relay settings are pushed. Otherwise only users missing from the
                    // store are added. With it disabled, only the settings are pushed.
                    if (MessageStoreSettingsManager.Instance.MessageStoreSettings.CheckInternalMailserver)
                    {
                        MessageStoreServices.Instance.ServerApi.StartAPITimer();

                        if (MessageStoreServices.Instance.NumberOfMailboxes == 0)
                        {
                            MessageStoreServices.Instance.MailboxesReinitialized = true;
                            MessageStoreServices.Instance.AddAllAtlasUsers();
                            MessageStoreServices.Instance.UpdateMailServerSettings();
                            MessageStoreServices.Instance.UpdateMailServerRelaySettings();
                        }
                        else
                        {
                            MessageStoreServices.Instance.AddMissingAtlasUsers();
                        }
                    }
                    else
                    {
                        MessageStoreServices.Instance.UpdateMailServerSettings();
                        MessageStoreServices.Instance.UpdateMailServerRelaySettings();
                    }
                    // Fax, SMS and voice-mail relay settings and SMTP security settings are
                    // updated on every path where the directory exists.
                    MessageStoreServices.Instance.UpdateRelaySettings(RelayTypes.Fax);
                    MessageStoreServices.Instance.UpdateRelaySettings(RelayTypes.Sms);
                    MessageStoreServices.Instance.UpdateRelaySettings(RelayTypes.VoiceMail);
                    MessageStoreServices.Instance.UpdateSecuritySMTPSettings();
                    MessageStoreServices.Instance.StartMessageStoreService();
                    // The async sender is started last, after the message store service, so its
                    // worker threads begin taking queued mails only once the service is running.
                    MessageStoreMailSender.Instance.Start();
                }
            }
            catch (Exception ex)
            {
                Log.Module.LOG_ERROR("CALBEREL.Atlas.MessageStore.MessageStoreModuleInfo", ex);
                return ATModuleInitResult.Failed;
            }
            return base.InitInternal();
        }

        /// <summary>
        /// Any exception from stopping the sender is swallowed so module shutdown continues.
        /// </summary>
        protected override void StopInternal()
        {
            // Stop the message store services here
            try
            {
                MessageStoreMailSender.Instance.Stop();
            }
            catch { }
        }


        protected override Object GetObjectInternal(string a_name)
        {
            // Until initialisation succeeded every name yields null, as do unknown names.
            if (State != ATModuleState.InitSuccessful)
                return null;

            switch (a_name)
            {
                case "MessageStoreServices":
                    return MessageStoreServices.Instance;

                case "MessageStoreMailSender":
                    return MessageStoreMailSender.Instance;
                
                case "MessageStoreSettingsManager":
                    return MessageStoreSettingsManager.Instance;

                default:
                    return null;
            }
        }
    }
}
