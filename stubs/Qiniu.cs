// Stand-in for the Qiniu SDK, which no registry here serves: only the members that ServerDal
// calls. Upload tokens are signed with the secret key and checked on upload; each bucket is a
// folder below the temp folder, and each uploaded file is stored at its key there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Qiniu.Common
{
    public static class Config
    {
        /// <summary>
        /// Picks the upload zone of a bucket; this stand-in has only the local one.
        /// </summary>
        public static void AutoZone(string accessKey, string bucket, bool useHttps)
        {
        }
    }
}

namespace Qiniu.Util
{
    public class Mac
    {
        /// <summary>The accounts the stand-in service knows, access key to secret key.</summary>
        internal static readonly Dictionary<string, string> Accounts = new Dictionary<string, string>();

        public Mac(string accessKey, string secretKey)
        {
            AccessKey = accessKey;
            SecretKey = secretKey;
            lock (Accounts)
            {
                Accounts[accessKey] = secretKey;
            }
        }

        public string AccessKey { get; private set; }
        public string SecretKey { get; private set; }

        internal static string Sign(string secretKey, string data)
        {
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secretKey)))
            {
                return Base64.UrlSafe(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }
    }

    internal static class Base64
    {
        internal static string UrlSafe(byte[] data)
        {
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_');
        }

        internal static string Decode(string data)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(data.Replace('-', '+').Replace('_', '/')));
        }
    }

    public static class Auth
    {
        /// <summary>
        /// Gives "accessKey:signature:policy", the policy in URL-safe base64 and the signature an
        /// HMAC-SHA1 over it with the secret key.
        /// </summary>
        public static string CreateUploadToken(Mac mac, string putPolicy)
        {
            var encodedPolicy = Base64.UrlSafe(Encoding.UTF8.GetBytes(putPolicy));
            return mac.AccessKey + ":" + Mac.Sign(mac.SecretKey, encodedPolicy) + ":" + encodedPolicy;
        }
    }
}

namespace Qiniu.IO.Model
{
    public class PutPolicy
    {
        /// <summary>"bucket" or "bucket:key".</summary>
        [JsonProperty("scope")]
        public string Scope { get; set; }

        /// <summary>Unix time after which an upload token of this policy is refused.</summary>
        [JsonProperty("deadline")]
        public long Deadline { get; set; }

        public void SetExpires(int seconds)
        {
            Deadline = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds;
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}

namespace Qiniu.Http
{
    public class HttpResult
    {
        public int Code { get; set; }
        public string Text { get; set; }
    }
}

namespace Qiniu.IO
{
    using Qiniu.Http;
    using Qiniu.IO.Model;
    using Qiniu.Util;

    public class UploadManager
    {
        public UploadManager(long putThreshold, bool useHttps)
        {
        }

        /// <summary>
        /// Checks the token's signature, scope and deadline, then stores the file under its
        /// bucket's folder: 200 on success, 401 for a bad token, 403 for a key outside the scope.
        /// </summary>
        public HttpResult UploadFile(string localFile, string saveKey, string token)
        {
            var parts = token.Split(':');
            string secretKey;
            lock (Mac.Accounts)
            {
                Mac.Accounts.TryGetValue(parts[0], out secretKey);
            }
            if (parts.Length != 3 || secretKey == null || Mac.Sign(secretKey, parts[2]) != parts[1])
            {
                return new HttpResult { Code = 401, Text = "bad token" };
            }
            var policy = JsonConvert.DeserializeObject<PutPolicy>(Base64.Decode(parts[2]));
            if (policy.Deadline < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return new HttpResult { Code = 401, Text = "expired token" };
            }
            var scope = policy.Scope.Split(new[] { ':' }, 2);
            if (scope.Length == 2 && scope[1] != saveKey)
            {
                return new HttpResult { Code = 403, Text = "key doesn't match with scope" };
            }
            var file = Aliyun.OSS.OssClient.ObjectFile("qiniu", scope[0], saveKey);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy(localFile, file, true);
            return new HttpResult { Code = 200, Text = JsonConvert.SerializeObject(new { key = saveKey }) };
        }
    }
}
