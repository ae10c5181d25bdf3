using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalleZa.Installer.Core {
  /// <summary>Сессия входа в сайт: почта + токен, хранятся на диске.
  /// На диске почта и токен лежат в зашифрованном виде (Windows DPAPI).</summary>
  public sealed class Session {
    /// <summary>Фиксированный признак в файле сессии — помогает отличить свой файл от чужого.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TalleZa.Installer.Session.v1");

    /// <summary>
    /// The default site uses session.dat. Any other base URL gets its own file tagged with the
    /// first 4 bytes of its SHA-256 as 8 hex characters, so logins for different servers are kept
    /// apart.
    /// </summary>
    private static string FilePath {
      get {
        if (Api.BaseUrl == "https://talleza.com") {
          return Path.Combine(AppPaths.Ensure(), "session.dat");
        }
        using (var sha = SHA256.Create()) {
          string tag = BitConverter.ToString(
              sha.ComputeHash(Encoding.UTF8.GetBytes(Api.BaseUrl)), 0, 4).Replace("-", "").ToLowerInvariant();
          return Path.Combine(AppPaths.Ensure(), "session-" + tag + ".dat");
        }
      }
    }

    public string Email;
    public string Token;

    /// <summary>Прочитать сохранённую сессию, если она есть и не битая.</summary>
    public static Session Load() {
      try {
        if (!File.Exists(FilePath)) return null;
        byte[] protectedData = File.ReadAllBytes(FilePath);
        // Entropy must match what Save used and the same Windows user must be signed in. Otherwise
        // Unprotect throws and Load returns null.
        byte[] plain = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
        J o = J.Parse(Encoding.UTF8.GetString(plain));
        var s = new Session { Email = o["email"].Str(""), Token = o["token"].Str("") };
        // An empty token counts as no session, as does any read, decrypt or parse failure.
        return s.Token == "" ? null : s;
      } catch {
        return null;
      }
    }

    public void Save() {
      string text = J.Write(new Dictionary<string, object> { ["email"] = Email, ["token"] = Token });
      byte[] plain = Encoding.UTF8.GetBytes(text);
      byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
      File.WriteAllBytes(FilePath, encrypted);
    }

    public static void Clear() {
      // Errors are ignored, so logging out does not fail on a missing or locked file.
      try { File.Delete(FilePath); } catch { }
    }
  }
}
