/*
 * Checks that with Session null, MembershipKey and MembershipKeyPage both throw ApiException with
 * code no_session, and the first also carries status 401. DataDir points at a random temp folder,
 * which is removed afterwards if it was created.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TalleZa.Installer.Core;
using Xunit;

namespace TalleZa.Installer.Tests
{
    public class MembershipTests
    {
        [Fact]
        public async Task KeyWithoutSessionIsRefusedAsNoSession()
        {
            AppPaths.DataDir = Path.Combine(Path.GetTempPath(), "tz-membership-" + Path.GetRandomFileName());
            try
            {
                var api = new Api { Session = null };
                var ex = await Assert.ThrowsAsync<ApiException>(() => api.MembershipKey("desert-stalker-subscription", "voice", CancellationToken.None));
                Assert.Equal(401, ex.Status);
                Assert.Equal("no_session", ex.Code);
                ex = await Assert.ThrowsAsync<ApiException>(() => api.MembershipKeyPage("desert-stalker-subscription", "1.0", "voice", 0, CancellationToken.None));
                Assert.Equal("no_session", ex.Code);
            }
            finally { if (Directory.Exists(AppPaths.DataDir)) Directory.Delete(AppPaths.DataDir, true); }
        }
    }
}
