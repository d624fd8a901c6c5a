using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyreTro.Os.App;
using Kazoo.Core;
using Kazoo.Core.Common.ViewModels.Actions;
using Kazoo.Core.Pins;
using Kazoo.Core.Pins.ViewModels;
using Kazoo.Core.ValueConverters;
using MvvmCross.Core.ViewModels;
using Xunit;

namespace AppTests.App
{
    /// <summary>
    /// The main screen's tiles and the inputs, radio and pins screens they open.
    /// </summary>
    public class TilesTests
    {
        private const string kKitchen = "network add player kitchen Kitchen \"Kitchen DS\"\n"
            + "network kitchen sources Playlist:Playlist Radio:Radio \"Front Aux:Analog\" Phono:Analog:hidden\n"
            + "network kitchen preset 0 http://127.0.0.1/one \"Radio One\" http://127.0.0.1/one.png\n"
            + "network kitchen preset 3 http://127.0.0.1/four \"Radio Four\"\n"
            + "wait";

        private static string Title(IMediaMetadata aMetadata)
        {
            return aMetadata[new TagManager().Audio.Title]?.Value;
        }

        private static KazooViewModel Start(AppRun aRun)
        {
            var main = aRun.Shown<KazooViewModel>();
            // the main screen's view is on screen (the host draws no views)
            aRun.On(() => main.Resume());
            aRun.Mock(kKitchen);
            aRun.Until(() => main.RoomNameAndListenerCount == "Kitchen", "Kitchen current");
            return main;
        }

        // Selecting a tile on the main screen, once the tile is enabled.
        private static T Select<T>(AppRun aRun, KazooViewModel aMain, string aTitle) where T : class, IMvxViewModel
        {
            aRun.Until(() => aMain.Tiles.Any(t => t.Title == aTitle), aTitle + " tile enabled");
            aRun.On(() => aMain.CommandSet.Execute(aMain.Tiles.Single(t => t.Title == aTitle)));
            return aRun.Shown<T>();
        }

        // The pins as the pins screen's list has them, once its pages are read.
        private static IList<IMediaPreset> Pins(PinsViewModel aPins)
        {
            var snapshot = aPins.Snapshot;
            return snapshot == null ? new IMediaPreset[0] : Enumerable.Range(0, snapshot.Count).Select(i => snapshot[i]).ToList();
        }

        private static string PinTitle(AppRun aRun, IMediaPreset aPin)
        {
            return aPin?[aRun.Model.TagManager.Pins.Title]?.Value;
        }

        // Pins an item through the pin selection screen its pin command opens.
        private static void Pin(AppRun aRun, IPinnable aItem, int aSlot)
        {
            aRun.Until(() => aItem.ShowCommandPin, "pinnable");
            aRun.On(() => aItem.CommandPin.Execute(null));
            var selection = aRun.Shown<PinsSelectionViewModel>();
            aRun.Until(() => selection.CommandSelectSlot.CanExecute(aSlot), "slot " + aSlot + " offered");
            // the stand-in player has 6 device slots and no account slots
            Assert.False(aRun.On(() => selection.CommandSelectSlot.CanExecute(6)));
            aRun.On(() => selection.CommandSelectSlot.Execute(aSlot));
            aRun.Until(() => !aRun.Host.Presenter.Shown.Contains(selection), "pin selection closed");
        }

        // A12: the main screen shows the services' tiles and those of the room's sources (one per
        // visible input); selecting one shows its screen.
        [Fact]
        public void TheMainScreenShowsTheTilesAndSelectingOneShowsItsScreen()
        {
            using (var run = new AppRun())
            {
                var main = Start(run);
                run.Until(() => main.Tiles.Any(t => t.Title == "Front Aux") && main.Tiles.Any(t => t.Title == "Radio"), "tiles");
                Assert.Equal(new[] { "Front Aux" }, run.On(() => main.ConfiguredInputTiles.Select(t => t.Title).ToArray()));
                Assert.Contains("Inputs", run.On(() => main.BrowsableTiles.Select(t => t.Title).ToArray()));

                Assert.NotNull(Select<RadioViewModel>(run, main, "Radio"));
                Assert.NotNull(Select<InputsViewModel>(run, main, "Inputs"));
                Assert.NotNull(Select<PinsViewModel>(run, main, "Pins"));
                Assert.NotNull(Select<MyPlaylistsListViewModel>(run, main, "My Playlists"));
                Assert.Equal("My Playlists", run.On(() => main.CurrentTileItem.Title));
            }
        }

