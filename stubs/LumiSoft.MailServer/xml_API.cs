// Stand-in for the settings API of the LumiSoft mail server (LumiSoft.MailServer.xml_API), which no
// registry serves: settings, bindings, users, addresses, routes, security entries and global rules
// kept as plain XML files in the mail server's data path, and the mailbox folders in its mail store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.User;

namespace LumiSoft.MailServer
{
    /// <summary>
    /// The mail server's settings API.
    /// </summary>
    public class xml_API
    {
        #region Schema

        // file (and table) name, then "table:column,..." with '#' for numbers, '?' for booleans and '*' for binary data
        private static readonly string[][] s_schema =
        {
            new[] { "Settings", "Settings:LogServer,LogRelayCmds,LogSMTPCmds,LogIMAPCmds,Server_LogPath,Relay_LogPath,SMTP_LogPath,POP3_LogPath,IMAP_LogPath,FetchPOP3_LogPath,RelayStore,UseSmartHost,SmartHost,SmartHostPort,SmartHost_SSLMode,SmartHostUserName,SmartHostPassword,WatchDogSMTP,WatchDogIMAP,WatchDogKillProcess,WatchDogIntervalMin",
                "SMTP_Bindings:IP,Port#,SSL?", "IMAP_Bindings:IP,Port#,SSL?" },
            new[] { "Users", "Users:UserID,DomainName,UserName,Password,FullName,Description,Mailbox_Size#,Enabled?,Permissions#" },
            new[] { "UserAddresses", "UserAddresses:AddressID,UserID,Address" },
            new[] { "Routing", "Routing:RouteID,Cost#,Enabled?,Description,Pattern,Action#,ActionData*" },
            new[] { "Security", "Security:SecurityID,Enabled?,Description,Service,Type,Action,Content,StartIP#,EndIP#" },
            new[] { "GlobalMessageRules", "GlobalMessageRules:RuleID,Cost#,Enabled?,CheckNextRule#,Description,MatchExpression" }
        };

        #endregion

        #region Fields

        private readonly object m_lock = new object();
        private readonly Dictionary<string, DataSet> m_dataSets = new Dictionary<string, DataSet>();
        private readonly Dictionary<string, DateTime> m_fileTimes = new Dictionary<string, DateTime>();
        private readonly string m_dataPath;
        private readonly string m_mailStorePath;
        private System.Timers.Timer m_apiTimer;

        #endregion

        #region CTORs

