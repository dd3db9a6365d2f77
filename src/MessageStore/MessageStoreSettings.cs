/*
 * Carries the message store settings as a mutable set of auto-properties and gives them value
 * equality. Equals checks every property in turn, with enums, numbers and strings compared by
 * value and a null IncomingMailservers taken as an empty list. GetHashCode draws only on the mail
 * server names and ports, all of which Equals also checks, so two equal settings objects always
 * hash alike.
 */
using System;
using System.Linq;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// The message store settings as the settings manager hands them out; equal when all values are equal.
    /// </summary>
    public class MessageStoreSettings
    {
        #region Properties

        public bool CheckExternalMailserver { get; set; }

        public bool CheckExternalMailserverSMTPAuthenticate { get; set; }

        public bool CheckIncomingMailservers { get; set; }

        public bool CheckInternalMailboxes { get; set; }

        public bool CheckInternalMailserver { get; set; }

        public MessageStoreCltDefines.ClientSendMailMethods ClientSendMailMethod { get; set; }

        public string ExternalMailserver { get; set; }

        public int ExternalMailserverPortSmtp { get; set; }

        public MessageStoreCltDefines.SMTPEncryptionModes ExternalMailserverSMTPEncryptionMode { get; set; }

        public string ExternalMailserverSMTPPassword { get; set; }

        public string ExternalMailserverSMTPUsername { get; set; }

        public MessageStoreCltDefines.ExternalMailserverTypes ExternalMailserverType { get; set; }

        /// <summary>
        /// Compared element by element in order, so lists holding the same servers in a different
        /// order make the settings unequal; null counts as empty.
        /// </summary>
        public ATStringCollection IncomingMailservers { get; set; }

        public string InternalMailserver { get; set; }

        public int InternalMailserverPortImap { get; set; }

        public int InternalMailserverPortSmtp { get; set; }

        public string InternalMailserverSenderEmail { get; set; }

        public string MeetingSenderEmail { get; set; }

        public string MeetingSenderDisplayName { get; set; }

        #endregion

        #region Equality

        /// <summary>
        /// TRUE if a_obj holds the same settings.
        /// </summary>
        public override bool Equals(object a_obj)
        {
            // The as cast yields null for null or for any object not of this type, so Equals
            // returns false for those instead of throwing.
            var other = a_obj as MessageStoreSettings;
            // String properties use ordinal, case-sensitive comparison, so an InternalMailserver
            // of "Mail01" and one of "mail01" differ, while two null strings count as equal.
            return other != null
                && CheckExternalMailserver == other.CheckExternalMailserver
                && CheckExternalMailserverSMTPAuthenticate == other.CheckExternalMailserverSMTPAuthenticate
                && CheckIncomingMailservers == other.CheckIncomingMailservers
                && CheckInternalMailboxes == other.CheckInternalMailboxes
                && CheckInternalMailserver == other.CheckInternalMailserver
                && ClientSendMailMethod == other.ClientSendMailMethod
                && ExternalMailserver == other.ExternalMailserver
                && ExternalMailserverPortSmtp == other.ExternalMailserverPortSmtp
                && ExternalMailserverSMTPEncryptionMode == other.ExternalMailserverSMTPEncryptionMode
                && ExternalMailserverSMTPPassword == other.ExternalMailserverSMTPPassword
                && ExternalMailserverSMTPUsername == other.ExternalMailserverSMTPUsername
                && ExternalMailserverType == other.ExternalMailserverType
                && (IncomingMailservers ?? new ATStringCollection()).SequenceEqual(other.IncomingMailservers ?? new ATStringCollection())
                && InternalMailserver == other.InternalMailserver
                && InternalMailserverPortImap == other.InternalMailserverPortImap
                && InternalMailserverPortSmtp == other.InternalMailserverPortSmtp
                && InternalMailserverSenderEmail == other.InternalMailserverSenderEmail
                && MeetingSenderEmail == other.MeetingSenderEmail
                && MeetingSenderDisplayName == other.MeetingSenderDisplayName;
        }

        /// <summary>
        /// Hash code over the values that identify the mail servers.
        /// </summary>
        public override int GetHashCode()
        {
            // For example, two objects differing only in MeetingSenderEmail hash the same but are
            // unequal, which hash tables accept. Changing any of these five values on an object
            // held as a dictionary key or set member moves its hash.
            return HashCode.Combine(InternalMailserver, InternalMailserverPortImap, InternalMailserverPortSmtp, ExternalMailserver, ExternalMailserverPortSmtp);
        }

        #endregion
    }
}
