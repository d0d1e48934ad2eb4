using System.Security.Cryptography;
using System.Text;

namespace PelraLor.Extensions
{
    internal class MD5Core
    {
        /// <summary>
        /// The 16-byte MD5 digest of the UTF-8 bytes of the text.
        /// </summary>
        public static byte[] GetHash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            }
        }
    }
}
