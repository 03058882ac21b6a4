/*
 * Returns the project record as a DataTable: whatever single row SQLite yields first from Project.
 */
using Scan.Data;
using System.Data;
using Scan.Model;

namespace Scan.DataAccess
{
    public class ProjectDal : TokenBase
    {
        public ProjectDal(Token token) : base(token) { }

        public DataTable GetCurrentProject()
        {
            return db.ExecuteDataTable("SELECT * FROM Project LIMIT 1");
        }
    }
}
