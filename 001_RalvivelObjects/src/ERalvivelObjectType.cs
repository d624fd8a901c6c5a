namespace Ralvivel.Objects {

    /// <summary>
    /// The type part of a catalogue id; see RalvivelObject.kStringToObjectTypeLookup.
    /// </summary>
    public enum ERalvivelObjectType {
        Unknown,
        Listing,
        Directory,
        Radio,
        Album,
        Artist,
        Track,
        Playlist,
        Form,
        Error,
        Program,
        AcccessToken,
        Message,
        Genre,
        Action,
        Filter,
        Language,
        Place,
        Network,
    }
}
