/*
 * Defines the data actions and commands that carry an item.
 */
namespace telreRen
{
    public enum EDataAction
    {
        Create,
        Update,
        Delete,
        Move
    }

    public interface IDataCommand<T> : ICommand
    {
        T Data { get; }
        EDataAction Action { get; }
    }
}
