// Stand-in for the Atlas server's core types (CALBEREL.Atlas): guids, string collections,
// validation, the exception with a resource text and the string extensions. Only what the module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// Guid of an Atlas object.
    /// </summary>
    public struct ATGuid : IEquatable<ATGuid>
    {
        private readonly Guid m_guid;

        public ATGuid(Guid a_guid)
        {
            m_guid = a_guid;
        }

        public ATGuid(string a_guid)
            : this(Guid.Parse(a_guid))
        {
        }

        public static ATGuid NewGuid()
        {
            return new ATGuid(Guid.NewGuid());
        }

        public bool IsEmptyGuid
        {
            get { return m_guid == Guid.Empty; }
        }

        public bool Equals(ATGuid a_other)
        {
            return m_guid == a_other.m_guid;
        }

        public override bool Equals(object a_obj)
        {
            return a_obj is ATGuid && Equals((ATGuid)a_obj);
        }

        public override int GetHashCode()
        {
            return m_guid.GetHashCode();
        }

        public override string ToString()
        {
            return m_guid.ToString();
        }

        public static bool operator ==(ATGuid a_left, ATGuid a_right)
        {
            return a_left.Equals(a_right);
        }

        public static bool operator !=(ATGuid a_left, ATGuid a_right)
        {
            return !a_left.Equals(a_right);
        }
    }

    /// <summary>
    /// Well-known objects of the Atlas server.
    /// </summary>
    public static class ATServices
    {
        /// <summary>
        /// The system user for the access of external systems.
        /// </summary>
        public static readonly ATGuid UserXSExternalSystemAccessGuid = new ATGuid("00000000-0000-0000-0000-000000000101");

        /// <summary>
        /// The system user of the Atlas administrator.
        /// </summary>
        public static readonly ATGuid UserXSAtlasAdminGuid = new ATGuid("00000000-0000-0000-0000-000000000102");
    }

    /// <summary>
    /// A list of strings, as the directory stores multi-valued attributes.
    /// </summary>
    public class ATStringCollection : List<string>
    {
    }

    /// <summary>
    /// Checks of user input.
    /// </summary>
    public static class ATValidation
    {
        private static readonly Regex s_email = new Regex(@"^[^@\s;,<>""]+@[^@\s;,<>""]+\.[^@\s;,<>"".]+$");

        public static bool IsValidEmail(string a_email)
        {
            return a_email != null && s_email.IsMatch(a_email.Trim());
        }
    }

    /// <summary>
    /// Error with a text from the resources, shown to the client.
    /// </summary>
    public class ATException : Exception
    {
        public ATException(ATResourceString a_message)
            : base(a_message.ToString())
        {
        }
    }
}

namespace CALBEREL.Atlas.ExtensionMethods.String
{
    /// <summary>
    /// String extensions of the Atlas server.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Wraps each item in a_before and a_after and joins them with ", ".
        /// </summary>
        public static string Concat(this IEnumerable<string> a_items, string a_before, string a_after)
        {
            return string.Join(", ", a_items.Select(a_item => a_before + a_item + a_after));
        }
    }
}
