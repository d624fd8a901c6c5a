using Ralvivel;

namespace StreamingService
{
    /// <summary>
    /// Builds an Ralvivel REST API for the given device id.
    /// </summary>
    public delegate RalvivelRestApi RalvivelApiFactory(string deviceIdToUse);
}
