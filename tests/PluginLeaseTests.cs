using System.Linq;
using CommonServiceLocator;
using Jalsatro.Api.Models;
using Jalsatro.WinClient.Business;
using Xunit;

namespace Jalsatro.Tests
{
    public class PluginLeaseTests
    {
        [Fact]
        public void LeasesAreListedAndACanceledOneAsksForNoLicense()
        {
            TestApp.Login();
            TestApp.Api.On("GET", "/v2/plugin_leases", 200,
                "{\"plugin_leases\":[{\"uuid\":\"lease-1\",\"state\":\"canceled\",\"plugin_name\":\"Serum\",\"period_end_at\":\"2026-01-01T00:00:00Z\"}]}");
            PluginLeases listed = null;

            ServiceLocator.Current.GetInstance<PluginPlanBusiness>().GetPluginLeasesAsync(l => listed = l).Wait();

            var lease = Assert.Single(listed.Plugin_Leases);
            Assert.Equal("Serum", lease.Plugin_Name);
            Assert.Equal("canceled", lease.State);
            Assert.Equal(PersistableApplicationState.Instance.GetMachineId(), TestApp.Api.Requests.Last(r => r.Path == "/v2/plugin_leases").Query["machine_id"]);
            Assert.DoesNotContain(TestApp.Api.Requests, r => r.Path.EndsWith("/license"));
        }
    }
}
