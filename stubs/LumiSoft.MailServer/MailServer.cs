// Stand-in for the helper types of the LumiSoft mail server (LumiSoft.MailServer) that the message store
// calls: the update lock, the XML table of a route's action data, the enums and IMAP's folder name encoding.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace LumiSoft.MailServer
{
    /// <summary>
    /// Action of a route.
    /// </summary>
    public enum RouteAction_enum
    {
        Relay = 1
    }

    /// <summary>
    /// Permissions of a user.
    /// </summary>
    [Flags]
    public enum UserPermissions_enum
    {
        None = 0,
        All = 0xffff
    }

    /// <summary>
    /// One lock around a change of the mail server's settings.
    /// </summary>
    public class UpdateSync
    {
        private readonly object m_lock = new object();

        public void BeginUpdate()
        {
            Monitor.Enter(m_lock);
        }

        public void EndUpdate()
        {
            Monitor.Exit(m_lock);
        }
    }

    /// <summary>
    /// Named values stored as a small XML document.
    /// </summary>
    public class XmlTable
    {
        private readonly string m_tableName;
        private readonly List<KeyValuePair<string, string>> m_values = new List<KeyValuePair<string, string>>();

        public XmlTable(string a_tableName)
        {
            m_tableName = a_tableName;
        }

        public void Add(string a_name, string a_value)
        {
            m_values.Add(new KeyValuePair<string, string>(a_name, a_value));
        }

        /// <summary>
        /// The value a_name; null where there is none.
        /// </summary>
        public string GetValue(string a_name)
        {
            return m_values.Where(a_value => a_value.Key == a_name).Select(a_value => a_value.Value).FirstOrDefault();
        }

        /// <summary>
        /// Takes the values of the XML document a_data.
        /// </summary>
        public void Parse(byte[] a_data)
        {
            m_values.Clear();
            foreach (XElement element in XElement.Parse(Encoding.UTF8.GetString(a_data)).Elements())
            {
                Add(element.Name.LocalName, element.Value);
            }
        }

        public byte[] ToByteData()
        {
            return Encoding.UTF8.GetBytes(new XElement(m_tableName, m_values.Select(a_value => new XElement(a_value.Key, a_value.Value))).ToString());
        }
    }

    public static class Core
    {
        /// <summary>
        /// Encodes a folder name in IMAP's modified UTF-7 (RFC 3501).
        /// </summary>
        public static string Encode_IMAP_UTF7_String(string a_text)
        {
            var result = new StringBuilder();
            int i = 0;
            while (i < a_text.Length)
            {
                if (a_text[i] >= 0x20 && a_text[i] <= 0x7e)
                {
                    result.Append(a_text[i] == '&' ? "&-" : a_text[i].ToString());
                    i++;
                    continue;
                }

                int start = i;
                while (i < a_text.Length && (a_text[i] < 0x20 || a_text[i] > 0x7e))
                {
                    i++;
                }
                string encoded = Convert.ToBase64String(Encoding.BigEndianUnicode.GetBytes(a_text.Substring(start, i - start)));
                result.Append('&').Append(encoded.TrimEnd('=').Replace('/', ',')).Append('-');
            }
            return result.ToString();
        }
    }
}
