using System;

namespace TalleZa.Installer.Core
{
    public sealed class InstallProgress
    {
        /// <summary>"check", "carry", "download", "local" or "apply".</summary>
        public string Stage;
        public string File;
        public long Done, Total;
        /// <summary>Bytes per second; 0 when unknown.</summary>
        public double Speed;

        public double Percent { get { return Total <= 0 ? 0 : Math.Min(100, Math.Max(0, Done * 100.0 / Total)); } }
    }
}
