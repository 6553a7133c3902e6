using System;
using System.Security.Cryptography;
using System.Text;

namespace TelriZo
{
    /// <summary>
    /// Identifies this installation: a hash of the machine and user, kept for the app token.
    /// </summary>
    public static class UniqueId
    {
        private static string idHash = "";

        public static void CreateUniqueIDHash()
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName));
                idHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public static string AppToken()
        {
            return idHash;
        }
    }
}
