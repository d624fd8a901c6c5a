/*
 * Gives callers type checks and typed views of parsed objects. The status checks combine the
 * parsed object type with an exact, case-sensitive item id match. The As methods cast to a
 * concrete class only after its parsed type matches. AsBrowsable is a plain interface cast, which
 * IsBrowsable uses.
 */
using System;

#pragma warning disable CA1062 // Validate arguments of public methods
#pragma warning disable IDE0022 // Suggest block body instead of expression

namespace Ralvivel.Objects {
    public static class RalvivelObjectExtensions {

        #region Public

        // -- Status

        public static bool IsBrowsable(this IRalvivelObject obj) =>
            (obj.AsBrowsable() is object);

        /// <summary>
        /// For example, an Error whose item id is "authentication" or "authorization" counts, but
        /// "Authentication" does not, since string == is ordinal.
        /// </summary>
        public static bool IsAuthenticationError(this IRalvivelObject obj) =>
            (obj.Is(ERalvivelObjectType.Error) && (obj.ItemId == "authentication" || obj.ItemId == "authorization"));

        public static bool IsSearchEndpoint(this IRalvivelObject obj) =>
            (obj.Is(ERalvivelObjectType.Directory) && obj.ItemId == "search");

        public static bool IsLogoutEndpoint(this IRalvivelObject obj) =>
            (obj.Is(ERalvivelObjectType.Directory) && obj.ItemId == "logout");

        public static bool IsLoginForm(this IRalvivelObject obj) =>
            (obj.Is(ERalvivelObjectType.Form) && obj.ItemId == "login");

        public static bool IsRootListing(this IRalvivelObject obj) =>
            (obj.Is(ERalvivelObjectType.Listing) && obj.ItemId == "index");

        // -- As Implementation

        public static IForm AsForm(this IRalvivelObject obj) => obj.As<Form>();

        /// <summary>
        /// Each As method throws InvalidCastException when the object is null or its parsed type
        /// differs from the one listed for the target class, so AsError on an Album throws. If the
        /// parsed type matches but the object is not that class, the as cast yields null.
        /// </summary>
        public static IError AsError(this IRalvivelObject obj) => obj.As<Error>();

        public static IDirectory AsDirectory(this IRalvivelObject obj) => obj.As<Directory>();

        public static IAlbum AsAlbum(this IRalvivelObject obj) => obj.As<Album>();

        public static IArtist AsArtist(this IRalvivelObject obj) => obj.As<Artist>();

        public static IPlaylist AsPlaylist(this IRalvivelObject obj) => obj.As<Playlist>();

        public static IListing AsListing(this IRalvivelObject obj) => obj.As<Listing>();

        public static ITrack AsTrack(this IRalvivelObject obj) => obj.As<Track>();

        public static IRadio AsRadio(this IRalvivelObject obj) => obj.As<Radio>();

        public static IProgram AsProgram(this IRalvivelObject obj) => obj.As<Program>();

        public static IGenre AsGenre(this IRalvivelObject obj) => obj.As<Genre>();

        public static IFilter AsFilter(this IRalvivelObject obj) => obj.As<Filter>();

        public static ILanguage AsLanguage(this IRalvivelObject obj) => obj.As<Language>();

        public static IPlace AsPlace(this IRalvivelObject obj) => obj.As<Place>();

        public static INetwork AsNetwork(this IRalvivelObject obj) => obj.As<Network>();

        /// <summary>
        /// Unlike the As methods, this never throws; it returns null for any object that is not
        /// browsable, and for null.
        /// </summary>
        public static IBrowsableRalvivelObject AsBrowsable(this IRalvivelObject obj) => (obj as IBrowsableRalvivelObject);

        #endregion

        #region Internal

        // -- As Implementation

        internal static AccessToken AsAccessToken(this IRalvivelObject obj) => obj.As<AccessToken>();

        /// <summary>
        /// Internal views for these two types, using the same checked cast as the public ones.
        /// </summary>
        internal static Message AsMessage(this IRalvivelObject obj) => obj.As<Message>();



        /// <summary>
        /// Null-safe: a null object is never of any type.
        /// </summary>
        internal static bool Is(
            this IRalvivelObject obj, ERalvivelObjectType type) =>
                (obj is null ? false : obj.Type == type);

        // -- Object Type-Casting

        internal static T As<T>(
            this IRalvivelObject obj) where T : RalvivelObject =>
            obj.Is(RalvivelObject.kImplTypeToObjectTypeLookup[typeof(T)])
                ? (obj as T)
                : throw new InvalidCastException();
        #endregion

    }
}
