using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class FmtTests
    {
        [Fact]
        public void SizeSpeedAndEtaFollowTheirRules()
        {
            Assert.Equal("1,5 КБ", Fmt.Size(1536));
            Assert.Equal("146 КБ", Fmt.Size(150000));
            Assert.Equal("", Fmt.Size(0));
            Assert.Equal("", Fmt.Speed(0.5));
            Assert.Equal("1 мин 0 с", Fmt.Eta(59.2));
            Assert.Equal("1 с", Fmt.Eta(0));
            Assert.Equal("", Fmt.Eta(double.NaN));
            Assert.Equal("25 ч 1 мин", Fmt.Eta(90061));
        }

        [Fact]
        public void NumberGroupsDigitsBySpaces()
        {
            Assert.Equal("1 234 567", System.Text.RegularExpressions.Regex.Replace(Fmt.Number(1234567), @"\s", " "));
        }
    }
}
