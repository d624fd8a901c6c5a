/*
 * Base class for analytics. Initialise, Track, ReportException and the two property setters check
 * the enabled, crash-reporting and initialised flags, and only then call protected On* hooks,
 * which are empty here; a subclass that overrides them supplies the actual behaviour. Initialise
 * stores the install id and runs OnInitialise. It then tracks an "initialise" event, which is
 * forwarded only if Enabled was already true.
 */
using System;
using System.Collections.Generic;
using Kazoo.Core;

namespace Kazoo.Core
{
    public class AnalyticsSupport : IAnalyticsSupport
    {
        private bool sendCrashes;
        private bool enabled;
        protected bool initialised;
        protected string installId;
        public virtual bool Enabled
        {
            get { return enabled; }
            set
            {
                // The change is tracked before the new value is stored, while Enabled still holds
                // the old value. Turning analytics off therefore sends "setenabled" with
                // Enabled=False, but turning it on from off sends nothing because Track still sees
                // false. OnSetEnabled runs on every assignment, even when the value is unchanged.
                if (initialised && Enabled)
                {
                    var kv = new Dictionary<string, string>
                    {
                        { "Enabled", value.ToString() }
                    };

                    Track("setenabled", kv);
                }
                enabled = value;
                OnSetEnabled(value);
            }
        }
        public virtual bool SendCrashes
        {
            get { return sendCrashes; }
            set
            {
                // This is tracked only while analytics is enabled, but the flag is stored either
                // way. ReportException checks this flag alone and ignores Enabled.
                if (Enabled)
                {
                    var kv = new Dictionary<string, string>
                    {
                        { "Enabled", value.ToString() }
                    };

                    Track("setsendcrashes", kv);
                }
                sendCrashes = value;
            }
        }

        public void Initialise(string installId)
        {
            initialised = true;
            this.installId = installId;
            OnInitialise(installId);

            var kv = new Dictionary<string, string>
            {
                { "InstallId", installId }
            };

            Track("initialise", kv);
        }

        public void ReportException(Exception ex, IDictionary<string, string> additionalInfo)
        {
            if (SendCrashes)
            {
                OnReportException(ex, additionalInfo);
            }
        }

        public void Track(string key, IDictionary<string, string> data)
        {
            if (Enabled)
            {
                OnTrack(key, data);
            }
        }

        protected virtual void OnSetEnabled(bool enabled) { }
        protected virtual void OnInitialise(string installId) { }

        protected virtual void OnTrack(string key, IDictionary<string, string> data) { }
        protected virtual void OnReportException(Exception ex, IDictionary<string, string> additionalInfo) { }
    }
}
