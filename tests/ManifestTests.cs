/*
 * Tests for Manifest.From on JSON built from anonymous objects. It throws
 * InvalidOperationException for a missing or unsupported formatVersion, an empty file list, a
 * sha256 that is not 64 hex digits, a negative size or a blank path. A valid entry keeps size 0
 * and has its hash lowered to lowercase.
 */
using System;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class ManifestTests
    {
        static readonly string Sha = new string('a', 64);

        /// <summary>
        /// formatVersion is typed object so a test can pass null or an unsupported number. The
        /// product and version fields are fixed as p and 1.0.
        /// </summary>
        static Manifest From(object formatVersion, params object[] files)
        {
            return Manifest.From(J.Parse(J.Write(new { formatVersion, product = "p", version = "1.0", files })));
        }

        [Fact]
        public void RefusesUnknownFormatsEmptyListsAndBadFiles()
        {
            Assert.Throws<InvalidOperationException>(() => From(null, new { path = "a", size = 1, sha256 = Sha }));
            Assert.Throws<InvalidOperationException>(() => From(2, new { path = "a", size = 1, sha256 = Sha }));
            Assert.Throws<InvalidOperationException>(() => From(1));
            Assert.Throws<InvalidOperationException>(() => From(1, new { path = "a", size = 1, sha256 = "ab" }));
            Assert.Throws<InvalidOperationException>(() => From(1, new { path = "a", size = 1, sha256 = new string('g', 64) }));
            Assert.Throws<InvalidOperationException>(() => From(1, new { path = "a", size = -1, sha256 = Sha }));
            Assert.Throws<InvalidOperationException>(() => From(1, new { path = " ", size = 1, sha256 = Sha }));
        }

        [Fact]
        public void ReadsFilesWithShaInLowerCase()
        {
            var m = From(1, new { path = "data/a.pak", size = 0, sha256 = new string('A', 64) });
            Assert.Equal("p", m.Product);
            Assert.Equal(Sha, Assert.Single(m.Files).Sha256);
        }
    }
}
