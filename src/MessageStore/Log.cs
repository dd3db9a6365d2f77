using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.MessageStore
{
    /// <summary>
    /// The module's log.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// The module's log category.
        /// </summary>
        public static readonly ATLogCategory Module = new ATLogCategory(ResX.Ids_LogCategory_ModuleDescr);
    }
}
