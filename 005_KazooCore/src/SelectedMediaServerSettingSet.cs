/*
 * Describes media servers in settings. SelectedMediaServerSetting keeps an endpoint's Id and Name
 * and compares two settings by both. MediaServerSetting adds flags for whether the server is
 * selected, whether it is a device, and whether its endpoint supports listing. The parameterless
 * constructors leave every value at its default.
 */
using System;
using CyreTro.Os.App;
using CyreTro.Os;

namespace Kazoo.Core
{
    public class MediaServerSetting : SelectedMediaServerSetting
    {
        private Boolean iSelected;
        private Boolean iSupportsList;
        private Boolean iIsDevice;

        public MediaServerSetting() { }

        public MediaServerSetting(IProxyMediaEndpoint aEndpoint, Boolean aSelected, Boolean aDevice)
            : base(aEndpoint)
        {
            iSelected = aSelected;
            iIsDevice = aDevice;
            // The endpoint is asked about list support once, here. Later changes on the endpoint
            // are not reflected unless the setter is used.
            iSupportsList = aEndpoint.SupportsList();
        }

        public Boolean Selected
        {
            get
            {
                return iSelected;
            }
            set
            {
                iSelected = value;
            }
        }

        public Boolean SupportsList
        {
            get
            {
                return iSupportsList;
            }
            set
            {
                iSupportsList = value;
            }
        }

        public Boolean IsDevice
        {
            get
            {
                return iIsDevice;
            }
            set
            {
                iIsDevice = value;
            }
        }
    }

    public class SelectedMediaServerSetting : IEquatable<SelectedMediaServerSetting>
    {
        public SelectedMediaServerSetting() { }

        public SelectedMediaServerSetting(IProxyMediaEndpoint aEndpoint)
        {
            // Only Id and Name are copied; the endpoint itself is not kept.
            Id = aEndpoint.Id;
            Name = aEndpoint.Name;
        }

        public string Id { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return $"Media Server - Id:{Id}, Name:{Name}";
        }

        public bool Equals(SelectedMediaServerSetting other)
        {
            // Equal only when both Id and Name match by ordinal string comparison. A null other is
            // never equal, and the MediaServerSetting flags play no part.
            return other != null && other.Id == Id && other.Name == Name;
        }
    }
}
