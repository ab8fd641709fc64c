using System;
using System.Security.Cryptography;
using System.Text;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Encrypts short texts (stored passwords, dates) for this machine with the operating system's
    /// data protection, and decrypts them; no key is kept in the program.
    /// </summary>
    public static class RijndaelSecurity
    {
        public static string Encrypt(string text)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text ?? string.Empty), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        public static string Decrypt(string encrypted)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
    }
}
