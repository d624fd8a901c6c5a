/*
 * A MyMusicListViewModel whose Title is always the localised "tile_my_playlists" text (fallback
 * "My Playlists"), ignoring any title in the parameters, and which returns false for
 * ShouldReselectFirstItemOnSnapshotChange.
 */
using MvvmCross.Platform;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public class MyPlaylistsListViewModel : MyMusicListViewModel
    {
        public MyPlaylistsListViewModel(IModel aModel)
            : base(aModel)
        {
        }

        protected override bool ShouldReselectFirstItemOnSnapshotChange
        {
            get
            {
                return false;
            }
        }

        public override string Title
        {
            get
            {
                return Mvx.Resolve<ILocalisedTextProvider>().Text(kMyPlaylistsLocalisationKey, "My Playlists");
            }
        }

        private static string kMyPlaylistsLocalisationKey = "tile_my_playlists";
    }
}
