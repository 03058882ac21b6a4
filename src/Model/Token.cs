using System.Collections.Generic;
using System.Data;

namespace Scan.Model
{
    /// <summary>
    /// The station's settings, filled by the caller: which database, which exam server, which
    /// subject and school, and where answer images go.
    /// </summary>
    public class Token
    {
        public int SubjectId { get; set; }
        public string SubjectName { get; set; }
        public int ProjectId { get; set; }
        /// <summary>The exam's database on the server.</summary>
        public string DataBaseName { get; set; }
        /// <summary>The station's school.</summary>
        public string Name { get; set; }
        /// <summary>The school this station scans for, or "*" for every school.</summary>
        public string SchoolAdmin { get; set; }
        /// <summary>Further schools this station scans.</summary>
        public string[] ScanSchools { get; set; } = new string[0];
        /// <summary>The students this station may scan, keyed by exam code.</summary>
        public Dictionary<string, DataRow> Students { get; } = new Dictionary<string, DataRow>();
        /// <summary>The server's address, ending with '/', to which controller names are added.</summary>
        public string ServerUrl { get; set; }
        /// <summary>The station's SQLite database file.</summary>
        public string DbFullFile { get; set; }
        public string ConnectionString
        {
            get { return "Data Source=" + DbFullFile; }
        }
        /// <summary>Where answer images go: 0 the exam server, 1 Aliyun OSS, 2 Qiniu.</summary>
        public int UploadModel { get; set; }
        public string Endpoint { get; set; }
        public string AccessKeyId { get; set; }
        public string AccessKeySecret { get; set; }
        public string Bucket { get; set; }
        public string QiniuAccessKey { get; set; }
        public string QiniuSecretKey { get; set; }
        public string QiniuBucket { get; set; }
        public string QiniuDomain { get; set; }
    }
}
