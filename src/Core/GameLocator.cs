using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalleZa.Installer.Core
{
    /// <summary>Finds the copies of a game on this PC.</summary>
    public static class GameLocator
    {
        public static Task<List<string>> Find(Product product, CancellationToken ct) { throw new NotImplementedException(); }

        public static string ReportedVersion(string dir, string slug) { throw new NotImplementedException(); }

        public static bool IsPassion(string slug) { throw new NotImplementedException(); }
    }
}
