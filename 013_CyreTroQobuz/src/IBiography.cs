/*
 * Biography text in two settable parts, a summary and full content.
 */
namespace CyreTro.Qobuz
{
    public interface IBiography
    {
        string  Summary { get; set; }    
        string  Content { get; set; }    
    }
}