        // The inputs screen's rows (read one by one, as its list does).
        private static IList<MediaPresetItem> Inputs(InputsViewModel aInputs)
        {
            var items = aInputs.Items;
            return items == null ? new MediaPresetItem[0] : Enumerable.Range(0, items.Count).Select(i => items[i]).ToList();
        }

        // A9: the inputs screen lists the room's inputs; one plays, and one is pinned.
        [Fact]
        public void TheInputsScreenListsPlaysAndPinsAnInput()
        {
            using (var run = new AppRun())
            {
                var main = Start(run);
                var inputs = Select<InputsViewModel>(run, main, "Inputs");
                run.Until(() => Inputs(inputs).Count == 2 && Inputs(inputs).All(i => i != null), "inputs listed");
                Assert.Equal(new[] { "Front Aux", "Phono" }, run.On(() => Inputs(inputs).Select(i => Title(i.Metadata)).ToArray()));

                run.On(() => inputs.CommandSet.Execute(Inputs(inputs)[1]));
                run.Until(() => Inputs(inputs)[1]?.Playing == true, "Phono playing");

                Pin(run, (IPinnable)run.On(() => Inputs(inputs)[0]), 2);
                var pins = Select<PinsViewModel>(run, main, "Pins");
                run.Until(() => Pins(pins).Count == 1 && PinTitle(run, Pins(pins)[0]) == "Front Aux", "Front Aux pinned");
            }
        }

        // A10: the radio screen lists the room's presets and their provider; one plays, and one is pinned
        // and then played by its pin.
        [Fact]
        public void TheRadioScreenListsPlaysAndPinsAPreset()
        {
            using (var run = new AppRun())
            {
                var main = Start(run);
                var radio = Select<RadioViewModel>(run, main, "Radio");
                run.Until(() => radio.Items.Count == 2, "presets listed");
                Assert.Equal(new[] { "Radio One", "Radio Four" }, run.On(() => radio.Items.Select(i => Title(i.Metadata)).ToArray()));
                Assert.Equal("TuneIn", run.On(() => radio.ProviderName));

                run.On(() => radio.CommandSet.Execute(radio.Items[1]));
                run.Until(() => radio.Items[1].Playing && !radio.Items[0].Playing, "Radio Four playing");

                Pin(run, run.On(() => radio.Items[0]), 1);
                var pins = Select<PinsViewModel>(run, main, "Pins");
                run.Until(() => Pins(pins).Count == 1 && PinTitle(run, Pins(pins)[0]) == "Radio One", "Radio One pinned");
                Assert.StartsWith("tunein://radio?id=", run.On(() => Pins(pins)[0][run.Model.TagManager.Pins.Uri].Value));
                run.On(() => pins.CommandSelectPin.Execute(Pins(pins)[0]));
                radio = Select<RadioViewModel>(run, main, "Radio");
                run.Until(() => radio.Items.Count == 2 && radio.Items[0].Playing && !radio.Items[1].Playing, "the pin plays Radio One");
            }
        }

