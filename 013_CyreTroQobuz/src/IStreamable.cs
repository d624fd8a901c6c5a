/*
 * Streaming permission and its start date, shared by albums and tracks.
 */
namespace CyreTro.Qobuz
{
    public interface IStreamable
    {
        bool  AllowStreaming    { get; set; }
        long  StreamStartDate   { get; set; }
    }
}
