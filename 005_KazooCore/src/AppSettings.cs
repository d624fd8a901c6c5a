/*
 * Stores the app's preferences through an ISecureSettings store and tells subscribers when any of
 * them is set. Each property setter writes a log line, saves the value under its key and passes it
 * to Observe, which hands it to the watchers registered for that property's name. Subscribe
 * registers a PropertyWatcher under the property name, queues the current value on the watchable
 * thread and returns the watcher; disposing it unregisters it. Passwords and the access token are
 * held only in memory. StreamingServiceSettingsWrapper maps the streaming services' string keys
 * onto the typed credential properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using peldevioSettings;
using MvvmCross.Platform.Core;
using CyreTro.Os.App;
using ohLog;

namespace Kazoo.Core
{ // ReSharper disable InconsistentNaming
    /// <summary>
    /// Typed settings backed by iSettings, with per-property change notification. A getter reads
    /// the stored value or the default given at that call, so a default is never written until a
    /// setter runs.
    /// </summary>
    public class AppSettings : IAppSettings
    {
        private readonly ILog iLog;
        /// <summary>
        /// Persistent key-value store that every stored property reads and writes; the in-memory
        /// credentials and the access token never reach it.
        /// </summary>
        private readonly ISecureSettings iSettings;

        /// <summary>
        /// Each constant is the key a value is stored under, so renaming one makes its getter fall
        /// back to the default and leaves the old value unread under the old key.
        /// </summary>
        private const string kVerboseLogging = "VerboseLogging";
        private const string kInstallId = "InstallId";
        private const string kRoom = "Room";
        internal const string kTidalUsername = "TidalUsername";
        internal const string kTidalDefaultCredentials = "TidalDefaultCredentials";
        internal const string kQobuzUsername = "QobuzUsername";
        internal const string kQobuzDefaultCredentials = "QobuzDefaultCredentials";
        internal const string kCalmRadioUsername = "CalmRadioUsername";
        internal const string kCalmRadioDefaultCredentials = "CalmRadioDefaultCredentials";
        internal const string kTuneInUsername = "TuneInUsername";
        internal const string kTuneInDefaultCredentials = "TuneInDefaultCredentials";
        internal const string kDeezerUsername = "DeezerUsername";
        internal const string kDeezerDefaultCredentials = "DeezerDefaultCredentials";
        private const string kUserForename = "UserForename";
        private const string kUserSurname = "UserSurname";
        private const string kEmail = "Email";
        private const string kLastCrash = "LastCrash";
        private const string kBetaUpdates = "BetaUpdates";
        private const string kSelectedTile = "SelectedTile";
        private const string kSelectedMediaServer = "SelectedMediaServer";
        private const string kSelectedMediaServers = "SelectedMediaServers";
        private const string kAutoLock = "AutoLock";
        private const string kNextRegistrationContactDate = "NextRegistrationContactDate";
        private const string kSubnet = "Subnet";
        private const string kVersion = "Version";
        private const string kBrowseView = "BrowseView";
        private const string kPrivacyAgreed = "PrivacyAgreed";
        private const string kSendAnonymousStatistics = "SendAnonymousStatistics";
        private const string kSendCrashReports = "SendCrashReports";
        private const string kAcknowledgedNewsCampaigns = "AcknowledgedNewsCampaigns";
        private const string kShownSpotifyHelpDialog = "ShownSpotifyHelpDialog";
        private const string kFeedOverride = "FeedOverride";

        /// <summary>
        /// Passwords and the access token live in these fields only: they are never written to
        /// iSettings, so each AppSettings instance starts with them null.
        /// </summary>
        private string iTidalPassword;
        private string iQobuzPassword;
        private string iTuneInPassword;
        private string iCalmRadioPassword;
        private string iDeezerPassword;
        private string iAccessToken;

        private readonly IWatchableThread iWatchableThread;
        /// <summary>
        /// Watchers keyed by property name; a name's list is created on its first Subscribe and its
        /// key is never removed, only its watchers. The dictionary itself is the lock object for
        /// every read and change of it.
        /// </summary>
        private readonly IDictionary<string, IList<IPropertyWatcher>> iPropertyWatchers;
        /// <summary>
        /// The default constructor gives a culture-independent format, so logged dates look the
        /// same on every device locale.
        /// </summary>
        private readonly System.Globalization.DateTimeFormatInfo iInvariantDateTimeFormatInfo = new System.Globalization.DateTimeFormatInfo();

        /// <summary>
        /// The watchable thread runs all subscriber callbacks; the log records every persisted
        /// change; the settings object is the store.
        /// </summary>
        public AppSettings(IWatchableThread aWatchableThread, ILog aLog, ISecureSettings aSettings)
        {
            iWatchableThread = aWatchableThread;
            iLog = aLog;
            iSettings = aSettings;
            // Must be created before InstallId is set below, because the setter calls Observe,
            // which locks this dictionary.
            iPropertyWatchers = new Dictionary<string, IList<IPropertyWatcher>>();

            // Generates the install id only when none is stored, so it is created on the first run
            // and kept on later ones; setting it also logs and persists it.
            if(string.IsNullOrEmpty(InstallId))
                InstallId = System.Guid.NewGuid().ToString();
        }

        public string ToJson
        {
            get { return iSettings.ToJson; }
        }

        public uint Version
        {
            // Reads as 1 when no version has been stored.
            get { return iSettings.GetValueOrDefault(kVersion, 1u); }
            // Every stored property's setter keeps this order: log, persist, then notify. Observe
            // does not compare with the old value, so assigning an equal value still notifies
            // every watcher.
            set
            {
                iLog.Write("Version : " + value);
                iSettings.AddOrUpdateValue(kVersion, value);
                Observe(() => Version, value);
            }
        }

        public EAutoLock AutoLock
        {
            get { return iSettings.GetValueOrDefault(kAutoLock, EAutoLock.Never); }
            set
            {
                iLog.Write("AutoLock : " + value);
                iSettings.AddOrUpdateValue(kAutoLock, value);
                Observe(() => AutoLock, value);
            }
        }

        public EBrowseView BrowseView
        {
            get { return iSettings.GetValueOrDefault(kBrowseView, EBrowseView.Auto); }
            set
            {
                iLog.Write("BrowseView : " + value);
                iSettings.AddOrUpdateValue(kBrowseView, value);
                Observe(() => BrowseView, value);
            }
        }
        
        public DateTime NextRegistrationContactDate
        {
            // With nothing stored, each read returns seven days from the moment of that read, so
            // the default moves forward on each call until a date is set.
            get { return iSettings.GetValueOrDefault(kNextRegistrationContactDate, DateTime.Now.AddDays(7)); }
            set
            {
                // The "s" pattern logs the date as yyyy-MM-ddTHH:mm:ss.
                iLog.Write("NextRegistrationContactDate : " + value.ToString("s", iInvariantDateTimeFormatInfo));
                iSettings.AddOrUpdateValue(kNextRegistrationContactDate, value);
                Observe(() => NextRegistrationContactDate, value);
            }
        }

        public bool VerboseLogging
        {
            get { return iSettings.GetValueOrDefault(kVerboseLogging, false); }
            set
            {
                iLog.Write("VerboseLogging : " + value);
                iSettings.AddOrUpdateValue(kVerboseLogging, value);
                Observe(() => VerboseLogging, value);
            }
        }

        public bool ShownSpotifyHelpDialog
        {
            get { return iSettings.GetValueOrDefault(kShownSpotifyHelpDialog, false); }
            set
            {
                iLog.Write("ShownSpotifyHelpDialog : " + value);
                iSettings.AddOrUpdateValue(kShownSpotifyHelpDialog, value);
                Observe(() => ShownSpotifyHelpDialog, value);
            }
        }

        public string InstallId
        {
            get { return iSettings.GetValueOrDefault(kInstallId, string.Empty); }
            // Only code in this assembly can assign the id, as the constructor does on first run.
            internal set
            {
                iLog.Write("InstallId : " + value);
                iSettings.AddOrUpdateValue(kInstallId, value);
                Observe(() => InstallId, value);
            }
        }

        public string FeedOverride
        {
            get { return iSettings.GetValueOrDefault(kFeedOverride, string.Empty); }
            set
            {
                iLog.Write("FeedOverride : " + value);
                iSettings.AddOrUpdateValue(kFeedOverride, value);
                Observe(() => FeedOverride, value);
            }
        }

        public string AccessToken
        {
            // Held only in memory; setting it notifies watchers but neither logs nor persists it.
            get { return iAccessToken; }
            set
            {
                iAccessToken = value;
                Observe(() => AccessToken, value);
            }
        }

        public bool BetaUpdates
        {
            get { return iSettings.GetValueOrDefault(kBetaUpdates, false); }
            set
            {
                iLog.Write("Beta Updates : " + value);
                iSettings.AddOrUpdateValue(kBetaUpdates, value);
                Observe(() => BetaUpdates, value);
            }
        }

        public string Room
        {
            get { return iSettings.GetValueOrDefault(kRoom, string.Empty); }
            set
            {
                iLog.Write("Room : " + value);
                iSettings.AddOrUpdateValue(kRoom, value);
                Observe(() => Room, value);
            }
        }
        public string TidalUsername
        {
            get { return iSettings.GetValueOrDefault(kTidalUsername, string.Empty); }
            set
            {
                iLog.Write("TidalUsername : " + value);
                iSettings.AddOrUpdateValue(kTidalUsername, value);
                Observe(() => TidalUsername, value);
            }
        }
        public string TidalPassword
        {
            // The password is kept only in its field, while the username and default-credentials
            // flag are persisted.
            get { return iTidalPassword; }
            set
            {
                iTidalPassword = value;
                Observe(() => TidalPassword, value);
            }
        }

        public bool TidalDefaultCredentials
        {
            get { return iSettings.GetValueOrDefault(kTidalDefaultCredentials, false); }
            set
            {
                iLog.Write("TidalDefaultCredentials : " + value);
                iSettings.AddOrUpdateValue(kTidalDefaultCredentials, value);
                Observe(() => TidalDefaultCredentials, value);
            }
        }

        public string QobuzUsername
        {
            get { return iSettings.GetValueOrDefault(kQobuzUsername, string.Empty); }
            set
            {
                iLog.Write("QobuzUsername : " + value);
                iSettings.AddOrUpdateValue(kQobuzUsername, value);
                Observe(() => QobuzUsername, value);
            }
        }

        public string QobuzPassword
        {
            get { return iQobuzPassword; }
            set
            {
                iQobuzPassword = value;
                Observe(() => QobuzPassword, value);
            }
        }

        public bool QobuzDefaultCredentials
        {
            get { return iSettings.GetValueOrDefault(kQobuzDefaultCredentials, false); }
            set
            {
                iLog.Write("QobuzDefaultCredentials : " + value);
                iSettings.AddOrUpdateValue(kQobuzDefaultCredentials, value);
                Observe(() => QobuzDefaultCredentials, value);
            }
        }


        public string CalmRadioUsername
        {
            get { return iSettings.GetValueOrDefault(kCalmRadioUsername, string.Empty); }
            set
            {
                iLog.Write("CalmRadioUsername : " + value);
                iSettings.AddOrUpdateValue(kCalmRadioUsername, value);
                Observe(() => CalmRadioUsername, value);
            }
        }

        public string CalmRadioPassword
        {
            get { return iCalmRadioPassword; }
            set
            {
                iCalmRadioPassword = value;
                Observe(() => CalmRadioPassword, value);
            }
        }

        public bool CalmRadioDefaultCredentials
        {
            get { return iSettings.GetValueOrDefault(kCalmRadioDefaultCredentials, false); }
            set
            {
                iLog.Write("CalmRadioDefaultCredentials : " + value);
                iSettings.AddOrUpdateValue(kCalmRadioDefaultCredentials, value);
                Observe(() => CalmRadioDefaultCredentials, value);
            }
        }


        public string TuneInUsername
        {
            get { return iSettings.GetValueOrDefault(kTuneInUsername, string.Empty); }
            set
            {
                iLog.Write("TuneInUsername : " + value);
                iSettings.AddOrUpdateValue(kTuneInUsername, value);
                Observe(() => TuneInUsername, value);
            }
        }

        public string TuneInPassword
        {
            get { return iTuneInPassword; }
            set
            {
                iTuneInPassword = value;
                Observe(() => TuneInPassword, value);
            }
        }

        public bool TuneInDefaultCredentials
        {
            get { return iSettings.GetValueOrDefault(kTuneInDefaultCredentials, false); }
            set
            {
                iLog.Write("TuneInDefaultCredentials : " + value);
                iSettings.AddOrUpdateValue(kTuneInDefaultCredentials, value);
                Observe(() => TuneInDefaultCredentials, value);
            }
        }

        public string DeezerUsername
        {
            get { return iSettings.GetValueOrDefault(kDeezerUsername, string.Empty); }
            set
            {
                iLog.Write("Deezer Username: " + value);
                iSettings.AddOrUpdateValue(kDeezerUsername, value);
                Observe(() => DeezerUsername, value);
            }
        }

        public string DeezerPassword
        {
            get { return iDeezerPassword; }
            set
            {
                iDeezerPassword = value;
                Observe(() => DeezerPassword, value);
            }
        }

        public bool DeezerDefaultCredentials
        {
            get { return iSettings.GetValueOrDefault(kDeezerDefaultCredentials, false); }
            set
            {
                iLog.Write("Deezer Default Credentials: " + value);
                iSettings.AddOrUpdateValue(kDeezerDefaultCredentials, value);
                Observe(() => DeezerDefaultCredentials, value);
            }
        }

        public string UserForename
        {
            get { return iSettings.GetValueOrDefault(kUserForename, string.Empty); }
            set
            {
                iLog.Write("UserForename : " + value);
                iSettings.AddOrUpdateValue(kUserForename, value);
                Observe(() => UserForename, value);
            }
        }

        public string UserSurname
        {
            get { return iSettings.GetValueOrDefault(kUserSurname, string.Empty); }
            set
            {
                iLog.Write("UserSurname : " + value);
                iSettings.AddOrUpdateValue(kUserSurname, value);
                Observe(() => UserSurname, value);
            }
        }

        public string Email
        {
            get { return iSettings.GetValueOrDefault(kEmail, string.Empty); }
            set
            {
                iLog.Write("Email : " + value);
                iSettings.AddOrUpdateValue(kEmail, value);
                Observe(() => Email, value);
            }
        }

        public DateTime LastCrash
        {
            // DateTime.MinValue is returned when no crash time has been stored.
            get { return iSettings.GetValueOrDefault(kLastCrash, DateTime.MinValue); }
            set
            {
                iLog.Write("LastCrash : " + value.ToString("s", iInvariantDateTimeFormatInfo));
                iSettings.AddOrUpdateValue(kLastCrash, value);
                Observe(() => LastCrash, value);
            }
        }

        public string SelectedTile
        {
            get { return iSettings.GetValueOrDefault(kSelectedTile, string.Empty); }
            set
            {
                iLog.Write("SelectedTile : " + value);
                iSettings.AddOrUpdateValue(kSelectedTile, value);
                Observe(() => SelectedTile, value);
            }
        }

        public SelectedMediaServerSetting SelectedMediaServer
        {
            // Returns null until a selection has been stored.
            get { return iSettings.GetValueOrDefault<SelectedMediaServerSetting>(kSelectedMediaServer, null); }
            set
            {
                iLog.Write($"kSelectedMediaServer : {value}");
                iSettings.AddOrUpdateValue(kSelectedMediaServer, value);
                Observe(() => SelectedMediaServer, value);
            }
        }

        public List<MediaServerSetting> SelectedMediaServers
        {
            get { return iSettings.GetValueOrDefault<List<MediaServerSetting>>(kSelectedMediaServers, null); }
            set
            {
                // The log line enumerates the list, so assigning null throws here before anything
                // is stored or observed.
                iLog.Write($"Setting SelectedMediaServers : {String.Join(", ", value.Select((v) => $"[{v}]") )}");
                // Written as IList through an explicit type argument, while the getter asks the
                // store for a List.
                iSettings.AddOrUpdateValue<IList<MediaServerSetting>>(kSelectedMediaServers, value);
                Observe(() => SelectedMediaServers, value);
            }
        }

        public List<uint> AcknowledgedNewsCampaigns
        {
            // With nothing stored, every read returns a new empty list, so adding to the returned
            // list changes nothing stored; assign the property to save it.
            get { return iSettings.GetValueOrDefault(kAcknowledgedNewsCampaigns, new List<uint>()); }
            set
            {
                iLog.Write($"Setting AcknowledgedNewsCampaigns : {String.Join(", ", value.Select((v) => $"[{v}]"))}");
                iSettings.AddOrUpdateValue<IList<uint>>(kAcknowledgedNewsCampaigns, value);
                Observe(() => AcknowledgedNewsCampaigns, value);
            }
        }

        public bool PrivacyAgreed
        {
            get { return iSettings.GetValueOrDefault(kPrivacyAgreed, false); }
            set
            {
                iLog.Write($"Setting PrivacyAgreed : {value}");
                iSettings.AddOrUpdateValue(kPrivacyAgreed, value);
                Observe(() => PrivacyAgreed, value);
            }
        }

        public bool SendAnonymousStatistics
        {
            // This and SendCrashReports default to true when unset, unlike the other flags, which
            // default to false.
            get { return iSettings.GetValueOrDefault(kSendAnonymousStatistics, true); }
            set
            {
                iLog.Write($"Setting SendAnonymouseStatistics : {value}");
                iSettings.AddOrUpdateValue(kSendAnonymousStatistics, value);
                Observe(() => SendAnonymousStatistics, value);
            }
        }

        public bool SendCrashReports
        {
            get { return iSettings.GetValueOrDefault(kSendCrashReports, true); }
            set
            {
                iLog.Write($"SendCrashReports : {value}");
                iSettings.AddOrUpdateValue(kSendCrashReports, value);
                Observe(() => SendCrashReports, value);
            }
        }

        /// <summary>
        /// Passes a new value to every watcher registered for the property named by the lambda;
        /// with no watchers for that name it does nothing. Watchers only queue work here, so no
        /// callback runs inside this lock.
        /// </summary>
        private void Observe<T>(Expression<Func<T>> aPropertyExpression, T aValue)
        {
            var propertyName = this.GetPropertyNameFromExpression(aPropertyExpression);

            // Locking keeps the list from changing under the loop while a watcher is added or
            // disposed on another thread.
            lock (iPropertyWatchers)
            {
                if (iPropertyWatchers.ContainsKey(propertyName))
                {
                    foreach (var watcher in iPropertyWatchers[propertyName])
                    {
                        // The value is handed over as its own type; PropertyWatcher converts it to
                        // the type the subscriber asked for.
                        watcher.Notify(aValue);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a callback for the property named by the lambda and returns a handle whose
        /// Dispose unregisters it. The callback first receives the current value, then each value
        /// assigned afterwards, all on the watchable thread.
        /// </summary>
        public IDisposable Subscribe<T>(Expression<Func<T>> aPropertyExpression, Action<T> aValue)
        {
            var propertyName = this.GetPropertyNameFromExpression(aPropertyExpression);
            // The removal action given here runs from PropertyWatcher.Dispose and takes the
            // watcher out of this name's list under the same lock.
            var watcher = new PropertyWatcher<T>(iWatchableThread, aValue, aWatcher =>
            {
                lock (iPropertyWatchers)
                {
                    iPropertyWatchers[propertyName].Remove(aWatcher);
                }
            });

            lock (iPropertyWatchers)
            {
                // The first subscriber to a property creates its list; later ones append, so
                // several watchers of one property each get every value.
                if (!iPropertyWatchers.ContainsKey(propertyName)) iPropertyWatchers[propertyName] = new List<IPropertyWatcher>();

                iPropertyWatchers[propertyName].Add(watcher);
            }

            // The current value is delivered by a queued action rather than inline, so the
            // caller's callback never runs on the subscribing thread. Registration happens first,
            // so a set made in between may queue its notification before this one.
            iWatchableThread.Schedule(() =>
            {
                lock (iPropertyWatchers)
                {
                    // Skips the initial value if the handle was disposed before the queued action
                    // ran. The key lookup cannot fail, since keys are never removed; the getter is
                    // read now, not when Subscribe was called, and the callback runs while the
                    // lock is held.
                    if (iPropertyWatchers[propertyName].Contains(watcher))
                    {
                        aValue(aPropertyExpression.Compile().Invoke());
                    }
                }
            });

            // The watcher is the subscription; the caller keeps it and disposes it to stop
            // notifications.
            return watcher;
        }

        public uint Subnet
        {
            get { return iSettings.GetValueOrDefault(kSubnet, 0u); }
            set
            {
                // Logs the low byte first: 0x0001A8C0 splits into 0xC0, 0xA8, 0x01 and 0x00 and
                // prints as 192.168.1.0. The unmasked top shift already yields a value of 0 to
                // 255.
                iLog.Write($"Subnet: {value & 0xff}.{(value >> 8) & 0xff}.{(value >> 16) & 0xff}.{value >> 24}");
                iSettings.AddOrUpdateValue(kSubnet, value);
                Observe(() => Subnet, value);
            }
        }

        /// <summary>
        /// Exposes the underlying store; values written straight through it skip the setters here,
        /// so they are neither logged nor observed.
        /// </summary>
        public ISecureSettings SecureSettings { get { return iSettings; } }
    }

    /// <summary>
    /// Maps the lower-camel keys used by the streaming services onto the typed settings. Each
    /// boolean travels as lower-case "true" or "false", the form the services read, and is read back with bool.Parse.
    /// </summary>
    internal class StreamingServiceSettingsWrapper : IWriteableSettings
    {
        /// <summary>
        /// Every read and write goes through the public properties, so the logging, persistence and
        /// notification of AppSettings still apply.
        /// </summary>
        private readonly AppSettings settings;

        public StreamingServiceSettingsWrapper(AppSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// The indexer and Set are thin entry points over GetValue and SetValue, which hold the key
        /// mapping.
        /// </summary>
        public string this[string key] => GetValue(key);

        public void Set(string key, string value)
        {
            SetValue(key, value);
        }

        /// <summary>
        /// Maps twelve keys, three each for Calm Radio, Qobuz, Tidal and TuneIn; any other key,
        /// including any Deezer key, reaches the default branch.
        /// </summary>
        private string GetValue(string key)
        {
            switch(key)
            {
                case "calmRadioDefaultCredentials":
                    // An unset flag reads as "false", because the underlying property defaults to
                    // false.
                    return settings.CalmRadioDefaultCredentials ? "true" : "false";
                case "calmRadioUsername":
                    return settings.CalmRadioUsername;
                case "calmRadioPassword":
                    return settings.CalmRadioPassword;
                case "qobuzDefaultCredentials":
                    return settings.QobuzDefaultCredentials ? "true" : "false";
                case "qobuzUsername":
                    return settings.QobuzUsername;
                case "qobuzPassword":
                    return settings.QobuzPassword;
                case "tidalDefaultCredentials":
                    return settings.TidalDefaultCredentials ? "true" : "false";
                case "tidalUsername":
                    return settings.TidalUsername;
                case "tidalPassword":
                    return settings.TidalPassword;
                case "tuneInDefaultCredentials":
                    return settings.TuneInDefaultCredentials ? "true" : "false";
                case "tuneInUsername":
                    return settings.TuneInUsername;
                case "tuneInPassword":
                    return settings.TuneInPassword;
                default:
                    // The assert fires for an unmapped key, and the empty string is then returned
                    // in its place.
                    Do.Assert(false, "Settings wrapper is attempting to get a settings value not yet mapped.");
                        return string.Empty;
            }
        }

        private void SetValue(string key, string value)
        {
            switch (key)
            {
                case "calmRadioDefaultCredentials":
                    // bool.Parse ignores case and surrounding whitespace, but any other text
                    // throws FormatException and null throws ArgumentNullException, so the flag is
                    // left as it was.
                    settings.CalmRadioDefaultCredentials = bool.Parse(value);
                    break;
                case "calmRadioUsername":
                    settings.CalmRadioUsername = value;
                    break;
                case "calmRadioPassword":
                    settings.CalmRadioPassword = value;
                    break;
                case "qobuzDefaultCredentials":
                    settings.QobuzDefaultCredentials = bool.Parse(value);
                    break;
                case "qobuzUsername":
                    settings.QobuzUsername = value;
                    break;
                case "qobuzPassword":
                    settings.QobuzPassword = value;
                    break;
                case "tidalDefaultCredentials":
                    settings.TidalDefaultCredentials = bool.Parse(value);
                    break;
                case "tidalUsername":
                    settings.TidalUsername = value;
                    break;
                case "tidalPassword":
                    settings.TidalPassword = value;
                    break;
                case "tuneInDefaultCredentials":
                    settings.TuneInDefaultCredentials = bool.Parse(value);
                    break;
                case "tuneInUsername":
                    settings.TuneInUsername = value;
                    break;
                case "tuneInPassword":
                    settings.TuneInPassword = value;
                    break;
                default:
                    // An unmapped key is asserted and then dropped without storing anything.
                    Do.Assert(false, "Settings wrapper is attempting to set a settings value not yet mapped.");
                    break;
            }
        }
    }

    // ReSharper disable TypeParameterCanBeVariant
    internal interface IPropertyWatcher : IDisposable
    { // ReSharper restore TypeParameterCanBeVariant
        /// <summary>
        /// Generic on the method rather than the interface, so one watcher list can hold watchers
        /// of different value types and Observe can pass a value of any type.
        /// </summary>
        void Notify<TValue>(TValue aValue);
    }

    /// <summary>
    /// A single subscription: it queues each notification on the watchable thread and removes
    /// itself from AppSettings when disposed.
    /// </summary>
    internal class PropertyWatcher<T> : IPropertyWatcher
    {
        private IWatchableThread iWatchableThread;
        private Action<T> iCallback;
        private Action<IPropertyWatcher> iDisposed;
        /// <summary>
        /// Guards the callback so that notifications already queued when Dispose runs do not call
        /// it.
        /// </summary>
        private DisposeHandler iDisposeHandler;

        public PropertyWatcher(IWatchableThread aWatchableThread, Action<T> aCallback, Action<IPropertyWatcher> aDisposed)
        {
            iWatchableThread = aWatchableThread;
            iCallback = aCallback;
            iDisposed = aDisposed;
            iDisposeHandler = new DisposeHandler();
        }

        public void Notify<TValue>(TValue aValue)
        {
            // Converts the value to T with Convert.ChangeType inside the queued action, so the
            // conversion and the callback both run on the watchable thread, and only while the
            // handler is not disposed.
            iWatchableThread.Schedule(() => iDisposeHandler.WhenNotDisposed(() => iCallback((T)Convert.ChangeType(aValue, typeof(T)))));
        }

        /// <summary>
        /// Disposes the handler before unregistering, so a notification queued between the two
        /// steps still finds the handler disposed and skips the callback.
        /// </summary>
        public void Dispose()
        {
            iDisposeHandler.Dispose();
            iDisposed(this);
        }
    }

} // ReSharper restore InconsistentNaming
