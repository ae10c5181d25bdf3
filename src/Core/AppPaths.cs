using System;
using System.IO;

namespace TalleZa.Installer.Core
{
    /// <summary>Where the installer keeps its own files (sessions, installs.json, covers).</summary>
    public static class AppPaths
    {
        /// <summary>--data replaces it.</summary>
        public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleZa", "Installer");

        public static string Ensure(string sub = null)
        {
            var dir = sub == null ? DataDir : Path.Combine(DataDir, sub);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Version { get { return typeof(AppPaths).Assembly.GetName().Version.ToString(3); } }
    }
}
