/*
 * Tests for Product.From on JSON built from anonymous objects. They cover how PriceText is
 * formatted for each currency and subscription case, which subscription links survive, and how
 * detect hints and stats are filtered.
 */
using System.Collections.Generic;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class ProductTests
    {
        static Product From(object json) { return Product.From(J.Parse(J.Write(json))); }

        [Fact]
        public void PriceTextFollowsCurrencyAndSubscriptionRules()
        {
            // USD prints as a dollar sign with two decimals, and RUB prints as a whole number
            // followed by the ruble sign. No price at all gives the empty string.
            Assert.Equal("$4.50", From(new { price = new { amount = 4.5, currency = "USD" } }).PriceText);
            Assert.Equal("300 ₽", From(new { price = new { amount = 300, currency = "RUB" } }).PriceText);
            Assert.Equal("", From(new { slug = "x" }).PriceText);
            // A membership edition's subscription price wins over the plain price.
            Assert.Equal("500 ₽ в месяц", From(new { membershipBaseProduct = "x",
                subscription = new { price = new { amount = 500, currency = "RUB" } }, price = new { amount = 4.5 } }).PriceText);
            // A zero subscription price falls back to the plain price.
            Assert.Equal("$4.50 в месяц", From(new { membershipBaseProduct = "x",
                subscription = new { price = 0 }, price = new { amount = 4.5 } }).PriceText);
            // Only membership editions read the subscription price; any subscription still adds " в месяц".
            Assert.Equal("$4.50 в месяц", From(new { subscription = new { price = 500 }, price = new { amount = 4.5 } }).PriceText);
        }

        [Fact]
        public void SubscriptionUrlsAreHttpsOnlyAndFallBackToBuyUrlOutsideMemberships()
        {
            // Outside a membership edition an empty subscription url falls back to buyUrl. A
            // membership edition keeps Url empty and takes patreonUrl instead.
            var plain = From(new { buyUrl = "https://shop.example/buy", subscription = new { } }).Subscription;
            Assert.Equal("https://shop.example/buy", plain.Url);
            var member = From(new { membershipBaseProduct = "x", buyUrl = "https://shop.example/buy",
                subscription = new { patreonUrl = "https://patreon.example/p" } }).Subscription;
            Assert.Equal("", member.Url);
            Assert.Equal("https://patreon.example/p", member.PatreonUrl);
            // Any link that is not https becomes empty, both the http url and the javascript:
            // patreonUrl.
            var insecure = From(new { subscription = new { url = "http://shop.example/s", patreonUrl = "javascript:alert(1)" } }).Subscription;
            Assert.Equal("", insecure.Url);
            Assert.Equal("", insecure.PatreonUrl);
        }

        [Fact]
        public void DetectHintsDropUnsafeEntriesAndStatsKeepOnlyPairs()
        {
            // Detect files drop parent references, drive and rooted paths, and anything under
            // .talleza, while a relative path with backslashes is kept as written. Folder hints
            // keep only a single plain name. Stats keep only entries of exactly one number and one
            // text, which here are 1200 with its word and 3 with c.
            var p = From(new
            {
                detect = new
                {
                    files = new[] { "Game.exe", @"data\x.pak", "../evil", "C:/x", ".talleza/a", "/abs" },
                    folderHints = new[] { "Game", "a/b", @"a\b", "C:", "" }
                },
                stats = new object[] { new object[] { 1200, "строк" }, new object[] { 5 }, "x", new object[] { 1, "a", "b" }, new object[] { 3, "c" } }
            });
            Assert.Equal(new[] { "Game.exe", @"data\x.pak" }, p.DetectFiles);
            Assert.Equal(new[] { "Game" }, p.FolderHints);
            Assert.Equal(new[] { new KeyValuePair<long, string>(1200, "строк"), new KeyValuePair<long, string>(3, "c") }, p.Stats);
        }
    }
}
