using quariNia.Interfaces;
using System;

namespace Kazoo.Core
{
    /// <summary>
    /// The settings of a persisting instance of an application crash
    /// </summary>
    public class CrashReportSettings : IPersistence
    {
        private readonly AppSettings iSettings;

        /// <summary>
        /// Keeps the last crash time in AppSettings so it persists across runs.
        /// </summary>
        public CrashReportSettings(AppSettings aSettings)
        {
            iSettings = aSettings;
        }

        /// <summary>
        /// Gets or sets the last crash time.
        /// </summary>
        /// <value>The last crash date time.</value>
        public DateTime LastCrashDateTime
        {
            get { return iSettings.LastCrash; }
            set { iSettings.LastCrash = value; }
        }
    }
}
