/*
 * A browse view model that can act as a device's root. This happens when it has no datum JSON and
 * the endpoint type is Device. In that case it keeps its header in sync with the device's live
 * name. On initialisation it replaces any earlier watcher with one over the music endpoints, and
 * builds override metadata whenever the endpoint's name changes. Metadata prefers that override.
 * IsRoot and HideHeader are forced to true and false in that mode. Dispose releases the watcher
 * once.
 */
using System;
using System.Linq;
using CyreTro.Os.App;
using Kazoo.Core.Models;

namespace Kazoo.Core
{
    public class SimpleHeaderWithActionsTrackViewModel
        : MediaEndpointBrowseViewModel
    {
        public SimpleHeaderWithActionsTrackViewModel(IModel aModel)
            : base(aModel)
        {
        }

        protected override void OnInitialised()
        {
            base.OnInitialised();

            // Disposing first stops a repeated initialisation from leaving two watchers running.
            if (iEndpointWatcher != null)
            {
                iEndpointWatcher.Dispose();
                iEndpointWatcher = null;
            }

            if (IsFakeDeviceRoot)
            {
                iEndpointWatcher = iModel.Media.MusicEndpoints.CreateWatcher(endpoints =>
                {
                    // SingleOrDefault throws if two endpoints share the id, and gives null if none
                    // matches.
                    var e = endpoints.SingleOrDefault(f => f.Id == Parameters.MediaEndpointId);

                    // On the first match iEndpointName is null, so any named endpoint triggers;
                    // later notifications with an unchanged name are skipped.
                    if (e != null && e.Name != iEndpointName)
                    {
                        iEndpointName = e.Name;

                        var md = new MediaMetadata();
                        md.Add(iTagManager.Audio.Title, e.Name, false);

                        iMetadataOverride = new MediaDatum(md, null, iTagManager.Container.Title);

                        // Metadata now returns the override built from the endpoint name.
                        RaisePropertyChanged(() => Metadata);
                    }
                });
            }
        }

        public override IMediaDatum Metadata
        {
            get
            {
                // Until the watcher reports a name, the inherited datum is shown.
                if (iMetadataOverride == null)
                {
                    return iDatum;
                }

                return iMetadataOverride;
            }
        }

        public override bool IsRoot
        {
            get
            {
                if (IsFakeDeviceRoot)
                {
                    return true;
                }

                return base.IsRoot;
            }
        }

        public override bool HideHeader
        {
            get
            {
                if (IsFakeDeviceRoot)
                {
                    return false;
                }

                return base.HideHeader;
            }
        }

        private bool IsFakeDeviceRoot
        {
            get
            {
                return string.IsNullOrEmpty(Parameters.DatumJson) && Parameters.MediaEndpointType == MediaEndpointType.Device;
            }
        }

        IMediaDatum iMetadataOverride;
        IDisposable iEndpointWatcher;
        string iEndpointName;

        private bool disposed = false;
        override protected void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // base.Dispose runs on every call, but the flag makes the watcher release happen only
            // once.
            if (disposing && !disposed)
            {
                disposed = true;

                iEndpointWatcher?.Dispose();
                iEndpointWatcher = null;
            }
        }
    }
}
