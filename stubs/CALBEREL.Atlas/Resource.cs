// Stand-in for the Atlas server's resources (CALBEREL.Atlas.Resource): texts read from the
// embedded .resx resources of the loaded assemblies, and the format strings of the log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;

namespace CALBEREL.Atlas.Resource
{
    /// <summary>
    /// Reads texts from the embedded resources of the loaded assemblies.
    /// </summary>
    public static class ATResourceServices
    {
        private static readonly Dictionary<string, ResourceSet> s_resources = new Dictionary<string, ResourceSet>();

        /// <summary>
        /// The text a_id of the resource a_resource; the id itself where there is none.
        /// </summary>
        public static string GetString(string a_resource, string a_id)
        {
            lock (s_resources)
            {
                ResourceSet resourceSet;
                if (!s_resources.TryGetValue(a_resource, out resourceSet))
                {
                    string suffix = "." + a_resource + ".resources";
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a_assembly => !a_assembly.IsDynamic))
                    {
                        string name = assembly.GetManifestResourceNames().FirstOrDefault(a_name => a_name.EndsWith(suffix, StringComparison.Ordinal));
                        if (name != null)
                        {
                            resourceSet = new ResourceSet(assembly.GetManifestResourceStream(name));
                            s_resources[a_resource] = resourceSet;
                            break;
                        }
                    }
                }
                return (resourceSet == null ? null : resourceSet.GetString(a_id)) ?? a_id;
            }
        }

        /// <summary>
        /// The text a_id filled with a_args.
        /// </summary>
        public static string Format(string a_resource, string a_id, params object[] a_args)
        {
            return string.Format(GetString(a_resource, a_id), a_args);
        }
    }

    /// <summary>
    /// A text of the resources with its arguments.
    /// </summary>
    public class ATResourceString
    {
        private readonly string m_resource;
        private readonly string m_id;
        private readonly object[] m_args;
        private string m_text;

        public ATResourceString(string a_resource, string a_id, params object[] a_args)
        {
            m_resource = a_resource;
            m_id = a_id;
            m_args = a_args;
        }

        /// <summary>
        /// A resource string of a text that is already made.
        /// </summary>
        public static ATResourceString CreateFormatString(string a_text)
        {
            return new ATResourceString(null, null) { m_text = a_text };
        }

        public override string ToString()
        {
            return m_text ?? ATResourceServices.Format(m_resource, m_id, m_args);
        }
    }

    /// <summary>
    /// A format string with its arguments.
    /// </summary>
    public class ATFormatString
    {
        private readonly string m_format;
        private readonly object[] m_args;

        public ATFormatString(string a_format, params object[] a_args)
        {
            m_format = a_format;
            m_args = a_args;
        }

        public override string ToString()
        {
            return m_args.Length == 0 ? m_format : string.Format(m_format, m_args);
        }
    }
}

namespace CALBEREL.Atlas.Resource.Properties
{
    /// <summary>
    /// The Atlas server's own texts; the message store reads none of them.
    /// </summary>
    public static class Resources
    {
    }
}
