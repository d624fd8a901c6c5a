/*
 * Immutable firmware version and release date for an available update, plus one shared placeholder
 * instance with an empty version and DateTime.MinValue, used while no update information exists.
 */
using System;

namespace teldaBex.DeviceUpdates.Model
{
    internal class UpdateInformation : IUpdateInformation
    {
        private static readonly UpdateInformation placeholderInformationInst =
            new UpdateInformation("", DateTime.MinValue);

        public UpdateInformation(string newFirmwareVerison, DateTime releaseDate)
        {
            NewFirmwareVersion = newFirmwareVerison;
            ReleaseDate = releaseDate;
        }

        public string NewFirmwareVersion { get; }
        public DateTime ReleaseDate { get; }
        
        public static UpdateInformation PlaceholderInformation => placeholderInformationInst;
    }
}
