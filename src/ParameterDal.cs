/*
 * Reads and writes the global scan parameters in the Parameter table, using the SQLite executor
 * that TokenBase builds from the token's connection string. GetParameter maps the listed columns
 * onto a Parameter model, and Update writes every column except Id back from one. Neither method
 * filters by subject, unlike the Template queries in TemplateDal that key on the token's
 * SubjectId.
 */
using System;
using System.Linq;
using System.Text;
using Scan.Data;
using System.Data.Common;
using Scan.Model;

namespace Scan.DataAccess
{
    public class ParameterDal : TokenBase
    {
        public ParameterDal(Token token) : base(token) { }

        public Parameter GetParameter()
        {
            // Id is read here but never written by Update. MaxPaperCount, Dpi and ColorSetting
            // appear only in this table's queries; TemplateDal.GetTemplateParameter does not
            // select them from Template.
            String sql = "SELECT Id,BoardWidthOffset,BoardHeightOffset,PointLocateMinGray,PointSearchMinSquareRatio,PointSearchMaxSquareRatio,PicLocateMinGray,PicLocateMinMatch,RegThresholdValue,RegRatio,SingleMaxDiff,MultiMaxDiff,PaperSizeZoomRatio,MaxPaperCount,Dpi,ColorSetting,autoStudentInfo FROM Parameter ";
            return db.SingleOrDefault<Parameter>(sql);
        }

        public bool Update(Parameter model)
        {
            StringBuilder strSql = new StringBuilder();
            // The statement never gets a WHERE clause, so every row in Parameter receives these
            // values.
            strSql.Append("UPDATE Parameter SET ");
            strSql.Append("BoardWidthOffset=@BoardWidthOffset,");
            strSql.Append("BoardHeightOffset=@BoardHeightOffset,");
            strSql.Append("PointLocateMinGray=@PointLocateMinGray,");
            strSql.Append("PointSearchMinSquareRatio=@PointSearchMinSquareRatio,");
            strSql.Append("PointSearchMaxSquareRatio=@PointSearchMaxSquareRatio,");
            strSql.Append("PicLocateMinGray=@PicLocateMinGray,");
            strSql.Append("PicLocateMinMatch=@PicLocateMinMatch,");
            strSql.Append("RegThresholdValue=@RegThresholdValue,");
            strSql.Append("RegRatio=@RegRatio,");
            strSql.Append("SingleMaxDiff=@SingleMaxDiff,");
            strSql.Append("MultiMaxDiff=@MultiMaxDiff,");
            strSql.Append("PaperSizeZoomRatio=@PaperSizeZoomRatio,");
            strSql.Append("MaxPaperCount=@MaxPaperCount,");
            strSql.Append("Dpi=@Dpi,");
            strSql.Append("ColorSetting=@ColorSetting,");
            strSql.Append("autoStudentInfo=@autoStudentInfo");

            // Each placeholder appended above needs an entry here with exactly the same name. The
            // lowercase autoStudentInfo column is bound from the model's AutoStudentInfo property.
            ParameterCollection prams = new ParameterCollection();
            prams.Add("@BoardWidthOffset", model.BoardWidthOffset);
            prams.Add("@BoardHeightOffset", model.BoardHeightOffset);
            prams.Add("@PointLocateMinGray", model.PointLocateMinGray);
            prams.Add("@PointSearchMinSquareRatio", model.PointSearchMinSquareRatio);
            prams.Add("@PointSearchMaxSquareRatio", model.PointSearchMaxSquareRatio);
            prams.Add("@PicLocateMinGray", model.PicLocateMinGray);
            prams.Add("@PicLocateMinMatch", model.PicLocateMinMatch);
            prams.Add("@RegThresholdValue", model.RegThresholdValue);
            prams.Add("@RegRatio", model.RegRatio);
            prams.Add("@SingleMaxDiff", model.SingleMaxDiff);
            prams.Add("@MultiMaxDiff", model.MultiMaxDiff);
            prams.Add("@PaperSizeZoomRatio", model.PaperSizeZoomRatio);
            prams.Add("@MaxPaperCount", model.MaxPaperCount);
            prams.Add("@Dpi", model.Dpi);
            prams.Add("@ColorSetting", model.ColorSetting);
            prams.Add("@autoStudentInfo", model.AutoStudentInfo);
            // Returns true when the executor reports more than zero affected rows, and false when
            // the table is empty.
            return db.ExecuteNonQuery(strSql.ToString(), prams) > 0;
        }
    }
}
