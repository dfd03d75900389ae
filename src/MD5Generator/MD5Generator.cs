/*
 * Computes the MD5 digest of a file and returns it as uppercase hexadecimal, two characters per
 * byte.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;
namespace MD5Generator
{
    internal class MD5Generator
    {

        public string Generate(FileInfo f)
        {
            // Opens the file by its bare name, so the path resolves against the process's current
            // directory.
            using(FileStream fs = new FileStream(f.Name, FileMode.Open, FileAccess.Read))
            {
                var md5 = new MD5CryptoServiceProvider();
                StringBuilder sb = new StringBuilder();
                foreach (var item in md5.ComputeHash(fs))
                    sb.Append(item.ToString("x2").ToUpper());
                return sb.ToString();
            }
        }
    }
}
