// Stand-in for the Aliyun OSS SDK, which no registry here serves: only the members that ServerDal
// calls. Each bucket is a folder below the temp folder, and each object a file at its key there.
using System.IO;
using System.Linq;

namespace Aliyun.OSS
{
    public class OssClient
    {
        public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        {
        }

        internal static string ObjectFile(string root, string bucket, string key)
        {
            return Path.Combine(Path.GetTempPath(), root, bucket, key);
        }

        public void PutObject(string bucketName, string key, string fileToUpload)
        {
            var file = ObjectFile("oss", bucketName, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy(fileToUpload, file, true);
        }

        /// <summary>
        /// Throws when the bucket holds no object at the key.
        /// </summary>
        public OssObject GetObject(string bucketName, string key)
        {
            var file = ObjectFile("oss", bucketName, key);
            // Keys are case-sensitive, as the service's are, even where the file system is not.
            if (!Directory.GetFiles(Path.GetDirectoryName(file)).Any(x => Path.GetFileName(x) == Path.GetFileName(file)))
            {
                throw new FileNotFoundException("No such object: " + key);
            }
            return new OssObject { Content = File.OpenRead(file) };
        }
    }

    public class OssObject
    {
        public Stream Content { get; internal set; }
    }
}
