/*
 * Plain deserialized genre record holding a numeric id, colour, name and slug.
 */
namespace CyreTro.Qobuz
{
    internal class Genre : IGenre
    {
        public uint Id { get; set; }
        public string Color { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
    }
}
