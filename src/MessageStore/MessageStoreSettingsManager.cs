/*
 * Keeps the message-store settings in a MessageStoreSettingsDirectory held by a single lazily
 * created instance. The MessageStoreSettings getter builds a fresh snapshot on every call, filling
 * defaults where stored values are empty. Its setter validates the new value, copies it into the
 * directory, persists it with Modify(false) and raises MessageStoreSettingsChanged on a
 * thread-pool task when the settings differ. The remaining methods read the directory directly,
 * and Dispose, also run on app-domain unload, detaches the unload handler and all event
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CALBEREL.Atlas;
using CALBEREL.Atlas.ExtensionMethods.String;
using CALBEREL.Atlas.Net;
using CALBEREL.Atlas.Net.ATIPConnections;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Manages read and write access to the message-store settings
    /// </summary>
    public class MessageStoreSettingsManager : IDisposable, IMessageStoreSettingsManager
    {
        // The instance of this singleton class
        private static readonly MessageStoreSettingsManager instance = new MessageStoreSettingsManager();

        // TRUE if ressources are disposed
        private volatile bool disposed;

        // The MessageStore settings directory
        private MessageStoreSettingsDirectory messageStoreSettingsDirectory;

        /// <summary>
        /// Event for changed message-store-settings
        /// </summary>
        public event EventHandler MessageStoreSettingsChanged;

        /// <summary>
        /// Static constructor
        /// </summary>
        static MessageStoreSettingsManager()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private MessageStoreSettingsManager()
        {
            // Runs once, when the static field creates the singleton; the secured-class
            // registration therefore happens on first use of the type.
            ATSecurityManager.Instance.RegisterSecuredClass(typeof(MessageStoreSettings));
            disposed = false;
            // The directory receives the computed default sender address, so building it resolves
            // the host's domain name.
            messageStoreSettingsDirectory = new MessageStoreSettingsDirectory(InternalMailserverSenderEmailDefault);
            AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
        }


        /// <summary>
        /// Property to get the instance of this singleton class
        /// </summary>
        public static MessageStoreSettingsManager Instance
        {
            // The explicit empty static constructor keeps the type from being marked
            // beforefieldinit, so the instance is created on first access rather than at an
            // arbitrary earlier time.
            get { return MessageStoreSettingsManager.instance; }
        }

        /// <summary>
        /// Returns the default for the e-mail servers sender-address
        /// </summary>
        public string InternalMailserverSenderEmailDefault
        {
            // Recomputed on every read. A failing domain lookup is swallowed, and a null or
            // whitespace domain falls back to a fixed domain, so the result is always the fixed
            // local part, '@', and a non-empty domain.
            get
            {
                string sender = null;
                try
                {
                    sender = ATIPServices.DomainName;
                }
                catch 
                { }

                if (string.IsNullOrWhiteSpace(sender))
                    sender = "company.com";

                return "XPhoneConnect@" + sender;
            }
        }

        /// <summary>
        /// Gets meeting sender's Email and display name.
        /// </summary>
        /// <param name="a_meetingSenderEmail">The meeting sender's Email.</param>
        /// <param name="a_meetingSenderDisplayName">The meeting sender's display name.</param>
        public void GetMeetingSender(out string a_meetingSenderEmail, out string a_meetingSenderDisplayName)
        {
            // Both outputs start empty, so if reading the directory throws, the caller gets empty
            // strings rather than a failure.
            a_meetingSenderEmail = string.Empty;
            a_meetingSenderDisplayName = string.Empty;

            try
            {
                // Empty stored values fall back to the default sender address and a fixed display
                // name, the same defaults the MessageStoreSettings getter applies.
                a_meetingSenderEmail = string.IsNullOrEmpty(messageStoreSettingsDirectory.MeetingSenderEmail) ? InternalMailserverSenderEmailDefault : messageStoreSettingsDirectory.MeetingSenderEmail;
                a_meetingSenderDisplayName = string.IsNullOrEmpty(messageStoreSettingsDirectory.MeetingSenderDisplayName) ? "XPhone Meeting" : messageStoreSettingsDirectory.MeetingSenderDisplayName;
            }
            catch
            { }
        }

        /// <summary>
        /// Property to read and write the message-store-settings
        /// </summary>
        public MessageStoreSettings MessageStoreSettings
        {
            get
            {
                // A new object is built on each read, so changing the returned instance has no
                // effect until it is assigned back through the setter. Enum fields are stored as
                // ints and converted through their decimal string form with Enum.Parse.
                MessageStoreSettings retValue = new MessageStoreSettings();
                retValue.CheckExternalMailserver = messageStoreSettingsDirectory.CheckExternalMailserver;
                retValue.CheckExternalMailserverSMTPAuthenticate = messageStoreSettingsDirectory.CheckExternalMailserverSMTPAuthenticate;
                retValue.CheckIncomingMailservers = messageStoreSettingsDirectory.CheckIncomingMailservers;
                retValue.CheckInternalMailboxes = messageStoreSettingsDirectory.CheckInternalMailboxes;
                retValue.CheckInternalMailserver = messageStoreSettingsDirectory.CheckInternalMailserver;
                retValue.ClientSendMailMethod = (MessageStoreCltDefines.ClientSendMailMethods)Enum.Parse(typeof(MessageStoreCltDefines.ClientSendMailMethods), messageStoreSettingsDirectory.ClientSendMailMethod.ToString());
                retValue.ExternalMailserver = messageStoreSettingsDirectory.ExternalMailserver;
                retValue.ExternalMailserverPortSmtp = messageStoreSettingsDirectory.ExternalMailserverPortSmtp;
                retValue.ExternalMailserverSMTPEncryptionMode = (MessageStoreCltDefines.SMTPEncryptionModes)Enum.Parse(typeof(MessageStoreCltDefines.SMTPEncryptionModes), messageStoreSettingsDirectory.ExternalMailserverSMTPEncryptionMode.ToString());
                retValue.ExternalMailserverSMTPPassword = messageStoreSettingsDirectory.ExternalMailserverSMTPPassword;
                retValue.ExternalMailserverSMTPUsername = messageStoreSettingsDirectory.ExternalMailserverSMTPUsername;
                retValue.ExternalMailserverType = (MessageStoreCltDefines.ExternalMailserverTypes)Enum.Parse(typeof(MessageStoreCltDefines.ExternalMailserverTypes), messageStoreSettingsDirectory.ExternalMailserverType.ToString());
                retValue.IncomingMailservers = messageStoreSettingsDirectory.IncomingMailservers;
                retValue.InternalMailserver = string.IsNullOrEmpty(messageStoreSettingsDirectory.InternalMailserver) ? IPAddress.Any.ToString() : messageStoreSettingsDirectory.InternalMailserver;
                retValue.InternalMailserverPortImap = messageStoreSettingsDirectory.InternalMailserverPortImap;
                retValue.InternalMailserverPortSmtp = messageStoreSettingsDirectory.InternalMailserverPortSmtp;
                retValue.InternalMailserverSenderEmail = string.IsNullOrEmpty(messageStoreSettingsDirectory.InternalMailserverSenderEmail) ? InternalMailserverSenderEmailDefault : messageStoreSettingsDirectory.InternalMailserverSenderEmail;
                retValue.MeetingSenderEmail = string.IsNullOrEmpty(messageStoreSettingsDirectory.MeetingSenderEmail) ? InternalMailserverSenderEmailDefault : messageStoreSettingsDirectory.MeetingSenderEmail;
                retValue.MeetingSenderDisplayName = string.IsNullOrEmpty(messageStoreSettingsDirectory.MeetingSenderDisplayName) ? "XPhone Meeting" : messageStoreSettingsDirectory.MeetingSenderDisplayName;
                
                return retValue;
            }
            // Every check runs before anything is written, so a value that fails validation throws
            // with the directory left untouched.
            set
            {
                bool hasChanged = false;
                // Blank addresses skip validation and are stored as blank; the getter then reports
                // the default address in their place.
                if (!string.IsNullOrWhiteSpace(value.InternalMailserverSenderEmail))
                {
                    if (!ATValidation.IsValidEmail(value.InternalMailserverSenderEmail))
                    {
                        throw new Exception(ResX.Ids_MessageStore_InternalMailserverSenderEmailInvalid(InternalMailserverSenderEmailDefault));
                    }
                }
                if (!string.IsNullOrWhiteSpace(value.MeetingSenderEmail))
                {
                    if (!ATValidation.IsValidEmail(value.MeetingSenderEmail))
                    {
                        // The meeting sender reuses the internal-sender error text, which names
                        // the default address.
                        throw new Exception(ResX.Ids_MessageStore_InternalMailserverSenderEmailInvalid(InternalMailserverSenderEmailDefault));
                    }
                }

                // The external server endpoint is validated only when that server is enabled, and
                // a username is required only when SMTP authentication is also enabled.
                if (value.CheckExternalMailserver)
                {
                    if (!ATIPServices.IsValidIPEndpoint(value.ExternalMailserver, value.ExternalMailserverPortSmtp))
                    {
                        throw new Exception(ResX.Ids_MessageStore_ExternalMailserverInvalid);
                    }

                    // SMTP authentification needed?
                    if (value.CheckExternalMailserverSMTPAuthenticate)
                    {
                        // Authentification is needed. Does user exist?
                        if (string.IsNullOrEmpty(value.ExternalMailserverSMTPUsername))
                        {
                            throw new Exception(ResX.Ids_MessageStore_ExternalMailserverSMTPUsernameInvalid);
                        }
                    }
                }

                // The comparison uses a snapshot taken before any field is copied, so hasChanged
                // reflects the state already stored.
                if (!value.Equals(MessageStoreSettings)) hasChanged = true;

                messageStoreSettingsDirectory.CheckExternalMailserver = value.CheckExternalMailserver;
                messageStoreSettingsDirectory.CheckExternalMailserverSMTPAuthenticate = value.CheckExternalMailserverSMTPAuthenticate;
                messageStoreSettingsDirectory.CheckIncomingMailservers = value.CheckIncomingMailservers;
                messageStoreSettingsDirectory.CheckInternalMailboxes = value.CheckInternalMailboxes;
                messageStoreSettingsDirectory.CheckInternalMailserver = value.CheckInternalMailserver;
                messageStoreSettingsDirectory.ClientSendMailMethod = (int)value.ClientSendMailMethod;
                messageStoreSettingsDirectory.ExternalMailserver = value.ExternalMailserver;
                messageStoreSettingsDirectory.ExternalMailserverPortSmtp = value.ExternalMailserverPortSmtp;
                messageStoreSettingsDirectory.ExternalMailserverSMTPEncryptionMode = (int)value.ExternalMailserverSMTPEncryptionMode;
                //Verzeichnisdienst wird nur geändert wenn für das Passwort etwas angegeben wird
                if (!value.ExternalMailserverSMTPPassword.Equals("***************"))
                {
                    // The stored password is overwritten only when the incoming value differs from
                    // that fixed string of asterisks; resubmitting exactly that string keeps the
                    // current password.
                    messageStoreSettingsDirectory.ExternalMailserverSMTPPassword = value.ExternalMailserverSMTPPassword;
                }
                messageStoreSettingsDirectory.ExternalMailserverSMTPUsername = value.ExternalMailserverSMTPUsername;
                messageStoreSettingsDirectory.ExternalMailserverType = (int)value.ExternalMailserverType;
                messageStoreSettingsDirectory.IncomingMailservers = value.IncomingMailservers;
                messageStoreSettingsDirectory.InternalMailserver = value.InternalMailserver;
                messageStoreSettingsDirectory.InternalMailserverPortImap = value.InternalMailserverPortImap;
                messageStoreSettingsDirectory.InternalMailserverPortSmtp = value.InternalMailserverPortSmtp;
                messageStoreSettingsDirectory.InternalMailserverSenderEmail = value.InternalMailserverSenderEmail;
                messageStoreSettingsDirectory.MeetingSenderEmail = value.MeetingSenderEmail;
                messageStoreSettingsDirectory.MeetingSenderDisplayName = value.MeetingSenderDisplayName;

                // If persisting or raising the event throws, Read() reloads the directory to
                // discard the fields assigned above, and the exception is rethrown.
                try
                {
                    messageStoreSettingsDirectory.Modify(false);

                    if (hasChanged)
                    {// Send event to inform others about changing settings.
                        // The event is raised only after Modify succeeded and only when the new
                        // value differed from the previous snapshot.
                        OnMessageStoreSettingsChanged();
                    }
                }
                catch
                {
                    messageStoreSettingsDirectory.Read();
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs only while the internal mail server is enabled; a port of zero or less counts as
        /// disabled and is skipped. Each enabled port is matched against current TCP connections,
        /// and a connection on it owned by a process other than the named mail-server process
        /// yields an error message plus the related setting names. All findings are thrown together
        /// as one ATException.
        /// </summary>
        public void CheckConfiguredPortsUsedByMailServer()
        {
            // only check ports if internal mailserver is active
            if (messageStoreSettingsDirectory.CheckInternalMailserver)
            {
                List<string> errorMessages = new List<string>();
                List<string> settingsToCheck = new List<string>();
                int portImap = messageStoreSettingsDirectory.InternalMailserverPortImap;
                int portSmtp = messageStoreSettingsDirectory.InternalMailserverPortSmtp;

                // One following port = "" => Port is disabled and not used
                if (portImap > 0 || portSmtp > 0)
                {
                    TcpConnection[] connections = ATIPConnections.TcpConnections;

                    // check configured imap port
                    if (portImap > 0)
                    {
                        IEnumerable<TcpConnection> tcpConnection = connections.Where(c => c.LocalPort == portImap);
                        if (tcpConnection.Count() > 0)
                        {
                            // For example, with the SMTP port set to 25 and a connection on local
                            // port 25 owned by another process, that process's name goes into the
                            // message.
                            TcpConnection connectionUsed = tcpConnection.FirstOrDefault(c => c.ProcessName != "lsmailserver");
                            if (!string.IsNullOrEmpty(connectionUsed.ProcessName))
                            {
                                errorMessages.Add(ResX.Ids_ExceptionMailServerPortImapOccupied(portImap, connectionUsed.ProcessName));
                                settingsToCheck.AddRange(new[] { MessageStoreSrvDefines.MessageStore.ExtendedProperties.ExtendedPropertyInternalMailserver.Item1, MessageStoreSrvDefines.MessageStore.ExtendedProperties.ExtendedPropertyInternalMailserverPortImap.Item1 });
                            }
                        }
                    }

                    // check configured smtp port
                    if (portSmtp > 0)
                    {
                        IEnumerable<TcpConnection> tcpConnection = connections.Where(c => c.LocalPort == portSmtp);
                        if (tcpConnection.Count() > 0)
                        {
                            TcpConnection connectionUsed = tcpConnection.FirstOrDefault(c => c.ProcessName != "lsmailserver");
                            if (!string.IsNullOrEmpty(connectionUsed.ProcessName))
                            {
                                errorMessages.Add(ResX.Ids_ExceptionMailServerPortSmtpOccupied(portSmtp, connectionUsed.ProcessName));
                                settingsToCheck.AddRange(new[] { MessageStoreSrvDefines.MessageStore.ExtendedProperties.ExtendedPropertyInternalMailserver.Item1, MessageStoreSrvDefines.MessageStore.ExtendedProperties.ExtendedPropertyInternalMailserverPortSmtp.Item1 });
                            }
                        }
                    }
                }

                // throw exeption for client
                if (errorMessages.Count > 0)
                {
                    // GroupBy followed by First removes duplicate setting names while keeping
                    // their first-seen order; the internal-server setting is listed twice when
                    // both ports are occupied.
                    throw new ATException(ATResourceString.CreateFormatString(ResX.Ids_ExceptionMailServerWarning(string.Join(", ", errorMessages)) + " " + ResX.Ids_ExceptionMailServerWarningSettings(settingsToCheck.GroupBy(s => s).Select(g => g.First()).Concat("\"", "\""))));
                }
            }
        }

        /// <summary>
        /// Implementation of the IDisposable interface method
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method that is called by this.Dispose() and destructor
        /// </summary>
        /// <param name="disposing">TRUE called frome Dispose() else called from destructor</param>
        private void Dispose(bool disposing)
        {
            // The flag is set before any cleanup, so repeated calls, including one from domain
            // unload after an explicit Dispose, do nothing.
            if (!disposed)
            {
                disposed = true;
                if (disposing)
                {// Dispose managed ressources
                    try
                    {
                        AppDomain.CurrentDomain.DomainUnload -= CurrentDomain_DomainUnload;
                    }
                    catch { }

                    try
                    {
                        if (MessageStoreSettingsChanged != null)
                        {
                            // Each subscriber is removed individually, leaving the event with no
                            // handlers; errors are swallowed.
                            var invokeList = MessageStoreSettingsChanged.GetInvocationList();
                            if (invokeList != null)
                            {
                                foreach (EventHandler eventItem in invokeList)
                                {
                                    MessageStoreSettingsChanged -= eventItem;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns an empty string whenever the external server is disabled, whatever is stored.
        /// </summary>
        public string GetExternalMailserverIfChecked()
        {
            // Only send settings if MailServer is configured to "Enabled"
            if (messageStoreSettingsDirectory.CheckExternalMailserver)
            {
                return messageStoreSettingsDirectory.ExternalMailserver;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string whenever the internal server is disabled.
        /// </summary>
        public string GetInternalMailserverIfChecked()
        {
            // only send settings if mailserver is configured to "Enabled"
            if (messageStoreSettingsDirectory.CheckInternalMailserver)
            {
                return messageStoreSettingsDirectory.InternalMailserver;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns 0 when the internal server is disabled, the same value that marks a disabled
        /// port.
        /// </summary>
        public int GetInternalMailserverPortImapIfChecked()
        {
            // only send settings if mailserver is configured to "Enabled"
            if (messageStoreSettingsDirectory.CheckInternalMailserver)
            {
                return messageStoreSettingsDirectory.InternalMailserverPortImap;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Fire Event that MessageStore-Server settings have changed.
        /// </summary>
        void OnMessageStoreSettingsChanged()
        {
            try
            {
                // The handler is copied to a local so an unsubscribe between the null check and
                // the call cannot leave it null.
                var settingsChanged = MessageStoreSettingsChanged;
                if (settingsChanged != null)
                {
                    // Handlers run on the thread pool, so the setter returns before they finish,
                    // and exceptions thrown by handlers stay inside the task instead of reaching
                    // the surrounding catch.
                    Task.Run(() =>
                    {
                        settingsChanged(this, EventArgs.Empty);
                    });
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Called when the current app-domain is unloaded
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event arguments</param>
        private void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            // Ties cleanup to the app domain's lifetime, since the singleton is otherwise never
            // disposed explicitly by the code shown.
            Dispose();
        }
    }
}
