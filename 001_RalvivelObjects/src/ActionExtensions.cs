/*
 * Classifies an action by pairing a type check with an exact match of its item id against one of
 * five fixed names. Each public check is a thin wrapper over one private test, so a new action
 * kind needs only a constant and a wrapper.
 */
namespace Ralvivel.Objects {

    /// <summary>
    /// Tells actions apart by their item id, compared exactly as the other Is checks do.
    /// </summary>
    public static class ActionExtensions {

        internal const string kFavourite = "favourite";
        internal const string kUnfavourite = "unfavourite";
        internal const string kAddToPlaylist = "addtoplaylist";
        internal const string kRemoveFromPlaylist = "removefromplaylist";
        internal const string kDeletePlaylist = "deleteplaylist";

        public static bool IsFavouriteAction(this IAction action) => action.IsAction(kFavourite);

        public static bool IsUnfavouriteAction(this IAction action) => action.IsAction(kUnfavourite);

        public static bool CanAddToPlaylist(this IAction action) => action.IsAction(kAddToPlaylist);

        public static bool CanRemoveFromPlaylist(this IAction action) => action.IsAction(kRemoveFromPlaylist);

        public static bool CanDeletePlaylist(this IAction action) => action.IsAction(kDeletePlaylist);

        /// <summary>
        /// The type check must also hold, so an object of another type whose item id reads
        /// "favourite" is not taken for a favourite action.
        /// </summary>
        private static bool IsAction(this IAction action, string itemId) =>
            (action.Is(ERalvivelObjectType.Action) && action.ItemId == itemId);
    }
}
