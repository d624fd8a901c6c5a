/*
 * Record label with a numeric id and supplier id, an album count, a name and a slug.
 */
namespace CyreTro.Qobuz
{
    public interface IRecordLabel
    {
        uint   Id          { get; }
        uint   SupplierId  { get; }
        uint   AlbumsCount { get; }
        string Name        { get; }
        string Slug        { get; }
    }
}
