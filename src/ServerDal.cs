/*
 * Keeps a local SQLite scanning database in step with a remote JSON web service and with cloud
 * object storage. CreateDataBase builds the local schema, then LoadProject, LoadSubject and
 * LoadStudent pull tables through GetFromServer and write them locally; LoadStudent ends in
 * GetCurrentStudent, which needs a template row for the current subject from TemplateDal and
 * refills currentToken.Students, the set GetCheck filters against. Uploads start at
 * UploadToServerAuto, which splits one scan table into objective and subjective copies, posts them
 * through PostToServer and then marks the local rows as sent. LoadCheckData and LoadErrorData go
 * the other way, writing images into per-subject folders under the application directory and rows
 * into tableEnter. The static OSS client is shared by every instance.
 */
using Aliyun.OSS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Scan.Core;
using Scan.Core.Common;
using Scan.Data;
using Scan.Model;

namespace Scan.DataAccess
{
    /// <summary>
    /// Every request carries DataBaseName and ProjectId from the current token, and most also carry
    /// SubjectId. Local SQL goes through db, except in LoadStudent, which opens its own connection
    /// so that it can use a transaction.
    /// </summary>
    public class ServerDal : TokenBase
    {
        /// <summary>
        /// Static, so one client is shared by all ServerDal instances and tokens. GetOssClient
        /// creates it lazily from the first token that asks, and LoadCheckData and LoadErrorData
        /// overwrite it with a client built from their own token.
        /// </summary>
        static OssClient client;
        /// <summary>
        /// 给定Access Key ID和Access Key Secret来初始化OssClient
        /// 最好用缓存
        /// </summary>
        /// <returns>OssClient实例</returns>
        private OssClient GetOssClient()
        {
            // Once the field is set it is returned unchanged, even for a token with a different
            // endpoint or keys, unless a download method has replaced it in the meantime.
            if (client == null)
            {
                lock (new object())
                {
                    client = new OssClient(currentToken.Endpoint, currentToken.AccessKeyId,
                        currentToken.AccessKeySecret);
                }
            }
            return client;
        }

        public ServerDal(Token token) : base(token)
        {
        }

        /// <summary>
        /// 创建数据库
        /// </summary>
        /// <returns></returns>
        public bool CreateDataBase()
        {
            // The folder is created first because SQLiteConnection.CreateFile writes the file
            // directly and cannot create missing parent directories.
            var dbDir = Path.GetDirectoryName(currentToken.DbFullFile);
            if (!Directory.Exists(dbDir))
                Directory.CreateDirectory(dbDir);

            // An existing file at this path is replaced by an empty one, so every table is created
            // from scratch on each call.
            SQLiteConnection.CreateFile(currentToken.DbFullFile);
            var sbSqlProject = new StringBuilder();
            // Project.Id is not autoincrement: LoadProject writes the server's own project id into
            // it, and REPLACE keys on it.
            sbSqlProject.Append("CREATE TABLE Project (");

            sbSqlProject.Append("Id         INTEGER  PRIMARY KEY,");
            sbSqlProject.Append("Name       VARCHAR,");
            sbSqlProject.Append("CreateDate DATETIME DEFAULT (DATE('now') ),");
            sbSqlProject.Append("IsChecked  INT      DEFAULT (0),");
            sbSqlProject.Append("Path       VARCHAR,");
            sbSqlProject.Append("GradeName  VARCHAR,");
            sbSqlProject.Append("SavePath   VARCHAR");

            sbSqlProject.Append(");");

            var sbSqlStu = new StringBuilder();
            // ExamCode is UNIQUE, so the REPLACE INTO in LoadStudent overwrites a student with the
            // same exam code instead of adding a second row. LoadStudent rebuilds this same
            // definition when an older table lacks MySubjects.
            sbSqlStu.Append("CREATE TABLE Student (");
            sbSqlStu.Append("Id          INTEGER PRIMARY KEY AUTOINCREMENT,");
            sbSqlStu.Append("ExamCode    VARCHAR UNIQUE,");
            sbSqlStu.Append("StudentCode VARCHAR,");
            sbSqlStu.Append("Name        VARCHAR,");
            sbSqlStu.Append("School      VARCHAR,");
            sbSqlStu.Append("Grade       VARCHAR,");
            sbSqlStu.Append("ClassName   VARCHAR,");
            sbSqlStu.Append("Wenli       VARCHAR,");
            sbSqlStu.Append("RoomNo      VARCHAR,");
            sbSqlStu.Append("SeatNo      VARCHAR,");
            sbSqlStu.Append("MySubjects  VARCHAR");

            sbSqlStu.Append(");");

            var sbSqlTemplate = new StringBuilder();
            // Template.Id holds the server's subject id, which GetCurrentSubjectName and
            // GetCurrentStudent use to look up the current subject.
            sbSqlTemplate.Append("CREATE TABLE Template (");
            sbSqlTemplate.Append("Id                        INTEGER PRIMARY KEY,");
            sbSqlTemplate.Append("Name                      VARCHAR,");
            sbSqlTemplate.Append("SubjectType               VARCHAR,");
            sbSqlTemplate.Append("Count                     INT,");
            sbSqlTemplate.Append("Size                      INT,");
            sbSqlTemplate.Append("Context                   TEXT,");
            sbSqlTemplate.Append("Path                      TEXT,");
            sbSqlTemplate.Append("BoardWidthOffset          INT,");
            sbSqlTemplate.Append("BoardHeightOffset         INT,");
            sbSqlTemplate.Append("PointLocateMinGray        INT,");
            sbSqlTemplate.Append("PointSearchMinSquareRatio DECIMAL (10, 1),");
            sbSqlTemplate.Append("PointSearchMaxSquareRatio DECIMAL (10, 1),");
            sbSqlTemplate.Append("PicLocateMinGray          INT,");
            sbSqlTemplate.Append("PicLocateMinMatch         DECIMAL (10, 1),");
            sbSqlTemplate.Append("RegThresholdValue         INT,");
            sbSqlTemplate.Append("RegRatio                  DECIMAL (10, 2),");
            sbSqlTemplate.Append("SingleMaxDiff             INT,");
            sbSqlTemplate.Append("MultiMaxDiff              INT,");
            sbSqlTemplate.Append("PaperSizeZoomRatio        DECIMAL (10, 1),");
            sbSqlTemplate.Append("Image                     TEXT,");
            sbSqlTemplate.Append("objCnt                    INT,");
            sbSqlTemplate.Append("subCnt                    INT,");
            sbSqlTemplate.Append("autoStudentInfo           BOOLEAN");
            sbSqlTemplate.Append(");");

            var sbSqlParameter = new StringBuilder();
            // Parameter is seeded with a single row, Id 1. Dpi, ShowTwainUi, ColorSetting and
            // AutoStudentInfo are left out of the INSERT, so that row takes their DEFAULT values.
            sbSqlParameter.Append("CREATE TABLE Parameter (");
            sbSqlParameter.Append("Id                        INTEGER PRIMARY KEY AUTOINCREMENT,");
            sbSqlParameter.Append("BoardWidthOffset          INT,");
            sbSqlParameter.Append("BoardHeightOffset         INT,");
            sbSqlParameter.Append("PointLocateMinGray        INT,");
            sbSqlParameter.Append("PointSearchMinSquareRatio DECIMAL (10, 1),");
            sbSqlParameter.Append("PointSearchMaxSquareRatio DECIMAL (10, 1),");
            sbSqlParameter.Append("PicLocateMinGray          INT,");
            sbSqlParameter.Append("PicLocateMinMatch         DECIMAL (10, 1),");
            sbSqlParameter.Append("RegThresholdValue         INT,");
            sbSqlParameter.Append("RegRatio                  DECIMAL (10, 2),");
            sbSqlParameter.Append("SingleMaxDiff             INT,");
            sbSqlParameter.Append("MultiMaxDiff              INT,");
            sbSqlParameter.Append("PaperSizeZoomRatio        DECIMAL (10, 1),");
            sbSqlParameter.Append("MaxPaperCount             INTEGER,");
            sbSqlParameter.Append("Dpi                       INT             DEFAULT (150),");
            sbSqlParameter.Append("ShowTwainUi               BOOLEAN         DEFAULT TRUE,");
            sbSqlParameter.Append("ColorSetting              VARCHAR (20)    DEFAULT BlackAndWhite,");
            sbSqlParameter.Append("AutoStudentInfo           BOOLEAN         DEFAULT TRUE");
            sbSqlParameter.Append(");");
            sbSqlParameter.Append(
                "INSERT INTO Parameter (Id, BoardWidthOffset, BoardHeightOffset, PointLocateMinGray, PointSearchMinSquareRatio, PointSearchMaxSquareRatio, PicLocateMinGray, PicLocateMinMatch, RegThresholdValue, RegRatio, SingleMaxDiff, MultiMaxDiff, PaperSizeZoomRatio, MaxPaperCount) VALUES (1, 0, 0, 150, 0.5, 1.5, 150, 0.4, 180, 0.5, 30, 60, 0.5, 10);");


            // The four scripts are concatenated and run in one ExecuteNonQuery call; the
            // StringBuilder operands are turned into text by string concatenation. The method has
            // no false path, so it returns true once that call returns.
            db.ExecuteNonQuery(sbSqlProject.ToString() + sbSqlStu + sbSqlTemplate + sbSqlParameter);
            return true;
        }


