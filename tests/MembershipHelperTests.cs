/*
 * Tests for MembershipHelper's argument checks. The product must end in -subscription with a
 * lowercase prefix of at most 50 characters. The name may not start with a dash and may have at
 * most 48 characters. A trailing newline on either value is refused.
 */
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class MembershipHelperTests
    {
        const string Product = "desert-stalker-subscription";

        [Fact]
        public void ArgumentsNeedASubscriptionProductAndShortLowerCaseNames()
        {
            Assert.True(MembershipHelper.ValidArguments(Product, "patrons"));
            Assert.False(MembershipHelper.ValidArguments("desert-stalker", "patrons"));
            Assert.False(MembershipHelper.ValidArguments(Product + "\n", "patrons"));
            Assert.False(MembershipHelper.ValidArguments(Product, "patrons\n"));
            Assert.False(MembershipHelper.ValidArguments("Desert-subscription", "patrons"));
            Assert.False(MembershipHelper.ValidArguments(Product, "-patrons"));
            Assert.True(MembershipHelper.ValidArguments(new string('a', 50) + "-subscription", new string('g', 48)));
            Assert.False(MembershipHelper.ValidArguments(new string('a', 51) + "-subscription", "g"));
            Assert.False(MembershipHelper.ValidArguments(Product, new string('g', 49)));
        }

        [Fact]
        public void PageArgumentsNeedACanonicalPageNumberAndAVersion()
        {
            int page;
            // The page must be a plain decimal from 0 to 65535, so leading zeros, signs, spaces,
            // separators, 65536 and the empty string are refused. The version is refused with five
            // parts, a letter prefix, a newline, an empty part, or a single six-digit part.
            Assert.True(MembershipHelper.ValidPageArguments(Product, "1.0.1", "patrons", "65535", out page));
            Assert.Equal(65535, page);
            Assert.True(MembershipHelper.ValidPageArguments(Product, "1.0.1", "patrons", "0", out page));
            foreach (var bad in new[] { "007", "+7", "-1", " 7", "7 ", "65536", "1,000", "" })
                Assert.False(MembershipHelper.ValidPageArguments(Product, "1.0.1", "patrons", bad, out page), bad);
            foreach (var bad in new[] { "1.0.1.2.3", "v1", "1.0.1\n", "1..0", "123456" })
                Assert.False(MembershipHelper.ValidPageArguments(Product, bad, "patrons", "7", out page), bad);
            Assert.False(MembershipHelper.ValidPageArguments("desert-stalker", "1.0.1", "patrons", "7", out page));
        }
    }
}
