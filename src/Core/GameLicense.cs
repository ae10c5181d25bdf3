using System;

namespace TalleZa.Installer.Core
{
    /// <summary>This PC's licences for the packs that need one, one file per product.</summary>
    public static class GameLicense
    {
        public static string Dir;

        public static LicenseState State(string slug) { throw new NotImplementedException(); }

        public static bool NeedsRefresh(string slug) { throw new NotImplementedException(); }

        public static void Delete(string slug) { throw new NotImplementedException(); }

        public static string MachineHash() { throw new NotImplementedException(); }

        internal static string Id(string slug) { throw new NotImplementedException(); }
    }
}
