/*
 * Describes the persisted app settings: UI preferences, streaming service credentials, user
 * details, privacy consent, media server choices and a subnet. ToJson gives them as text, and
 * Subscribe watches one property at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using peldevioSettings;

namespace Kazoo.Core
{
    /// <summary>
    /// The app's persistent settings (AppSettings); Subscribe reports the current value and then
    /// every change of one property.
    /// </summary>
    public interface IAppSettings
    {
        string ToJson { get; }
        uint Version { get; set; }
        EAutoLock AutoLock { get; set; }
        EBrowseView BrowseView { get; set; }
        DateTime NextRegistrationContactDate { get; set; }
        bool VerboseLogging { get; set; }
        bool ShownSpotifyHelpDialog { get; set; }
        /// <summary>
        /// InstallId has no setter here, so callers can read it but not change it.
        /// </summary>
        string InstallId { get; }
        string FeedOverride { get; set; }
        string AccessToken { get; set; }
        bool BetaUpdates { get; set; }
        string Room { get; set; }
        string TidalUsername { get; set; }
        string TidalPassword { get; set; }
        bool TidalDefaultCredentials { get; set; }
        string QobuzUsername { get; set; }
        string QobuzPassword { get; set; }
        bool QobuzDefaultCredentials { get; set; }
        string CalmRadioUsername { get; set; }
        string CalmRadioPassword { get; set; }
        bool CalmRadioDefaultCredentials { get; set; }
        string TuneInUsername { get; set; }
        string TuneInPassword { get; set; }
        bool TuneInDefaultCredentials { get; set; }
        string DeezerUsername { get; set; }
        string DeezerPassword { get; set; }
        bool DeezerDefaultCredentials { get; set; }
        string UserForename { get; set; }
        string UserSurname { get; set; }
        string Email { get; set; }
        DateTime LastCrash { get; set; }
        string SelectedTile { get; set; }
        SelectedMediaServerSetting SelectedMediaServer { get; set; }
        /// <summary>
        /// The list-typed members have setters, so a caller may replace a whole list rather than
        /// edit it.
        /// </summary>
        List<MediaServerSetting> SelectedMediaServers { get; set; }
        List<uint> AcknowledgedNewsCampaigns { get; set; }
        bool PrivacyAgreed { get; set; }
        bool SendAnonymousStatistics { get; set; }
        bool SendCrashReports { get; set; }
        uint Subnet { get; set; }
        /// <summary>
        /// SecureSettings is get-only, like InstallId and ToJson.
        /// </summary>
        ISecureSettings SecureSettings { get; }

        /// <summary>
        /// The property is named by an expression tree, e.g. () =&gt; AutoLock, rather than by a
        /// string.
        /// </summary>
        IDisposable Subscribe<T>(Expression<Func<T>> aPropertyExpression, Action<T> aValue);
    }
}