        /// <summary>
        /// 数据表是否创建完成
        /// </summary>
        public bool DataBaseCreated
        {
            get
            {
                // Only checks that the file exists, not that its tables do; an empty file left by
                // a failed CreateDataBase still counts as created.
                return File.Exists(currentToken.DbFullFile);
            }
        }

        /// <summary>
        /// 下载服务器上的项目信息
        /// </summary>
        /// <returns></returns>
        public bool LoadProject()
        {
            // GetFromServer serializes this anonymous object to JSON and sends it as the json
            // query parameter.
            var param = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
            };
            // GetFromServer returns default(T) when the response body is empty or the literal text
            // null.
            var dt = GetFromServer<DataTable>("Project", param);

            foreach (DataRow row in dt.Rows)
            {
                var id = row["Id"].ToString();
                var name = row["Name"].ToString();
                var grade = row["grade"].ToString();
                // The server's crtDate is normalised to the sortable "s" pattern,
                // yyyy-MM-ddTHH:mm:ss, before being stored as text.
                var date = Convert.ToDateTime(row["crtDate"]).ToString("s");
                var pPath = row["xmpath"].ToString();

                var para = new ParameterCollection();
                para.Add("@id", id);
                para.Add("@name", name);
                para.Add("@grade", grade);
                para.Add("@cd", date);
                para.Add("@savePath", pPath);
                // REPLACE keys on the primary key Id, so reloading a project overwrites its row,
                // and rows of other projects already in the table stay.
                db.ExecuteNonQuery("REPLACE INTO Project(Id,Name,CreateDate,GradeName,SavePath) VALUES (@id,@name,@cd,@grade,@savePath)", para);
            }

            return true;
        }

        /// <summary>
        /// 下载服务器上的[当前科目]设置
        /// </summary>
        public bool LoadSubject()
        {
            var param = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
            };
            // Passing "gzip" only makes GetFromServer ask for a compressed reply; decompression
            // depends on the response header, not on this argument.
            var dt = GetFromServer<DataTable>("Subject", param, "gzip");

