using System;
using System.IO;

namespace Scan.Core.Common
{
    public static class ImageTool
    {
        /// <summary>
        /// Writes an image given in base64 to a file.
        /// </summary>
        public static void Base64StringToFile(string base64, string path)
        {
            File.WriteAllBytes(path, Convert.FromBase64String(base64));
        }
    }
}
