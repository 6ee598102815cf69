/*
 * Turns a string into Base64 text of Windows DPAPI ciphertext bound to the current user, and back,
 * using UTF-16 bytes and one fixed entropy value that both directions must share.
 */
using System.Security.Cryptography;
using System.Text;

namespace JetLoginTool.Engine
{
    public static class EncryptionHandler
    {
        private static readonly byte[] entropy = Encoding.Unicode.GetBytes("Salt Is Not A Password");

        public static string EncryptString(string input)
        {
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(input),
                entropy,
                DataProtectionScope.CurrentUser);
            return System.Convert.ToBase64String(encryptedData);
        }

        public static string DecryptString(string encryptedData)
        {
            string decodedData;
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    System.Convert.FromBase64String(encryptedData),
                    entropy,
                    DataProtectionScope.CurrentUser);
                decodedData = Encoding.Unicode.GetString(decryptedData);
            }
            catch
            {
                // Bad Base64, or data protected by another user or with another entropy, ends
                // here, so callers get an empty string instead of an exception.
                decodedData = "";
            }
            return decodedData;
        }
    }
}
