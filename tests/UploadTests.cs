/*
 * Tests the data a scanning station sends away: scanned papers and their images, the answer key,
 * and a backup of its entry table. Each test starts an ExamServer, takes a station token and
 * usually calls Scanned or Loaded first, so that table T_7 and the image folders exist. Uploads
 * are checked through row columns such as 客观题, 图片, OSSFlag and OSSPath. Image storage depends on
 * token.UploadModel: 1 uses OSS, 2 uses the local folder standing in for Qiniu, and 3 throws.
 */
using System;
using System.IO;
using Aliyun.OSS;
using Scan.Model;
using Xunit;

namespace Scan.DataAccess.Tests
{
    /// <summary>
    /// Papers, answer images, the answer key and the station's data sent away.
    /// </summary>
    public class UploadTests
    {
        /// <summary>
        /// The where text is appended to the SQL as it stands; the default Flag&gt;=0 selects every
        /// row the test wants to send.
        /// </summary>
        private static System.Data.DataTable Entries(Token token, string where = "Flag>=0")
        {
            return ExamServer.Db(token).ExecuteDataTable("SELECT * FROM T_7 WHERE " + where);
        }

        [Fact]
        public void UploadToServerAutoSendsPapersAndMarksThemSent()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                var server = exam.Scanned(token);
                exam.Paper(token, "0009", "一中", -38, "A,B,C");
                // Two of the three papers are counted as sent, and 0009, added after scanning,
                // stays 未传.
                Assert.Equal(2, server.UploadToServerAuto(Entries(token), ExamServer.UploadPath, 3, 1));
                Assert.Equal("已传", ExamServer.Row(token, "0001")["客观题"]);
                Assert.Equal("已传", ExamServer.Row(token, "0002")["图片"]);
                Assert.Equal("未传", ExamServer.Row(token, "0009")["图片"]);
            }
        }

        [Fact]
        public void UploadToServerAutoPutsImagesInCloudStorage()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station(uploadModel: 1);
                // A fresh bucket name on each run keeps objects from an earlier run from matching
                // the length check.
                token.Bucket = "b" + Guid.NewGuid().ToString("N");
                var server = exam.Scanned(token);
                server.Fix();
                // The part of the URL after the host becomes the key prefix, so 0001's page p1.JPG
                // is stored as 2026/0001/1.JPG and OSSPath lists the stored names "0.jpg;1.JPG".
                Assert.Equal(1, server.UploadToServerAuto(Entries(token, "ExamCode='0001'"), "https://" + token.Bucket + ".oss.test/2026", 3, 1));
                var row = ExamServer.Row(token, "0001");
                Assert.Equal(new object[] { 1, "0.jpg;1.JPG", "已传" }, new[] { row["OSSFlag"], row["OSSPath"], row["图片"] });
                using (var content = new OssClient(token.Endpoint, token.AccessKeyId, token.AccessKeySecret).GetObject(token.Bucket, "2026/0001/1.JPG").Content)
                    Assert.Equal(new FileInfo(Path.Combine(exam.Dir, "0001", "p1.JPG")).Length, content.Length);

                token.UploadModel = 2;
                token.QiniuBucket = token.Bucket;
                // With UploadModel 2 the files land under the temp folder
                // qiniu/<bucket>/2026/0002, and 0002 has only 0.jpg.
                Assert.Equal(1, server.UploadToServerAuto(Entries(token, "ExamCode='0002'"), token.QiniuDomain + "/2026", 3, 1));
                Assert.Equal("0.jpg", ExamServer.Row(token, "0002")["OSSPath"]);
                Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "qiniu", token.Bucket, "2026", "0002", "0.jpg")));
            }
        }

        [Fact]
        public void UploadToServerAutoErrors()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station(uploadModel: 1);
                var server = exam.Scanned(token);
                server.Fix();
                // With no objective or subjective questions nothing is sent, and the papers count as sent.
                token.ServerUrl = "http://127.0.0.1:9/";
                // ServerUrl points at a port that does not answer, so the call succeeds only
                // because 0 objective and 0 subjective questions mean no request is made.
                Assert.Equal(2, server.UploadToServerAuto(Entries(token), ExamServer.UploadPath, 0, 0));
                Assert.Equal("已传", ExamServer.Row(token, "0002")["图片"]);
                token.UploadModel = 3;
                // Any upload mode other than 1 or 2 throws with the mode number in the message.
                Assert.Equal("UploadModel Error:3", Assert.Throws<Exception>(() => server.UploadToServerAuto(Entries(token), ExamServer.UploadPath, 0, 1)).Message);
                token.UploadModel = 1;
                File.Delete(Path.Combine(exam.Dir, "0002", "q0.jpg"));
                // With q0.jpg missing, the upload throws, and 0002's OSSFlag stays 0.
                Assert.Throws<Exception>(() => server.UploadToServerAuto(Entries(token, "ExamCode='0002'"), ExamServer.UploadPath, 0, 1));
                Assert.Equal(0, ExamServer.Row(token, "0002")["OSSFlag"]);
            }
        }

        [Fact]
        public void SaveAnswerSendsTheAnswerKey()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                var server = exam.Loaded(token);
                // SaveAnswer returns 0 while there is no Answer_7 table, and after that it returns
                // one per answer row: 3.
                Assert.Equal(0, server.SaveAnswer());
                ExamServer.Db(token).ExecuteNonQuery("CREATE TABLE Answer_7 (timu VARCHAR, key VARCHAR, ab VARCHAR); INSERT INTO Answer_7 VALUES ('1','A','A'),('2','BC','A'),('3','D','A');");
                Assert.Equal(3, server.SaveAnswer());
            }
        }

        [Fact]
        public void SaveClientDataBacksUpTheEntryTable()
        {
            using (var exam = new ExamServer())
            {
                var token = exam.Station();
                var server = exam.Scanned(token);
                // Paths as the station saves them on its own disk.
                ExamServer.Db(token).ExecuteNonQuery("UPDATE T_7 SET SavePath='D:\\scan\\1213\\'||ExamCode||'.jpg'");
                // Each SavePath is rebuilt under the backup root from its last folder and file
                // name, so D:\scan\1213\0001.jpg becomes \\exam\backup\1213\0001.jpg, stored with
                // its backslashes doubled.
                server.SaveClientData("\\\\exam\\backup");
                var rows = server.GetScanInfo(0, false);
                Assert.Equal(2, rows.Rows.Count);
                Assert.Equal(Path.Combine("\\\\exam\\backup", "1213", "0001.jpg").Replace("\\", "\\\\"), rows.Rows[0]["SavePath"]);
                // A station for 二中 sees none of these rows, so GetScanInfo is scoped to the
                // station's school.
                Assert.Empty(new ServerDal(exam.Station("二中")).GetScanInfo(0, false).Rows);
            }
        }
    }
}
