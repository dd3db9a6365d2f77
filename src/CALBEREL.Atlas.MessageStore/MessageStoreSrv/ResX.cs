/*
 * Exposes the message store service's localized texts as static members, each bound to one key in
 * the MessageStoreSrvExport resource set. Members come in pairs. The plain form turns the key into
 * a string through ATResourceServices. The Obj form passes the same set name, key and arguments to
 * the ATResourceString constructor and produces an object rather than text. Keys that need no
 * values are properties calling GetString, keys that take values are methods calling Format with
 * their arguments in order, and the class keeps no state between calls.
 */
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Internal, sealed and made only of static members, so callers write ResX.Member without
    /// creating an instance; every member repeats the literal set name, so moving the texts to
    /// another resource set means editing each call.
    /// </summary>
    internal sealed class ResX
    {
        /// <summary>
        /// Expression-bodied, so every read of this property calls GetString again and nothing is
        /// cached here; each access is a fresh lookup.
        /// </summary>
        public static string Ids_LogCategory_ModuleDescr => ATResourceServices.GetString("MessageStoreSrvExport", "ids_LogCategory_ModuleDescr");

        /// <summary>
        /// Each read constructs a new ATResourceString, so two reads never yield the same
        /// reference; compare by content or key, not by reference equality.
        /// </summary>
        public static ATResourceString Ids_LogCategory_ModuleDescrObj => new ATResourceString("MessageStoreSrvExport", "ids_LogCategory_ModuleDescr");

        /// <summary>
        /// The string passed as the key, not the property name, decides which entry is found, so
        /// renaming the property leaves the lookup unchanged.
        /// </summary>
        public static string Ids_ModuleDescr => ATResourceServices.GetString("MessageStoreSrvExport", "ids_ModuleDescr");

        public static ATResourceString Ids_ModuleDescrObj => new ATResourceString("MessageStoreSrvExport", "ids_ModuleDescr");

        /// <summary>
        /// Display-name text for the module, fetched the same way as the description above it.
        /// </summary>
        public static string Ids_ModuleDispName => ATResourceServices.GetString("MessageStoreSrvExport", "ids_ModuleDispName");

        public static ATResourceString Ids_ModuleDispNameObj => new ATResourceString("MessageStoreSrvExport", "ids_ModuleDispName");

        /// <summary>
        /// The key literal here must stay spelled exactly as the entry in the resource set,
        /// whatever the property is called.
        /// </summary>
        public static string Ids_CantStartMessageSoreService => ATResourceServices.GetString("MessageStoreSrvExport", "ids_CantStartMessageSoreService");

        public static ATResourceString Ids_CantStartMessageSoreServiceObj => new ATResourceString("MessageStoreSrvExport", "ids_CantStartMessageSoreService");

        /// <summary>
        /// Pairs with the start text above under its own key, so the two messages can be worded
        /// independently.
        /// </summary>
        public static string Ids_CantStopMessageSoreService => ATResourceServices.GetString("MessageStoreSrvExport", "ids_CantStopMessageSoreService");

        public static ATResourceString Ids_CantStopMessageSoreServiceObj => new ATResourceString("MessageStoreSrvExport", "ids_CantStopMessageSoreService");

        /// <summary>
        /// Parameterless, so the text for this key is returned as stored, with no values merged
        /// into it.
        /// </summary>
        public static string Ids_CantLoadUserManager => ATResourceServices.GetString("MessageStoreSrvExport", "ids_CantLoadUserManager");

        public static ATResourceString Ids_CantLoadUserManagerObj => new ATResourceString("MessageStoreSrvExport", "ids_CantLoadUserManager");

        /// <summary>
        /// Parameterless like its neighbours; the key literal is the only link to the resource
        /// entry.
        /// </summary>
        public static string Ids_CantConnectToMessageStore => ATResourceServices.GetString("MessageStoreSrvExport", "ids_CantConnectToMessageStore");

        public static ATResourceString Ids_CantConnectToMessageStoreObj => new ATResourceString("MessageStoreSrvExport", "ids_CantConnectToMessageStore");

        /// <summary>
        /// Parameterless text, fetched on every read like the other properties.
        /// </summary>
        public static string Ids_MessageStoreRestarted => ATResourceServices.GetString("MessageStoreSrvExport", "ids_MessageStoreRestarted");

        public static ATResourceString Ids_MessageStoreRestartedObj => new ATResourceString("MessageStoreSrvExport", "ids_MessageStoreRestarted");

        /// <summary>
        /// The single value goes to Format as its only argument, and the key's text decides where
        /// it appears; because the parameter is object, a value type passed here is boxed before
        /// the call.
        /// </summary>
        public static string Ids_MailSender_Exception(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_MailSender_Exception", arg0);
        }

        /// <summary>
        /// Same key and argument as Ids_MailSender_Exception, but the value is handed to the
        /// ATResourceString constructor, so the result is an object instead of formatted text.
        /// </summary>
        public static ATResourceString Ids_MailSender_ExceptionObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_MailSender_Exception", arg0);
        }

        /// <summary>
        /// A parameterless sibling of the exception text above, looked up under a separate key.
        /// </summary>
        public static string Ids_MailSender_NotConfigured => ATResourceServices.GetString("MessageStoreSrvExport", "ids_MailSender_NotConfigured");

        public static ATResourceString Ids_MailSender_NotConfiguredObj => new ATResourceString("MessageStoreSrvExport", "ids_MailSender_NotConfigured");

        /// <summary>
        /// Follows the same one-argument pattern as Ids_MailSender_Exception under its own key.
        /// </summary>
        public static string Ids_TestMailSender_Exception(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_TestMailSender_Exception", arg0);
        }

        public static ATResourceString Ids_TestMailSender_ExceptionObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_TestMailSender_Exception", arg0);
        }

        /// <summary>
        /// Two values are forwarded as arg0 then arg1, and Format receives them in that order;
        /// swapping them at a call site changes which position in the text each one fills.
        /// </summary>
        public static string Ids_TestMail_Body(object arg0, object arg1)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_TestMail_Body", arg0, arg1);
        }

        public static ATResourceString Ids_TestMail_BodyObj(object arg0, object arg1)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_TestMail_Body", arg0, arg1);
        }

        /// <summary>
        /// Takes one value, while Ids_TestMail_BodyNoAuth below takes none, so the two variants
        /// cannot be swapped at a call site without changing the arguments.
        /// </summary>
        public static string Ids_TestMail_BodyAuth(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_TestMail_BodyAuth", arg0);
        }

        public static ATResourceString Ids_TestMail_BodyAuthObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_TestMail_BodyAuth", arg0);
        }

        /// <summary>
        /// Property rather than method, because this key is read without any values.
        /// </summary>
        public static string Ids_TestMail_BodyNoAuth => ATResourceServices.GetString("MessageStoreSrvExport", "ids_TestMail_BodyNoAuth");

        public static ATResourceString Ids_TestMail_BodyNoAuthObj => new ATResourceString("MessageStoreSrvExport", "ids_TestMail_BodyNoAuth");

        /// <summary>
        /// Parameterless text read through GetString on every access.
        /// </summary>
        public static string Ids_TestMail_Subject => ATResourceServices.GetString("MessageStoreSrvExport", "ids_TestMail_Subject");

        public static ATResourceString Ids_TestMail_SubjectObj => new ATResourceString("MessageStoreSrvExport", "ids_TestMail_Subject");

        public static string Ids_MailSender_NotAvailable => ATResourceServices.GetString("MessageStoreSrvExport", "ids_MailSender_NotAvailable");

        public static ATResourceString Ids_MailSender_NotAvailableObj => new ATResourceString("MessageStoreSrvExport", "ids_MailSender_NotAvailable");

        /// <summary>
        /// One value is forwarded to Format under this key.
        /// </summary>
        public static string Ids_TestMail_Sending(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_TestMail_Sending", arg0);
        }

        public static ATResourceString Ids_TestMail_SendingObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_TestMail_Sending", arg0);
        }

        /// <summary>
        /// Three values go to Format in order. The number of arguments each wrapper passes is fixed
        /// by its signature, so text that needs another value also needs another parameter here and
        /// in its Obj twin.
        /// </summary>
        public static string Ids_MailTemplateCouldNotReadDirectory(object arg0, object arg1, object arg2)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_MailTemplateCouldNotReadDirectory", arg0, arg1, arg2);
        }

        public static ATResourceString Ids_MailTemplateCouldNotReadDirectoryObj(object arg0, object arg1, object arg2)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_MailTemplateCouldNotReadDirectory", arg0, arg1, arg2);
        }

        /// <summary>
        /// Same three-argument shape as the directory variant above, under a separate key.
        /// </summary>
        public static string Ids_MailTemplateCouldNotReadFile(object arg0, object arg1, object arg2)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_MailTemplateCouldNotReadFile", arg0, arg1, arg2);
        }

        public static ATResourceString Ids_MailTemplateCouldNotReadFileObj(object arg0, object arg1, object arg2)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_MailTemplateCouldNotReadFile", arg0, arg1, arg2);
        }

        /// <summary>
        /// Takes one value, unlike the three-argument template texts around it.
        /// </summary>
        public static string Ids_MailTemplateMessageMissing(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_MailTemplateMessageMissing", arg0);
        }

        public static ATResourceString Ids_MailTemplateMessageMissingObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_MailTemplateMessageMissing", arg0);
        }

        public static string Ids_MailTemplateNoMailTemplates(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_MailTemplateNoMailTemplates", arg0);
        }

        public static ATResourceString Ids_MailTemplateNoMailTemplatesObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_MailTemplateNoMailTemplates", arg0);
        }

        /// <summary>
        /// Three values in order, matching the shape of the other template read texts.
        /// </summary>
        public static string Ids_MailTemplateReadError(object arg0, object arg1, object arg2)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_MailTemplateReadError", arg0, arg1, arg2);
        }

        public static ATResourceString Ids_MailTemplateReadErrorObj(object arg0, object arg1, object arg2)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_MailTemplateReadError", arg0, arg1, arg2);
        }

        /// <summary>
        /// One value, the same shape as Ids_MailTemplateMessageMissing under its own key.
        /// </summary>
        public static string Ids_MailTemplateSubjectMissing(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_MailTemplateSubjectMissing", arg0);
        }

        public static ATResourceString Ids_MailTemplateSubjectMissingObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_MailTemplateSubjectMissing", arg0);
        }

        /// <summary>
        /// One value is forwarded to Format under this key.
        /// </summary>
        public static string Ids_ConfigDirectoryNotFound(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_ConfigDirectoryNotFound", arg0);
        }

        public static ATResourceString Ids_ConfigDirectoryNotFoundObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_ConfigDirectoryNotFound", arg0);
        }

        /// <summary>
        /// The IMAP and SMTP variants share the same two-argument shape but use separate keys, so
        /// each can be worded on its own; arguments keep their order, arg0 before arg1.
        /// </summary>
        public static string Ids_ExceptionMailServerPortImapOccupied(object arg0, object arg1)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_ExceptionMailServerPortImapOccupied", arg0, arg1);
        }

        public static ATResourceString Ids_ExceptionMailServerPortImapOccupiedObj(object arg0, object arg1)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_ExceptionMailServerPortImapOccupied", arg0, arg1);
        }

        public static string Ids_ExceptionMailServerPortSmtpOccupied(object arg0, object arg1)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_ExceptionMailServerPortSmtpOccupied", arg0, arg1);
        }

        public static ATResourceString Ids_ExceptionMailServerPortSmtpOccupiedObj(object arg0, object arg1)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_ExceptionMailServerPortSmtpOccupied", arg0, arg1);
        }

        /// <summary>
        /// One value, with a separate Settings variant below that takes the same single argument
        /// under another key.
        /// </summary>
        public static string Ids_ExceptionMailServerWarning(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_ExceptionMailServerWarning", arg0);
        }

        public static ATResourceString Ids_ExceptionMailServerWarningObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_ExceptionMailServerWarning", arg0);
        }

        public static string Ids_ExceptionMailServerWarningSettings(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_ExceptionMailServerWarningSettings", arg0);
        }

        public static ATResourceString Ids_ExceptionMailServerWarningSettingsObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_ExceptionMailServerWarningSettings", arg0);
        }

        /// <summary>
        /// The Help members from here on are all parameterless and come as string and Obj pairs
        /// like the rest.
        /// </summary>
        public static string Ids_Help_MessageStore_ClientSendMailMethod => ATResourceServices.GetString("MessageStoreSrvExport", "ids_Help_MessageStore_ClientSendMailMethod");

        public static ATResourceString Ids_Help_MessageStore_ClientSendMailMethodObj => new ATResourceString("MessageStoreSrvExport", "ids_Help_MessageStore_ClientSendMailMethod");

        public static string Ids_Help_MessageStore_CheckInternalMailserver => ATResourceServices.GetString("MessageStoreSrvExport", "ids_Help_MessageStore_CheckInternalMailserver");

        public static ATResourceString Ids_Help_MessageStore_CheckInternalMailserverObj => new ATResourceString("MessageStoreSrvExport", "ids_Help_MessageStore_CheckInternalMailserver");

        /// <summary>
        /// Looked up under its own key, independent of the CheckInternalMailserver text above it.
        /// </summary>
        public static string Ids_Help_MessageStore_CheckInternalMailserverEs => ATResourceServices.GetString("MessageStoreSrvExport", "ids_Help_MessageStore_CheckInternalMailserverEs");

        public static ATResourceString Ids_Help_MessageStore_CheckInternalMailserverEsObj => new ATResourceString("MessageStoreSrvExport", "ids_Help_MessageStore_CheckInternalMailserverEs");

        public static string Ids_Help_MessageStore_InternalMailserver => ATResourceServices.GetString("MessageStoreSrvExport", "ids_Help_MessageStore_InternalMailserver");

        public static ATResourceString Ids_Help_MessageStore_InternalMailserverObj => new ATResourceString("MessageStoreSrvExport", "ids_Help_MessageStore_InternalMailserver");

        public static string Ids_Help_MessageStore_InternalMailserverPortImap => ATResourceServices.GetString("MessageStoreSrvExport", "ids_Help_MessageStore_InternalMailserverPortImap");

        public static ATResourceString Ids_Help_MessageStore_InternalMailserverPortImapObj => new ATResourceString("MessageStoreSrvExport", "ids_Help_MessageStore_InternalMailserverPortImap");

        public static string Ids_Help_MessageStore_InternalMailserverPortSmtp => ATResourceServices.GetString("MessageStoreSrvExport", "ids_Help_MessageStore_InternalMailserverPortSmtp");

        public static ATResourceString Ids_Help_MessageStore_InternalMailserverPortSmtpObj => new ATResourceString("MessageStoreSrvExport", "ids_Help_MessageStore_InternalMailserverPortSmtp");

        /// <summary>
        /// Takes one value, unlike the parameterless external-mailserver texts that follow.
        /// </summary>
        public static string Ids_MessageStore_InternalMailserverSenderEmailInvalid(object arg0)
        {
            return ATResourceServices.Format("MessageStoreSrvExport", "ids_MessageStore_InternalMailserverSenderEmailInvalid", arg0);
        }

        public static ATResourceString Ids_MessageStore_InternalMailserverSenderEmailInvalidObj(object arg0)
        {
            return new ATResourceString("MessageStoreSrvExport", "ids_MessageStore_InternalMailserverSenderEmailInvalid", arg0);
        }

        public static string Ids_MessageStore_ExternalMailserverInvalid => ATResourceServices.GetString("MessageStoreSrvExport", "ids_MessageStore_ExternalMailserverInvalid");

        public static ATResourceString Ids_MessageStore_ExternalMailserverInvalidObj => new ATResourceString("MessageStoreSrvExport", "ids_MessageStore_ExternalMailserverInvalid");

        /// <summary>
        /// The last pair: parameterless, with the same GetString and ATResourceString pattern as
        /// every other property here.
        /// </summary>
        public static string Ids_MessageStore_ExternalMailserverSMTPUsernameInvalid => ATResourceServices.GetString("MessageStoreSrvExport", "ids_MessageStore_ExternalMailserverSMTPUsernameInvalid");

        public static ATResourceString Ids_MessageStore_ExternalMailserverSMTPUsernameInvalidObj => new ATResourceString("MessageStoreSrvExport", "ids_MessageStore_ExternalMailserverSMTPUsernameInvalid");
    }
}
