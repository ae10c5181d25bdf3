/*
 * Holds the minimum transfer rate and the measuring window used as AccessGrant.FreePolicy, read
 * from server JSON with Default as the fallback.
 */
using System;

namespace TalleZa.Installer.Core
{
    internal sealed class MirrorPolicy
    {
        internal static readonly MirrorPolicy Default = new MirrorPolicy(1024 * 1024, TimeSpan.FromSeconds(60));
        internal readonly long MinBytesPerSecond; internal readonly TimeSpan Window;
        private MirrorPolicy(long minBytesPerSecond, TimeSpan window) { MinBytesPerSecond = minBytesPerSecond; Window = window; }
        internal static MirrorPolicy Read(J j)
        {
            if (j.IsNull) return Default;
            long rate = j["minBytesPerSecond"].Long(-1), seconds = j["windowSeconds"].Long(-1);
            // One bad value discards both: rate must be 0–64 MiB/s and window 5–600 s. A missing
            // field reads as -1 and also falls back to Default.
            return rate < 0 || rate > 64 * 1024 * 1024 || seconds < 5 || seconds > 600 ? Default : new MirrorPolicy(rate, TimeSpan.FromSeconds(seconds));
        }
    }
}
