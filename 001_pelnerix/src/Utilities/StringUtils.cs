/*
 * Computes an MD5 digest of a string's UTF-8 bytes and returns it as lowercase hexadecimal text.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace pelnerix.Utilities
{
    class StringUtils
    {
        public static string MD5Hash(string input)
        {
            // Use input string to calculate MD5 hash
            StringBuilder sb = new StringBuilder();
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "x2" pads each byte to two digits, so 0x0A becomes "0a" and the 16-byte hash
                    // always gives 32 characters.
                    sb.Append(hashBytes[i].ToString("x2"));
                }
            }
            return sb.ToString();
        }
    }
}
