namespace CyreTro.TuneIn
{
    /// <summary>
    /// PartnerId is set from the constructor argument and sent with every request when not empty.
    /// BaseUri starts at the default; the REST client is built on it and every request URL is
    /// relative to it.
    /// </summary>
    public class TuneInSessionOptions
    {
        public TuneInSessionOptions(string aPartnerId)
        {
            BaseUri = kBaseUri;
            PartnerId = aPartnerId;
        }

        public string BaseUri { get; set; }
        public string PartnerId { get; set; }

        /// <summary>
        /// Must end with "/" because paths are appended by plain concatenation. It is the prefix of
        /// the links the service hands out (plain http), which the client cuts off by length.
        /// </summary>
        public const string kBaseUri = "http://opml.radiotime.com/";
    }
}
