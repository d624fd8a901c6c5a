/*
 * Shows a room's media presets as a bindable list of pinnable items exposed through Items.
 * UpdateRoom tears down the previous room's watchers and, for a non-null room, watches its
 * external-source Enabled state. Each time that state turns on, a new presets adapter is built and
 * its snapshot goes through UpdateSnapshot. Turning it off drops the adapter. UpdateSnapshot
 * replaces the list, creates an item per preset, and keeps each item in MediaPresetItems so it can
 * be disposed later.
 */
using System;
using System.Linq.Expressions;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using CyreTro.Os.App;
using System.Collections.Generic;
using Kazoo.Core.Common.ViewModels.Actions;
using Kazoo.Core.Adapters;
using Kazoo.Core.Common;

namespace Kazoo.Core
{
	public class InputsViewModel : RoomViewModel<IMediaPreset>
    {
        public InputsViewModel(IModel aModel)
			: base(aModel)
		{
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			// The base is disposed first. The flag then stops a second call from disposing this
			// class's resources again.
			if (disposing && !disposed)
			{
				disposed = true;

				presetsAdapter?.Dispose();
				presetsAdapter = null;

				iSnapshot?.Dispose();
				iSnapshot = null;

				// These items were created by the list factory and are owned here, so they are
				// disposed and then cleared.
				foreach (var item in MediaPresetItems)
				{
					item.Dispose();
				}
				MediaPresetItems.Clear();
			}
		}

		// Set before the base constructor, whose room watcher already builds the items.
		private readonly List<MediaPresetItem> MediaPresetItems = new List<MediaPresetItem>();

		public IList<MediaPresetItem> Items { get { return iSnapshot; } }

		private CyreTro.Os.App.StandardRoomWatcherExternalWithDiscNetAuxAndUpnpAv iRoomWatcherExternal;

		private IDisposable iEnabledWatcher;

		private TrulyObservableVirtualListAdapter<MediaPresetItem, IMediaPreset> iSnapshot;

		private SourcePresetsSnapshotAdapter presetsAdapter;
		private bool disposed;

		public ICommand CommandSet
		{
			// A new command is built on each get. It plays the item passed in and ignores null.
			get { return new MvxCommand<MediaPresetItem>(p => p?.Play()); }
		}

		protected override void DisposeExistingReader()
		{
			base.DisposeExistingReader();

			presetsAdapter?.Dispose();
			presetsAdapter = null;

			// The Enabled watcher is released before the room watcher whose Enabled value it
			// observes.
			if (iEnabledWatcher != null)
            {
				iEnabledWatcher.Dispose();
				iEnabledWatcher = null;
			}

			if (iRoomWatcherExternal != null)
			{
				iRoomWatcherExternal.Dispose();
				iRoomWatcherExternal = null;
			}
		}

		protected override void UpdateRoom(IModelRoom aModelRoom)
		{
			// This ensures only one room's watchers exist at a time.
			DisposeExistingReader();

			if (aModelRoom.Room != null)
			{
				iRoomWatcherExternal = new CyreTro.Os.App.StandardRoomWatcherExternalWithDiscNetAuxAndUpnpAv(aModelRoom.Room, iModel.Log);

				iEnabledWatcher = iRoomWatcherExternal.Enabled.CreateWatcher(enabled =>
                {
					// Only the base version is called, so the room watcher and this Enabled
					// watcher survive while the old presets are torn down.
					base.DisposeExistingReader();

					presetsAdapter?.Dispose();
					presetsAdapter = null;

					if (enabled)
					{
						// The presets come from the room watcher's Unconfigured source.
						presetsAdapter = new SourcePresetsSnapshotAdapter(iModel.WatchableThread, iRoomWatcherExternal.Unconfigured);
						UpdateSnapshot(presetsAdapter.Snapshot);
					}
				});
			}
		}

		protected override void UpdateSnapshot(VirtualSnapshot<IMediaPreset> aSnapshot, IEnumerable<uint> aAlphaMap)
		{
			if (iSnapshot != null)
			{
				iSnapshot.Dispose();
				iSnapshot = null;
			}

			// The old items are disposed before new ones are made, so items from a previous
			// snapshot never outlive it.
			foreach (var item in MediaPresetItems)
			{
				item.Dispose();
			}

			MediaPresetItems.Clear();

			// The factory uses only the preset argument. It wraps the preset in a pinnable item
			// whose pin action opens pin selection for that preset.
			iSnapshot = new TrulyObservableVirtualListAdapter<MediaPresetItem, IMediaPreset>(iModel.WatchableThread, aSnapshot, (s, i, p) =>
			{
				var item = new PinnableMediaPresetItem(p, iModel.PinsManager, preset =>
				{
					ShowViewModel<PinsSelectionViewModel, PinsSelectionViewModelParams>(new PinsSelectionViewModelParams(preset));
				});
				MediaPresetItems.Add(item);

				return item;
			});

			// Items returns iSnapshot, so bindings must be told that the list object was replaced.
			RaisePropertyChanged(() => Items);

			base.UpdateSnapshot(aSnapshot, aAlphaMap);
		}
	}
}
