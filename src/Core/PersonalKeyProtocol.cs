using System.Text.RegularExpressions;

namespace TalleZa.Installer.Core
{
    /// <summary>The forms that the membership key exchange carries.</summary>
    internal static class PersonalKeyProtocol
    {
        /// <summary>A device binding id handed out by the server.</summary>
        internal static bool IsId(string value) { return value != null && Regex.IsMatch(value, @"\A[A-Za-z0-9_-]{16,64}\z"); }

        /// <summary>A game version on the helper's command line, such as 1.0.1.</summary>
        internal static bool IsVersion(string value) { return value != null && Regex.IsMatch(value, @"\A[0-9]{1,5}(?:\.[0-9]{1,5}){0,3}\z"); }
    }
}
