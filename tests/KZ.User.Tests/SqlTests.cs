/*
 * Serves dbo.KPOrder from a CSV through TdsServer and checks that the key lookup returns the key
 * for a known EntId, or an empty string, also once the server is stopped.
 */
using System.IO;
using SqlServer;
using Xunit;

namespace KZ.User.Tests
{
    public class SqlTests
    {
        [Fact]
        public void AmbaKeyComesFromKPOrderOrIsEmpty()
        {
            using (var h = new Host())
            {
                File.WriteAllText(h.Path_("dbo.KPOrder.csv"), "EntId,AmbaKey\n5,K-5\n17,K-17\n");
                using (new TdsServer(14331, h.Dir))
                {
                    Assert.Equal("K-17", h.User.GetAmbaKeyFromKPOrder("17"));
                    Assert.Equal("", h.User.GetAmbaKeyFromKPOrder("18"));
                }
                // Pooled connections to the stopped server are dropped, so the next call has to
                // connect anew.
                System.Data.SqlClient.SqlConnection.ClearAllPools();
                Assert.Equal("", h.User.GetAmbaKeyFromKPOrder("17"));
            }
        }
    }
}
