namespace CyreTro.Qobuz
{
    /// <summary>
    /// ApplicationToken is set from the constructor argument. BaseUri starts at the default; the
    /// REST client is built on it and every request URL is relative to it.
    /// </summary>
    public class QobuzSessionOptions
    {
        public QobuzSessionOptions(string aApplicationToken)
        {
            BaseUri          = kDefaultBaseUri;
            ApplicationToken = aApplicationToken;
        }

        public string BaseUri          { get; set; }
        public string ApplicationToken { get; set; }

        /// <summary>
        /// Must end with "/" because paths are appended by plain concatenation.
        /// </summary>
        public const string kDefaultBaseUri = "https://www.qobuz.com/api.json/0.2/";
    }
}
