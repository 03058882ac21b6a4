/*
 * Reads and writes the Template row of the subject named by the token's SubjectId, and passes a
 * finished template to ServerDal. InitTemplate and UpdateContext copy scan parameters from a
 * Parameter model into that row, together with the layout JSON (Context). After a successful
 * UpdateContext, the JSON is parsed into a Paper and flattened by GetObjAndSubSet into an
 * objective table, a subjective table and a shadow-range string. These go with the reread row to
 * server.SaveTemplate. SaveImg edits one slot of the ';'-separated Image column, and GetTemplate
 * and UpdateTemplate work on any template id.
 */
using Newtonsoft.Json;
using Scan.Data;
using Scan.Core;
using Scan.Core.Control;
using Scan.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Scan.DataAccess
{
    public class TemplateDal : TokenBase
    {
        /// <summary>
        /// Built in the constructor from the same token; UpdateContext uses it after each
        /// successful write.
        /// </summary>
        private readonly ServerDal server;
        public TemplateDal(Token token)
            : base(token)
        {
            this.server = new ServerDal(token);
        }

        /// <summary>
        /// Overwrites the subject's row with the model's name, count, size and context, the
        /// parameter values and the image string. Returns the changed-row count, or 0 when the
        /// scalar comes back null.
        /// </summary>
        public int InitTemplate(Template model, Parameter parameter, string image)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update Template set ");
            strSql.Append("Name=@Name,");
            strSql.Append("Count=@Count,");
            strSql.Append("Size=@Size,");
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
            strSql.Append("Context=@Context,");
            strSql.Append("Image=@image");
            // changes() reports the rows this update wrote: 1 when the subject's row exists.
            strSql.Append(" WHERE id=@id;SELECT changes();");

            ParameterCollection prams = new ParameterCollection();
            prams.Add("@id", currentToken.SubjectId);
            prams.Add("@Name", model.Name);
            prams.Add("@Count",model.Count);
            prams.Add("@Size", model.Size);
            prams.Add("@Context", model.Context);
            prams.Add("@BoardWidthOffset", parameter.BoardWidthOffset);
            prams.Add("@BoardHeightOffset", parameter.BoardHeightOffset);
            prams.Add("@PointLocateMinGray", parameter.PointLocateMinGray);
            prams.Add("@PointSearchMinSquareRatio", parameter.PointSearchMinSquareRatio);
            prams.Add("@PointSearchMaxSquareRatio", parameter.PointSearchMaxSquareRatio);
            prams.Add("@PicLocateMinGray", parameter.PicLocateMinGray);
            prams.Add("@PicLocateMinMatch", parameter.PicLocateMinMatch);
            prams.Add("@RegThresholdValue", parameter.RegThresholdValue);
            prams.Add("@RegRatio", parameter.RegRatio);
            prams.Add("@SingleMaxDiff", parameter.SingleMaxDiff);
            prams.Add("@MultiMaxDiff", parameter.MultiMaxDiff);
            prams.Add("@PaperSizeZoomRatio", parameter.PaperSizeZoomRatio);
            // Stored as given. SaveImg later treats this value as a ';'-separated list of slots.
            prams.Add("@image", image);

            object result = db.ExecuteScalar(strSql.ToString(), prams);
            if (result == null)
            {
                return 0;
            }
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Writes parameters, counts and context first. Only if that write reports a change does it
        /// build the Paper-derived tables and call the server, so a row that does not exist is
        /// never sent.
        /// </summary>
        public bool UpdateContext(string context, Parameter para,int objCnt,int subCnt)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("UPDATE Template SET ");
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
            strSql.Append("objCnt=@objCnt,");
            strSql.Append("subCnt=@subCnt,");
            strSql.Append("Context=@Context WHERE id=@id");
            ParameterCollection prams = new ParameterCollection();
            prams.Add("@BoardWidthOffset", para.BoardWidthOffset);
            prams.Add("@BoardHeightOffset", para.BoardHeightOffset);
            prams.Add("@PointLocateMinGray", para.PointLocateMinGray);
            prams.Add("@PointSearchMinSquareRatio", para.PointSearchMinSquareRatio);
            prams.Add("@PointSearchMaxSquareRatio", para.PointSearchMaxSquareRatio);
            prams.Add("@PicLocateMinGray", para.PicLocateMinGray);
            prams.Add("@PicLocateMinMatch", para.PicLocateMinMatch);
            prams.Add("@RegThresholdValue", para.RegThresholdValue);
            prams.Add("@RegRatio", para.RegRatio);
            prams.Add("@SingleMaxDiff", para.SingleMaxDiff);
            prams.Add("@MultiMaxDiff", para.MultiMaxDiff);
            prams.Add("@PaperSizeZoomRatio", para.PaperSizeZoomRatio);
            prams.Add("@Context", context);
            prams.Add("@objCnt", objCnt);
            prams.Add("@subCnt", subCnt);
            prams.Add("@id", currentToken.SubjectId);

            bool success = db.ExecuteNonQuery(strSql.ToString(), prams) > 0;
            if (success)
            {
                // The row has already been written at this point, so a context that fails to
                // deserialize throws after the new values are stored and before the server call.
                Paper paper = JsonConvert.DeserializeObject<Paper>(context);
                DataTable oset;
                DataTable sset;
                string shadow;
                GetObjAndSubSet(paper, out oset, out sset, out shadow);
                // Reread after the update so SaveTemplate receives the values just written, not
                // the ones that were there before.
                DataTable template = this.db.ExecuteDataTable("SELECT * FROM Template WHERE Id='" + this.currentToken.SubjectId.ToString() + "'");

                this.server.SaveTemplate(paper, template, oset, sset, shadow);
            }
            return success;
        }

        public Template GetModel()
        {
            return db.SingleOrDefault<Template>("SELECT * FROM Template WHERE id='" + currentToken.SubjectId.ToString() + "'");
        }

        public Parameter GetTemplateParameter()
        {
            // Reads the per-template copy of the parameters from the subject's Template row.
            // Unlike ParameterDal.GetParameter, it does not select MaxPaperCount, Dpi or
            // ColorSetting.
            String sql = "select Id,BoardWidthOffset,BoardHeightOffset,PointLocateMinGray,PointSearchMinSquareRatio,PointSearchMaxSquareRatio,PicLocateMinGray,PicLocateMinMatch,RegThresholdValue,RegRatio,SingleMaxDiff,MultiMaxDiff,PaperSizeZoomRatio,autoStudentInfo FROM Template WHERE id='" + currentToken.SubjectId.ToString() + "';";
            return db.SingleOrDefault<Parameter>(sql);
        }

        private void GetObjAndSubSet(Paper paper, out DataTable oset, out DataTable sset, out String shadow)
        {
            // The result is "A" only when paper.Count is exactly 1 and at least one page has IsAB
            // set. Otherwise it stays "B", which also covers a Count of 0. The later checks
            // reassign this value.
            String ab = "B";
            if (paper.Count == 1 && paper.Pages.Values.Count(x => x.IsAB) == 0)
                ab = "B";
            if (paper.Count == 1 && paper.Pages.Values.Count(x => x.IsAB) > 0)
                ab = "A";
            if (paper.Count > 1)
                ab = "B";


            // The four columns are, in order: question index, side label, a 1/0 flag, and the keys
            // of the linked choose question.
            oset = new DataTable();
            oset.Columns.Add("题号");
            oset.Columns.Add("AB卷");
            oset.Columns.Add("是否选做");
            oset.Columns.Add("选做题号");
            Dictionary<int, Question> aObj = paper.AllObjectiveQuestion("A");
            Dictionary<int, Question> aChooseObj = paper.AllChooseQuestion("A");
            // When ab is "A", both lookups read the A side, so the second loop repeats the A
            // questions under the "B" label.
            Dictionary<int, Question> bObj = paper.AllObjectiveQuestion(ab);
            Dictionary<int, Question> bChooseObj = paper.AllChooseQuestion(ab);
            foreach (Question item in aObj.Values)
            {
                DataRow row = oset.NewRow();
                row["题号"] = item.Index;
                row["AB卷"] = "A";
                // The flag is 1 for any nonzero ChooseIndex, but only a positive one triggers the
                // lookup below. A negative value therefore yields 1 with an empty fourth column.
                row["是否选做"] = item.ChooseIndex != 0 ? 1 : 0;
                row["选做题号"] = "";
                if (item.ChooseIndex > 0)
                {
                    // The choose question whose Index equals ChooseIndex supplies the value, and
                    // only the first match counts. For example, ChooseIndex 3 matching a question
                    // whose Rect keys are 21 and 22 gives "21|22".
                    Question[] cQuestions = aChooseObj.Values.Where(x => x.Index == item.ChooseIndex).ToArray();
                    if (cQuestions.Length > 0)
                    {
                        Question cQuestion = cQuestions[0];
                        row["选做题号"] = string.Join("|", cQuestion.Rect.Keys.ToArray());
                    }
                }
                oset.Rows.Add(row);
            }
            foreach (Question item in bObj.Values)
            {
                DataRow row = oset.NewRow();
                row["题号"] = item.Index;
                // Labelled "B" whatever ab is.
                row["AB卷"] = "B";
                row["是否选做"] = item.ChooseIndex != 0 ? 1 : 0;
                row["选做题号"] = "";
                if (item.ChooseIndex > 0)
                {
                    Question[] cQuestions = bChooseObj.Values.Where(x => x.Index == item.ChooseIndex).ToArray();
                    if (cQuestions.Length > 0)
                    {
                        Question cQuestion = cQuestions[0];
                        row["选做题号"] = string.Join("|", cQuestion.Rect.Keys.ToArray());
                    }
                }
                oset.Rows.Add(row);
            }


            // Only A-side subjective questions are listed. The first column holds the question's
            // Name rather than its Index, and the fifth holds its rectangles.
            sset = new DataTable();
            sset.Columns.Add("题号");
            sset.Columns.Add("AB卷");
            sset.Columns.Add("是否选做");
            sset.Columns.Add("选做题题号");
            sset.Columns.Add("范围");

            foreach (Question item in paper.AllSubjectQuestion("A").Values)
            {
                DataRow row = sset.NewRow();
                row["题号"] = item.Name;
                row["AB卷"] = "A";
                row["是否选做"] = item.ChooseIndex != 0 ? 1 : 0;
                row["选做题题号"] = "";
                String[] strRect = new String[item.Rect.Count];
                // The i-th rectangle in ascending key order becomes "page-x-y-width-height", with
                // negative X or Y raised to 0 and width and height left as they are. For example,
                // page 1, X -4, Y 10, W 200, H 50 gives "1-0-10-200-50". The pieces are joined by
                // ",".
                for (int i = 0; i < strRect.Length; i++)
                {
                    var kv = item.Rect.OrderBy(x => x.Key).ElementAt(i);
                    Graph graph = kv.Value;
                    strRect[i] = graph.Property.PageIndex + "-" + (graph.Rectangle.X < 0 ? 0 : graph.Rectangle.X) + "-" + (graph.Rectangle.Y < 0 ? 0 : graph.Rectangle.Y) + "-" + (graph.Rectangle.Width) + "-" + (graph.Rectangle.Height);
                }
                row["范围"] = string.Join(",", strRect);
                if (item.ChooseIndex > 0)
                {
                    // Looks up the choose question among the A-side choose questions, the same way
                    // the objective rows do.
                    Question[] cQuestions = aChooseObj.Values.Where(x => x.Index == item.ChooseIndex).ToArray();
                    if (cQuestions.Length > 0)
                    {
                        Question cQuestion = cQuestions[0];
                        row["选做题题号"] = string.Join("|", cQuestion.Rect.Keys.ToArray());
                    }
                }
                sset.Rows.Add(row);
            }
            // Shadow graphs are collected only from pages whose Name starts with "A", in the same
            // clamped five-part format as the subjective ranges.
            var pages = paper.Pages.Values.Where(x => x.Name.StartsWith("A")).ToArray();
            List<string> strShadows = new List<string>();
            foreach (var page in pages)
            {
                IEnumerable<string> shadows = page.Graphs.GetGraphsByType("Shadow").Select(x => string.Format("{0}-{1}-{2}-{3}-{4}", x.Property.PageIndex, Math.Max(0, x.Rectangle.X), Math.Max(0, x.Rectangle.Y), x.Rectangle.Width, x.Rectangle.Height));
                strShadows.AddRange(shadows);
            }
            shadow = String.Join(",", strShadows);
        }

        /// <summary>
        /// 返回带有默认选项的科目信息
        /// </summary>
        public DataTable SubjectInfoWithDefault()
        {
            // Adds a placeholder row at position 0 with Id 0, ahead of every fetched template. It
            // exists only in the returned table and is not stored.
            DataTable result = db.ExecuteDataTable("select Id,Name from Template");
            DataRow row = result.NewRow();
            row["Name"] = "-请选择-";
            row["Id"] = 0;
            result.Rows.InsertAt(row, 0);
            return result;
        }

        /// <summary>
        /// 保存模板图片信息
        /// </summary>
        /// <param name="index">图片索引</param>
        /// <param name="json">JSON</param>
        public int SaveImg(int index, string json)
        {
            // A null Image becomes "" through ??, and an empty value returns 0 without writing
            // anything.
            string images = (this.db.ExecuteScalar("SELECT Image FROM Template WHERE id='" + this.currentToken.SubjectId.ToString() + "'") ?? "").ToString();
            if (string.IsNullOrEmpty(images))
            {
                return 0;
            }

            // Replaces one slot and rejoins. For example, "a;b;c" with index 1 and json "x"
            // becomes "a;x;c". An index outside the slots throws, and a json containing ';'
            // becomes several slots on the next split.
            string[] buffer = images.Split(new char[] { ';' });
            buffer[index] = json;
            images = string.Join(";", buffer);
            ParameterCollection prams = new ParameterCollection();
            prams.Add("@image", images);
            // Returns the executor's affected-row count.
            return this.db.ExecuteNonQuery("UPDATE Template SET Image=@image WHERE id='" + this.currentToken.SubjectId.ToString() + "'", prams);
        }

        public DataTable GetTemplate(Int32 id)
        {
            // Unlike the other queries here, this one takes the id from its argument, not from the
            // token.
            return db.ExecuteDataTable("SELECT * FROM Template WHERE Id='" + id.ToString() + "'");
        }

        /// <summary>
        /// Rewrites the template row for the given id from the first row of data, copying every
        /// column except id and Path; the row's own Path is kept.
        /// </summary>
        public Int32 UpdateTemplate(Int32 id, DataTable data)
        {
            // The format takes values as {0} and column names as {1}; REPLACE deletes any row with
            // this Id and inserts a new one, so Path is read back from the old row.
            String sqlFormat = "REPLACE INTO Template({1}) VALUES ({0})";
            // This changes the caller's DataTable, and Remove throws when no column has that name.
            data.Columns.Remove("id");
            // Only the first row is used, so a table with no rows fails here.
            DataRow row = data.Rows[0];
            List<String> cols = new List<String> { "Id", "Path" };
            // The subquery reads Path from the row that REPLACE is about to delete. If no row has
            // this id, Path becomes NULL.
            List<String> values = new List<String> { id.ToString(), "(SELECT Path FROM Template WHERE Id=@id)" };
            ParameterCollection prams = new ParameterCollection();
            prams.Add("@id", id);
            int paramIndex = 0;
            foreach (DataColumn col in data.Columns)
            {
                if (col.ColumnName == "Path")
                    continue;
                cols.Add(col.ColumnName);
                // Parameters are numbered @p0, @p1 and so on in column order. Any Path column in
                // the data was skipped above, so its value is ignored.
                string paramName = "@p" + paramIndex++;
                values.Add(paramName);
                // Every value is sent as a string, and a null cell becomes "".
                prams.Add(paramName, (row[col.ColumnName] ?? "").ToString());
            }
            // For example, with columns Name and Count and id 5, this gives "REPLACE INTO
            // Template(Id,Path,Name,Count) VALUES (5,(SELECT Path FROM Template WHERE
            // Id=@id),@p0,@p1)".
            string sql = String.Format(sqlFormat, String.Join(",", values.ToArray()), String.Join(",", cols.ToArray()));
            return db.ExecuteNonQuery(sql, prams);
        }
    }
}
