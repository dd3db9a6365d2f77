// Stand-in for the Atlas server's installation settings (CALBEREL.Atlas.Config): the features of the
// server mode chosen at installation, which the host sets. Not a licence.
using System;

namespace CALBEREL.Atlas.Config
{
    /// <summary>
    /// Features of an installation.
    /// </summary>
    [Flags]
    public enum ATInstallationFeatures
    {
        None = 0,
        MessageStore = 1
    }

    /// <summary>
    /// The installation of this server.
    /// </summary>
    public static class ATInstallation
    {
        /// <summary>
        /// The installed features; the host sets them.
        /// </summary>
        public static ATInstallationFeatures Features { get; set; }

        public static bool HasFeature(ATInstallationFeatures a_feature)
        {
            return (Features & a_feature) == a_feature;
        }
    }
}
