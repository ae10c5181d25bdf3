/*
 * Tests for MirrorPolicy.Read. A policy is kept only when both fields are present and in range:
 * minBytesPerSecond from 0 to 64 MiB and windowSeconds from 5 to 600. Otherwise Read returns the
 * shared MirrorPolicy.Default instance, including when the node itself is absent.
 */
using System;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class MirrorPolicyTests
    {
        static MirrorPolicy Read(object json) { return MirrorPolicy.Read(J.Parse(J.Write(json))); }

        [Fact]
        public void InRangeValuesAreKeptAndAnythingElseGivesTheDefault()
        {
            // Reading the freePolicy entry of an empty object also gives Default.
            Assert.Same(MirrorPolicy.Default, MirrorPolicy.Read(J.Parse("{}")["freePolicy"]));
            var kept = Read(new { minBytesPerSecond = 64L * 1024 * 1024, windowSeconds = 600 });
            Assert.Equal(64L * 1024 * 1024, kept.MinBytesPerSecond);
            Assert.Equal(TimeSpan.FromSeconds(600), kept.Window);
            var zero = Read(new { minBytesPerSecond = 0, windowSeconds = 5 });
            Assert.Equal(0, zero.MinBytesPerSecond);
            Assert.Equal(TimeSpan.FromSeconds(5), zero.Window);
            // Each boundary is tested one step outside: 64 MiB + 1 bytes, 4 and 601 seconds, a
            // negative rate, and each field missing in turn.
            Assert.Same(MirrorPolicy.Default, Read(new { minBytesPerSecond = 64L * 1024 * 1024 + 1, windowSeconds = 60 }));
            Assert.Same(MirrorPolicy.Default, Read(new { minBytesPerSecond = 1000, windowSeconds = 4 }));
            Assert.Same(MirrorPolicy.Default, Read(new { minBytesPerSecond = 1000, windowSeconds = 601 }));
            Assert.Same(MirrorPolicy.Default, Read(new { minBytesPerSecond = -1, windowSeconds = 60 }));
            Assert.Same(MirrorPolicy.Default, Read(new { windowSeconds = 60 }));
            Assert.Same(MirrorPolicy.Default, Read(new { minBytesPerSecond = 1000 }));
        }
    }
}
