using System;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;
using Kazoo.Core.Models;
using Kazoo.Core.Pins;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core.Common.ViewModels.Actions
{
    /// <summary>
    /// Carries the item to pin (a browsed datum, a radio preset or an input) as datum JSON.
    /// </summary>
    public class PinsSelectionViewModelParams : NavigationParameters
    {
        public PinsSelectionViewModelParams()
        {
        }

        public PinsSelectionViewModelParams(IMediaMetadata aMetadata)
        {
            DatumJson = new TagManager().SerializeDatum(aMetadata as IMediaDatum ?? new MediaDatum(aMetadata, string.Empty));
        }

        public string DatumJson { get; set; }

        public override INavigationParameters Clone()
        {
            var clone = new PinsSelectionViewModelParams { DatumJson = DatumJson };
            clone.CloneFrom(this);
            return clone;
        }
    }

    /// <summary>
    /// Lists the room's pin slots (device slots first, then account slots, empty ones included) for
    /// the user to choose where the item goes; choosing a slot the item suits pins it there and
    /// closes.
    /// </summary>
    public class PinsSelectionViewModel : SnapshotViewModel<IMediaPreset, PinsSelectionViewModelParams>, IModalViewModel
    {
        private readonly IPinsController iPinsController;
        private readonly IDisposable iStateWatcher;
        private ISnapshotReader<IMediaPreset> iReader;
        private IDisposable iSnapshotWatcher;
        private PinsState iState;
        private bool iShuffle;

        public PinsSelectionViewModel(IModel aModel)
            : base(aModel)
        {
            iPinsController = new PinsController(aModel.PinsManager);
            iStateWatcher = aModel.PinsManager.State.CreateWatcher(s =>
            {
                iState = s;
                CommandSelectSlot?.RaiseCanExecuteChanged();
            });
            CommandSelectSlot = new MvxCommand<int>(SelectSlot, CanSelectSlot);
            CommandCancel = new MvxCommand(Close);
        }

        public override bool IsRoot => false;

        /// <summary>
        /// The item to pin.
        /// </summary>
        public IMediaMetadata Metadata { get; private set; }

        public bool CanShuffle => Metadata != null && iPinsController.CanShuffle(Metadata);

        public bool Shuffle
        {
            get { return iShuffle; }
            set { SetProperty(ref iShuffle, value); }
        }

        public IMvxCommand<int> CommandSelectSlot { get; private set; }
        public IMvxCommand CommandCancel { get; private set; }

        protected override uint SnapshotPageSize => 20;

        /// <summary>
        /// A slot whose page is not read yet shows as null, like an empty slot.
        /// </summary>
        protected override IMediaPreset CreateDefaultItem() => null;

        protected override void OnInitialised()
        {
            base.OnInitialised();

            Metadata = iModel.TagManager.DeserializeDatum(Parameters.DatumJson);
            RaisePropertyChanged(() => Metadata);
            RaisePropertyChanged(() => CanShuffle);

            iReader = CreateReader();
            iSnapshotWatcher = iModel.PinsManager.Snapshot.CreateWatcher(iReader.UpdateSnapshot);
        }

        /// <summary>
        /// Device slots take what the device can play; account slots take no source pins.
        /// </summary>
        private bool CanSelectSlot(int aIndex)
        {
            if (Metadata == null || iState == null || aIndex < 0 || aIndex >= iState.CountState.DeviceMax + iState.CountState.AccountMax)
            {
                return false;
            }
            return aIndex < iState.CountState.DeviceMax ? iPinsController.CanPinToDevice(Metadata) : iPinsController.CanPinToAccount(Metadata);
        }

        private void SelectSlot(int aIndex)
        {
            if (CanSelectSlot(aIndex))
            {
                iPinsController.SetPin((uint)aIndex, Metadata, CanShuffle && Shuffle);
                Close();
            }
        }

        protected override void Dispose(bool aDisposing)
        {
            if (aDisposing)
            {
                iSnapshotWatcher?.Dispose();
                iSnapshotWatcher = null;
                iReader?.Dispose();
                iReader = null;
                iStateWatcher.Dispose();
                iPinsController.Dispose();
            }
            base.Dispose(aDisposing);
        }
    }
}
