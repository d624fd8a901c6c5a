using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using Kazoo.Core.ViewModels.Types;
using Kazoo.Core.Models;

using StreamingService;

namespace Kazoo.Core
{
    /// <summary>
    /// A ViewModel that represents a page to let users know the service they have
    /// selected is not supported on the players current firmware.
    /// </summary>
    /// <remarks>
    /// To prevent the need to have a ViewModels for each Streaming Service just to
    /// provide a version check we are using the serviceId to display the information
    /// to the users.
    /// </remarks>
    public class UnsupportedViewModel : NavigableViewModel<StreamingServiceNavigationParameters>
    {
        /// <summary>
        /// Service Id
        /// </summary>
        private string iServiceId;

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="aModel"></param>
        public UnsupportedViewModel(IModel aModel)
            : base(aModel)
        {
        }

        /// <summary>
        /// Returns true if the Find button will cause navigation rather than a search box appearing
        /// </summary>
        public override bool IsRoot => true;

        /// <summary>
        /// Service Id
        /// </summary>
        public string ServiceId => iServiceId;

        /// <summary>
        /// Service Name
        /// </summary>
        public string ServiceName => StreamingServiceHelpers.GetServiceNameFromId(iServiceId);

        /// <summary>
        /// Supported Firmware Version
        /// </summary>
        public string SupportedFirmware => StreamingServiceHelpers.GetSupportedFirmwareForServiceId(iServiceId);

        /// <summary>
        /// ServiceName and SupportedFirmware are computed on each read from iServiceId, which stays
        /// null until this runs, so bindings read before initialisation see a null id.
        /// </summary>
        protected override void OnInitialised()
        {
            // Base initialisation runs first so Parameters is populated before the service id is
            // read from it.
            base.OnInitialised();

            // The single service id drives every displayed value, so one page serves all streaming
            // services.
            iServiceId = this.Parameters.ServiceId;
        }
    }
}
