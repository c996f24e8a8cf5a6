using System;
using System.Security.Cryptography;
using System.Text;

namespace NorviZo.Core.Security
{
    /// <summary>
    /// Protects secrets with DPAPI in machine scope, so the engine service and the client on the
    /// same machine read what either wrote. Null stays null.
    /// </summary>
    public static class SecretBox
    {
        public static string Protect(string plain)
        {
            if (plain == null) return null;
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(bytes);
        }

        public static string Unprotect(string protectedText)
        {
            if (protectedText == null) return null;
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
