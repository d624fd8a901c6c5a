using System;
using System.Linq;
using System.Reactive.Linq;
using ohLog;
using CyreTro.Os.App;

namespace StreamingService.Ralvivel
{
    internal class RalvivelDeviceCapabilityWatcher(ILog log,
                                                  IObservable<IStandardRoom> observableRoom,
                                                  SourceSelectionPolicyDelegate sourceSelectionPolicy,
                                                  string ralvivelServiceId)
        : DeviceCapabilityWatcher(log, observableRoom, sourceSelectionPolicy)
    {
        // Set before the base constructor runs, as that already checks the current room's device.
        readonly string ralvivelServiceId = ralvivelServiceId;

        /// <summary>
        /// Both the generic "ralvivel" attribute and the service id must be present, compared
        /// case-insensitively on the device side. The service id itself is not lowered, so it must
        /// already be lowercase to match.
        /// </summary>
        protected override bool DoesDeviceHaveCapabilities(ITopologyGroup device)
        {
            var lowerCaseAttributes = device.Attributes.Select(x => x.ToLowerInvariant()).ToList();

            var hasRalvivel = lowerCaseAttributes.Contains("ralvivel");
            var hasService = lowerCaseAttributes.Contains(ralvivelServiceId);

            return hasRalvivel && hasService;
        }
    }
}
