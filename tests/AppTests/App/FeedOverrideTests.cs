using Xunit;

namespace AppTests.App
{
    public class FeedOverrideTests
    {
        // A37: the FeedOverride setting naming the stand-in's override file points the vendor
        // endpoints at the stand-in; naming a file that is not there brings the built-in ones back.
        [Fact]
        public void TheSettingChangesTheVendorEndpointsAndAMissingFileRestoresThem()
        {
            using (var run = new AppRun())
            {
                var builtIn = run.On(() => run.Model.FeedOverrides.Value.TicketingEndpoint);
                run.On(() => run.Model.Settings.FeedOverride = run.Internet.Url("cloud.vendor.example") + "applications/kazoo/overrides.json");
                run.Until(() => run.Model.FeedOverrides.Value.TicketingEndpoint == run.Internet.Url("www.vendor.example") + "api/ticket-requests", "overridden endpoints");
                Assert.True(run.On(() => run.Model.FeedOverrides.Value.TicketingAllowAnySubmissions));

                run.On(() => run.Model.Settings.FeedOverride = run.Internet.Url("cloud.vendor.example") + "applications/none/overrides.json");
                run.Until(() => run.Model.FeedOverrides.Value.TicketingEndpoint == builtIn, "built-in endpoints");
            }
        }
    }
}
