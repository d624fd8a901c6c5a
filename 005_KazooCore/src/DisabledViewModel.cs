/*
 * Root view model that copies a streaming service id from its navigation parameters during
 * initialisation and maps the known ids to display names.
 */
using Kazoo.Core.Models;
using CyreTro.Os.App;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public class DisabledViewModel : NavigableViewModel<StreamingServiceNavigationParameters>
    {
        /// <summary>
        /// Stays null until OnInitialised runs, so ServiceId and ServiceName read before then see
        /// no service.
        /// </summary>
        private string iServiceId;

        public DisabledViewModel(IModel aModel) : base(aModel)
        {
        }

        public override bool IsRoot { get { return true; } }
        public string ServiceId { get { return iServiceId; } }
        public string ServiceName 
        { 
            get 
            {
                if (iServiceId == "tidalhifi.com")
                {
                    return "TIDAL";
                }
                else if (iServiceId == "qobuz.com")
                {
                    return "Qobuz";
                }
                else if (iServiceId == "tunein.com")
                {
                    return "TuneIn";
                }
                else if (iServiceId == "calmradio.com")
                {
                    return "CalmRadio";
                }

                // Ids other than the four listed, including null, reach the assertion and then
                // yield an empty name.
                Do.Assert(false);
                return string.Empty;
            }
        }

        protected override void OnInitialised()
        {
            base.OnInitialised();
            // Runs after base initialisation, which is the point at which Parameters is read here.
            iServiceId = Parameters.ServiceId;
        }
    }
}
