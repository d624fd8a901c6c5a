/*
 * Maps a service id to that service's display name and supported-firmware string by switching over
 * the id constants declared by each service factory. Both lookups throw a plain Exception for any
 * id not listed. The logo helpers do no such check and build a special URI from the id plus a type
 * query. kServicesSupportingOAuth lists the ids whose services log in through OAuth.
 */
using System;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace StreamingService
{
    public static class StreamingServiceHelpers
    {
        /// <summary>
        /// This set holds only the Tidal id. The set itself is readonly, but its contents can still
        /// be changed by any caller at run time.
        /// </summary>
        public static readonly HashSet<string> kServicesSupportingOAuth = new HashSet<string>() { StreamingServiceTidal.kServiceId };

        /// <summary>
        /// The cases match the const kServiceId strings exactly and are case-sensitive. A null or
        /// unknown id falls through to default and throws, so callers must pass an id from one of
        /// the six listed services.
        /// </summary>
        public static string GetServiceNameFromId(string serviceId)
        {
            switch (serviceId)
            {
                case StreamingServiceCalmRadio.kServiceId: return StreamingServiceCalmRadio.kServiceName;
                case StreamingServiceQobuz.kServiceId: return StreamingServiceQobuz.kServiceName;
                case StreamingServiceTidal.kServiceId: return StreamingServiceTidal.kServiceName;
                case StreamingServiceTuneIn.kServiceId: return StreamingServiceTuneIn.kServiceName;
                case StreamingServiceDeezer.kServiceId: return StreamingServiceDeezer.kServiceName;
                case StreamingServiceRalvivelRadio.kServiceId: return StreamingServiceRalvivelRadio.kServiceName;

                default: throw new Exception("No name could be found for the given serviceId: " + serviceId);
            }
        }

        /// <summary>
        /// This mirrors GetServiceNameFromId case for case. A service added to one switch must also
        /// be added here, or this method throws for its id.
        /// </summary>
        public static string GetSupportedFirmwareForServiceId(string serviceId)
        {
            switch (serviceId)
            {
                case StreamingServiceCalmRadio.kServiceId: return StreamingServiceCalmRadio.kSupportedFirmware;
                case StreamingServiceQobuz.kServiceId: return StreamingServiceQobuz.kSupportedFirmware;
                case StreamingServiceTidal.kServiceId: return StreamingServiceTidal.kSupportedFirmware;
                case StreamingServiceTuneIn.kServiceId: return StreamingServiceTuneIn.kSupportedFirmware;
                case StreamingServiceDeezer.kServiceId: return StreamingServiceDeezer.kSupportedFirmware;
                case StreamingServiceRalvivelRadio.kServiceId: return StreamingServiceRalvivelRadio.kSupportedFirmware;

                default:
                    throw new Exception(
                        $"The given ServiceId {serviceId} is unknown and therefore supported firmware can't be deduced");
            }
        }

        /// <summary>
        /// For example, "qobuz.com" becomes MakeSpecialUri("qobuz.com?type=header"). The id is not
        /// validated, so any string yields a URI.
        /// </summary>
        public static string GetLogoForServiceId(string serviceId) => SpecialUri.MakeSpecialUri($"{serviceId}?type=header");
        /// <summary>
        /// This builds the same URI as the header logo but with type=hint.
        /// </summary>
        public static string GetHintLogoForServiceId(string serviceId) => SpecialUri.MakeSpecialUri($"{serviceId}?type=hint");
    }
}
