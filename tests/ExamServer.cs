using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Scan.Data;
using Scan.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scan.DataAccess.Tests
{
    /// <summary>
    /// The exam-server stand-in on a free loopback port, and stations that use it, each with its
    /// own database in a new folder.
    /// </summary>
    public sealed class ExamServer : IDisposable
    {
        public const string UploadPath = "https://scan-bucket.oss.test/2026";
        private readonly Process process;
        private readonly int port;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "scan-tests", Guid.NewGuid().ToString("N"));

        public ExamServer()
        {
            port = FreePort();
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "exam_server.py")))
                root = Path.GetDirectoryName(root);
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "exam_server.py") + "\" " + port) { UseShellExecute = false });
            CleanUp();
            for (var i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(50); }
            }
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            CleanUp();
        }

        /// <summary>
        /// Removes the pictures that stations loaded beside the program, and this server's folder.
        /// </summary>
        private void CleanUp()
        {
            foreach (var folder in new[] { Path.Combine(Application.StartupPath, "Picture_Check"), Path.Combine(Application.StartupPath, "Picture_Error"), Dir })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
        }

        /// <summary>
        /// A station's token on a new database file, as the station program fills it.
        /// </summary>
        public Token Station(string school = "一中", int uploadModel = 0)
        {
            return new Token
            {
                ServerUrl = "http://127.0.0.1:" + port + "/",
                DbFullFile = Path.Combine(Dir, Guid.NewGuid().ToString("N"), "scan.db"),
                DataBaseName = "exam2026",
                ProjectId = 1,
                SubjectId = 7,
                Name = school,
                SchoolAdmin = school,
                UploadModel = uploadModel,
                Endpoint = "https://oss.test",
                Bucket = "scan-bucket",
                AccessKeyId = "id",
                AccessKeySecret = "secret",
                QiniuAccessKey = "qiniu-ak",
                QiniuSecretKey = "qiniu-sk",
                QiniuBucket = "scan-qiniu",
                QiniuDomain = "http://qiniu.test",
            };
        }

        /// <summary>
        /// A station that made its database and downloaded the project, subject and students.
        /// </summary>
        public ServerDal Loaded(Token token)
        {
            var server = new ServerDal(token);
            server.CreateDataBase();
            server.LoadProject();
            server.LoadSubject();
            token.SubjectName = server.GetCurrentSubjectName();
            server.LoadStudent("0");
            return server;
        }

        /// <summary>
        /// A loaded station that scanned two papers of 一中, 0001 with two images and 0002 with one.
        /// </summary>
        public ServerDal Scanned(Token token)
        {
            var server = Loaded(token);
            EntryTable(token);
            Paper(token, "0001", "一中", 0, "A,BC,#", "p0.jpg", "p1.JPG");
            Paper(token, "0002", "一中", 0, "AB,C,D", "q0.jpg");
            return server;
        }

        public static IExecuteable Db(Token token)
        {
            return DatabaseFactory.CreateInstance(token.ConnectionString, "System.Data.SQLite");
        }

        /// <summary>
        /// The entry table as the scanning part of the station makes it.
        /// </summary>
        public static void EntryTable(Token token)
        {
            Db(token).ExecuteNonQuery("CREATE TABLE T_7 (Id INTEGER PRIMARY KEY AUTOINCREMENT, ExamCode VARCHAR, School VARCHAR, AB VARCHAR, obj_1 VARCHAR, obj_2 VARCHAR, obj_3 VARCHAR, sub_13 VARCHAR, Path VARCHAR, SavePath VARCHAR, Flag INT, Result VARCHAR, IsChecked INT DEFAULT 0, CheckDate DATETIME, [客观题] VARCHAR DEFAULT '未传', [图片] VARCHAR DEFAULT '未传')");
        }

        /// <summary>
        /// A scanned paper: its answers to questions 1 to 3 ("A,B,#") and its image files, made here.
        /// </summary>
        public void Paper(Token token, string examCode, string school, int flag, string answers, params string[] images)
        {
            var files = images.Select(name => Path.Combine(Dir, examCode, name)).ToArray();
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var bitmap = new Bitmap(4, 4))
                    bitmap.Save(file, ImageFormat.Jpeg);
            }
            var obj = answers.Split(',');
            var values = new ParameterCollection { { "@code", examCode }, { "@school", school }, { "@flag", flag }, { "@o1", obj[0] }, { "@o2", obj[1] }, { "@o3", obj[2] }, { "@path", string.Join(";", files) } };
            Db(token).ExecuteNonQuery("INSERT INTO T_7 (ExamCode, School, AB, obj_1, obj_2, obj_3, sub_13, Path, SavePath, Flag, CheckDate) VALUES (@code, @school, 'A', @o1, @o2, @o3, '', @path, @path, @flag, DATETIME('now'))", values);
        }

        public static DataRow Row(Token token, string examCode)
        {
            return Db(token).ExecuteDataTable("SELECT * FROM T_7 WHERE ExamCode='" + examCode + "'").Rows[0];
        }
    }
}
