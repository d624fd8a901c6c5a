/*
 * Pairs a streaming-service state with its status message, both set once in the constructor and
 * read-only afterwards.
 */
namespace StreamingService
{
    public class StreamingServiceStateCollection
    {
        public StreamingServiceStateCollection(EStreamingServiceState state, string statusMessage)
        {
            State = state;
            StatusMessage = statusMessage;
        }

        public EStreamingServiceState State { get; }
        public string StatusMessage { get; }
    }
}
