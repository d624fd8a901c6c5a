/*
 * Persists a tree of navigation state to a JSON file in local application storage and rebuilds it
 * on load. ViewStateStorage opens or creates the file once, at construction. Load then parses the
 * file through ModelViewState.Load and falls back to a fresh KazooModelViewState, while Save
 * serialises and writes in the background. ModelViewState keeps a single Root entry and places
 * each other view model under a parent it finds by Id. Each ViewStateEntry holds its children by
 * Id, a most-recent-first Stack of them, and an ActiveChild whose chain gives the active path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Kazoo.Core.Helpers;
using Kazoo.Core.ViewModels;
using MvvmCross.Platform;
using Newtonsoft.Json;
using CyreTro.Os.App;
using CyreTro.Xen;

namespace Kazoo.Core.Models
{
    public class ViewStateStorage
    {
        private readonly CyreTro.Xen.IFile iFile;
        private readonly ohLog.ILog iLog;

        /// <summary>
        /// Runs the async open on the thread pool and waits on .Result, so iFile is ready for Load
        /// and Save as soon as construction returns.
        /// </summary>
        public ViewStateStorage(ohLog.ILog aLog, IFileSystem aFileSystem)
        {
            iLog = aLog.With("ViewStateStorage", "ViewStateStorage");

            iFile = Task.Run(() => OpenOrCreate(aFileSystem)).Result;
        }

        /// <summary>
        /// Reads the whole file before returning; empty or whitespace-only text, or text that fails
        /// to parse, yields a new empty KazooModelViewState, and parse errors are only logged.
        /// </summary>
        public IModelViewState Load()
        {
            var serialisedString = Task.Run(() =>
            {
                // Serialises access to the one file handle that Save also uses.
                lock (iFile)
                {
                    return iFile.ReadAllTextAsync();
                }
            }).Result;

            iLog.Write($"Loaded saved view state: {serialisedString}");

            if (!string.IsNullOrWhiteSpace(serialisedString))
            {
                try
                {
                    return ModelViewState.Load(serialisedString);
                }
                catch (Exception ex)
                {
                    iLog.Write($"Error parsing saved view state: {ex}");
                }
            }
            return new KazooModelViewState();
        }

        /// <summary>
        /// Serialisation runs on the caller's thread, so a failure there is caught and logged here;
        /// the write runs on the thread pool, and Save returns without waiting for it.
        /// </summary>
        public void Save(IModelViewState aViewState)
        {
            try
            {
                var stateString = aViewState.Serialise();

                Task.Run(() =>
                {
                    lock (iFile)
                    {
                        iFile.WriteAllTextAsync(stateString);
                    }
                });
            }
            catch (Exception ex)
            {
                iLog.Write($"Error saving view state: {ex}");
            }
        }

        /// <summary>
        /// Chains three awaits: local application storage, then a ViewState folder inside it, then
        /// viewstateV2.json inside that folder; each is opened if it already exists rather than
        /// replaced.
        /// </summary>
        private static async Task<CyreTro.Xen.IFile> OpenOrCreate(IFileSystem aFileSystem)
        {
            return await (await (await aFileSystem.CreateLocalApplicationStorage()).CreateFolderAsync("ViewState", EFileSystemCollisionOption.OpenIfExists)).CreateFileAsync("viewstateV2.json", EFileSystemCollisionOption.OpenIfExists);
        }
    }

    public class KazooModelViewState : ModelViewState
    {
        /// <summary>
        /// Root status depends only on the view model type, through
        /// ViewModelLogic.IsKazooViewModel; the parameters are not consulted.
        /// </summary>
        protected override bool IsRootViewModel(INavigationParameters aParameters, Type aVmType)
        {
            return ViewModelLogic.IsKazooViewModel(aVmType);
        }
    }

    public abstract class ModelViewState : IModelViewState
    {
        /// <summary>
        /// TypeNameHandling.All writes a $type marker for each object, which lets the abstract
        /// ModelViewState come back as the saved subtype and lets interface-typed Parameters be
        /// rebuilt. PreserveReferencesHandling.All writes $id/$ref markers, so Parent back-links
        /// and entries held in both Children and Stack round-trip as shared references.
        /// </summary>
        public static IModelViewState Load(string aSerialisedState)
        {
            return JsonConvert.DeserializeObject<ModelViewState>(aSerialisedState, new JsonSerializerSettings {TypeNameHandling = TypeNameHandling.All, PreserveReferencesHandling = PreserveReferencesHandling.All});
        }

        /// <summary>
        /// Uses the same settings as Load, because Load needs the $type and $ref markers these
        /// settings write.
        /// </summary>
        public string Serialise()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, PreserveReferencesHandling = PreserveReferencesHandling.All });
        }

        public uint Version { get; set; }

        public ViewStateEntry BrowsableLeaf { get; set; }

        public ViewStateEntry Root { get; set; }

        /// <summary>
        /// A root view model creates the root, or replaces its Parameters in place and keeps its
        /// children. Any other entry is attached under its ParentId, so a root must already exist.
        /// Example: the root has Id "r" and a call has Id "a" with no ParentId; ParentId becomes
        /// "r", the root is found as parent, and "a" is created and added to the root's Children; a
        /// second call with Id "a" only swaps its Parameters.
        /// </summary>
        public ViewStateEntry AddOrUpdate(INavigationParameters aParameters, Type aVmType)
        {
            if (IsRootViewModel(aParameters, aVmType))
            {
                if (Root == null)
                {
                    Root = new ViewStateEntry(aParameters, aVmType);
                }
                else
                {
                    Root.Parameters = aParameters;
                }

                return Root;
            }

            Do.Assert(Root != null);

            // This sets the caller's own parameters object, so the stored entry keeps the root's
            // Id as its ParentId from then on.
            if (aParameters.ParentId == null)
            {
                aParameters.ParentId = Root.Parameters.Id;
            }

            var parent = Find(aParameters.ParentId);

            Do.Assert(parent != null);

            Do.Assert(parent.Parameters.Id != aParameters.Id);
            Do.Assert(aParameters.ParentId == parent.Parameters.Id);

            // The lookup searches the whole tree by Id, so repeating a navigation updates the
            // existing node and keeps its children, stack and active child.
            var vsEntry = Find(aParameters.Id);
            if (vsEntry == null)
            {
                vsEntry = new ViewStateEntry(aParameters, aVmType);
                parent.AddChild(vsEntry);
            }
            else
            {
                vsEntry.Parameters = aParameters;
            }

            return vsEntry;
        }

        public ViewStateEntry Find(string aId)
        {
            // Returns null while no root exists yet.
            return Root?.Find(aId);
        }

        protected abstract bool IsRootViewModel(INavigationParameters aParameters, Type aVmType);
    }

    /// <summary>
    /// One node of the navigation tree: Children is keyed by each child's Parameters.Id, Stack
    /// lists children most recently pushed first, and ActiveChild is the child currently shown.
    /// </summary>
    public class ViewStateEntry
    {
        public Dictionary<string, ViewStateEntry> Children { get; set; }
        public List<ViewStateEntry> Stack { get; set; }
        /// <summary>
        /// Json.NET can build entries through this parameterless constructor, so both collections
        /// exist even on nodes read back from JSON.
        /// </summary>
        public ViewStateEntry()
        {
            Children = new Dictionary<string, ViewStateEntry>();
            Stack = new List<ViewStateEntry>();
        }
        public ViewStateEntry(INavigationParameters aParameters, Type aType) :
            this()
        {
            Parameters = aParameters;
            // Stores the assembly-qualified type name, a string that survives serialisation and
            // can be resolved back to the view model type.
            ViewModelType = aType.AssemblyQualifiedName;
        }

        public ViewStateEntry Parent { get; set; }
        /// <summary>
        /// The live view model is runtime-only and stays out of the JSON, so it is null on every
        /// entry after Load.
        /// </summary>
        [JsonIgnore]
        public Kazoo.Core.ViewModels.Types.INavigableViewModel ViewModel { get; set; }

        public INavigationParameters Parameters { get; set; }

        public string ViewModelType { get; set; }

        public bool Contains(ViewStateEntry aChild)
        {
            return Find(aChild.Parameters.Id) != null;
        }

        /// <summary>
        /// Checks itself, then its direct children by key, then searches each child subtree depth
        /// first, and returns the first match or null. Each node reached must have Parameters set,
        /// since its Id is read.
        /// </summary>
        public ViewStateEntry Find(string aId)
        {
            if (aId == Parameters.Id)
            {
                return this;
            }

            if (Children.ContainsKey(aId))
            {
                return Children[aId];
            }

            foreach (var entry in Children.Values)
            {
                var result = entry.Find(aId);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Asserted preconditions: the child names this node as its parent by Id, its Id is not yet
        /// a key here, and it has no Parent object yet. The link is then set in both directions.
        /// </summary>
        public void AddChild(ViewStateEntry aChild)
        {
            Do.Assert(aChild.Parameters.ParentId == Parameters.Id);
            Do.Assert(!Children.ContainsKey(aChild.Parameters.Id));
            Do.Assert(aChild.Parent == null);

            Children.Add(aChild.Parameters.Id, aChild);
            aChild.Parent = this;
        }

        /// <summary>
        /// Moves the child to index 0 after removing any earlier occurrence, so a push never adds a
        /// second copy. Example: with stack [b, a], pushing a gives [a, b].
        /// </summary>
        public void PushToTopOfStack(ViewStateEntry aChild)
        {
            Do.Assert(aChild.Parent == this);

            if (aChild != null)
            {
                if (Stack.Contains(aChild))
                {
                    Stack.Remove(aChild);
                }

                Stack.Insert(0, aChild);
            }
        }

        /// <summary>
        /// Detaches the child from the dictionary, its Parent link and the stack. If it was the
        /// active child, the newest remaining stack entry becomes active and leaves the stack; with
        /// an empty stack, nothing is active. Example: Stack [c, b] and active a; removing a makes
        /// c active and leaves [b].
        /// </summary>
        public void RemoveChild(ViewStateEntry aChild)
        {
            Do.Assert(Children.ContainsKey(aChild.Parameters.Id));
            var entry = Children[aChild.Parameters.Id];
            Do.Assert(aChild.Parent == this);
            Do.Assert(entry == aChild);

            Children.Remove(aChild.Parameters.Id);

            entry.Parent = null;

            if (Stack.Contains(aChild))
            {
                Stack.Remove(aChild);
            }

            if (aChild == ActiveChild)
            {
                if (Stack.Count > 0)
                {
                    ActiveChild = Stack.First();
                    Stack.Remove(ActiveChild);
                }
                else
                {
                    ActiveChild = null;
                }
            }
        }

        /// <summary>
        /// Follows ActiveChild links downward and yields the chain starting at this node's active
        /// child, without this node itself; it is empty when nothing is active. Example: root's
        /// active child is a, a's is b, and b has none, which gives [a, b].
        /// </summary>
        public IEnumerable<ViewStateEntry> ActiveChildStack
        {
            get
            {
                if (ActiveChild == null)
                {
                    return Enumerable.Empty<ViewStateEntry>();
                }

                return (new ViewStateEntry[] {ActiveChild}).Concat(ActiveChild.ActiveChildStack);
            }
        }

        public ViewStateEntry ActiveChild { get; set; }

        public override string ToString()
        {
            return $"ViewStateEntry: {Parameters}, VM:{ViewModel}, Child Count:{Children.Count()}";
        }
    }
}
