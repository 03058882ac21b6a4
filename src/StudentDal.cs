/*
 * Lists each school name in the student table once, because GROUP BY merges duplicates, and
 * converts every value to its string form.
 */
using System.Linq;
using Scan.Data;
using System.Data;
using Scan.Model;

namespace Scan.DataAccess
{
    public class StudentDal : TokenBase
    {
        public StudentDal(Token token) : base(token) { }

        public string[] GetSchools()
        {
            DataTable data = db.ExecuteDataTable("SELECT school FROM student GROUP BY school");
            return (from DataRow row in data.Rows
                    select row["school"].ToString()).ToArray();
        }
    }
}
