using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    /// <summary>
    /// The media servers tab: every server seen (those absent now included) with the choice of
    /// which ones My Music offers; the list follows the servers on the network.
    /// </summary>
    public class SettingsMediaEndpointsTabViewModel : SettingsTabViewModel
    {
        private readonly IDisposable iWatcher;
        private IList<MediaEndpointItem> iMediaEndpoints = new List<MediaEndpointItem>();

        public SettingsMediaEndpointsTabViewModel(IModel aModel)
            : base(aModel)
        {
            iWatcher = aModel.Media.MusicEndpoints.CreateWatcher(Update);
        }

        public IList<MediaEndpointItem> MediaEndpoints => iMediaEndpoints;

        private void Update(IEnumerable<IProxyMediaEndpoint> aEndpoints)
        {
            var available = aEndpoints.Select(e => e.Id).ToList();
            iMediaEndpoints = iModel.Media.SelectedEndpoints.Select(s => new MediaEndpointItem(s.Id, s.Name, available.Contains(s.Id), s.Selected, selected =>
            {
                // A server absent now can be dropped from My Music but not added.
                if (selected && available.Contains(s.Id))
                {
                    iModel.Media.AddSelected(s.Id);
                }
                else if (!selected)
                {
                    iModel.Media.RemoveSelected(s.Id);
                }
                return !selected || available.Contains(s.Id);
            })).ToList();
            RaisePropertyChanged(() => MediaEndpoints);
        }

        protected override void Dispose(bool aDisposing)
        {
            if (aDisposing)
            {
                iWatcher.Dispose();
            }
            base.Dispose(aDisposing);
        }
    }
}