        // A11: the pins screen lists the pins; an input's tile sets one in a chosen slot, which then
        // plays that input (the second of its type) when invoked; in edit mode two empty slots can be
        // neither swapped nor deleted, two pins are swapped and one is deleted.
        [Fact]
        public void ThePinsScreenListsSetsInvokesSwapsAndDeletesPins()
        {
            using (var run = new AppRun())
            {
                var main = Start(run);
                run.Mock("network kitchen sources Playlist:Playlist Radio:Radio \"Front Aux:Analog\" \"Vinyl Deck:Analog\"\n"
                    + "network kitchen pin 0 source Radio source://Radio Wireless\nnetwork kitchen pin 4 source Analog source://Analog Turntable\nwait");
                var pins = Select<PinsViewModel>(run, main, "Pins");
                run.Until(() => Pins(pins).Select(p => PinTitle(run, p)).SequenceEqual(new[] { "Wireless", "Turntable" }) && pins.DevicePinCount == 2, "pins listed");

                // the input's tile (a new one each time the input's state changes)
                Func<string, KazooViewModel.PresetTileItem> input = aTitle => main.ConfiguredInputTiles.OfType<KazooViewModel.PresetTileItem>().Single(t => t.Title == aTitle);
                run.Until(() => main.ConfiguredInputTiles.Count() == 2, "both inputs' tiles");
                Pin(run, run.On(() => input("Vinyl Deck")), 5);
                run.Until(() => Pins(pins).Select(p => PinTitle(run, p)).SequenceEqual(new[] { "Wireless", "Turntable", "Vinyl Deck" }), "Vinyl Deck set in slot 5");
                Assert.StartsWith("source://Analog?udn=kitchen&", run.On(() => Pins(pins)[2][run.Model.TagManager.Pins.Uri].Value));
                Assert.False(run.On(() => input("Vinyl Deck").Playing));
                run.On(() => pins.CommandSelectPin.Execute(Pins(pins)[2]));
                run.Until(() => input("Vinyl Deck").Playing && !input("Front Aux").Playing, "the pin plays Vinyl Deck");

                run.On(() => pins.CommandSetEditMode.Execute(true));
                run.Until(() => pins.EditMode && Pins(pins).Count == 6 && PinTitle(run, Pins(pins)[5]) == "Vinyl Deck", "every slot listed");
                var emptySlot = run.On(() => Pins(pins)[1]);
                Assert.Null(emptySlot);
                Assert.Equal(string.Empty, new PinIndexValueConverter().Convert(emptySlot, typeof(string), null, CultureInfo.InvariantCulture));
                run.On(() => pins.CommandIndexSelected.Execute(new PinSwapEntry(1, Pins(pins)[1])));
                run.On(() => pins.CommandIndexSelected.Execute(new PinSwapEntry(2, Pins(pins)[2])));
                Assert.False(run.On(() => pins.CommandSwapSelected.CanExecute(null) || pins.CommandDeleteSelected.CanExecute(null)));
                run.On(() => pins.CommandIndexDeselected.Execute(new PinSwapEntry(1, null)));
                run.On(() => pins.CommandIndexDeselected.Execute(new PinSwapEntry(2, null)));
                run.On(() => pins.CommandIndexSelected.Execute(new PinSwapEntry(0, Pins(pins)[0])));
                run.On(() => pins.CommandIndexSelected.Execute(new PinSwapEntry(4, Pins(pins)[4])));
                Assert.True(run.On(() => pins.CommandSwapSelected.CanExecute(null)));
                run.On(() => pins.CommandSwapSelected.Execute(null));
                run.Until(() => PinTitle(run, Pins(pins)[0]) == "Turntable" && PinTitle(run, Pins(pins)[4]) == "Wireless", "swapped");

                run.On(() => pins.CommandIndexSelected.Execute(new PinSwapEntry(4, Pins(pins)[4])));
                Assert.Equal(1, run.On(() => pins.NumberToDelete));
                run.On(() => pins.CommandDeleteSelected.Execute(null));
                run.On(() => pins.CommandSetEditMode.Execute(false));
                run.Until(() => !pins.EditMode && Pins(pins).Select(p => PinTitle(run, p)).SequenceEqual(new[] { "Turntable", "Vinyl Deck" }), "Wireless deleted");
            }
        }
    }
}
