/*
 * Holds the message store's e-mail gateway settings as a directory-backed object: each private
 * field is bound by attribute to a member of the calberelAtlasEMailGateway directory class, and
 * the public properties read and write those fields. Setters normalise input: text is trimmed,
 * null becomes an empty string or empty collection, and ports outside 0 to 65535 become 0. The
 * constructor assigns defaults through these setters and then calls Initialize, which reads the
 * entry for MessageStoreSrvDefines.MessageStore.Guid and inserts one if the read throws. Read
 * loads the same entry again later.
 */
using CALBEREL.Atlas.Directory;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Binds the class to the calberelAtlasEMailGateway directory class, whose name prefixes every
    /// member name on the fields below.
    /// </summary>
    [ATDirectoryClass(new[] { "calberelAtlasEMailGateway" })]
    public class MessageStoreSettingsDirectory : ATDirectoryClass
    {
        [ATDirectoryClassMember("calberelAtlasEMailGateway_CheckExternalMailserver", ATSchemaAttribute.attrBoolean)]
        private bool checkExternalMailserver;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_CheckExternalMailserverSMTPAuthenticate", ATSchemaAttribute.attrBoolean)]
        private bool checkExternalMailserverSMTPAuthenticate;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_CheckIncomingMailservers", ATSchemaAttribute.attrBoolean)]
        private bool checkIncomingMailservers;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_CheckInternalMailboxes", ATSchemaAttribute.attrBoolean)]
        private bool checkInternalMailboxes;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_CheckInternalMailserver", ATSchemaAttribute.attrBoolean)]
        private bool checkInternalMailserver;

        // The field is an int while its schema attribute is attrString, as with
        // externalMailserverSMTPEncryptionMode and externalMailserverType; keep field type and
        // schema flag in step when changing either.
        [ATDirectoryClassMember("calberelAtlasEMailGateway_ClientSendMailMethod", ATSchemaAttribute.attrString)]
        private int clientSendMailMethod;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_ExternalMailserver", ATSchemaAttribute.attrString)]
        private string externalMailserver;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_ExternalMailserverPortSmtp", ATSchemaAttribute.attrIInt)]
        private int externalMailserverPortSmtp;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_ExternalMailserverSMTPEncryptionMode", ATSchemaAttribute.attrString)]
        private int externalMailserverSMTPEncryptionMode;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_ExternalMailserverSMTPPassword", ATSchemaAttribute.attrString)]
        private string externalMailserverSMTPPassword;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_ExternalMailserverSMTPUsername", ATSchemaAttribute.attrString)]
        private string externalMailserverSMTPUsername;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_ExternalMailserverType", ATSchemaAttribute.attrString)]
        private int externalMailserverType;

        // The one multi-valued member: attrString is combined with attrMultiValued, and the field
        // is a collection rather than a string.
        [ATDirectoryClassMember("calberelAtlasEMailGateway_IncomingMailservers", ATSchemaAttribute.attrString | ATSchemaAttribute.attrMultiValued)]
        private ATStringCollection incomingMailservers;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_InternalMailserver", ATSchemaAttribute.attrString)]
        private string internalMailserver;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_InternalMailserverPortImap", ATSchemaAttribute.attrIInt)]
        private int internalMailserverPortImap;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_InternalMailserverPortSmtp", ATSchemaAttribute.attrIInt)]
        private int internalMailserverPortSmtp;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_InternalMailserverSenderEmail", ATSchemaAttribute.attrString)]
        private string internalMailserverSenderEmail;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_MeetingSenderEmail", ATSchemaAttribute.attrString)]
        private string meetingSenderEmail;

        [ATDirectoryClassMember("calberelAtlasEMailGateway_MeetingSenderDisplayName", ATSchemaAttribute.attrString)]
        private string meetingSenderDisplayName;

        // The boolean and plain int properties store whatever they are given; only the text, port
        // and collection setters normalise.
        public bool CheckExternalMailserver
        {
            get
            {
                return checkExternalMailserver;
            }

            set
            {
                checkExternalMailserver = value;
            }
        }

        public bool CheckExternalMailserverSMTPAuthenticate
        {
            get
            {
                return checkExternalMailserverSMTPAuthenticate;
            }

            set
            {
                checkExternalMailserverSMTPAuthenticate = value;
            }
        }

        public bool CheckIncomingMailservers
        {
            get
            {
                return checkIncomingMailservers;
            }

            set
            {
                checkIncomingMailservers = value;
            }
        }

        public bool CheckInternalMailboxes
        {
            get
            {
                return checkInternalMailboxes;
            }

            set
            {
                checkInternalMailboxes = value;
            }
        }

        public bool CheckInternalMailserver
        {
            get
            {
                return checkInternalMailserver;
            }

            set
            {
                checkInternalMailserver = value;
            }
        }

        public int ClientSendMailMethod
        {
            get
            {
                return clientSendMailMethod;
            }

            set
            {
                clientSendMailMethod = value;
            }
        }

        public string ExternalMailserver
        {
            get
            {
                return externalMailserver;
            }

            set
            {
                // Trims surrounding whitespace and turns null into an empty string, so after
                // assignment through this setter the getter does not return null; "  relay  " is
                // stored as "relay".
                externalMailserver = value != null
                    ? value.Trim()
                    : string.Empty;
            }
        }

        public int ExternalMailserverPortSmtp
        {
            get
            {
                return externalMailserverPortSmtp;
            }

            set
            {
                // Accepts 0 to 65535 inclusive, the ushort range; anything else is stored as 0
                // instead of throwing, so 70000 and -1 both read back as 0 while 587 is kept.
                externalMailserverPortSmtp = value >= 0 && value <= ushort.MaxValue
                    ? value
                    : 0;
            }
        }

        public int ExternalMailserverSMTPEncryptionMode
        {
            get
            {
                return externalMailserverSMTPEncryptionMode;
            }

            set
            {
                externalMailserverSMTPEncryptionMode = value;
            }
        }

        public string ExternalMailserverSMTPPassword
        {
            get
            {
                return externalMailserverSMTPPassword;
            }

            set
            {
                // Unlike the other text setters this one does not trim, so leading or trailing
                // spaces in the password are kept; only null is replaced.
                externalMailserverSMTPPassword = value != null
                    ? value
                    : string.Empty;
            }
        }

        public string ExternalMailserverSMTPUsername
        {
            get
            {
                return externalMailserverSMTPUsername;
            }

            set
            {
                externalMailserverSMTPUsername = value != null
                    ? value.Trim()
                    : string.Empty;
            }
        }

        public int ExternalMailserverType
        {
            get
            {
                return externalMailserverType;
            }

            set
            {
                externalMailserverType = value;
            }
        }

        public ATStringCollection IncomingMailservers
        {
            get
            {
                return incomingMailservers;
            }

            set
            {
                // Null becomes a new empty collection, so the getter's result can be enumerated
                // without a null check; a non-null collection is stored as the same reference.
                incomingMailservers = value != null
                    ? value
                    : new ATStringCollection();
            }
        }

        public string InternalMailserver
        {
            get
            {
                return internalMailserver;
            }

            set
            {
                internalMailserver = value != null
                    ? value.Trim()
                    : string.Empty;
            }
        }

        public int InternalMailserverPortImap
        {
            get
            {
                return internalMailserverPortImap;
            }

            set
            {
                // Same range rule as the external SMTP port: an out-of-range IMAP port silently
                // becomes 0.
                internalMailserverPortImap = value >= 0 && value <= ushort.MaxValue
                    ? value
                    : 0;
            }
        }

        public int InternalMailserverPortSmtp
        {
            get
            {
                return internalMailserverPortSmtp;
            }

            set
            {
                internalMailserverPortSmtp = value >= 0 && value <= ushort.MaxValue
                    ? value
                    : 0;
            }
        }

        public string InternalMailserverSenderEmail
        {
            get
            {
                return internalMailserverSenderEmail;
            }

            set
            {
                internalMailserverSenderEmail = value != null
                    ? value.Trim()
                    : string.Empty;
            }
        }

        public string MeetingSenderEmail
        {
            get
            {
                return meetingSenderEmail;
            }

            set
            {
                // Stored separately from InternalMailserverSenderEmail, so changing one later
                // leaves the other unchanged even though the constructor gives both the same
                // starting value.
                meetingSenderEmail = value != null
                    ? value.Trim()
                    : string.Empty;
            }
        }

        public string MeetingSenderDisplayName
        {
            get
            {
                return meetingSenderDisplayName;
            }

            set
            {
                meetingSenderDisplayName = value != null
                    ? value.Trim()
                    : string.Empty;
            }
        }

        // The sender address argument seeds both InternalMailserverSenderEmail and
        // MeetingSenderEmail; the base constructor gets the same Guid that Initialize and Read
        // use.
        public MessageStoreSettingsDirectory(string internalMailserverSenderEmail)
            : base(MessageStoreSrvDefines.MessageStore.Guid)
        {
            // Defaults go through the property setters, so the null assignments below end up as
            // empty strings and an empty collection, and the ports 2511 and 25 pass the range
            // check unchanged.
            CheckExternalMailserver = false;
            CheckExternalMailserverSMTPAuthenticate = false;
            CheckIncomingMailservers = false;
            CheckInternalMailboxes = false;
            // The only one of the five check flags switched on by default.
            CheckInternalMailserver = true;
            ClientSendMailMethod = 1;
            ExternalMailserver = null;
            ExternalMailserverPortSmtp = 0;
            ExternalMailserverSMTPEncryptionMode = 0;
            ExternalMailserverSMTPPassword = null;
            ExternalMailserverSMTPUsername = null;
            ExternalMailserverType = 1;
            IncomingMailservers = null;
            InternalMailserver = null;
            InternalMailserverPortImap = 2511;
            InternalMailserverPortSmtp = 25;
            InternalMailserverSenderEmail = internalMailserverSenderEmail;
            MeetingSenderEmail = internalMailserverSenderEmail;
            MeetingSenderDisplayName = "XPhone Meeting";
            // Runs after every default is set, so when Read throws and the entry is inserted, the
            // object holds these defaults at that moment.
            Initialize();
        }

        // Any exception from Read, not only a missing entry, leads to the insert under the
        // configuration root; the exception is discarded, while one thrown by Insert reaches the
        // constructor's caller.
        private void Initialize()
        {
            try
            {
                Read(MessageStoreSrvDefines.MessageStore.Guid);
            }
            catch
            {
                // Then create it
                Insert("cn=E-Mail-Gateway", ATDirectoryServices.ConfigurationRootGuid);
            }
        }

        // Makes the same call as Initialize but without the insert fallback, so a failed read
        // reaches the caller.
        public void Read()
        {
            Read(MessageStoreSrvDefines.MessageStore.Guid);
        }
    }
}
