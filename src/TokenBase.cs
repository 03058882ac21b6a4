/*
 * Base for the data-access classes. From one Token it keeps the token, an SQLite executor on the
 * token's connection string, and two table names built from SubjectId.
 */
using Scan.Data;
using Scan.Model;

namespace Scan.DataAccess
{
    public class TokenBase
    {
        protected readonly Token currentToken;
        protected readonly IExecuteable db;
        protected readonly string tableEnter;
        protected readonly string tableAnswer;

        protected TokenBase(Token token)
        {
            this.currentToken = token;
            this.db = DatabaseFactory.CreateInstance(token.ConnectionString, "System.Data.SQLite");
            // For SubjectId 7, the names are "T_7" and "Answer_7".
            this.tableEnter = string.Format("T_{0}", this.currentToken.SubjectId);
            this.tableAnswer = string.Format("Answer_{0}", this.currentToken.SubjectId);
        }
    }
}
