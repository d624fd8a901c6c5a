/*
 * Describes an update by its new firmware version and release date.
 */
using System;

namespace teldaBex.DeviceUpdates.Model
{
	public interface IUpdateInformation
	{
		string NewFirmwareVersion { get; }

		DateTime ReleaseDate { get; }
	}
}
