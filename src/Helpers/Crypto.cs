/*
 * Password hashing: passwords are stored and compared only as their SHA-512 hash (hex).
 */
using System.Security.Cryptography;
using System.Text;

namespace TimesheetExpress.Helpers
{
    public static class Crypto
    {
        public static string HashSHA512(string text)
        {
            var bytes = SHA512.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            return System.Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
