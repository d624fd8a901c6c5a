namespace CyreTro.Tidal
{
    public enum ETidalApi
    {
        V1
    }

    /// <summary>
    /// BaseUri starts at the address of the chosen API version; the REST client is built on it and
    /// every request URL is relative to it.
    /// </summary>
    public class TidalSessionOptions
    {
        public TidalSessionOptions(ETidalApi aApi, string aSessionId, string aTokenId)
        {
            BaseUri = kDefaultBaseUri;
            ImageResourcesBaseUri = kImageResourcesBaseUri;
        }

        public string BaseUri { get; set; }
        public string ImageResourcesBaseUri { get; set; }

        /// <summary>
        /// The two API bases must end with "/" because paths are appended by plain concatenation;
        /// the image base must not, as the artwork format adds the slash.
        /// </summary>
        public const string kDefaultBaseUri = "https://api.tidal.com/v1/";
        public const string kDefaultAuthBaseUri = "https://auth.tidal.com/v1/";
        public const string kImageResourcesBaseUri = "https://resources.tidal.com/images";
    }
}
