namespace Kazoo.Core.Models
{
    /// <summary>
    /// The kind of media endpoint a browse screen shows; the first four are local music.
    /// </summary>
    public enum MediaEndpointType
    {
        Device,
        Itunes,
        KazooServer,
        UPnP,
        Playlists,
        Podcast,
        Tidal,
        Qobuz,
        TuneIn,
        CalmRadio,
        Deezer,
        Configurable
    }
}