            // The statement is built once and reused for every row with fresh parameters.
            // autoStudentInfo is not in the column list, and REPLACE deletes the old row before
            // inserting, so a reloaded template has NULL in that column.
            var sql = new StringBuilder();
            sql.Append("REPLACE INTO Template(");
            sql.Append("Id,Name,SubjectType,Count,Size,Context,Path,BoardWidthOffset,BoardHeightOffset,PointLocateMinGray,PointSearchMinSquareRatio,PointSearchMaxSquareRatio,PicLocateMinGray,PicLocateMinMatch,RegThresholdValue,RegRatio,SingleMaxDiff,MultiMaxDiff,PaperSizeZoomRatio,Image,objCnt,subCnt)");
            sql.Append(" values ");
            sql.Append("(@Id,@Name,@SubjectType,@Count,@Size,@Context,@Path,@BoardWidthOffset,@BoardHeightOffset,@PointLocateMinGray,@PointSearchMinSquareRatio,@PointSearchMaxSquareRatio,@PicLocateMinGray,@PicLocateMinMatch,@RegThresholdValue,@RegRatio,@SingleMaxDiff,@MultiMaxDiff,@PaperSizeZoomRatio,@Image,@objCnt,@subCnt)");
            foreach (DataRow row in dt.Rows)
            {
                var para = new ParameterCollection();
                para.Add("@Id", row["id"]);
                // The server's subject column becomes the local Name, which GetCurrentSubjectName
                // returns.
                para.Add("@Name", row["subject"]);
                para.Add("@SubjectType", row["SubjectType"]);
                para.Add("@Count", row["Count"]);
                para.Add("@Size", row["Size"]);
                para.Add("@Context", row["Context"]);
                para.Add("@Path", row["Path"]);
                para.Add("@BoardWidthOffset", row["BoardWidthOffset"]);
                para.Add("@BoardHeightOffset", row["BoardHeightOffset"]);
                para.Add("@PointLocateMinGray", row["PointLocateMinGray"]);
                para.Add("@PointSearchMinSquareRatio", row["PointSearchMinSquareRatio"]);
                para.Add("@PointSearchMaxSquareRatio", row["PointSearchMaxSquareRatio"]);
                para.Add("@PicLocateMinGray", row["PicLocateMinGray"]);
                para.Add("@PicLocateMinMatch", row["PicLocateMinMatch"]);
                para.Add("@RegThresholdValue", row["RegThresholdValue"]);
                para.Add("@RegRatio", row["RegRatio"]);
                para.Add("@SingleMaxDiff", row["SingleMaxDiff"]);
                para.Add("@MultiMaxDiff", row["MultiMaxDiff"]);
                para.Add("@PaperSizeZoomRatio", row["PaperSizeZoomRatio"]);
                // Image arrives as Base64 text and is stored as raw bytes. Text that is not valid
                // Base64 throws FormatException and stops the loop; a DBNull value becomes an
                // empty string and so an empty array.
                var img = Convert.FromBase64String(row["Image"].ToString());
                para.Add("@Image", img);
                para.Add("@objCnt", row["objCnt"]);
                para.Add("@subCnt", row["subCnt"]);

                db.ExecuteNonQuery(sql.ToString(), para);
            }
            return true;
        }

        /// <summary>
        /// 下载服务器上的学生信息
        /// </summary>
        /// <param name="version">服务器上最新的学生版本</param>
        public bool LoadStudent(string version)
        {
            // The caller's version is sent as ToVersion; the reply replaces the whole local
            // student list below.
            var param = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                SchoolName = currentToken.Name,
                ToVersion = version,
            };
            var dt = GetFromServer<DataTable>("Student", param, "gzip");

            // WHERE 1=2 returns no rows, only the column schema, which is enough to test whether
            // MySubjects exists.
            if (!db.ExecuteDataTable("SELECT * FROM student WHERE 1=2").Columns.Contains("MySubjects"))
            {
                // A Student table without MySubjects is dropped and recreated. Its rows are lost,
                // but the transaction below deletes all students anyway. This step runs outside
                // that transaction, so a later rollback does not restore the old table.
                var sql1 = new StringBuilder("drop table if exists Student;");
                sql1.Append("CREATE TABLE Student (");
                sql1.Append("Id          INTEGER PRIMARY KEY AUTOINCREMENT,");
                sql1.Append("ExamCode    VARCHAR UNIQUE,");
                sql1.Append("StudentCode VARCHAR,");
                sql1.Append("Name        VARCHAR,");
                sql1.Append("School      VARCHAR,");
                sql1.Append("Grade       VARCHAR,");
                sql1.Append("ClassName   VARCHAR,");
                sql1.Append("Wenli       VARCHAR,");
                sql1.Append("RoomNo      VARCHAR,");
                sql1.Append("SeatNo      VARCHAR,");
                sql1.Append("MySubjects  VARCHAR");
                sql1.Append(");");
                db.ExecuteNonQuery(sql1.ToString());
            }


            // A separate connection is opened so that the DELETE and all inserts share one
            // transaction: the local list is either fully replaced or left as it was.
            var conn = new SQLiteConnection(currentToken.ConnectionString);
            conn.Open();
            var cmd = new SQLiteCommand(conn);
            var transaction = conn.BeginTransaction();
            try
            {
                // Clearing first removes students who are no longer in the server's reply; REPLACE
                // alone would keep them.
                cmd.CommandText = "DELETE FROM Student";
                cmd.ExecuteNonQuery();
                var sql = "REPLACE INTO Student(examcode,studentCode,name,school,grade,className,wenli,roomNo,seatNo,mySubjects) \r\n                            VALUES (@examcode,@studentCode,@name,@school,@grade,@className,@wenli,@roomNo,@seatNo,@mySubjects);";
                foreach (DataRow row in dt.Rows)
                {
                    // One command object is reused, so its parameters are cleared before each row;
                    // otherwise Add would pile up duplicate names.
                    cmd.Parameters.Clear();
                    cmd.CommandText = sql;
                    // Server column names are mapped to local ones here: stuCode, schoolName,
                    // gradeName, examroom and zhuowei feed studentCode, school, grade, roomNo and
                    // seatNo.
                    cmd.Parameters.Add(new SQLiteParameter("@examcode", row["examcode"]));
                    cmd.Parameters.Add(new SQLiteParameter("@studentCode", row["stuCode"]));
                    cmd.Parameters.Add(new SQLiteParameter("@name", row["name"]));
                    cmd.Parameters.Add(new SQLiteParameter("@school", row["schoolName"]));
                    cmd.Parameters.Add(new SQLiteParameter("@grade", row["gradeName"]));
                    cmd.Parameters.Add(new SQLiteParameter("@className", row["className"]));
                    cmd.Parameters.Add(new SQLiteParameter("@wenli", row["wenli"]));
                    cmd.Parameters.Add(new SQLiteParameter("@roomNo", row["examroom"]));
                    cmd.Parameters.Add(new SQLiteParameter("@seatNo", row["zhuowei"]));
                    cmd.Parameters.Add(new SQLiteParameter("@mySubjects", row["mySubjects"]));
                    cmd.ExecuteNonQuery();
                }
                transaction.Commit();

            }
            catch (Exception ex)
            {
                // The rollback also undoes the DELETE, so the earlier student rows survive a
                // failed download before the exception is rethrown.
                transaction.Rollback();
                throw ex;
            }
            finally
            {
                // The connection is closed and disposed only while it is still open.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    conn.Dispose();
                }
                // Runs in finally, so currentToken.Students is rebuilt from whatever the table
                // holds, whether that is the new rows or the rolled-back old ones.
                GetCurrentStudent();
            }
            return true;
        }
        
        /// <summary>
        /// 保存客观题和主观题的题目设置
        /// </summary>
        /// <param name="template">上传的模板</param>
        /// <param name="data">客户端的志愿A模板数据, 读取服务器上的志愿B模板数据再进行对比  </param>
        /// <returns></returns>
        public bool SaveTemplate(Paper template, DataTable data, DataTable oset, DataTable sset, string shadow)
        {
            // sArr gathers the result column names the server checks. Each objective question adds
            // obj_<Index>; one with a non-zero ChooseIndex also adds obj_<Index>_<key> for each
            // key of that choice group's Rect; each subjective question with ChooseIndex above 0
            // adds sub_<Name>. For example, question 5 in group 2 whose Rect keys are A and B
            // yields obj_5, obj_5_A and obj_5_B. chos must contain every ChooseIndex used, or the
            // indexer throws.
            var sArr = new List<string>();
            // Only the sheets in TemplateA are walked.
            foreach (var sheet in template.TemplateA)
            {
                var objs = sheet.ObjectQuestion();
                var subs = sheet.SubjectQuestion();
                var chos = sheet.ChooseQuestion();
                foreach (Question question in objs.Values)
                {
                    sArr.Add("obj_" + question.Index);
                    if (question.ChooseIndex != 0)
                    {//多选题
                        sArr.AddRange(chos[question.ChooseIndex].Rect.Keys.Select(key => "obj_" + question.Index + "_" + key));
                    }
                }
                sArr.AddRange(subs.Values.Where(question => question.ChooseIndex > 0).Select(question => "sub_" + question.Name));
            }


            // Besides the column names, the client's data table and its objective and subjective
            // settings are sent for the server to compare with its own preset.
            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                FileName = sArr.ToArray(),
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                DataPre = data,
                ObjSetting = oset,
                SubSetting = sset,
                ShadowValue = shadow
            };

            //调用WebAPI
            string ret = PostToServer("Subject", parameter).Replace("\"", "");
            // Quotes are stripped first because the reply can come back as a quoted JSON string,
            // so "-2" with quotes becomes -2. Codes -1 to -5 each raise an exception with their
            // own message; any other reply, including other negative numbers, returns true.
            if (ret == "-1")
            {
                throw new Exception("读取题目设置失败");
            }

            if (ret == "-2")
            {
                throw new Exception("客观题数量与预设置不一致");
            }

            if (ret == "-3")
            {
                throw new Exception("主观题数量与预设置不一致");
            }

            if (ret == "-4")
            {
                throw new Exception("客观题-题目与预设置不一致");
            }

            if (ret == "-5")
            {
                throw new Exception("主观题-题目与预设置不一致");
            }
            return true;
        }

        /// <summary>
        /// 保存客观题数据
        /// </summary>
        /// <param name="subjectId">科目id</param>
        /// <param name="dataPre">已经扫描识别好的客观题数据  </param>
        /// <returns></returns>
        public int SaveObjective(int subjectId, DataTable dataPre)
        {
            // The copy leaves the caller's table untouched. The 客观题 status column is dropped, and
            // 考号 and AB卷 are renamed to the examCode and AB names sent to the server.
            var obj = dataPre.Copy();
            obj.Columns.Remove("客观题");
            obj.TableName = "data";
            obj.Columns["考号"].ColumnName = "examCode";
            obj.Columns["AB卷"].ColumnName = "AB";
            // Exam codes become a quoted list with single quotes doubled: codes 1001 and O'Neil
            // give '1001','O''Neil'.
            var codes = obj.Rows.Cast<DataRow>().Select(x => "'" + Convert.ToString(x["examCode"]).Replace("'", "''") + "'").ToArray();
            var codeFilter = string.Join(",", codes);
            // Local rows of T_<SubjectId> with flag >= 0 for these exam codes are sent along as
            // Exist, without their local Id column.
            var exist = db.ExecuteDataTable("SELECT * FROM T_" + currentToken.SubjectId + " WHERE (flag>=0) AND examCode IN (" + codeFilter + ")");
            exist.Columns.Remove("Id");
            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = subjectId,
                Objective = obj,
                Exist = exist
            };

            // The reply must be bare integer text or Convert.ToInt32 throws; UploadToServerAuto
            // compares the number with its row count.
            string ret = PostToServer("Objective", parameter);

            // Each objective save also posts the loss rows; the reply to that post is not used
            // here.
            SaveAndPostLoss();

            return Convert.ToInt32(ret);
        }

        /// <summary>
        /// 保存通过查对过的志愿B试卷找不到题头的试卷
        /// </summary>
        string SaveAndPostLoss()
        {
            // Every matching row is posted on each call, not only rows added since the last post;
            // Id is removed as in SaveObjective.
            var dt = db.ExecuteDataTable("SELECT * FROM T_" + currentToken.SubjectId + " WHERE (flag=-38)");
            dt.Columns.Remove("Id");
            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                Objective = dt
            };
            return PostToServer("Loss", parameter);
        }
        /// <summary>
        /// 保存主观题数据
        /// </summary>
        /// <param name="path">试卷保存位置</param>
        /// <param name="data">主观题数据  </param>
        /// <returns></returns>
        public int SaveSubjective(string path, DataTable data)
        {
            //<考号,<文件名,图片>>
            var imgs = new Dictionary<string, Dictionary<string, byte[]>>();
            // SavePath holds a semicolon-separated list of image files for one exam code, and each
            // file is re-encoded by ImageToByteArray and keyed by its bare file name. A repeated
            // exam code, or two files with the same name in one row, makes Add throw
            // ArgumentException. An empty SavePath splits into one empty path, which FileInfo
            // rejects.
            foreach (DataRow row in data.Rows)
            {
                var examCode = row["考号"].ToString();
                var bytes = new Dictionary<string, byte[]>();
                foreach (var item in row["SavePath"].ToString().Split(';'))
                {
                    var file = new FileInfo(item);
                    var img = ImageToByteArray(item);
                    bytes.Add(file.Name, img);
                }

                imgs.Add(examCode, bytes);
            }

            // The nested dictionary is serialized separately, with byte arrays written as Base64,
            // and sent as one string field inside the outer JSON.
            var objSaves = Newtonsoft.Json.JsonConvert.SerializeObject(imgs);

            // 图片 and SavePath are removed so that only exam codes and scores go in Objective; the
            // images travel in Pics.
            var obj = data.Copy();
            obj.Columns.Remove("图片");
            obj.Columns.Remove("SavePath");
            obj.TableName = "data";
            obj.Columns["考号"].ColumnName = "examCode";
            obj.Columns["AB卷"].ColumnName = "AB";
            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                Path = path,
                Pics = objSaves,
                Objective = obj
            };

            var result = PostToServer("Subjective", parameter);

            SaveAndPostLoss();

            // int.Parse throws unless the reply is bare integer text.
            return int.Parse(result);
        }

        /// <summary>
        /// 保存主观题数据
        /// </summary>
        /// <param name="path">试卷保存位置</param>
        /// <param name="data">主观题数据  </param>
        /// <returns></returns>
        public int SaveSubjectiveOSS(string path, DataTable data)
        {
            //<考号,<文件名>>
            var imgs = new Dictionary<string, string[]>();
            // Local table whose OSSFlag and OSSPath columns Fix adds and this loop updates.
            var tableName = "T_" + currentToken.SubjectId;
            foreach (DataRow row in data.Rows)
            {
                var examCode = row["考号"].ToString();
                var serverPath = row["SavePath"].ToString().Split(';');
                var ossServerPath = new string[serverPath.Length];
                // Each file is uploaded under its position in the list: the second file, x.jpg, is
                // stored as 1.jpg. A failed upload throws with UploadOSS's message, and exam codes
                // already uploaded and marked in this call stay marked locally.
                for (int index = 0; index < serverPath.Length; index++)
                {
                    var r = UploadOSS(path, examCode, serverPath[index], index);
                    if (r.Item1 == -1)
                    {
                        throw new Exception(r.Item2);
                    }

                    ossServerPath[index] = r.Item2;
                }

                // Keys are exam codes, so a repeated exam code throws here after its files were
                // already uploaded.
                imgs.Add(examCode, ossServerPath);

                //客户端更新OSS状态
                db.ExecuteNonQuerySync("UPDATE " + tableName + " SET OSSFlag=1,OSSPath='" + string.Join(";", ossServerPath).Replace("'", "''") + "' WHERE Examcode='" + examCode.Replace("'", "''") + "'");
            }

            var obj = data.Copy();
            obj.Columns.Remove("图片");
            obj.Columns.Remove("SavePath");
            obj.TableName = "data";
            obj.Columns["考号"].ColumnName = "examCode";
            obj.Columns["AB卷"].ColumnName = "AB";
            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                FilePath = imgs,
                Objective = obj
            };

            // The server receives the stored file names per exam code in place of image bytes.
            var result = PostToServer("SubjectiveOSS", parameter);
            return int.Parse(result);
        }

        /// <summary>
        /// 保存答案
        /// </summary>
        public int SaveAnswer()
        {
            // Returns 0 without posting when the answer table is absent.
            if (!db.TableExist(tableAnswer))
                return 0;
            // Only the timu, key and ab columns are sent.
            var answers = db.ExecuteDataTable("SELECT timu,key,ab FROM " + tableAnswer);

            var para = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                Answer = answers,
            };
            var ret = PostToServer("SaveAnswer", para);
            return int.Parse(ret);
        }

        /// <summary>
        /// 客户端向服务器备份数据
        /// </summary>
        public int SaveClientData(string serverPath)
        {
            // Every row of tableEnter is sent, whatever its status.
            var entries = db.ExecuteDataTable(string.Format("SELECT * FROM {0} ", tableEnter));

            var imgs = new Dictionary<string, byte[]>();
            foreach (DataRow row in entries.Rows)
            {
                var paths = row["savePath"].ToString().Split(';');
                var savePaths = new List<string>();
                // Only rows with a negative Flag upload their image bytes; all rows get rewritten
                // paths.
                var flag = int.Parse(row["Flag"].ToString()) < 0;
                foreach (var path in paths)
                {
                    //100\00000.jpg^100\00001.jpg
                    var ps = path.Split('\\');
                    //Date目录，文件名称
                    var dateDir = ps[ps.Length - 2];
                    // imgs is keyed by the rewritten path, so two rows pointing at the same file
                    // make Add throw.
                    var fileName = ps.Last();
                    var fullSavePath = Path.Combine(serverPath, dateDir, fileName);
                    //需要上传错误图片到服务器
                    if (flag)
                        imgs.Add(fullSavePath, ImageToByteArray(path));
                    savePaths.Add(fullSavePath);
                }
                // Backslashes are doubled after joining, so a\b becomes a\\b, and path receives
                // the same text. Only the in-memory table changes; the local database keeps its
                // own paths.
                row["savePath"] = string.Join(";", savePaths.ToArray()).Replace("\\","\\\\");
                row["path"] = row["savePath"];
            }
            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                DataClient = entries,
                Pictures = imgs,
                SchoolAdmin = currentToken.SchoolAdmin
            };
            // The reply is not used, and the method returns 0 on every completed call.
            PostToServer("ClientData", parameter);
            return 0;
        }


        /// <summary>
        /// 上传了服务器，将客观题上传状态重置为已传
        /// </summary>
        /// <param name="code">考号</param>
        public int ResetObjectiveUploadFlag(IEnumerable<string> code)
        {
            // Codes are quoted with single quotes doubled, and a null code becomes an empty
            // string. The method returns what ExecuteNonQuerySync returns.
            var idFilter = string.Join(",", code.Select(x => "'" + (x ?? "").Replace("'", "''") + "'").ToArray());
            // Square brackets quote the non-ASCII column name; UploadToServerAuto calls this once
            // the server has accepted the objective data.
            var sql = string.Format("UPDATE {0} SET [客观题]='已传' WHERE ExamCode in ({1})", tableEnter, idFilter);
            return db.ExecuteNonQuerySync(sql);
        }

        /// <summary>
        /// 主观题上传了服务器，将主观题上传状态重置为已传
        /// </summary>
        /// <param name="code">考号</param>
        public int ResetSubjectiveUploadFlag(IEnumerable<string> code)
        {
            var idFilter = string.Join(",", code.Select(x => "'" + (x ?? "").Replace("'", "''") + "'").ToArray());
            // Same as ResetObjectiveUploadFlag but for the image status column.
            var sql = string.Format("UPDATE {0} SET [图片]='已传' WHERE ExamCode in ({1})", tableEnter, idFilter);
            return db.ExecuteNonQuerySync(sql);
        }

        /// <summary>
        /// 从服务器获取客户端扫描信息
        /// </summary>
        /// <param name="downloadImg"></param>
        /// <param name="errorFlag"></param>
        /// <returns></returns>
        public DataTable GetScanInfo(int errorFlag, bool downloadImg)
        {
            // Sends the token's database, project, subject and SchoolAdmin; the server's table
            // comes back as it is, or null for an empty body.
            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                SchoolAdmin = currentToken.SchoolAdmin
            };
            return GetFromServer<DataTable>("ClientData", parameter);
        }


        /// <summary>
        /// 获取需要核查的数据
        /// </summary>
        /// <param name="paper"> </param>
        /// <returns></returns>
        public DataTable GetCheck(Paper paper)
        {
            // Builds a WHERE clause that the server runs. Questions with DanDuoXuan 0 are flagged
            // when their answer is not exactly one character, and every objective question is
            // flagged when its answer is '#'. The trailing 1=2 closes the chain of ORs. Questions
            // 1 (DanDuoXuan 0) and 2 (otherwise) give LENGTH(`obj_1`)!=1 OR `obj_1`='#' OR
            // `obj_2`='#' OR 1=2; with no questions only 1=2 remains and nothing matches.
            var objs = paper.AllObjectiveQuestion("A");
            var sbWhere = new StringBuilder();
            foreach (var question in objs.Values.Where(x => x.DanDuoXuan == 0))
            {
                sbWhere.Append(" LENGTH(`obj_" + question.Index + "`)!=1 OR ");
            }
            foreach (var question in objs.Values)
            {
                sbWhere.Append(" `obj_" + question.Index + "`='#' OR ");
            }
            sbWhere.Append(" 1=2 ");
            // The parentheses keep the OR chain inside the Flag and IsChecked conditions; ORDER BY
            // travels in the same string.
            var where = "Flag>=0 AND IsChecked=0 AND (" + sbWhere + ") ORDER BY CheckDate";
            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                Where = where
            };
            // The POST reply is deserialized directly, so a literal null reply gives a null table.
            var dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(PostToServer("Check", parameter));

            // Filtering runs only when both the student set and the reply exist.
            if (currentToken.Students != null && dt != null)
            {
                var stus = currentToken.Students;
                //过滤未扫描学生
                var shouldDeleteList = new List<DataRow>();
                foreach (DataRow row in dt.Rows)
                {
                    var examCode = row["examcode"].ToString();
                    // Students is keyed by the exam codes GetCurrentStudent loaded, so rows for
                    // students outside that selection are dropped.
                    if (!stus.ContainsKey(examCode))
                    {
                        shouldDeleteList.Add(row);
                    }
                }
                // Rows are collected first and removed afterwards, because removing from Rows
                // inside the foreach over it would invalidate the enumerator.
                shouldDeleteList.ForEach(dt.Rows.Remove);
            }
            return dt;
        }

        /// <summary>
        /// 获取服务器上阅卷异常的数据
        /// </summary>
        public DataTable GetError2()
        {
            // Same request as LoadError, but sent by POST, and the table is returned without
            // touching the local database.
            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
            };
            return Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(PostToServer("Error", parameter));
        }

        /// <summary>
        /// 以GET方式调用服务器接口
        /// </summary>
        /// <param name="controller">接口名称</param>
        /// <param name="parameter">参数</param>
        /// <param name="type">不为空时请求gzip压缩</param>
        private T GetFromServer<T>(string controller, object parameter, string type = null) where T : class, new()
        {
            // A new WebClient is created and disposed on every call; no connection state is kept
            // between calls.
            using (var web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(parameter);
                // The whole parameter object travels in the query string, escaped with
                // Uri.EscapeDataString, so large parameters make the URL long.
                var url = currentToken.ServerUrl + controller + "?json=" + Uri.EscapeDataString(json);
                // Only whether type is non-empty matters; its value is not sent.
                if (!string.IsNullOrEmpty(type))
                    web.Headers.Add("Accept-Encoding", "gzip");
                var data = web.DownloadData(url);
                // Decompresses only when the server labels the body gzip. The header lookup
                // ignores case, but the value is compared exactly.
                if (web.ResponseHeaders["Content-encoding"] == "gzip")
                {
                    using (var input = new MemoryStream(data))
                    using (var output = new MemoryStream())
                    using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                    {
                        // Copies the decompressed stream in 1 KB chunks until Read returns 0.
                        var buffer = new byte[1024];
                        var readSize = 0;
                        while ((readSize = gzip.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, readSize);
                        }
                        data = output.ToArray();
                    }
                }
                var text = Encoding.UTF8.GetString(data);
                // For the class types used here, default(T) is null, so callers get null for an
                // empty or "null" body.
                if (string.IsNullOrEmpty(text) || text == "null")
                    return default(T);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(text);
            }
        }

        /// <summary>
        /// 以POST方式调用服务器接口
        /// </summary>
        /// <param name="controller">接口名称</param>
        /// <param name="parameter">参数</param>
        private string PostToServer(string controller, object parameter)
        {
            using (var web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                // Adds a custom Type header and asks for a plain-text reply, which callers parse
                // as an integer or as JSON.
                web.Headers["Type"] = "Post";
                web.Headers["Accept"] = "text/plain";
                var url = currentToken.ServerUrl + controller;
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(parameter);
                // UploadString sends a POST by default and returns the body as a string; an HTTP
                // error status raises WebException. Unlike GetFromServer, the reply is never
                // decompressed.
                return web.UploadString(url, json);
            }
        }

        /// <summary>
        /// 读取图片文件为字节数组
        /// </summary>
        private static byte[] ImageToByteArray(string filePath)
        {
            // The file is decoded and saved again in its RawFormat, so the bytes are a
            // re-encoding, not the file's original bytes.
            using (var stream = new MemoryStream())
            {
                // Image.FromFile throws for a missing or unsupported file. An image that is not a
                // Bitmap makes the cast yield null, and the method returns an empty array.
                using (var bitmap = System.Drawing.Image.FromFile(filePath) as System.Drawing.Bitmap)
                {
                    if (bitmap != null)
                        bitmap.Save(stream, bitmap.RawFormat);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// 将名称拼接到目录下，并确认结果仍位于该目录内
        /// </summary>
        private static string CombineWithin(string baseDir, string name)
        {
            // The root is normalised and given a trailing separator so that the prefix test cannot
            // accept a sibling: with root C:\pics\, C:\pics2\a fails the test.
            var root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            // A null name resolves to the root itself. A name such as ..\x or an absolute path
            // resolves outside the root and fails the check below.
            var full = Path.GetFullPath(Path.Combine(root, name ?? ""));
            // The comparison ignores case, matching Windows path rules.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("路径超出目录范围: " + name);
            return full;
        }

        /// <summary>
        /// 当前项目名称
        /// </summary>
        public string GetCurrentProjectName()
        {
            // Takes whichever row SQLite returns first. A null result and DBNull both become an
            // empty string.
            return (db.ExecuteScalar("SELECT name FROM Project LIMIT 1") ?? "").ToString();
        }

        /// <summary>
        /// 当前科目名称
        /// </summary>
        public string GetCurrentSubjectName()
        {
            // SubjectId is compared as a quoted literal; SQLite's integer affinity on Id lets the
            // text match the number.
            return (db.ExecuteScalar("SELECT name FROM Template WHERE id='" + currentToken.SubjectId + "' LIMIT 1") ?? "").ToString();
        }

        /// <summary>
        /// 读取当前可扫描的学生
        /// </summary>
        private void GetCurrentStudent()
        {
            // 1=2 matches nothing, so with no ScanSchools only the SchoolAdmin's own school is
            // selected.
            var schoolFilter = "1=2";
            if (currentToken.ScanSchools.Length != 0)
            {
                schoolFilter = "school in (" + string.Join(",", currentToken.ScanSchools.Select(x => "'" + (x ?? "").Replace("'", "''") + "'").ToArray()) + ")";
            }
            // SchoolAdmin "*" selects every student. Otherwise the admin's school OR any scan
            // school: admin A with scan schools B and C gives school='A' or school in ('B','C').
            var where = currentToken.SchoolAdmin == "*" ? " 1=1 " : " school='" + (currentToken.SchoolAdmin ?? "").Replace("'", "''") + "' or " + schoolFilter;
            var dt = db.ExecuteDataTable("SELECT * FROM student WHERE " + where);
            if (dt.Columns.Contains("mysubjects"))
            {
                var subjects = new List<string>();
                foreach (DataRow row in dt.Rows)
                {
                    if (row["mySubjects"] != DBNull.Value)
                    {
                        var mySubjects = row["mySubjects"].ToString();
                        if (!string.IsNullOrEmpty(mySubjects.Trim()))
                        {
                            foreach (var subject in mySubjects.Split(','))
                            {
                                subjects.Add(subject);
                            }
                        }
                    }
                }
                // The subject filter is applied only when some selected student lists the current
                // subject name; otherwise every student of the chosen schools is kept.
                subjects = subjects.Distinct().ToList();
                if (subjects.Contains(currentToken.SubjectName))
                {
                    // The school condition is wrapped in parentheses so its OR does not swallow
                    // the AND. INSTR matches the name anywhere in the comma list, so Math is found
                    // in Math,English.
                    dt = db.ExecuteDataTable("SELECT * FROM student WHERE (" + where + ") AND INSTR(mySubjects,'" + (currentToken.SubjectName ?? "").Replace("'", "''") + "') > 0");
                }
            }
            // Rows[0] throws when there is no template row for the current subject, which is why
            // LoadSubject must run first.
            var subjectType = new TemplateDal(currentToken).GetTemplate(currentToken.SubjectId).Rows[0]["SubjectType"].ToString();
            // Any subject type other than 选考 keeps only students whose wenli equals it; if no
            // student matches, the unfiltered set is kept rather than an empty one.
            if (subjectType != "选考")
            {
                var rows = dt.Select("[wenli]='" + subjectType.Replace("'", "''") + "'");
                if (rows.Length != 0)
                {
                    dt = rows.CopyToDataTable();
                }
            }
            // The shared set is cleared and refilled in place, keyed by exam code; GetCheck reads
            // the same set.
            currentToken.Students.Clear();
            foreach (DataRow row in dt.Rows)
            {
                currentToken.Students.Add(row["examCode"].ToString(), row);
            }
        }

        /// <summary>
        /// 将服务器上阅卷异常的试卷标记到本地
        /// </summary>
        public bool LoadError()
        {
            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
            };
            var dt = GetFromServer<DataTable>("Error", parameter);
            // A null reply means there is nothing to mark and counts as success.
            if (dt == null)
                return true;
            var sb = new StringBuilder();
            // Checked only after the request, and it returns false when the local entry table does
            // not exist.
            if (!db.TableExist(tableEnter))
                return false;
            foreach (DataRow row in dt.Rows)
            {
                var examCode = row["examCode"].ToString();
                // Each exam code the server reports is set to Flag -100, given the Result text,
                // and has both upload statuses set back to 未传, undoing what the Reset methods
                // wrote.
                sb.Append("UPDATE " + tableEnter + " SET Flag=-100,Result='阅卷异常',[图片]='未传',[客观题]='未传' where examCode='" + examCode.Replace("'", "''") + "';");
            }
            // All updates run as one batch; zero updated rows still returns true because the test
            // is >= 0.
            return db.ExecuteNonQuery(sb.ToString()) >= 0;
        }

        /// <summary>
        /// 在服务器上需核查的数据中增加客户端的核查数据
        /// </summary>
        /// <param name="columns">字段序列</param>
        /// <param name="row">数据行</param>
        /// <param name="pathSub">上传路径</param>
        /// <returns></returns>
        public bool LoadCheckData(string[] columns, DataRow row, string pathSub)
        {
            // Path and SavePath are blanked on the caller's row before any early return, so the
            // row is changed even when nothing is downloaded.
            var examCode = row["examCode"].ToString();
            row["Path"] = "";
            row["SavePath"] = "";
            int id;
            var sqlCode = examCode.Replace("'", "''");
            // An existing local row for this exam code ends the method with true and no download.
            if (int.TryParse((db.ExecuteScalar($"SELECT id FROM {tableEnter} WHERE examCode='{sqlCode}'") ?? "").ToString(), out id))
                return true;

            // Images go to Picture_Check\<SubjectName>\<examCode>\ under the startup folder.
            // CombineWithin rejects an exam code that would resolve outside that folder.
            var checkDir = Application.StartupPath + "\\Picture_Check\\" + currentToken.SubjectName + "\\";
            var curPath = CombineWithin(checkDir, examCode) + "\\";
            if (!Directory.Exists(curPath))
                Directory.CreateDirectory(curPath);
            var fileNames = new List<string>();

            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                ExamCode = examCode,
            };
            // In mode 0 the server returns file name to bytes, and Json.NET reads Base64 strings
            // into byte arrays. An empty reply returns false before any file is written.
            if (currentToken.UploadModel == 0)
            {
                var ret = GetFromServer<Dictionary<string, byte[]>>("Img", parameter);
                if (ret.Count == 0)
                    return false;
                foreach (var fileName in ret.Keys)
                {
                    // Server-supplied file names are checked by CombineWithin too, so none can
                    // write outside the exam folder.
                    var serverPath = CombineWithin(curPath, fileName);
                    fileNames.Add(serverPath);
                    File.WriteAllBytes(serverPath, ret[fileName]);
                }
            }
            else
            {
                // Any UploadModel other than 0 takes this path: the reply maps keys to stored
                // object file names.
                var ret = GetFromServer<Dictionary<string, string>>("ImgOSS", parameter);
                if (ret.Count == 0)
                    return false;
                var basePath = currentToken.Endpoint.Replace("https://", "https://" + currentToken.Bucket + ".") + "/";
                // Replaces the shared static client with one built from this token, which
                // GetOssClient then also returns.
                client = new OssClient(currentToken.Endpoint, currentToken.AccessKeyId,
                        currentToken.AccessKeySecret); 
                foreach (var fileName in ret.Keys)
                {
                    var objKey = "";
                    try
                    {
                        var serverPath = CombineWithin(curPath, ret[fileName]);
                        // Check images are fetched with the file name as given, as UploadOSS
                        // stored them and LoadErrorData reads them.
                        objKey = pathSub.Replace(basePath, "") + "/" + parameter.ExamCode + "/" + ret[fileName];
                        // The object stream is copied to disk in 1 KB chunks; FileMode.Create
                        // overwrites a file of the same name.
                        using (var content = client.GetObject(currentToken.Bucket, objKey).Content)
                        {
                            var buffer = new byte[1024];
                            using (var writer = File.Open(serverPath, FileMode.Create))
                            {
                                var readSize = 0;
                                while ((readSize = content.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    writer.Write(buffer, 0, readSize);
                                }
                            }
                            fileNames.Add(serverPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Shows the failing object key and rethrows; files already written for
                        // this exam code stay on disk.
                        MessageBox.Show("OSS服务器获取文件异常:"+objKey);
                        throw ex;
                    }
                    
                }
            }
            // Joined with semicolons, the same format SavePath has elsewhere.
            var fname = string.Join(";", fileNames.ToArray());

            row["客观题"] = "核查";
            row["图片"] = "核查";
            row["Path"] = fname;
            row["SavePath"] = fname;
            //---------添加本地
            var values = "";
            var cols = "";
            // Builds the column list and quoted values side by side; CheckDate gets the current
            // local time and every other value is inserted as text with quotes doubled. Columns
            // examCode and CheckDate give INSERT INTO t (id,examCode,CheckDate) VALUES
            // (NULL,'1001','<now>'). The NULL id lets SQLite assign one.
            foreach (var col in columns)
            {
                cols = cols + "," + col;
                if (col == "CheckDate")
                    values += string.Format(",'{0:yyyy-MM-dd HH:mm:ss}'", DateTime.Now);
                else
                    values += string.Format(",'{0}'", row[col].ToString().Replace("'", "''"));
            }
            var sqlInsert = "INSERT INTO " + tableEnter + " (id" + cols + ") VALUES (NULL" + values + ");";
            // Returns true only when a row was inserted.
            return db.ExecuteNonQuery(sqlInsert) > 0;
        }

        /// <summary>
        /// 插入服务器上客户端阅卷异常的错误数据
        /// </summary>
        /// <param name="row">数据行</param>
        /// <param name="pathSub">上传路径</param>
        /// <returns></returns>
        public bool LoadErrorData(DataRow row, string pathSub)
        {
            var examCode = row["examCode"].ToString();
            var sqlCode = examCode.Replace("'", "''");
            int localRows;
            // localRows ends up holding the existing row's id, or 0 when no row exists; 0 decides
            // between INSERT and UPDATE below.
            int.TryParse((db.ExecuteScalar($"SELECT id FROM {tableEnter} WHERE examCode='{sqlCode}'") ?? "").ToString(), out localRows);

            var parameter = new
            {
                DataBaseName = currentToken.DataBaseName,
                ProjectId = currentToken.ProjectId,
                SubjectId = currentToken.SubjectId,
                ExamCode = examCode,
            };
            // Both modes read the reply as string to string. In mode 0 the values are Base64 image
            // text; otherwise they are stored object file names.
            var ret = currentToken.UploadModel == 0 ? GetFromServer<Dictionary<string, string>>("Img", parameter) : GetFromServer<Dictionary<string, string>>("ImgOSS", parameter);
            // An empty reply returns false before the folder is created.
            if (ret.Count == 0)
                return false;

            // Same layout as LoadCheckData but under Picture_Error.
            var errorDir = Application.StartupPath + "\\Picture_Error\\" + currentToken.SubjectName + "\\";
            var curPath = CombineWithin(errorDir, examCode) + "\\";
            if (!Directory.Exists(curPath))
                Directory.CreateDirectory(curPath);
            var fileNames = new List<string>();

            if (currentToken.UploadModel == 0)
            {
                foreach (var keyValue in ret)
                {
                    var picPath = CombineWithin(curPath, keyValue.Key);
                    fileNames.Add(picPath);
                    // ImageTool writes the decoded Base64 value to the checked path.
                    ImageTool.Base64StringToFile(keyValue.Value, picPath);
                }
            }
            else
            {
                var basePath = currentToken.Endpoint.Replace("https://", "https://" + currentToken.Bucket + ".") + "/";
                client = new OssClient(currentToken.Endpoint, currentToken.AccessKeyId,
                    currentToken.AccessKeySecret); 
                foreach (var fileName in ret.Keys)
                {
                    // The key is built before the try block so that the message box can show it
                    // when the download fails.
                    var objKey = pathSub.Replace(basePath, "") + "/" + parameter.ExamCode + "/" + ret[fileName];
                    try
                    {
                        var serverPath = CombineWithin(curPath, ret[fileName]);
                        using (var content = client.GetObject(currentToken.Bucket, objKey).Content)
                        {
                            var buffer = new byte[1024];
                            using (var writer = File.Open(serverPath, FileMode.Create))
                            {
                                var readSize = 0;
                                while ((readSize = content.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    writer.Write(buffer, 0, readSize);
                                }
                            }
                            fileNames.Add(serverPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("OSS服务器获取文件异常" + objKey);
                        throw ex;
                    }
                }
            }

            
            var sb = new StringBuilder();
            var sqlPaths = string.Join(";", fileNames.ToArray()).Replace("'", "''");
            // With no local row a new one is inserted; otherwise the existing one is updated. Both
            // set Flag -100 and the same Result as LoadError.
            if (localRows == 0)
            {
                sb.Append("INSERT INTO " + tableEnter + "(id,examCode,Path,CheckDate,Flag,Result) Values ");
                sb.Append("(NULL,'" + sqlCode + "','" + sqlPaths + "',datetime('now','localtime'),-100,'阅卷异常');");
            }
            else
            {
                sb.Append("UPDATE " + tableEnter + " SET Path='" + sqlPaths + "',CheckDate=datetime('now','localtime'),Flag=-100,Result='阅卷异常' WHERE examCode='" + sqlCode + "';");
            }
            // Returns true when a row was inserted or updated.
            return db.ExecuteNonQuery(sb.ToString()) > 0;
        }

        /// <summary>
        /// 阿里云-OSS上传
        /// </summary>
        /// <param name="path"></param>
        /// <param name="examCode"></param>
        /// <param name="localFileName"></param>
        /// <param name="index"></param>
        private Tuple<int, string> UploadOSS(string path, string examCode, string localFileName, int index)
        {
            // Returns (1, stored file name) on success and (-1, message) on failure. Mode 1
            // uploads with the OSS client, mode 2 uploads to Qiniu, and any other mode returns an
            // error tuple without uploading.
            if (currentToken.UploadModel == 1)
            {
                var basePath = currentToken.Endpoint.Replace("https://", "https://" + currentToken.Bucket + ".") + "/";
                var extension = new FileInfo(localFileName).Extension;
                // Key is <path without basePath>/<examCode>/<index><extension>: index 2 with a.JPG
                // gives .../2.JPG, and 2.JPG is returned, which LoadCheckData and LoadErrorData
                // later use to rebuild the key.
                var objectKey = string.Format("{0}/{1}/{2}", path.Replace(basePath, ""), examCode, index + extension);
                try
                {
                    // Uses the shared client. Any exception, such as a missing local file, becomes
                    // a (-1, full exception text) tuple instead of propagating.
                    GetOssClient().PutObject(currentToken.Bucket, objectKey, localFileName);
                    return new Tuple<int, string>(1, index + extension);
                }
                catch (Exception ex)
                {
                    return new Tuple<int, string>(-1, ex.ToString());
                }
            }
            else if (currentToken.UploadModel == 2)
            {
                // The upload zone is configured again from the key and bucket on every call.
                Qiniu.Common.Config.AutoZone(currentToken.QiniuAccessKey, currentToken.QiniuBucket, false);
                var extension = new FileInfo(localFileName).Extension;
                // The Qiniu domain is removed from path, and a leading slash is stripped below so
                // that the key is relative.
                var objectKey = string.Format("{0}/{1}/{2}{3}", path.Replace(currentToken.QiniuDomain, ""), examCode, index, extension);
                if (objectKey.StartsWith("/"))
                {
                    objectKey = objectKey.Substring(1, objectKey.Length - 1);
                }
                Qiniu.Util.Mac mac = new Qiniu.Util.Mac(currentToken.QiniuAccessKey, currentToken.QiniuSecretKey);
                Qiniu.IO.Model.PutPolicy putPolicy = new Qiniu.IO.Model.PutPolicy();
                // Scope bucket:key limits the upload token to this exact object key, and
                // SetExpires(300) bounds the token's lifetime.
                putPolicy.Scope = currentToken.QiniuBucket + ":" + objectKey;
                putPolicy.SetExpires(300);
                string jstr = putPolicy.ToJsonString();
                string token = Qiniu.Util.Auth.CreateUploadToken(mac, jstr);
                Qiniu.IO.UploadManager um = new Qiniu.IO.UploadManager(10485760, false);
                var ret = um.UploadFile(localFileName, objectKey, token);
                // Only status 200 counts as success; otherwise the status code and reply text form
                // the error message.
                if (ret.Code == 200)
                {
                    return new Tuple<int, string>(1, index + extension);
                }

                return new Tuple<int, string>(-1, string.Format("{0}:{1}", ret.Code, ret.Text));
            }
            return new Tuple<int, string>(-1, string.Format("UploadModel Error:{0}", currentToken.UploadModel));
        }


        public void Fix()
        {
            // Adds OSSFlag and OSSPath to T_<SubjectId> when either is missing; SaveSubjectiveOSS
            // updates both. Nothing happens when the table does not exist.
            var tableName = "T_" + currentToken.SubjectId;
            if (db.TableExist(tableName))
            {
                var tbl = db.ExecuteDataTable("select * from " + tableName + " where 1=2");
                if (!tbl.Columns.Contains("OSSFlag") || !tbl.Columns.Contains("OSSPath"))
                {
                    var sqlAddColumns = @"ALTER TABLE " + tableName + " ADD COLUMN OSSFlag INT DEFAULT(0);\r\n" +
                                     " ALTER TABLE " + tableName + " ADD COLUMN OSSPath VARCHAR;";
                    db.ExecuteNonQuery(sqlAddColumns);
                }
            }
        }


        /// <summary>
        /// 自动选择上传模式(本地保存模式或者OSS上传模式)
        /// </summary>
        /// <param name="objective"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public int UploadToServerAuto(DataTable objective, string path, int countObj, int countSub)
        {
            // The subjective copy is taken before any column changes, because the loop below
            // removes and renames columns of the caller's objective table in place.
            var subjective = objective.Copy();
            // Columns are read from a clone because removing from the collection being enumerated
            // would throw. Objective keeps ExamCode, AB, obj_*, sub_* and 客观题, with ExamCode and
            // AB renamed to 考号 and AB卷, the names SaveObjective expects.
            foreach (DataColumn col in objective.Clone().Columns)
            {
                if (col.ColumnName != "ExamCode" && col.ColumnName != "AB" && !col.ColumnName.StartsWith("obj_") &&
                    !col.ColumnName.StartsWith("sub_") && col.ColumnName != "客观题")
                {
                    objective.Columns.Remove(col.ColumnName);
                }
                else
                {

                    if (col.ColumnName == "ExamCode")
                    {
                        objective.Columns[col.ColumnName].ColumnName = "考号";
                    }

                    if (col.ColumnName == "AB")
                    {
                        objective.Columns[col.ColumnName].ColumnName = "AB卷";
                    }
                }
            }

            // Subjective keeps ExamCode, AB, 图片, SavePath and sub_* with the same renames,
            // matching the columns SaveSubjective and SaveSubjectiveOSS remove and rename.
            foreach (DataColumn col in subjective.Clone().Columns)
            {
                if (col.ColumnName != "ExamCode" && col.ColumnName != "AB" && col.ColumnName != "图片" &&
                    col.ColumnName != "SavePath" && !col.ColumnName.StartsWith("sub_"))
                {
                    subjective.Columns.Remove(col.ColumnName);
                }
                else
                {

                    if (col.ColumnName == "ExamCode")
                    {
                        subjective.Columns[col.ColumnName].ColumnName = "考号";
                    }

                    if (col.ColumnName == "AB")
                    {
                        subjective.Columns[col.ColumnName].ColumnName = "AB卷";
                    }
                }
            }

            // i starts at the row count, so when countObj is 0 the rows are still marked as sent:
            // 40 rows with countObj 0 give i = 40 and all 40 are reset.
            int i = objective.Rows.Count;
            if (countObj > 0)
            {
                i = SaveObjective(currentToken.SubjectId, objective);
            }
            // The objective flags are reset when the server reports at least as many rows as were
            // sent.
            if (i >= objective.Rows.Count)
            {
                ResetObjectiveUploadFlag(objective.Rows.Cast<DataRow>().Select(x => x["考号"].ToString()));
            }
            i = subjective.Rows.Count;
            if (countSub > 0)
            {
                // Mode 0 posts image bytes; any other mode uploads files to object storage and
                // posts their names.
                if (currentToken.UploadModel == 0)
                {
                    i = SaveSubjective(path, subjective);
                }
                else
                {
                    i = SaveSubjectiveOSS(path, subjective);
                }
            }

            // Subjective flags need an exact match between the server's count and the row count.
            if (i == subjective.Rows.Count)
            {
                ResetSubjectiveUploadFlag(subjective.Rows.Cast<DataRow>().Select(x => x["考号"].ToString()));
            }
            // Returns the subjective result, or the subjective row count when countSub is 0.
            return i;
        }
    }
}
