/*
 * Reads and updates per-subject answer tables named T_ followed by a subject id, each row holding
 * one student's objective answers in obj_N columns plus Flag, IsChecked and CheckDate. The tables
 * that exist are matched to Template rows to build a subject picker. GetData builds the review
 * queue for the current subject, and Save writes the corrected answers back and marks the row as
 * checked. SetObjectValue fills a range of answer columns at once for a set of schools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Scan.Model;
using Scan.Core;
using Scan.Data;
namespace Scan.DataAccess
{
    public class CheckDal : TokenBase
    {
        private readonly TemplateDal templateDal;
        public CheckDal(Token token)
            : base(token)
        {
            this.templateDal = new TemplateDal(token);
        }

        public DataTable CurrentSubject()
        {
            string queryTables = "SELECT NAME FROM SQLITE_MASTER WHERE TYPE='table' AND NAME LIKE 'T\\_%'  escape '\\'";
            DataTable dt = db.ExecuteDataTable(queryTables);
            if (dt.Rows.Count <= 0)
            {
                return null;
            }
            // The seed is null, and null plus a string concatenates as an empty string, so tables
            // T_3 and T_7 give "3,7,". The part after the first underscore is taken as the id.
            string ids = dt.Rows.Cast<DataRow>().Aggregate<DataRow, string>(null, (current, row) => current + row[0].ToString().Split('_')[1] + ",");
            // The appended 0 closes the trailing comma, giving "3,7,0".
            DataTable dtTemplate = db.ExecuteDataTable("SELECT Id,Name FROM Template WHERE id in (" + ids + "0)");
            // Adds a placeholder row with Id 0 at the top, so the first entry selects no subject.
            DataRow newRow = dtTemplate.NewRow();
            newRow["Name"] = "-请选择-";
            newRow["Id"] = 0;
            dtTemplate.Rows.InsertAt(newRow, 0);
            return dtTemplate;
        }
        public Template CurrentTemplate()
        {
            return this.templateDal.GetModel();
        }
        /// <param name="noneWhere">没有填写项目时，不为空</param>
        public DataTable GetData(int checkFlag, Paper paper, string noneWhere = null)
        {
            // The table comes from the token's current subject, not from a parameter.
            string tableName = string.Format("T_{0}", currentToken.SubjectId);
            StringBuilder strSql = new StringBuilder();
            // Flag 4 returns every row with Flag>=0 in check order. Flag 3 returns only checked
            // rows, newest first.
            if (checkFlag == 4)
            {
                strSql.Append("SELECT * FROM " + tableName + " WHERE Flag>=0 ORDER BY CheckDate");
            }
            else if (checkFlag == 3)
            {
                strSql.Append("SELECT * FROM " + tableName + " WHERE Flag>=0 AND IsChecked=1 ORDER BY CheckDate DESC");
            }
            else if (checkFlag == 2)
            {
                var hashId = paper.AllObjectiveQuestion("A");
                StringBuilder sb = new StringBuilder();
                // A row matches when any question whose DanDuoXuan is 0 holds an answer that is
                // not exactly one character and is not '#'.
                foreach (var question in hashId.Values.Where(x => x.DanDuoXuan == 0))
                {
                    sb.Append(" (LENGTH([obj_" + question.Index + "])!=1 AND [obj_" + question.Index + "]!='#') OR ");
                }
                // The closing 1=2 ends the OR chain, so with no matching questions the condition
                // is false and no rows come back.
                sb.Append(" 1=2 ");
                strSql.Append("SELECT * FROM " + tableName + " WHERE Flag>=0 AND IsChecked=0 AND (" + sb + ") ORDER BY CheckDate");
            }
            else if (string.IsNullOrEmpty(noneWhere))
            {
                var hashId = paper.AllObjectiveQuestion("A");
                StringBuilder sb = new StringBuilder();
                foreach (var question in hashId.Values)
                {
                    // Any other flag with no noneWhere selects unchecked rows where some objective
                    // answer is '#'.
                    sb.Append(" ([obj_" + question.Index + "]='#') OR ");
                }
                sb.Append(" 1=2 ");
                strSql.Append("SELECT * FROM " + tableName + " WHERE Flag>=0 AND IsChecked=0 AND (" + sb + ") ORDER BY CheckDate");
            }
            else
            {
                strSql.Append("SELECT * FROM " + tableName + " WHERE Flag>=0 AND IsChecked=0 AND (" + noneWhere + ") ORDER BY CheckDate");
            }
            return db.ExecuteDataTable(strSql.ToString());
        }

        public DataTable GetStudent(int subjectId, int id)
        {
            string tableName = string.Format("T_{0}", subjectId);
            return db.ExecuteDataTable("SELECT * FROM " + tableName + " WHERE Id='" + id + "'");
        }
        /// <summary>
        /// 保存学生
        /// </summary>
        public bool Save(int id, DataTable result, int isChecked = 1)
        {
            string tableName = string.Format("T_{0}", currentToken.SubjectId);
            ParameterCollection parCollection = new ParameterCollection();
            int answerNo = 0;
            // Each result row adds one parameter, @answer0, @answer1 and so on, through the
            // captured counter. Indexes 3 and 5 give "obj_3=@answer0,obj_5=@answer1,".
            var objSql = result.Rows.Cast<DataRow>().Aggregate("", (current, row) =>
            {
                string parName = "@answer" + answerNo++;
                parCollection.Add(parName, row["Answer"].ToString());
                return current + "obj_" + row["Index"] + "=" + parName + ",";
            });
            StringBuilder strSql = new StringBuilder();
            strSql.Append("UPDATE " + tableName);
            strSql.Append(" SET ");
            strSql.Append(objSql);
            // The trailing comma from objSql is followed by IsChecked, so the SET list stays well
            // formed even when result is empty.
            strSql.Append(" IsChecked=@isChecked,");
            strSql.Append(" CheckDate=DATETIME ('now')");
            strSql.Append(" WHERE id=@id;");
            parCollection.Add("@id", id);
            parCollection.Add("@isChecked", isChecked);
            db.ExecuteNonQuery(strSql.ToString(), parCollection);
            // Returns true once ExecuteNonQuery returns, whatever the row count.
            return true;
        }

        public int SetObjectValue(string schools, int start, int end, string value)
        {
            List<string> lstSql = new List<string>();
            // Every column from obj_start through obj_end, both ends included, gets the same
            // @value.
            for (int i = start; i <= end; i++)
            {
                lstSql.Add("[obj_" + i + "]=@value");
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("UPDATE ");
            sb.Append(tableEnter);
            sb.Append(" SET ");
            sb.Append(string.Join(",", lstSql.ToArray()));
            sb.Append(" WHERE ");
            // schools is placed into the IN list as given, so it must already be a comma-separated
            // list.
            sb.Append(" School IN (" + schools + ") ");
            ParameterCollection parCollection = new ParameterCollection();
            // A null value is stored as an empty string.
            parCollection.Add("@value", value ?? "");
            return db.ExecuteNonQuery(sb.ToString(), parCollection);
        }
    }
}
