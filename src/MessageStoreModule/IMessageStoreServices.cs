/*
 * Declares what other modules call on the message store: starting and stopping it, searching a
 * user's mailbox, adding and deleting mail server users for Atlas users, and pushing mail server,
 * relay, fax, SMS, voice mail and SMTP security settings. It also lists routing domains, cleans up
 * messages and sends a test e-mail.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Functionality of the message store that other modules call.
    /// </summary>
    public interface IMessageStoreServices
    {
        #region Properties

        /// <summary>
        /// TRUE if the mailboxes were created anew at the module's start.
        /// </summary>
        bool MailboxesReinitialized { get; }

        /// <summary>
        /// Number of mailboxes of the mail server.
        /// </summary>
        int NumberOfMailboxes { get; }

        #endregion

        #region Operations

        void StartMessageStoreService();

        void StopMessageStoreService();

        void Logging(bool a_switch, string a_path);

        bool SearchCurrentUserMailbox(string a_query, out string[] a_uid, out string a_error);

        bool SearchUserMailbox(ATClientIdentity a_user, string a_query, out string[] a_uid, out string a_error);

        void AddAllAtlasUsers();

        void AddMissingAtlasUsers();

        /// <summary>
        /// Takes an ATUserSerial, the type the example server fills from users.txt with ObjectGuid,
        /// first and last name and description.
        /// </summary>
        void AddMessageStoreUser(ATUserSerial a_user);

        void DeleteMessageStoreUser(ATGuid a_userAtlasGuid);

        void DeleteAllMessageStoreUsers();

        void UpdateMailServerSettings();

        void UpdateMailServerRelaySettings();

        void UpdateFaxSettings(string a_smtpDomainFax, string a_ipAddressConnect, int a_bindToPort);

        void UpdateSMSSettings(string a_smtpDomainSms, string a_ipAddressConnect, int a_bindToPort);

        void UpdateVoiceMailSettings(string a_ipAddressConnect);

        /// <summary>
        /// a_relayType selects one of the three RelayTypes values, Fax, Sms or VoiceMail.
        /// </summary>
        void UpdateRelaySettings(RelayTypes a_relayType);

        void UpdateSecuritySMTPSettings();

        List<string> GetRoutingDomains();

        bool CleanUpMessages(DateTime a_date);

        void SendTestEMail(string a_mailAddress);

        #endregion
    }
}
