// Stand-in for the Atlas server's data access (CALBEREL.Atlas.Data): SQL Server connections built from
// the connection strings that the host sets.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace CALBEREL.Atlas.Data
{
    /// <summary>
    /// The server's databases.
    /// </summary>
    public static class ATDataServices
    {
        /// <summary>
        /// Connection strings by database name; the host sets them.
        /// </summary>
        public static readonly Dictionary<string, string> ConnectionStrings = new Dictionary<string, string>();

        public static ATDataConnection GetDBConnection(string a_name)
        {
            string connectionString;
            ConnectionStrings.TryGetValue(a_name, out connectionString);
            return new ATDataConnection(connectionString);
        }
    }

    /// <summary>
    /// A connection to one database.
    /// </summary>
    public class ATDataConnection
    {
        private readonly SqlConnection m_sqlConnection;

        public ATDataConnection(string a_connectionString)
        {
            m_sqlConnection = new SqlConnection(a_connectionString);
        }

        public SqlConnection SqlConnection
        {
            get { return m_sqlConnection; }
        }

        /// <summary>
        /// Opens the connection until the returned object is disposed.
        /// </summary>
        public IDisposable StartDataAccess(bool a_readOnly)
        {
            m_sqlConnection.Open();
            return m_sqlConnection;
        }
    }
}
