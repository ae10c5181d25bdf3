using System;
using System.IO;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class GameLicenseTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "talleza-licenses-" + Guid.NewGuid().ToString("N"));

        public GameLicenseTests() { GameLicense.Dir = _dir; }

        public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

        private void File(string slug, string license, DateTime? expires, string state)
        {
            Directory.CreateDirectory(_dir);
            System.IO.File.WriteAllText(Path.Combine(_dir, slug + ".json"), J.Write(new
            {
                slug, id = "lic-1", license, expires = expires?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), state
            }));
        }

        [Fact]
        public void StateComesFromTheFile()
        {
            Assert.Equal(LicenseState.None, GameLicense.State("game"));
            File("active", "token", DateTime.UtcNow.AddDays(30), "active");
            File("old", "token", DateTime.UtcNow.AddMinutes(-1), "active");
            File("told-expired", "token", DateTime.UtcNow.AddDays(30), "expired");
            File("denied", null, null, "denied");
            File("no-token", null, DateTime.UtcNow.AddDays(30), "active");
            System.IO.File.WriteAllText(Path.Combine(_dir, "torn.json"), "{\"slug\":\"to");
            Assert.Equal(LicenseState.Active, GameLicense.State("active"));
            Assert.Equal(LicenseState.Expired, GameLicense.State("old"));
            Assert.Equal(LicenseState.Expired, GameLicense.State("told-expired"));
            Assert.Equal(LicenseState.Denied, GameLicense.State("denied"));
            Assert.Equal(LicenseState.None, GameLicense.State("no-token"));
            Assert.Equal(LicenseState.None, GameLicense.State("torn"));
            Assert.Throws<ArgumentException>(() => GameLicense.State("../active"));
            Assert.Throws<ArgumentException>(() => GameLicense.State("Active"));
        }

        [Fact]
        public void NeedsRefreshWhenMissingRefusedOrNearItsEnd()
        {
            File("fresh", "token", DateTime.UtcNow.AddDays(4), "active");
            File("ending", "token", DateTime.UtcNow.AddDays(2), "active");
            File("denied", null, null, "denied");
            Assert.False(GameLicense.NeedsRefresh("fresh"));
            Assert.True(GameLicense.NeedsRefresh("ending"));
            Assert.True(GameLicense.NeedsRefresh("denied"));
            Assert.True(GameLicense.NeedsRefresh("missing"));
        }

        [Fact]
        public void DeleteRemovesOnlyThatLicence()
        {
            GameLicense.Delete("game");
            File("game", "token", DateTime.UtcNow.AddDays(30), "active");
            File("other", "token", DateTime.UtcNow.AddDays(30), "active");
            GameLicense.Delete("game");
            Assert.Equal(LicenseState.None, GameLicense.State("game"));
            Assert.Equal(LicenseState.Active, GameLicense.State("other"));
        }
    }
}
