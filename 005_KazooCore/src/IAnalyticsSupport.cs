using System;
using System.Collections.Generic;

namespace Kazoo.Core
{
    /// <summary>
    /// The platform's analytics and crash service, gated by the user's privacy settings
    /// (AnalyticsSupport).
    /// </summary>
    public interface IAnalyticsSupport
    {
        bool Enabled { get; set; }
        bool SendCrashes { get; set; }
        void Initialise(string installId);
        void ReportException(Exception ex, IDictionary<string, string> additionalInfo);
        void Track(string key, IDictionary<string, string> data);
    }
}
