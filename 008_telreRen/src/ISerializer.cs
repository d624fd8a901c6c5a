/*
 * Converts objects to and from a serialized form, in both directions.
 */
namespace telreRen
{
    public interface ISerializer<TSource, TDest>
    {
        TSource Deserialize(TDest aBlob);
        TDest Serialize(TSource aObject);
    }
}
