namespace CyreTro.Tidal
{
    /// <summary>
    /// Sent as its name in the "filter" query of an artist's albums.
    /// </summary>
    public enum EAlbumTypeFilter
    {
        All
    }

    public enum ETidalCredentialType
    {
        OAuth
    }

    /// <summary>
    /// Square artwork sizes: medium is 320 x 320.
    /// </summary>
    public enum EArtworkResolution
    {
        medium = 320
    }

    /// <summary>
    /// The names are the API's path segments and are parsed back from datum ids, so they stay lower
    /// case.
    /// </summary>
    public enum ETidalBrowseRoot
    {
        featured,
        rising,
        favourites,
        genres,
        moods
    }
}
