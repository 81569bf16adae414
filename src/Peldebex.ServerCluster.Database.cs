/*
 * Opens SQLite connections from connection strings named in the application config. NewAccess
 * returns an Access that is already open, and Dispose closes that connection.
 */
using Mono.Data.Sqlite;
using System;
using System.Configuration;

namespace PELDEBEX.ServerCluster.Database
{
    public class Access : IDisposable
    {
        public SqliteConnection Connection { get; private set; }

        public static Access NewAccess(string name)
        {
            // If the name is not in the config, ConnectionStrings[name] is null and this line
            // throws NullReferenceException.
            Access access = new Access { Connection = new SqliteConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString) };
            access.Connection.Open();
            return access;
        }

        public void Dispose() { Connection.Close(); }
    }
}
