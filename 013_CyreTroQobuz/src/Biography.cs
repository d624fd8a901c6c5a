/*
 * Holds an artist biography's summary and full content as deserialized strings.
 */
namespace CyreTro.Qobuz
{
    class Biography : IBiography
    {
        public string Summary { get; set; }
        public string Content { get; set; }
    }
}
