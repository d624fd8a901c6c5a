using Kazoo.Core;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;

namespace uk.co.peldevio.kazoo.Diagnostics
{
    /// <summary>
    /// Analytics over the crash service: it starts once the app has its install id.
    /// </summary>
    public class AppCenterAnalytics : AnalyticsSupport
    {
        private const string kAppSecret = "kazoo-android";

        protected override void OnInitialise(string installId)
        {
            AppCenter.Start(kAppSecret, typeof(Crashes));
        }
    }
}
