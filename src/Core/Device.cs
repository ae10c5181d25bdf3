using System;
using System.IO;
using System.Security.Cryptography;

namespace TalleZa.Installer.Core
{
    /// <summary>
    /// This installation's device key, made once per data folder and kept there DPAPI-protected.
    /// Id is the first 16 bytes of the SHA-256 of the public key, in hex.
    /// </summary>
    public static class Device
    {
        private static readonly object Gate = new object();
        private static string _dir, _publicKey;

        public static string PublicKey
        {
            get
            {
                lock (Gate)
                {
                    // A new --data folder gets its own key.
                    if (_publicKey != null && _dir == AppPaths.DataDir) return _publicKey;
                    var file = Path.Combine(AppPaths.Ensure(), "device.dat");
                    using (var rsa = new RSACryptoServiceProvider(2048))
                    {
                        try { rsa.ImportCspBlob(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)); }
                        catch (Exception ex) when (ex is IOException || ex is CryptographicException)
                        {
                            File.WriteAllBytes(file, ProtectedData.Protect(rsa.ExportCspBlob(true), null, DataProtectionScope.CurrentUser));
                        }
                        _publicKey = Convert.ToBase64String(rsa.ExportCspBlob(false));
                        _dir = AppPaths.DataDir;
                        return _publicKey;
                    }
                }
            }
        }

        public static string Id
        {
            get
            {
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Convert.FromBase64String(PublicKey)), 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
