using System;
using MvvmCross.Core.ViewModels;

namespace Kazoo.Core
{
    /// <summary>
    /// A media server in the settings list: whether it is on the network now and whether it is
    /// one of the servers My Music offers. A choice the model does not take (aSelect gives false)
    /// is put back.
    /// </summary>
    public class MediaEndpointItem : MvxNotifyPropertyChanged
    {
        private readonly Func<bool, bool> iSelect;
        private bool iSelected;

        public MediaEndpointItem(string aId, string aName, bool aAvailable, bool aSelected, Func<bool, bool> aSelect)
        {
            Id = aId;
            Name = aName;
            Available = aAvailable;
            iSelected = aSelected;
            iSelect = aSelect;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public bool Available { get; private set; }

        public bool Selected
        {
            get { return iSelected; }
            set
            {
                if (SetProperty(ref iSelected, value) && !iSelect(value))
                {
                    SetProperty(ref iSelected, !value);
                }
            }
        }
    }
}
