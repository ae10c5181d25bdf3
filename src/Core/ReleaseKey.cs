/*
 * Verifies signatures against embedded public keys, using the development key when Api.BaseUrl is
 * a loopback address and the production keys otherwise. Verify accepts either production key,
 * while VerifyClient accepts only the second.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TalleZa.Installer.Core {
  public static class ReleaseKey {
    private const string ProductionPublicXy =
        "yDG8raKlPL8aoP51wg2Qd7QRxOigPapzhKUdw7fNVPF9FydISgzhO11Hq20qV3SR+6zF88y/9qnnOd4evEbSYg==";
    private const string ProductionPublicXy2 =
        "Dibpt2f/npZK39bQUSgfWq+hicqKmjXM/t+4aE+b7UIzbtZC6H0CWmFSODUyOGAMDdVyqcG/vcVfIJ211BEeDA==";
    private const string DevelopmentPublicXy =
        "iIDnTQFSO4KI/4EgrZf+USO9G3xaptb3Hs2Xt79Qm+3q/5Wj/c+52VgtuQ0/7SORj7LorXbz7k6kCExCYFlfiA==";

    // Ключи: ECDSA P-256, подпись по SHA-256.
    public static bool Verify(byte[] data, string signatureBase64) =>
        new Uri(Api.BaseUrl).IsLoopback
            ? Verify(data, signatureBase64, DevelopmentPublicXy)
            : VerifyProduction(data, signatureBase64);

    internal static bool VerifyProduction(byte[] data, string signatureBase64) =>
        Verify(data, signatureBase64, ProductionPublicXy)
        || Verify(data, signatureBase64, ProductionPublicXy2);

    public static bool VerifyClient(byte[] data, string signatureBase64) =>
        Verify(data, signatureBase64, new Uri(Api.BaseUrl).IsLoopback
                                          ? DevelopmentPublicXy
                                          : ProductionPublicXy2);

    /// <summary>
    /// Malformed base64, or a signature that is not 64 bytes, returns false instead of throwing.
    /// The stored point is prefixed with the magic and a key length of 32 to form the ECC public
    /// blob that CNG imports.
    /// </summary>
    private static bool Verify(byte[] data, string signatureBase64, string publicXy) {
      byte[] signature;
      try { signature = Convert.FromBase64String(signatureBase64 ?? ""); }
      catch { return false; }
      if (signature.Length != 64) return false;
      byte[] point = Convert.FromBase64String(publicXy);
      const int ecdsaP256PublicMagic = 0x31534345; // ECS1 из BCrypt
      byte[] blob = new byte[8 + point.Length];
      BitConverter.GetBytes(ecdsaP256PublicMagic).CopyTo(blob, 0);
      BitConverter.GetBytes(32).CopyTo(blob, 4);
      Buffer.BlockCopy(point, 0, blob, 8, point.Length);
      using (var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
      using (var ecdsa = new ECDsaCng(key) {
               HashAlgorithm = CngAlgorithm.Sha256,
             }) {
        return ecdsa.VerifyData(data, signature);
      }
    }
  }
}
