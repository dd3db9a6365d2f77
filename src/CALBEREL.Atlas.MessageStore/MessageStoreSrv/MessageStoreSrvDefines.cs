using System;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Definitions of the message store on the server.
    /// </summary>
    public static class MessageStoreSrvDefines
    {
        /// <summary>
        /// The message store's directory object.
        /// </summary>
        public static class MessageStore
        {
            /// <summary>
            /// Guid of the message store settings in the directory.
            /// </summary>
            public static readonly ATGuid Guid = new ATGuid("00000000-0000-0000-0000-000000001470");

            /// <summary>
            /// The settings that other modules show: the setting's name and its directory attribute.
            /// </summary>
            public static class ExtendedProperties
            {
                public static readonly Tuple<string, string> ExtendedPropertyInternalMailserver = Tuple.Create("InternalMailserver", "calberelAtlasEMailGateway_InternalMailserver");

                public static readonly Tuple<string, string> ExtendedPropertyInternalMailserverPortImap = Tuple.Create("InternalMailserverPortImap", "calberelAtlasEMailGateway_InternalMailserverPortImap");

                public static readonly Tuple<string, string> ExtendedPropertyInternalMailserverPortSmtp = Tuple.Create("InternalMailserverPortSmtp", "calberelAtlasEMailGateway_InternalMailserverPortSmtp");
            }
        }
    }
}
