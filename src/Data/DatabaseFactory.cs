using System;

namespace Scan.Data
{
    public static class DatabaseFactory
    {
        /// <summary>
        /// Creates the database object for a provider name; only System.Data.SQLite is known.
        /// </summary>
        public static IExecuteable CreateInstance(string connectionString, string providerName)
        {
            if (providerName == "System.Data.SQLite")
            {
                return new SQLiteDatabase(connectionString);
            }
            throw new NotSupportedException(providerName);
        }
    }
}
