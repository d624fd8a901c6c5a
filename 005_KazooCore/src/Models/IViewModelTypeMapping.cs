namespace Kazoo.Core.Models
{
    /// <summary>
    /// Finds a view model type by the name kept in the saved view state.
    /// </summary>
    public interface IViewModelTypeMapping
    {
        System.Type GetType(string aTypeName);
    }
}
