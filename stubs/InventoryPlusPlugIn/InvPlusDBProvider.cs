/*
 * Stand-in for the host program's database helper base. A plug-in's helper names the SQLite
 * connection string; GetNewConnection hands out a new, unopened connection to that file through
 * System.Data.SQLite.
 */
using System.Data;
using System.Data.SQLite;

namespace InventoryPlusPlugIn
{
    public static class InvPlusDBProvider
    {
        public abstract class DBHelperInvPlus
        {
            /// <summary>For example "Data Source=shop.db;Version=3;".</summary>
            public abstract string ConnectionString { get; }

            /// <summary>Path of the company's SQLite database file.</summary>
            public string DBCompanyNamePath { get; set; }

            public IDbConnection GetNewConnection()
            {
                return new SQLiteConnection(ConnectionString);
            }
        }
    }
}
