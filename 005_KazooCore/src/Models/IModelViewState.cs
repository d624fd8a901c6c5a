using System;

namespace Kazoo.Core.Models
{
    /// <summary>
    /// The tree of shown view models that is saved and restored across runs (ModelViewState).
    /// </summary>
    public interface IModelViewState
    {
        uint Version { get; set; }
        ViewStateEntry Root { get; set; }
        ViewStateEntry BrowsableLeaf { get; set; }
        ViewStateEntry AddOrUpdate(INavigationParameters aParameters, Type aVmType);
        ViewStateEntry Find(string aId);
        string Serialise();
    }
}
