/*
 * Tests for InstallStore persistence in installs.json under AppPaths.DataDir, with each test using
 * its own temp folder. A truncated file loads as an empty store and is renamed to an
 * installs.json.broken-* file. Commit(old, new) replaces the old record, so reloading shows one
 * record with the new version and no .tmp files are left behind.
 */
using System;
using System.IO;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class InstallStoreTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "talleza-store-" + Guid.NewGuid().ToString("N"));

        public InstallStoreTests() { AppPaths.DataDir = _dir; }

        public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

        [Fact]
        public void ATornFileLoadsEmptyAndIsKeptAside()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "installs.json"), "[{\"Slug\":\"a\",");
            Assert.Empty(InstallStore.Load().Records);
            Assert.Single(Directory.GetFiles(_dir, "installs.json.broken-*"));
        }

        [Fact]
        public void CommitReplacesThePreviousRecordOnDisk()
        {
            // No directory is created beforehand in this test, so Load and Commit start from a
            // DataDir that does not exist.
            var store = InstallStore.Load();
            var first = new InstallRecord { Slug = "a", Version = "1" };
            store.Commit(null, first);
            store.Commit(first, new InstallRecord { Slug = "a", Version = "2" });
            var loaded = InstallStore.Load();
            Assert.Equal("2", Assert.Single(loaded.Records).Version);
            Assert.Equal("2", loaded.Find("a").Version);
            Assert.Empty(Directory.GetFiles(_dir, "*.tmp"));
        }
    }
}
