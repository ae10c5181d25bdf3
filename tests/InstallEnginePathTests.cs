/*
 * Checks that InstallEngine.SafeTarget throws InstallException for parent escapes, drive and UNC
 * roots, the .talleza folder, the CON device name and a colon. It also checks that a nested
 * relative path with either slash maps under the game folder, with or without a trailing separator
 * on that folder.
 */
using System.IO;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class InstallEnginePathTests
    {
        [Fact]
        public void SafeTargetRefusesTheSelfTestsEvilPathsAndKeepsNestedOnesInside()
        {
            var gameDir = Path.Combine(Path.GetTempPath(), "talleza-game");
            foreach (var evil in new[] { @"..\evil.txt", @"C:\evil.txt", "game/../../evil.txt", ".talleza/x", "CON", "a/b:c", @"\\server\share\x" })
                Assert.Throws<InstallException>(() => InstallEngine.SafeTarget(gameDir, evil));
            Assert.Equal(Path.Combine(gameDir, "data", "sub", "a.pak"), InstallEngine.SafeTarget(gameDir, "data/sub/a.pak"));
            Assert.Equal(Path.Combine(gameDir, "data", "b.pak"), InstallEngine.SafeTarget(gameDir + Path.DirectorySeparatorChar, @"data\b.pak"));
        }
    }
}
