/*
 * Tests CheckDal's checking of scanned papers and ServerDal's downloads of check and error papers.
 * Each test starts an ExamServer, gives stations their own database files, creates T_7 with
 * EntryTable and inserts papers whose answers fill obj_1 to obj_3. Sent builds the shared server
 * state: one station scans, fixes, uploads to both the server and OSS, and saves its client data.
 * Later stations in the same test then fetch the check and error rows. Results are checked by
 * reading rows back from T_7 by exam code.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Scan.Core;
using Scan.Model;
using Xunit;

namespace Scan.DataAccess.Tests
{
    /// <summary>
    /// Papers checked on the station, papers held on the server, and papers that marking flagged.
    /// </summary>
    public class CheckTests
    {
        /// <summary>
        /// These are the columns of T_7 without Id, in table order, and they are passed to
        /// LoadCheckData with each server row.
        /// </summary>
        private static readonly string[] Columns = { "ExamCode", "School", "AB", "obj_1", "obj_2", "obj_3", "sub_13", "Path", "SavePath", "Flag", "Result", "IsChecked", "CheckDate", "客观题", "图片" };

        private static Paper Paper(Token token)
        {
            // Rebuilds the subject's Paper from the JSON Context of the station's template row, in
            // the form GetData and GetCheck take.
            return JsonConvert.DeserializeObject<Paper>(new TemplateDal(token).GetModel().Context);
        }

        private static string[] Codes(DataTable table)
        {
            // The codes are sorted so that the asserts don't depend on row order.
            return table.Rows.Cast<DataRow>().Select(x => x["ExamCode"].ToString()).OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// A station that scanned three papers and sent them to the server and to OSS, and backed
        /// them up.
        /// </summary>
        private static Token Sent(ExamServer exam)
        {
            var token = exam.Station();
            var server = exam.Scanned(token);
            // Paper 0004 of 二中 is added after Scanned, so the station holds three papers: 0001 and
            // 0002 of 一中, and 0004 of 二中.
            exam.Paper(token, "0004", "二中", 0, "A,B,#", "r0.jpg");
            server.Fix();
            var entries = ExamServer.Db(token).ExecuteDataTable("SELECT * FROM T_7");
            // The first upload gets a copy of the table, so the second upload, made with
            // UploadModel 1, gets a table the first call didn't touch.
            server.UploadToServerAuto(entries.Copy(), ExamServer.UploadPath, 3, 1);
            token.UploadModel = 1;
            server.UploadToServerAuto(entries, ExamServer.UploadPath, 3, 1);
            // Before SaveClientData runs, SavePath becomes a backslash path for each exam code,
            // for example D:\scan\1213\0001.jpg.
            ExamServer.Db(token).ExecuteNonQuery("UPDATE T_7 SET SavePath='D:\\scan\\1213\\'||ExamCode||'.jpg'");
            server.SaveClientData("\\\\exam\\backup");
            return token;
        }

        private static string Picture(string folder, string examCode, string file)
        {
            // Builds the path the asserts expect for a downloaded picture, for example
            // StartupPath\Picture_Check\物理\0002\q0.jpg.
            return Path.Combine(Application.StartupPath, folder, "物理", examCode, file);
        }

        [Fact]
        public void CheckDalChecksAndSavesPapers()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                exam.Loaded(token);
                ExamServer.EntryTable(token);
                exam.Paper(token, "0001", "一中", 0, "A,BC,#");
                exam.Paper(token, "0004", "二中", 0, "C,B,A");
                // Paper 0009 has Flag -1, and the GetData(4, null) assert expects it left out
                // while 0001 and 0004, with Flag 0, are returned.
                exam.Paper(token, "0009", "一中", -1, "A,B,#");
                var check = new CheckDal(token);
                // The subject list starts with a placeholder row before 物理.
                Assert.Equal(new object[] { "-请选择-", "物理" }, check.CurrentSubject().Rows.Cast<DataRow>().Select(x => x["Name"]));
                Assert.Equal(new[] { "0001", "0004" }, Codes(check.GetData(4, null)));
                var id = Convert.ToInt32(ExamServer.Row(token, "0001")["Id"]);
                // GetStudent is called with 7, the token's SubjectId and the number in T_7, and
                // returns the row of 0001 by its Id.
                Assert.Equal("BC", check.GetStudent(7, id).Rows[0]["obj_2"]);
                // Save takes rows of question Index and Answer. Here question 3 gets D, so obj_3
                // of 0001 changes from # to D.
                var result = new DataTable();
                result.Columns.Add("Index");
                result.Columns.Add("Answer");
                result.Rows.Add(3, "D");
                Assert.True(check.Save(id, result));
                // After the save, 0001 is the only paper GetData(3, null) returns.
                Assert.Equal(new[] { "0001" }, Codes(check.GetData(3, null)));
                Assert.Equal("D", ExamServer.Row(token, "0001")["obj_3"]);
                // The school is passed as a quoted SQL literal. Questions 1 to 2 are set to X in
                // the two 一中 papers, 0001 and 0009.
                Assert.Equal(2, check.SetObjectValue("'一中'", 1, 2, "X"));
                // Reads obj_1 and obj_2 of 0009 and obj_1 of 0004: the 一中 paper changed, and the
                // 二中 paper keeps C.
                Assert.Equal(new object[] { "X", "X", "C" }, new[] { "obj_1", "obj_2", "obj_1" }.Select((c, i) => ExamServer.Row(token, i < 2 ? "0009" : "0004")[c]));
            }
        }

        [Fact]
        public void GetDataPicksPapersByFlag()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                exam.Loaded(token);
                ExamServer.EntryTable(token);
                exam.Paper(token, "0001", "一中", 0, "A,BC,#");
                exam.Paper(token, "0002", "一中", 0, "AB,C,D");
                exam.Paper(token, "0004", "二中", 0, "#,B,CD");
                var check = new CheckDal(token);
                // Flag 2: a single-choice question with other than one mark; the default: any '#'.
                Assert.Equal(new[] { "0002", "0004" }, Codes(check.GetData(2, Paper(token))));
                // Flag 1 takes the default case: 0001 and 0004 each hold a '#'.
                Assert.Equal(new[] { "0001", "0004" }, Codes(check.GetData(1, Paper(token))));
                // The extra filter narrows the same result to the 二中 paper.
                Assert.Equal(new[] { "0004" }, Codes(check.GetData(1, Paper(token), "School='二中'")));
            }
        }

        [Fact]
        public void CheckDataFromTheServerIsLoadedOntoTheStation()
        {
            using (var exam = new ExamServer())
            {
                Sent(exam);
                // A second station, with a new database, fetches what the first station sent.
                var token = exam.Station();
                var server = exam.Loaded(token);
                ExamServer.EntryTable(token);
                // For this 一中 station, GetCheck is expected to list 0001 and 0002 but not 0004 of
                // 二中.
                var rows = server.GetCheck(Paper(token));
                Assert.Equal(new[] { "0001", "0002" }, Codes(rows));
                // With UploadModel 0, the picture q0.jpg of 0002 is fetched into Picture_Check,
                // and the row gets 图片 set to 核查 and the server's obj_1 value AB.
                Assert.True(server.LoadCheckData(Columns, rows.Select("ExamCode='0002'")[0], ExamServer.UploadPath));
                Assert.True(File.Exists(Picture("Picture_Check", "0002", "q0.jpg")));
                Assert.Equal("核查", ExamServer.Row(token, "0002")["图片"]);
                Assert.Equal("AB", ExamServer.Row(token, "0002")["obj_1"]);

                // With UploadModel 1, the pictures of 0001 come back by index as 0.jpg and 1.JPG,
                // keeping each extension's case. Path joins them with ';'.
                token.UploadModel = 1;
                Assert.True(server.LoadCheckData(Columns, rows.Select("ExamCode='0001'")[0], ExamServer.UploadPath));
                Assert.True(File.Exists(Picture("Picture_Check", "0001", "1.JPG")));
                Assert.Equal(Picture("Picture_Check", "0001", "0.jpg") + ";" + Picture("Picture_Check", "0001", "1.JPG"), ExamServer.Row(token, "0001")["Path"]);
            }
        }

        [Fact]
        public void LoadCheckDataSkipsKnownAndRefusesBadPapers()
        {
            using (var exam = new ExamServer())
            {
                var token = Sent(exam);
                var server = new ServerDal(token);
                // This station sent the papers itself, so the first check row is already in its
                // own T_7.
                var row = server.GetCheck(Paper(token)).Rows[0];
                Assert.True(server.LoadCheckData(Columns, row, ExamServer.UploadPath));
                // Loading a row the station already has creates no Picture_Check folder.
                Assert.False(Directory.Exists(Path.Combine(Application.StartupPath, "Picture_Check")));
                row["ExamCode"] = "0003";
                // Exam code 0003, which no paper in this test has, is expected to give false.
                Assert.False(server.LoadCheckData(Columns, row, ExamServer.UploadPath));
                row["ExamCode"] = "../x";
                // A code containing '..' must throw rather than be used in a picture path.
                Assert.Throws<InvalidOperationException>(() => server.LoadCheckData(Columns, row, ExamServer.UploadPath));
            }
        }

        [Fact]
        public void FlaggedPapersAreMarkedAndLoaded()
        {
            using (var exam = new ExamServer())
            {
                var token = Sent(exam);
                // Sent left UploadModel at 1, so it is set back to 0 to fetch pictures from the
                // server.
                token.UploadModel = 0;
                var server = new ServerDal(token);
                // LoadError marks the flagged paper 0002 in T_7: Flag -100, Result 阅卷异常, and both
                // upload columns back to 未传.
                Assert.True(server.LoadError());
                var local = ExamServer.Row(token, "0002");
                Assert.Equal(new object[] { -100, "阅卷异常", "未传", "未传" }, new[] { local["Flag"], local["Result"], local["图片"], local["客观题"] });
                // GetError2 is expected to return only 0002. Its column is named examCode, and
                // DataRow lookup finds it in any case.
                var flagged = server.GetError2();
                Assert.Equal("0002", flagged.Rows.Cast<DataRow>().Single()["examCode"]);
                Assert.True(server.LoadErrorData(flagged.Rows[0], ExamServer.UploadPath));
                // Path becomes the single local picture of 0002 under Picture_Error.
                Assert.Equal(Picture("Picture_Error", "0002", "q0.jpg"), ExamServer.Row(token, "0002")["Path"]);

                var other = exam.Station(uploadModel: 1);
                server = exam.Loaded(other);
                // This station has no T_7 yet, and LoadError is expected to return false.
                // LoadErrorData succeeds once EntryTable has run.
                Assert.False(server.LoadError());
                ExamServer.EntryTable(other);
                Assert.True(server.LoadErrorData(flagged.Rows[0], ExamServer.UploadPath));
                // From OSS, the picture is stored by its index as 0.jpg, and the row gets Flag
                // -100 here as well.
                Assert.True(File.Exists(Picture("Picture_Error", "0002", "0.jpg")));
                Assert.Equal(-100, ExamServer.Row(other, "0002")["Flag"]);
            }
        }
    }
}