        /// <summary>
        /// a_initString holds the lines "datapath=..." and "mailstorepath=..."; relative paths lie under the program's folder.
        /// </summary>
        public xml_API(string a_initString)
        {
            foreach (string line in a_initString.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split(new[] { '=' }, 2);
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, parts[1].Trim().Replace('\\', Path.DirectorySeparatorChar));
                path = path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
                if (parts[0].Trim().Equals("datapath", StringComparison.OrdinalIgnoreCase))
                    m_dataPath = path;
                else if (parts[0].Trim().Equals("mailstorepath", StringComparison.OrdinalIgnoreCase))
                    m_mailStorePath = path;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The mail store's folder, ending in a separator.
        /// </summary>
        public string MailStorePath
        {
            get { return m_mailStorePath; }
        }

        #endregion

        #region Files

        /// <summary>
        /// Loads all files of the data path; a missing file is an empty table.
        /// </summary>
        public void ReadSettings()
        {
            lock (m_lock)
            {
                foreach (string[] file in s_schema)
                {
                    Load(file);
                }
            }
        }

        /// <summary>
        /// Reloads the files that have changed on disk every 15 seconds.
        /// </summary>
        public void StartAPITimer()
        {
            lock (m_lock)
            {
                if (m_apiTimer == null)
                {
                    m_apiTimer = new System.Timers.Timer(15000);
                    m_apiTimer.Elapsed += (a_sender, a_e) => ReloadChangedFiles();
                    m_apiTimer.Start();
                }
            }
        }

        public void StopAPITimer()
        {
            lock (m_lock)
            {
                if (m_apiTimer != null)
                {
                    m_apiTimer.Dispose();
                    m_apiTimer = null;
                }
            }
        }

        private void ReloadChangedFiles()
        {
            lock (m_lock)
            {
                foreach (string[] file in s_schema)
                {
                    string path = m_dataPath + file[0] + ".xml";
                    DateTime loaded;
                    if (File.Exists(path) && (!m_fileTimes.TryGetValue(file[0], out loaded) || File.GetLastWriteTimeUtc(path) != loaded))
                    {
                        Load(file);
                    }
                }
            }
        }

        private void Load(string[] a_file)
        {
            var dataSet = new DataSet("ds" + a_file[0]);
            foreach (string table in a_file.Skip(1))
            {
                string[] parts = table.Split(':');
                DataTable dataTable = dataSet.Tables.Add(parts[0]);
                foreach (string column in parts[1].Split(','))
                {
                    char kind = column[column.Length - 1];
                    Type type = kind == '#' ? typeof(long) : kind == '?' ? typeof(bool) : kind == '*' ? typeof(byte[]) : typeof(string);
                    dataTable.Columns.Add(type == typeof(string) ? column : column.Substring(0, column.Length - 1), type);
                }
            }

            string path = m_dataPath + a_file[0] + ".xml";
            if (File.Exists(path))
            {
                dataSet.ReadXml(path, XmlReadMode.IgnoreSchema);
                m_fileTimes[a_file[0]] = File.GetLastWriteTimeUtc(path);
            }
            if (a_file[0] == "Settings" && dataSet.Tables["Settings"].Rows.Count == 0)
            {
                dataSet.Tables["Settings"].Rows.Add("False", "False", "False", "False", "", "", "", "", "", "", Path.Combine(m_mailStorePath, "Relay"),
                    "False", "", "25", "None", "", "", "False", "False", "False", "5");
            }
            m_dataSets[a_file[0]] = dataSet;
        }

        private void Save(string a_name)
        {
            string path = m_dataPath + a_name + ".xml";
            m_dataSets[a_name].WriteXml(path);
            m_fileTimes[a_name] = File.GetLastWriteTimeUtc(path);
        }

        /// <summary>
        /// A view over a copy of the table a_name, so that the caller may change the table while it walks the view.
        /// </summary>
        private DataView GetView(string a_name)
        {
            lock (m_lock)
            {
                return new DataView(m_dataSets[a_name].Tables[0].Copy());
            }
        }

        private void AddRow(string a_name, params object[] a_values)
        {
            lock (m_lock)
            {
                m_dataSets[a_name].Tables[0].Rows.Add(a_values);
                Save(a_name);
            }
        }

        private void DeleteRows(string a_name, string a_column, string a_value)
        {
            lock (m_lock)
            {
                foreach (DataRow row in m_dataSets[a_name].Tables[0].Select(a_column + " = '" + a_value.Replace("'", "''") + "'"))
                {
                    row.Delete();
                }
                m_dataSets[a_name].AcceptChanges();
                Save(a_name);
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// The settings row in a copy of the settings, which also hold the tables SMTP_Bindings and IMAP_Bindings.
        /// </summary>
        public DataRow GetSettings()
        {
            lock (m_lock)
            {
                return m_dataSets["Settings"].Copy().Tables["Settings"].Rows[0];
            }
        }

        /// <summary>
        /// Stores the settings that a_settings belongs to.
        /// </summary>
        public void UpdateSettings(DataRow a_settings)
        {
            lock (m_lock)
            {
                m_dataSets["Settings"] = a_settings.Table.DataSet.Copy();
                Save("Settings");
            }
        }

        #endregion

        #region Users

        /// <summary>
        /// The users of the domain a_domainName, or all with "ALL".
        /// </summary>
        public DataView GetUsers(string a_domainName)
        {
            DataView users = GetView("Users");
            if (a_domainName != "ALL")
                users.RowFilter = "DomainName = '" + a_domainName.Replace("'", "''") + "'";
            return users;
        }

        public bool UserExists(string a_userName)
        {
            lock (m_lock)
            {
                return m_dataSets["Users"].Tables[0].Select("UserName = '" + a_userName.Replace("'", "''") + "'").Length > 0;
            }
        }

        /// <summary>
        /// Adds a user and its mailbox folder with its Inbox.
        /// </summary>
        public void AddUser(string a_userID, string a_userName, string a_fullName, string a_password, string a_description,
                            string a_domainName, int a_mailboxSize, bool a_enabled, UserPermissions_enum a_permissions)
        {
            lock (m_lock)
            {
                if (UserExists(a_userName))
                    throw new Exception("User '" + a_userName + "' already exists.");

                AddRow("Users", a_userID, a_domainName, a_userName, a_password, a_fullName, a_description, a_mailboxSize, a_enabled, (long)a_permissions);
                CreateFolder("system", a_userName, "Inbox");
            }
        }

        /// <summary>
        /// Adds the address a_emailAddress to the user a_userName.
        /// </summary>
        public void AddUserAddress(string a_addressID, string a_userName, string a_emailAddress)
        {
            lock (m_lock)
            {
                DataRow user = m_dataSets["Users"].Tables[0].Select("UserName = '" + a_userName.Replace("'", "''") + "'").FirstOrDefault();
                if (user == null)
                    throw new Exception("User '" + a_userName + "' doesn't exist.");

                AddRow("UserAddresses", a_addressID, user["UserID"], a_emailAddress);
            }
        }

        /// <summary>
        /// Deletes a user with its addresses.
        /// </summary>
        public void DeleteUser(string a_userID)
        {
            lock (m_lock)
            {
                DeleteRows("UserAddresses", "UserID", a_userID);
                DeleteRows("Users", "UserID", a_userID);
            }
        }

        /// <summary>
        /// Adds a mailbox named by its guid with the address guid@IVMailServer.local for each Atlas user that has none,
        /// leaving out the empty guid and the system users.
        /// </summary>
        public void AddAllAtlasUsers(ICollection a_users)
        {
            foreach (ATUserSerial user in a_users.OfType<ATUserSerial>())
            {
                ATGuid guid = user.ObjectGuid;
                if (guid.IsEmptyGuid || guid == ATServices.UserXSExternalSystemAccessGuid || guid == ATServices.UserXSAtlasAdminGuid || UserExists(guid.ToString()))
                    continue;

                AddUser(Guid.NewGuid().ToString(), guid.ToString(), user.FirstName + " " + user.LastName, "internal", user.Description,
                        "IVMailServer.local", 20480, true, UserPermissions_enum.All);
                AddUserAddress(Guid.NewGuid().ToString(), guid.ToString(), guid + "@IVMailServer.local");
            }
        }

        /// <summary>
        /// Deletes every user that is named by an Atlas user's guid.
        /// </summary>
        public void DeleteAllAtlasUsers()
        {
            Guid guid;
            foreach (DataRowView user in GetUsers("ALL"))
            {
                if (Guid.TryParse(user["UserName"].ToString(), out guid))
                    DeleteUser(user["UserID"].ToString());
            }
        }

        /// <summary>
        /// Creates the folder a_folder in the mailbox of a_userName and returns its path.
        /// </summary>
        public string CreateFolder(string a_accessingUser, string a_userName, string a_folder)
        {
            string path = Path.Combine(m_mailStorePath, "Mailboxes", a_userName, Core.Encode_IMAP_UTF7_String(a_folder));
            System.IO.Directory.CreateDirectory(path);
            return path;
        }

        #endregion

        #region Routes, security entries and global rules

        public DataView GetRoutes()
        {
            return GetView("Routing");
        }

        public void AddRoute(string a_routeID, long a_cost, bool a_enabled, string a_description, string a_pattern, RouteAction_enum a_action, byte[] a_actionData)
        {
            AddRow("Routing", a_routeID, a_cost, a_enabled, a_description, a_pattern, (long)a_action, a_actionData);
        }

        public void DeleteRoute(string a_routeID)
        {
            DeleteRows("Routing", "RouteID", a_routeID);
        }

        public DataView GetSecurityList()
        {
            return GetView("Security");
        }

        public void AddSecurityEntry(string a_securityID, string a_description, string a_service, string a_type, string a_action, string a_content, long a_startIP, long a_endIP)
        {
            AddRow("Security", a_securityID, true, a_description, a_service, a_type, a_action, a_content, a_startIP, a_endIP);
        }

        public void DeleteSecurityEntry(string a_securityID)
        {
            DeleteRows("Security", "SecurityID", a_securityID);
        }

        public DataView GetGlobalMessageRules()
        {
            return GetView("GlobalMessageRules");
        }

        public void DeleteGlobalMessageRule(string a_ruleID)
        {
            DeleteRows("GlobalMessageRules", "RuleID", a_ruleID);
        }

        #endregion
    }
}
