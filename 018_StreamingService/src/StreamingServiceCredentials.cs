/*
 * Holds, for each of four streaming services, a use-default-credentials flag, a username and a
 * password as watchable values on one thread. The flag and username are loaded from settings at
 * construction and written back through saveSetting when an update is accepted. Passwords start
 * empty and stay in memory only. CreateDefaultSettings supplies the matching initial settings map,
 * and Dispose releases all twelve watchables.
 */
namespace StreamingService
{
    using System;
    using System.Collections.Generic;
    using CyreTro.Os.App;

    public class StreamingServiceCredentials : IStreamingServiceCredentials, IDisposable
    {
        #region Keys

        /// <summary>
        /// These are settings keys. The Password keys are used only as watchable ids, since
        /// passwords are never read from or written to settings.
        /// </summary>
        public const string kTidalDefaultCredentials = "tidalDefaultCredentials";
        public const string kTidalUsername = "tidalUsername";
        public const string kTidalPassword = "tidalPassword";

        public const string kQobuzDefaultCredentials = "qobuzDefaultCredentials";
        public const string kQobuzUsername = "qobuzUsername";
        public const string kQobuzPassword = "qobuzPassword";

        public const string kTuneInDefaultCredentials = "tuneInDefaultCredentials";
        public const string kTuneInUsername = "tuneInUsername";
        public const string kTuneInPassword = "tuneInPassword";

        public const string kCalmRadioDefaultCredentials = "calmRadioDefaultCredentials";
        public const string kCalmRadioUsername = "calmRadioUsername";
        public const string kCalmRadioPassword = "calmRadioPassword";

        #endregion

        /// <summary>
        /// Four groups of three watchables follow the same pattern, and only the flag and username
        /// of each group are persisted.
        /// </summary>
        private readonly Watchable<bool> tidalDefaultCredentials;
        private readonly Watchable<string> tidalUsername;
        private readonly Watchable<string> tidalPassword;

        private readonly Watchable<bool> qobuzDefaultCredentials;
        private readonly Watchable<string> qobuzUsername;
        private readonly Watchable<string> qobuzPassword;

        private readonly Watchable<bool> tuneInDefaultCredentials;
        private readonly Watchable<string> tuneinUsername;
        private readonly Watchable<string> tuneinPassword;

        private readonly Watchable<bool> calmRadioDefaultCredentials;
        private readonly Watchable<string> calmRadioUsername;
        private readonly Watchable<string> calmRadioPassword;

        /// <summary>
        /// Reads go through settings. Writes go only through saveSetting, which holds the writeable
        /// settings captured in the constructor.
        /// </summary>
        private readonly ISettings settings;
        private readonly Action<string, string> saveSetting;

        public StreamingServiceCredentials(
            IWatchableThread thread,
            IWriteableSettings settings)
        {
            this.settings = settings;
            this.saveSetting = (k, v) =>
                {
                    settings.Set(k, v);
                };

            // Only the exact string "true" gives true; "false", "True" or any other text gives
            // false. This matches the "true" and "false" strings the setters save.
            var tidalDefaultCreds = this.settings[kTidalDefaultCredentials] == "true";
            this.tidalDefaultCredentials = new Watchable<bool>(
                thread,
                kTidalDefaultCredentials,
                tidalDefaultCreds);

            this.tidalUsername = new Watchable<string>(
                thread,
                kTidalUsername,
                this.settings[kTidalUsername]);

            // Passwords always start empty on each construction, whatever was entered in an
            // earlier run.
            this.tidalPassword = new Watchable<string>(
                thread,
                kTidalPassword,
                string.Empty);

            var qobuzDefaultCreds = this.settings[kQobuzDefaultCredentials] == "true";
            this.qobuzDefaultCredentials = new Watchable<bool>(
                thread,
                kQobuzDefaultCredentials,
                qobuzDefaultCreds);

            this.qobuzUsername = new Watchable<string>(
                thread,
                kQobuzUsername,
                this.settings[kQobuzUsername]);

            this.qobuzPassword = new Watchable<string>(
                thread,
                kQobuzPassword,
                string.Empty);

            var tunInDefaultCreds = this.settings[kTuneInDefaultCredentials] == "true";
            this.tuneInDefaultCredentials = new Watchable<bool>(
                thread,
                kTuneInDefaultCredentials,
                tunInDefaultCreds);

            this.tuneinUsername = new Watchable<string>(
                thread,
                kTuneInUsername,
                this.settings[kTuneInUsername]);

            this.tuneinPassword = new Watchable<string>(
                thread,
                kTuneInPassword,
                string.Empty);

            var calmRadioDefaultCreds = this.settings[kCalmRadioDefaultCredentials] == "true";
            this.calmRadioDefaultCredentials = new Watchable<bool>(
                thread,
                kCalmRadioDefaultCredentials,
                calmRadioDefaultCreds);

            this.calmRadioUsername = new Watchable<string>(
                thread,
                kCalmRadioUsername,
                this.settings[kCalmRadioUsername]);

            this.calmRadioPassword = new Watchable<string>(
                thread,
                kCalmRadioPassword,
                string.Empty);
        }

        /// <summary>
        /// The write to settings is gated on Update returning true, so a call that Update does not
        /// accept persists nothing.
        /// </summary>
        public void SetTidalDefaultCredentials(bool value)
        {
            if (this.tidalDefaultCredentials.Update(value))
            {
                this.saveSetting(kTidalDefaultCredentials, value ? "true" : "false");
            }
        }

