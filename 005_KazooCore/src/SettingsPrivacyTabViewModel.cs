/*
 * Binds the two privacy switches straight to the model's settings: each getter reads the setting
 * on every access and each setter stores it before raising the change, so the view rereads the
 * stored value.
 */
namespace Kazoo.Core
{
    /// <summary>
    /// The privacy tab: whether anonymous statistics and crash reports are sent.
    /// </summary>
    public class SettingsPrivacyTabViewModel : SettingsTabViewModel
    {
        public SettingsPrivacyTabViewModel(IModel aModel)
            : base(aModel)
        {
        }

        public bool SendAnonymousStatistics
        {
            get { return iModel.Settings.SendAnonymousStatistics; }
            set { iModel.Settings.SendAnonymousStatistics = value; RaisePropertyChanged(() => SendAnonymousStatistics); }
        }

        public bool SendCrashReports
        {
            get { return iModel.Settings.SendCrashReports; }
            set { iModel.Settings.SendCrashReports = value; RaisePropertyChanged(() => SendCrashReports); }
        }
    }
}
