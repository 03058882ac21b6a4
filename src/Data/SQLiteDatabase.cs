/*
 * Implements IExecuteable on System.Data.SQLite by sending every call through Execute, which opens
 * a new connection, binds any named parameters, runs a callback and then disposes the command and
 * connection. The overloads without parameters pass null, so nothing is bound. SingleOrDefault
 * reads the whole result into a table and maps only its first row into a model by reflection.
 * TableExist looks the name up in sqlite_master. Only ExecuteNonQuerySync takes a lock; the other
 * calls can run at the same time on separate connections.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Reflection;

namespace Scan.Data
{
    /// <summary>
    /// IExecuteable over System.Data.SQLite; each call opens and closes its own connection.
    /// </summary>
    public class SQLiteDatabase : IExecuteable
    {
        /// <summary>
        /// This field is static, so one lock covers every instance and every database file in the
        /// process.
        /// </summary>
        private static readonly object syncRoot = new object();
        private readonly string connectionString;

        public SQLiteDatabase(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// The callback runs while the connection is still open, so a result must not need the
        /// connection afterwards. ExecuteDataTable therefore returns a filled DataTable rather than
        /// a reader.
        /// </summary>
        private T Execute<T>(string sql, ParameterCollection parameters, Func<SQLiteCommand, T> run)
        {
            using (var conn = new SQLiteConnection(connectionString))
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                conn.Open();
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        cmd.Parameters.Add(new SQLiteParameter(parameter.Key, parameter.Value));
                    }
                }
                return run(cmd);
            }
        }

        public DataTable ExecuteDataTable(string sql)
        {
            return Execute(sql, null, cmd =>
            {
                var table = new DataTable();
                using (var adapter = new SQLiteDataAdapter(cmd))
                {
                    adapter.Fill(table);
                }
                return table;
            });
        }

        public object ExecuteScalar(string sql)
        {
            return ExecuteScalar(sql, null);
        }

        public object ExecuteScalar(string sql, ParameterCollection parameters)
        {
            return Execute(sql, parameters, cmd => cmd.ExecuteScalar());
        }

        public int ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(sql, null);
        }

        public int ExecuteNonQuery(string sql, ParameterCollection parameters)
        {
            return Execute(sql, parameters, cmd => cmd.ExecuteNonQuery());
        }

        public int ExecuteNonQuerySync(string sql)
        {
            lock (syncRoot)
            {
                return ExecuteNonQuery(sql);
            }
        }

        public T SingleOrDefault<T>(string sql) where T : new()
        {
            DataTable table = ExecuteDataTable(sql);
            if (table.Rows.Count == 0)
            {
                return default(T);
            }
            var model = new T();
            foreach (DataColumn col in table.Columns)
            {
                // The property is matched in any case. For example, a column named examcode fills
                // a property named ExamCode.
                PropertyInfo property = typeof(T).GetProperty(col.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                object value = table.Rows[0][col];
                // Columns without a property, and NULL values, leave the property as it is.
                if (property != null && value != DBNull.Value)
                {
                    // ChangeType turns SQLite's Int64, Double or string values into the property's
                    // type, for example Int64 3 into an int Id of 3. A value that can't be
                    // converted throws.
                    property.SetValue(model, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                }
            }
            return model;
        }

        public bool TableExist(string name)
        {
            var parameters = new ParameterCollection();
            parameters.Add("@name", name);
            // The table name is bound as a parameter, not pasted into the SQL. COUNT(*) comes back
            // as Int64, so it is converted before the comparison with zero.
            return Convert.ToInt32(ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@name", parameters)) > 0;
        }
    }
}
