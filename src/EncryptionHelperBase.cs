using System;
using System.Security.Cryptography;
using System.Text;

namespace ViewImageKing360
{
    /// <summary>
    /// Protects text for the current Windows user with DPAPI, as Base64 text.
    /// </summary>
    public static class EncryptionHelperBase
    {
        /// <summary>
        /// 加密.
        /// </summary>
        /// <param name="text">text.</param>
        /// <returns>Base64 text.</returns>
        public static string Encrypt(string text)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// 解密. Text that is not Base64, or was protected for another user, throws.
        /// </summary>
        /// <param name="text">Base64 text.</param>
        /// <returns>text.</returns>
        public static string Decrypt(string text)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
