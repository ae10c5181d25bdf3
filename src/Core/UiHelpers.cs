/*
 * Formats byte sizes, speeds, remaining times and counts as Russian text for the UI, and defines
 * the receipt kept for a paid copy.
 */
using System;
using System.Globalization;

namespace TalleZa.Installer.Core
{
    /// Human formatting for sizes, speeds and durations.
    public static class Fmt
    {
        private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        public static string Size(long bytes)
        {
            if (bytes <= 0) return "";
            double v = bytes;
            string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            // Divides by 1024 until the value is under 1024 or the unit reaches ТБ. Bytes and
            // values from 100 up are shown whole; others keep one decimal with the ru-RU comma.
            // For example, 1536 bytes gives "1,5 КБ".
            return v.ToString(v >= 100 || u == 0 ? "0" : "0.#", Ru) + " " + units[u];
        }

        public static string Speed(double bytesPerSecond)
        {
            // Fractions are truncated, so a speed under 1 B/s has no size to show and is empty.
            if (bytesPerSecond < 1) return "";
            return Size((long)bytesPerSecond) + "/с";
        }

        /// Empty for a non-finite or negative duration.
        public static string Eta(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "";
            // Rounds up to whole seconds first, so 59.2 s shows as "1 мин 0 с" and 0 s as "1 с".
            // The hours branch uses the total, so 90 minutes reads "1 ч 30 мин".
            TimeSpan t = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            if (t.TotalHours >= 1) return string.Format("{0} ч {1} мин", (int)t.TotalHours, t.Minutes);
            if (t.TotalMinutes >= 1) return string.Format("{0} мин {1} с", t.Minutes, t.Seconds);
            return string.Format("{0} с", Math.Max(1, t.Seconds));
        }

        public static string Number(long n)
        {
            // N0 with ru-RU groups thousands with that culture's separator and shows no decimals.
            return n.ToString("N0", Ru);
        }
    }
    public sealed class PaidCopyReceipt
    {
        public string Mark { get; set; }
        public string Manifest { get; set; }
        public string Signature { get; set; }
        public string BaseManifest { get; set; }
        public string BaseSignature { get; set; }
        public bool Development { get; set; }
    }
}
