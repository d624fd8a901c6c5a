/*
 * A move command whose To gives the target position.
 */
namespace telreRen
{
    public interface IMoveDataCommand<T> : IDataCommand<T> where T : IOrderedStorageItem
    {
        uint To { get; }
    }
}
