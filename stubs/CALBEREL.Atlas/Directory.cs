// Stand-in for the Atlas directory (CALBEREL.Atlas.Directory): objects whose [ATDirectoryClassMember]
// fields are stored as plain XML files, one a guid, in a folder under the program's folder.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace CALBEREL.Atlas.Directory
{
    /// <summary>
    /// Types of directory attributes.
    /// </summary>
    [Flags]
    public enum ATSchemaAttribute
    {
        attrBoolean = 1,
        attrString = 2,
        attrIInt = 4,
        attrMultiValued = 8
    }

    /// <summary>
    /// Names the directory classes of a directory object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ATDirectoryClassAttribute : Attribute
    {
        public ATDirectoryClassAttribute(string[] a_classes)
        {
            Classes = a_classes;
        }

        public string[] Classes { get; private set; }
    }

    /// <summary>
    /// Marks a field that is stored as the directory attribute a_name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ATDirectoryClassMemberAttribute : Attribute
    {
        public ATDirectoryClassMemberAttribute(string a_name, ATSchemaAttribute a_type)
        {
            Name = a_name;
            Type = a_type;
        }

        public string Name { get; private set; }

        public ATSchemaAttribute Type { get; private set; }
    }

    /// <summary>
    /// The directory's store.
    /// </summary>
    public static class ATDirectoryServices
    {
        public static readonly ATGuid ConfigurationRootGuid = new ATGuid("00000000-0000-0000-0000-000000000001");

        /// <summary>
        /// Folder of the stored objects; a host or test may point it elsewhere.
        /// </summary>
        public static string StorePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Directory");

        internal static string GetObjectPath(ATGuid a_guid)
        {
            return Path.Combine(StorePath, a_guid + ".xml");
        }
    }

    /// <summary>
    /// Base of an object that is stored in the directory.
    /// </summary>
    public abstract class ATDirectoryClass
    {
        private ATGuid m_guid;

        protected ATDirectoryClass(ATGuid a_guid)
        {
            m_guid = a_guid;
        }

        /// <summary>
        /// Loads the object stored under a_guid; throws where there is none.
        /// </summary>
        public void Read(ATGuid a_guid)
        {
            XElement stored = XElement.Load(ATDirectoryServices.GetObjectPath(a_guid));
            foreach (var member in Members())
            {
                XElement value = stored.Element(member.Item2.Name);
                if (value == null)
                    continue;
                if (member.Item1.FieldType == typeof(ATStringCollection))
                {
                    var values = new ATStringCollection();
                    values.AddRange(value.Elements("value").Select(a_value => a_value.Value));
                    member.Item1.SetValue(this, values);
                }
                else
                {
                    member.Item1.SetValue(this, Convert.ChangeType(value.Value, member.Item1.FieldType, CultureInfo.InvariantCulture));
                }
            }
            m_guid = a_guid;
        }

        /// <summary>
        /// Stores the object with its present values under a_parentGuid.
        /// </summary>
        public void Insert(string a_cn, ATGuid a_parentGuid)
        {
            Write(a_cn, a_parentGuid.ToString());
        }

        /// <summary>
        /// Stores the present values of the stored object.
        /// </summary>
        public void Modify(bool a_checkSecurity)
        {
            XElement stored = XElement.Load(ATDirectoryServices.GetObjectPath(m_guid));
            Write((string)stored.Attribute("cn"), (string)stored.Attribute("parent"));
        }

        private void Write(string a_cn, string a_parent)
        {
            var classAttribute = GetType().GetCustomAttribute<ATDirectoryClassAttribute>();
            var stored = new XElement("object",
                new XAttribute("cn", a_cn),
                new XAttribute("parent", a_parent),
                new XAttribute("class", classAttribute == null ? GetType().Name : classAttribute.Classes[0]));
            foreach (var member in Members())
            {
                object value = member.Item1.GetValue(this);
                var values = value as ATStringCollection;
                stored.Add(values != null
                    ? new XElement(member.Item2.Name, values.Select(a_value => new XElement("value", a_value)))
                    : new XElement(member.Item2.Name, Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
            System.IO.Directory.CreateDirectory(ATDirectoryServices.StorePath);
            stored.Save(ATDirectoryServices.GetObjectPath(m_guid));
        }

        private Tuple<FieldInfo, ATDirectoryClassMemberAttribute>[] Members()
        {
            return GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(a_field => Tuple.Create(a_field, a_field.GetCustomAttribute<ATDirectoryClassMemberAttribute>()))
                .Where(a_member => a_member.Item2 != null)
                .ToArray();
        }
    }
}
