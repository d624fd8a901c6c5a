/*
 * Genre identity with a numeric id, display colour, name and slug.
 */
namespace CyreTro.Qobuz
{
    public interface IGenre
    {
        uint   Id    { get; }
        string Color { get; }
        string Name  { get; }
        string Slug  { get; }
    }
}
