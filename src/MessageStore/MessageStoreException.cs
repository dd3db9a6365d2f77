using System;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// Error of the message store with a text from the module's resources.
    /// </summary>
    public class MessageStoreException : Exception
    {
        public MessageStoreException(ATResourceString a_message)
            : base(a_message.ToString())
        {
        }

        public MessageStoreException(ATResourceString a_message, Exception a_innerException)
            : base(a_message.ToString(), a_innerException)
        {
        }
    }
}
