using System;
using System.IO;
using System.Text;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class ClientReleaseTests
    {
        static ClientRelease Parse(string version, string minVersion, string file)
        {
            var raw = Encoding.UTF8.GetBytes(J.Write(new { formatVersion = 1, kind = ClientRelease.Kind, version, minVersion,
                sha256 = new string('c', 64), file, size = 1000 }));
            return ClientRelease.Parse(raw, "sig", (data, signature) => data == raw && signature == "sig");
        }

        [Fact]
        public void SignatureIsCheckedBeforeTheTextIsRead()
        {
            byte[] seen = null;
            var raw = Encoding.UTF8.GetBytes("not json at all");
            Assert.Throws<InvalidDataException>(() => ClientRelease.Parse(raw, "sig", (data, signature) => { seen = data; return false; }));
            Assert.Same(raw, seen);
        }

        [Fact]
        public void ParsesAGoodReleaseAndTellsWhenItIsMandatory()
        {
            var r = Parse("1.2.3", "1.1.0", "/downloads/client/DorsaVex-1.2.3.exe");
            Assert.Equal(new Version(1, 2, 3), r.Version);
            Assert.Equal("/downloads/client/DorsaVex-1.2.3.exe", r.FilePath);
            Assert.True(r.Mandatory(new Version(1, 0, 9)));
            Assert.False(r.Mandatory(new Version(1, 1, 0)));
            Assert.False(Parse("1.2.3", null, "/downloads/client/DorsaVex-1.2.3.exe").Mandatory(new Version(0, 0, 0)));
        }

        [Fact]
        public void RefusesAFileOfAnotherVersionAndAMinimumAboveTheVersion()
        {
            Assert.Throws<InvalidDataException>(() => Parse("1.2.3", "1.0.0", "/downloads/client/DorsaVex-1.2.4.exe"));
            Assert.Throws<InvalidDataException>(() => Parse("1.2.3", "1.0.0", "/downloads/client/DorsaVex-11.2.3.exe"));
            Assert.Throws<InvalidDataException>(() => Parse("1.2.3", "1.3.0", "/downloads/client/DorsaVex-1.2.3.exe"));
        }
    }
}