        public void SetTidalUsername(string value)
        {
            if (this.tidalUsername.Update(value))
            {
                this.saveSetting(kTidalUsername, value);
            }
        }

        /// <summary>
        /// Updates the in-memory value only; nothing is saved to settings.
        /// </summary>
        public void SetTidalPassword(string value)
        {
            this.tidalPassword.Update(value);
        }

        /// <summary>
        /// Same gate and "true" or "false" encoding as SetTidalDefaultCredentials.
        /// </summary>
        public void SetQobuzDefaultCredentials(bool value)
        {
            if (this.qobuzDefaultCredentials.Update(value))
            {
                this.saveSetting(kQobuzDefaultCredentials, value ? "true" : "false");
            }
        }

        /// <summary>
        /// The username is saved verbatim, so an empty string is stored as empty and read back as
        /// such.
        /// </summary>
        public void SetQobuzUsername(string value)
        {
            if (this.qobuzUsername.Update(value))
            {
                this.saveSetting(kQobuzUsername, value);
            }
        }

        public void SetQobuzPassword(string value)
        {
            this.qobuzPassword.Update(value);
        }

        /// <summary>
        /// Same gate and "true" or "false" encoding as the other flag setters.
        /// </summary>
        public void SetTuneInDefaultCredentials(bool value)
        {
            if (this.tuneInDefaultCredentials.Update(value))
            {
                this.saveSetting(kTuneInDefaultCredentials, value ? "true" : "false");
            }
        }

        public void SetTuneInUsername(string value)
        {
            if (this.tuneinUsername.Update(value))
            {
                this.saveSetting(kTuneInUsername, value);
            }
        }

        /// <summary>
        /// In memory only, like the other password setters.
        /// </summary>
        public void SetTuneInPassword(string value)
        {
            this.tuneinPassword.Update(value);
        }

        /// <summary>
        /// Same gate and encoding as the other flag setters.
        /// </summary>
        public void SetCalmRadioDefaultCredentials(bool value)
        {
            if (this.calmRadioDefaultCredentials.Update(value))
            {
                this.saveSetting(kCalmRadioDefaultCredentials, value ? "true" : "false");
            }
        }

        public void SetCalmRadioUsername(string value)
        {
            if (this.calmRadioUsername.Update(value))
            {
                this.saveSetting(kCalmRadioUsername, value);
            }
        }

        /// <summary>
        /// In memory only; this value is lost when the instance is rebuilt.
        /// </summary>
        public void SetCalmRadioPassword(string value)
        {
            this.calmRadioPassword.Update(value);
        }

        public IWatchable<bool> TidalDefaultCredentials
        {
            get { return this.tidalDefaultCredentials; }
        }

        public IWatchable<string> TidalUsername
        {
            get { return this.tidalUsername; }
        }

        public IWatchable<string> TidalPassword
        {
            get { return this.tidalPassword; }
        }

        public IWatchable<bool> QobuzDefaultCredentials
        {
            get { return this.qobuzDefaultCredentials; }
        }

        public IWatchable<string> QobuzUsername
        {
            get { return this.qobuzUsername; }
        }

        public IWatchable<string> QobuzPassword
        {
            get { return this.qobuzPassword; }
        }

        public IWatchable<bool> TuneInDefaultCredentials
        {
            get { return this.tuneInDefaultCredentials; }
        }

        public IWatchable<string> TuneInUsername
        {
            get { return this.tuneinUsername; }
        }

        public IWatchable<string> TuneInPassword
        {
            get { return this.tuneinPassword; }
        }

        public IWatchable<bool> CalmRadioDefaultCredentials
        {
            get { return this.calmRadioDefaultCredentials; }
        }

        public IWatchable<string> CalmRadioUsername
        {
            get { return this.calmRadioUsername; }
        }

        public IWatchable<string> CalmRadioPassword
        {
            get { return this.calmRadioPassword; }
        }

        /// <summary>
        /// Flags default to "true" and usernames to empty, and there are no password entries
        /// because passwords are never stored. With these defaults, the constructor yields a true
        /// flag and an empty username for each service.
        /// </summary>
        public static IDictionary<string, string> CreateDefaultSettings()
        {
            return new Dictionary<string, string>
            {
                { kTidalDefaultCredentials, "true" },
                { kTidalUsername, string.Empty },

                { kQobuzDefaultCredentials, "true" },
                { kQobuzUsername, string.Empty },

                { kTuneInDefaultCredentials, "true" },
                { kTuneInUsername, string.Empty },

                { kCalmRadioDefaultCredentials, "true" },
                { kCalmRadioUsername, string.Empty }
            };
        }

        /// <summary>
        /// Releases all twelve watchables in field order. The settings object is not disposed here.
        /// </summary>
        public void Dispose()
        {
            this.tidalDefaultCredentials.Dispose();
            this.tidalUsername.Dispose();
            this.tidalPassword.Dispose();

            this.qobuzDefaultCredentials.Dispose();
            this.qobuzUsername.Dispose();
            this.qobuzPassword.Dispose();

            this.tuneInDefaultCredentials.Dispose();
            this.tuneinUsername.Dispose();
            this.tuneinPassword.Dispose();

            this.calmRadioDefaultCredentials.Dispose();
            this.calmRadioUsername.Dispose();
            this.calmRadioPassword.Dispose();
        }
    }
}
