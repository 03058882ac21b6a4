using System.Data;

namespace Scan.Data
{
    /// <summary>
    /// Runs SQL against one database. A statement text may hold several statements, which run in
    /// order.
    /// </summary>
    public interface IExecuteable
    {
        DataTable ExecuteDataTable(string sql);

        object ExecuteScalar(string sql);

        object ExecuteScalar(string sql, ParameterCollection parameters);

        int ExecuteNonQuery(string sql);

        int ExecuteNonQuery(string sql, ParameterCollection parameters);

        /// <summary>
        /// The same as ExecuteNonQuery, serialised between threads.
        /// </summary>
        int ExecuteNonQuerySync(string sql);

        /// <summary>
        /// Maps the first row into a new T, each column into the property of that name in any
        /// case; no row gives default(T).
        /// </summary>
        T SingleOrDefault<T>(string sql) where T : new();

        bool TableExist(string name);
    }
}
