/*
 * Tests for GraphicsCdnFile.Read, which turns a JSON list of CDN rows into links keyed by SHA-256
 * for the given manifest files. Every row targets the single manifest file a.pak with size 123.
 * Each case changes one thing (host, port, query, size, expiry or hash) to show which deviation
 * empties the result. The free flag switches to a second host family that needs an md5 query
 * instead of a token.
 */
using System.Collections.Generic;
using System.Linq;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class GraphicsCdnFileTests
    {
        static readonly string Sha = new string('a', 64);
        static readonly ManifestFile[] Files = { new ManifestFile { Path = "a.pak", Size = 123, Sha256 = Sha } };

        /// <summary>
        /// Builds one row in which the expires in the URL query and the expires field both default
        /// to 1700000000. The sha argument replaces only the hash in the URL path, never the sha256
        /// field, so the two can be made to disagree.
        /// </summary>
        static object Row(string host, string query = "token=t&expires=1700000000", string size = "123", string expires = "1700000000", string sha = null)
        {
            return new { sha256 = Sha, size, expires, url = "https://" + host + "/objects/" + (sha ?? Sha) + "?" + query };
        }

        /// <summary>
        /// Round-trips the rows through J.Write and J.Parse so that Read receives parsed JSON, not
        /// CLR objects.
        /// </summary>
        static Dictionary<string, GraphicsCdnFile> Read(bool free, params object[] rows)
        {
            return GraphicsCdnFile.Read(J.Parse(J.Write(rows)), Files, free);
        }

        [Fact]
        public void KeepsAnExactRowAndDropsDuplicatedOrNonCanonicalOnes()
        {
            var link = Read(false, Row(GraphicsCdnFile.Host))[Sha];
            Assert.Equal("https://" + GraphicsCdnFile.Host + "/objects/" + Sha + "?token=t&expires=1700000000", link.Url.AbsoluteUri);
            Assert.Equal(1700000000, link.Expires);
            Assert.True(link.Matches(Files[0]));
            // A repeated SHA removes the earlier candidate too.
            Assert.Empty(Read(false, Row(GraphicsCdnFile.Host), Row(GraphicsCdnFile.Host)));
            // Each of these rows is rejected: a size with a leading zero, a size different from
            // the manifest's 123, an expiry with a leading zero, a query expiry that differs from
            // the field, and an empty token.
            Assert.Empty(Read(false, Row(GraphicsCdnFile.Host, size: "0123")));
            Assert.Empty(Read(false, Row(GraphicsCdnFile.Host, size: "124")));
            Assert.Empty(Read(false, Row(GraphicsCdnFile.Host, "token=t&expires=01700000000", expires: "01700000000")));
            Assert.Empty(Read(false, Row(GraphicsCdnFile.Host, "token=t&expires=1700000001")));
            Assert.Empty(Read(false, Row(GraphicsCdnFile.Host, "token=&expires=1700000000")));
        }

        [Fact]
        public void RequiresTheExactHostAndObjectPath()
        {
            Assert.Empty(Read(false, Row("evil.b-cdn.net")));
            Assert.Empty(Read(false, Row(GraphicsCdnFile.Host + ":8443")));
            Assert.Empty(Read(false, Row(GraphicsCdnFile.Host, sha: new string('b', 64))));
            Assert.Empty(Read(false, Row(GraphicsCdnFile.FreeHost, "md5=m&expires=1700000000")));
        }

        [Fact]
        public void FreeRowsNeedAFreeHostAndMd5()
        {
            Assert.Single(Read(true, Row(GraphicsCdnFile.FreeHost, "md5=m&expires=1700000000")));
            Assert.Single(Read(true, Row("edge-1.gcdn.co", "md5=m&expires=1700000000")));
            // A single label before gcdn.co is accepted, such as edge-1.gcdn.co, but a.b.gcdn.co
            // with two labels is not.
            Assert.Empty(Read(true, Row("a.b.gcdn.co", "md5=m&expires=1700000000")));
            Assert.Empty(Read(true, Row(GraphicsCdnFile.Host, "md5=m&expires=1700000000")));
            Assert.Empty(Read(true, Row(GraphicsCdnFile.FreeHost)));
        }

        [Fact]
        public void AnOverlongListIsRejectedWhole()
        {
            // One valid row plus MaxLinks empty objects makes MaxLinks + 1 rows, and the whole
            // list is refused. Taking only the first MaxLinks rows keeps the valid one.
            var rows = new[] { Row(GraphicsCdnFile.Host) }.Concat(Enumerable.Repeat((object)new { }, GraphicsCdnFile.MaxLinks)).ToArray();
            Assert.Empty(Read(false, rows));
            Assert.Single(Read(false, rows.Take(GraphicsCdnFile.MaxLinks).ToArray()));
        }
    }
}
