using System;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Read and write access to the message store settings.
    /// </summary>
    public interface IMessageStoreSettingsManager
    {
        /// <summary>
        /// Raised when the message store settings have changed.
        /// </summary>
        event EventHandler MessageStoreSettingsChanged;

        string InternalMailserverSenderEmailDefault { get; }

        MessageStoreSettings MessageStoreSettings { get; set; }

        void GetMeetingSender(out string a_meetingSenderEmail, out string a_meetingSenderDisplayName);

        void CheckConfiguredPortsUsedByMailServer();

        string GetExternalMailserverIfChecked();

        string GetInternalMailserverIfChecked();

        int GetInternalMailserverPortImapIfChecked();
    }
}
