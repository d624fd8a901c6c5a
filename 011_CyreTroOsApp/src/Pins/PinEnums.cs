namespace CyreTro.Os.App.Pins
{
    /// <summary>
    /// What a pin plays; its pin-URI form is the lower-case name (see PinExtensions).
    /// </summary>
    public enum EPinType
    {
        Album,
        Artist,
        Genre,
        Mix,
        Playlist,
        Radio,
        Tidal,
        Track,
        AmazonAlexaAlbum,
        AmazonAlexaArtist,
        AmazonAlexaAudiobook,
        AmazonAlexaPlaylist,
        AmazonAlexaRadioStation,
        AmazonAlexaRadioStationList,
        AmazonAlexaSong,
        AmazonAlexaStation
    }

    public enum EPinMode
    {
        Source
    }

    public enum EPinResponseType
    {
    }
}
