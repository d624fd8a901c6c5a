/*
 * Keeps a tree of view state entries in step with MvvmCross navigation and view model lifetimes.
 * ShowViewModel inserts or updates an entry under its parent and closes any stack it replaces. It
 * then hands the serialized parameters to the base navigator and replays a saved child stack if
 * one is waiting. The framework callbacks ViewModelInitialised, ViewModelLoaded and
 * ViewModelClosed attach, detach and dispose instances on the entries. After each change,
 * OnViewStateChanged rebuilds the back, root and split-pane back actions in UpdateBackState and
 * publishes them, with the tree, on BehaviorSubjects. The iPoppingViewStacks flag stops those
 * actions from being rebuilt while a pop or stack close is still removing entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Kazoo.Core;
using Kazoo.Core.Helpers;
using Kazoo.Core.Models;
using Kazoo.Core.ViewModels;
using Kazoo.Core.ViewModels.Types;
using MvvmCross.Core.Platform;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Platform.Core;
using ohLog;
using CyreTro.Os.App;

namespace Kazoo.Core.Controllers
{
    /// <summary>
    /// Contract between views and the navigation tree: observables for the state and for button
    /// availability, actions that navigate, lookups that let the framework reuse cached view
    /// models, and lifecycle callbacks that keep the tree current.
    /// </summary>
    public interface INavigationController
    {
        /// <summary>
        /// Emits the shared IModelViewState after every change, so subscribers re-read the tree
        /// rather than getting a diff.
        /// </summary>
        IObservable<IModelViewState> ViewState { get; }
        /// <summary>
        /// True while at least one shown view model id is still waiting for its loaded callback.
        /// </summary>
        IObservable<bool> Navigating { get; }

        /// <summary>
        /// Read by AllowSplitViewBrowsing; a search result tab with a simple-view hint can still
        /// turn split browsing off even when this is true.
        /// </summary>
        bool IsSplitViewAvailable { get; set; }

        /// <summary>
        /// Each of these runs the action UpdateBackState last built for the current tree, and does
        /// nothing when that action is null.
        /// </summary>
        void MainFrameNavigateBack();
        void MainFrameNavigateRoot();
        void SplitViewNavigateBack();

        /// <summary>
        /// Each observable is true exactly when the matching action was non-null at the last
        /// UpdateBackState.
        /// </summary>
        IObservable<bool> CanMainFrameNavigateBack { get; }
        IObservable<bool> CanMainFrameNavigateRoot { get; }
        IObservable<bool> CanSplitViewNavigateBack { get; }

        /// <summary>
        /// Lets the framework reuse an instance already recorded in the tree instead of building a
        /// new one.
        /// </summary>
        INavigableViewModel FindViewModel(MvxViewModelRequest aRequest);
        INavigationParameters FindParameters(string aId);
        void ShowViewModel<TViewModel>() where TViewModel : IMvxViewModel;
        void ShowViewModel<TViewModel>(IDictionary<string, string> aParameterValues) where TViewModel : IMvxViewModel;
        void ShowViewModel<TViewModel, TNavigationParameters>(TNavigationParameters aParameters)
            where TNavigationParameters : INavigationParameters
            where TViewModel : INavigableViewModel;
        void ShowViewModel(INavigableViewModel aViewModel);

        /// <summary>
        /// Callbacks through which the platform reports view model lifetime, so entries gain or
        /// lose their instance.
        /// </summary>
        void ViewModelClosed(IMvxViewModel aViewModel);
        void ViewModelInitialised(IMvxViewModel aViewModel);
        void ViewModelLoaded(IMvxViewModel aViewModel, bool aCached);

        /// <summary>
        /// Looks only along the root's active child stack, not the whole tree.
        /// </summary>
        bool IsShowing(string id);
        /// <summary>
        /// Polls for an entry with the id to gain a view model and fails after a fixed timeout.
        /// </summary>
        Task<T> WaitForViewModel<T>(string id) where T : INavigableViewModel;
    }

    /// <summary>
    /// Implements the navigation contract on top of MvxNavigatingObject, whose ShowViewModel does
    /// the actual view model request after the tree is updated here.
    /// </summary>
    public class NavigationController : MvxNavigatingObject, INavigationController, IDisposable
    {
        /// <summary>
        /// Timeout in milliseconds for WaitForViewModel, so 10 seconds.
        /// </summary>
        private const int kWaitTimeout = 10000;
        private readonly IModelViewState iModelViewState;
        private readonly ILog iLog;
        /// <summary>
        /// Key under which ShowViewModel places the serialized INavigationParameters in the
        /// MvvmCross parameter dictionary; internal so the rest of the assembly can use it.
        /// </summary>
        internal const string kSerializedParametersIdentifier = "aSerializedNavigationParameters";
        /// <summary>
        /// Set while PopTo or CloseViewStack is running; UpdateBackState returns at once while it
        /// is set.
        /// </summary>
        private bool iPoppingViewStacks;
        /// <summary>
        /// All subjects start at false and replay their latest value to new subscribers, so a late
        /// view sees the current button state.
        /// </summary>
        private readonly BehaviorSubject<bool> iObservableCanMainFrameNavigateBack;
        private readonly BehaviorSubject<bool> iObservableCanMainFrameNavigateRoot;
        private readonly BehaviorSubject<bool> iObservableCanSplitViewNavigateBack;
        /// <summary>
        /// Settings subscription kept only so Dispose can end it.
        /// </summary>
        private readonly IDisposable iVerboseLoggingSubscription;
        /// <summary>
        /// Gate for Log; it follows the VerboseLogging setting through the subscription made in the
        /// constructor.
        /// </summary>
        private bool iVerboseLogging;
        /// <summary>
        /// Actions built by the SetNavigationActionsFor methods; a null action means that
        /// navigation is not offered.
        /// </summary>
        private Action iMainFrameNavigateBackAction;
        private Action iMainFrameNavigateRootAction;
        private Action iSplitViewNavigateBackAction;
        private readonly BehaviorSubject<bool> iObservableNavigating;
        /// <summary>
        /// Ids of view models shown but not yet loaded; SetLoading keeps each id at most once.
        /// </summary>
        private readonly List<string> iLoadingViewModels;
        /// <summary>
        /// Seeded with the state object and always re-emits that same instance.
        /// </summary>
        private readonly BehaviorSubject<IModelViewState> iObservableViewState;
        private readonly IWatchableThread iWatchableThread;

        public NavigationController(IModelViewState aModelViewState, ILog aLog, IWatchableThread aWatchableThread, IAppSettings aSettings)
        {
            iModelViewState = aModelViewState;
            iLog = aLog;
            iWatchableThread = aWatchableThread;
            // The callback copies every new VerboseLogging value into iVerboseLogging, so logging
            // can be switched on at runtime.
            iVerboseLoggingSubscription = aSettings.Subscribe<bool>(() => aSettings.VerboseLogging, verbose => iVerboseLogging = verbose);
            iObservableCanMainFrameNavigateBack = new BehaviorSubject<bool>(false);
            iObservableCanMainFrameNavigateRoot = new BehaviorSubject<bool>(false);
            iObservableCanSplitViewNavigateBack = new BehaviorSubject<bool>(false);
            iObservableNavigating = new BehaviorSubject<bool>(false);
            iLoadingViewModels = new List<string>();
            // Seeding with the state means a subscriber gets the current tree as soon as it
            // subscribes.
            iObservableViewState = new BehaviorSubject<IModelViewState>(aModelViewState);
            // Pruning comes before UpdateBackState so that no computed action or browsable leaf
            // points at a removed top-level entry.
            PruneViewState();
            // With no root, UpdateBackState returns early and all three availability subjects keep
            // their initial false.
            UpdateBackState();
        }

        /// <summary>
        /// Returns false when there is no root; otherwise true only if an entry on the active path
        /// has this id and a live view model.
        /// </summary>
        public bool IsShowing(string id)
        {
            var root = iModelViewState.Root;
            if (root == null)
            {
                return false;
            }
            return root.ActiveChildStack.Any(itm => itm.Parameters.Id == id && itm.ViewModel != null);
        }

        /// <summary>
        /// Runs a thread-pool loop that checks FindEntry every 50 ms; for example, an entry that
        /// gains its view model after 120 ms is returned on the third check.
        /// </summary>
        public Task<T> WaitForViewModel<T>(string id) where T : INavigableViewModel
        {
            var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(kWaitTimeout));
            var task = Task.Run(() =>
             {
                 // Once the 10 second token fires the loop ends and ThrowIfCancellationRequested
                 // throws, so the returned task ends cancelled instead of yielding default(T).
                 while (!cts.IsCancellationRequested)
                 {
                     var entry = FindEntry(id);
                     if(entry?.ViewModel != null)
                     {
                         // Direct cast: an entry holding a view model of another type makes the
                         // task fault with InvalidCastException.
                         return (T)entry.ViewModel;
                     }
                     Thread.Sleep(50);
                 }
                 cts.Token.ThrowIfCancellationRequested();
                 return default(T);
             }, cts.Token);

            // The continuation disposes the token source whether the task completes, faults or is
            // cancelled; the caller still receives the original task.
            task.ContinueWith(_ =>
            {
                cts.Dispose();
            });
            return task;
        }

        public IObservable<IModelViewState> ViewState
        {
            get { return iObservableViewState; }
        }

        public IObservable<bool> Navigating
        {
            get { return iObservableNavigating; }
        }

        public bool IsSplitViewAvailable { get; set; }

        /// <summary>
        /// Virtual so a platform subclass can wrap navigation; the base version only runs whatever
        /// action UpdateBackState left.
        /// </summary>
        public virtual void MainFrameNavigateBack()
        {
            if (iMainFrameNavigateBackAction != null)
            {
                iMainFrameNavigateBackAction();
            }
        }

        public virtual void MainFrameNavigateRoot()
        {
            if (iMainFrameNavigateRootAction != null)
            {
                iMainFrameNavigateRootAction();
            }
        }

        public virtual void SplitViewNavigateBack()
        {
            if (iSplitViewNavigateBackAction != null)
            {
                iSplitViewNavigateBackAction();
            }
        }

        public IObservable<bool> CanMainFrameNavigateBack
        {
            get { return iObservableCanMainFrameNavigateBack; }
        }

        public IObservable<bool> CanMainFrameNavigateRoot
        {
            get { return iObservableCanMainFrameNavigateRoot; }
        }

        public IObservable<bool> CanSplitViewNavigateBack
        {
            get { return iObservableCanSplitViewNavigateBack; }
        }

        /// <summary>
        /// Goes straight to the base navigator: no loading flag, no tree entry and no parent
        /// handling. The tree only learns of the view model if ViewModelInitialised is later
        /// reported for it.
        /// </summary>
        public virtual void ShowViewModel<TViewModel>() where TViewModel : IMvxViewModel
        {
            base.ShowViewModel(typeof(TViewModel), new Dictionary<string, string>(), null);
        }

        /// <summary>
        /// Same as above, but passes raw string parameters through unchanged.
        /// </summary>
        public virtual void ShowViewModel<TViewModel>(IDictionary<string, string> aParameterValues)  where TViewModel : IMvxViewModel
        {
            base.ShowViewModel(typeof(TViewModel), aParameterValues, null);
        }

        /// <summary>
        /// Two lookups: a request carrying serialized parameters is matched by parameter Id
        /// anywhere in the tree, and a KazooViewModel request without them gets the root's
        /// instance. Anything else returns null, so a new instance is built.
        /// </summary>
        public virtual INavigableViewModel FindViewModel(MvxViewModelRequest aRequest)
        {
            // Even when the parameters deserialize, a missing entry or an entry without a view
            // model leads to null, and a fresh instance is created.
            if (NavigationHelper.CanDeserializeParameters(aRequest))
            {
                var navigationParameters = NavigationHelper.ExtractNavigationParameters(aRequest);
                if (navigationParameters != null)
                {
                    var id = navigationParameters.Id;
                    var entry = iModelViewState.Find(id);
                    if (entry != null)
                    {
                        return entry.ViewModel;
                    }
                }
            }
            else if (aRequest.ViewModelType == typeof (KazooViewModel) && iModelViewState.Root != null &&
                     iModelViewState.Root.ViewModel != null)
            {
                // The root KazooViewModel is reused only when the root entry already holds an
                // instance.
                return iModelViewState.Root.ViewModel;
            }

            return null;
        }

        /// <summary>
        /// Returns the stored parameters for an id, or null when no entry exists.
        /// </summary>
        public virtual INavigationParameters FindParameters(string aId)
        {
            var entry = iModelViewState.Find(aId);
            if (entry == null)
            {
                return null;
            }
            return entry.Parameters;
        }

        /// <summary>
        /// A first-time, non-replayed show with no instance yet, so the shared ShowViewModel may
        /// replay a saved child stack.
        /// </summary>
        public virtual void ShowViewModel<TViewModel, TNavigationParameters>(TNavigationParameters aParameters) where TNavigationParameters : INavigationParameters where TViewModel : INavigableViewModel
        {
            ShowViewModel(typeof(TViewModel), aParameters, false, null);
        }

        /// <summary>
        /// Uses the instance's own parameters and runtime type, and attaches the instance to the
        /// entry before the base request.
        /// </summary>
        public virtual void ShowViewModel(INavigableViewModel aViewModel)
        {
            ShowViewModel(aViewModel.GetType(), aViewModel.Parameters, false, aViewModel);
        }

        /// <summary>
        /// Detaches a closed navigable view model from the tree, recursing into its children first.
        /// Non-navigable view models are only disposed.
        /// </summary>
        public virtual void ViewModelClosed(IMvxViewModel aViewModel)
        {
            var viewModel = aViewModel as INavigableViewModel;
            if (viewModel != null)
            {
                Log(string.Format("NavigationController.ViewModelClosed: {0}", viewModel.Parameters));

                var entry = iModelViewState.Find(viewModel.Parameters.Id);
                if (entry != null)
                {
                    // Clean up child ViewModels as they unlink from their parents.
                    foreach (var childEntry in entry.Children.Select(c => c.Value).ToList())
                    {
                        // The children are copied with ToList in the foreach because RemoveChild
                        // changes the collection during the loop; each child's own view model is
                        // closed recursively first.
                        if (childEntry.ViewModel != null)
                        {
                            ViewModelClosed(childEntry.ViewModel);
                        }
                        // The recursive call may already have removed the child, hence the
                        // Contains check; children marked to persist in their parent stay for
                        // later replay.
                        if (entry.Contains(childEntry) && !childEntry.ShouldPersistViewStateInParent())
                        {
                            entry.RemoveChild(childEntry);
                            if (childEntry == iModelViewState.BrowsableLeaf)
                            {
                                iModelViewState.BrowsableLeaf = null;
                            }
                        }
                    }

                    // The disposal of the ViewModel signals that it is completely finished with.
                    // The state of the relational tree may still be used after this, for example modal controls close animation,
                    // and in the case of the playlists root, if we are replaying paths.
                    if (ShouldDispose(entry.ViewModel))
                    {
                        Log(string.Format("NavigationController.ViewModelClosed - disposing {0}", viewModel.Parameters));
                        entry.ViewModel.DisposeIfDisposable();
                    }
                    // When ViewModel have explicitly closed themselves, we should signal that link that was kept so that any parent
                    // can replay the path. Without doing this we would reinitialise all ViewModels below a root - for example all
                    // Album ViewModels that were show behind Browse.KazooView.
                    entry.ViewModel = null;

                    // Remove child relationship - this record will not be replayed.
                    if (!entry.ShouldPersistViewStateInParent())
                    {
                        // An entry that does not persist closes its active stack and leaves its
                        // parent. This path expects Parent to be set, so it is not meant for the
                        // root.
                        CloseViewStack(entry.ActiveChildStack);
                        entry.Parent.RemoveChild(entry);
                        if (entry == iModelViewState.BrowsableLeaf)
                        {
                            iModelViewState.BrowsableLeaf = null;
                        }
                    }
                    // Rebuilds back actions and republishes, unless a pop in progress suppresses
                    // the rebuild.
                    OnViewStateChanged();
                }
            }
            else
            {
                // Tab view models are never disposed here, as ShouldDispose excludes them.
                if (ShouldDispose(aViewModel))
                {
                    aViewModel.DisposeIfDisposable();
                }
            }
        }

        /// <summary>
        /// Creates or updates the entry keyed by the view model's parameters and binds the
        /// instance, so later FindViewModel calls can return it.
        /// </summary>
        public virtual void ViewModelInitialised(IMvxViewModel aViewModel)
        {
            var viewModel = aViewModel as INavigableViewModel;
            if (viewModel != null)
            {
                Log(string.Format("NavigationController.ViewModelInitialised: {0}", viewModel.Parameters));
                var entry = iModelViewState.AddOrUpdate(viewModel.Parameters, viewModel.GetType());
                entry.ViewModel = viewModel;
                OnViewStateChanged();
            }
        }

        /// <summary>
        /// Balances the SetLoading(true) made in ShowViewModel; when the last pending id loads,
        /// Navigating drops to false.
        /// </summary>
        public virtual void ViewModelLoaded(IMvxViewModel aViewModel, bool aCached)
        {
            var viewModel = aViewModel as INavigableViewModel;
            if (viewModel != null)
            {
                Log(string.Format("NavigationController.ViewModelLoaded: {0}", viewModel.Parameters));
                SetLoading(false, viewModel.Parameters);
            }
        }

        /// <summary>
        /// Lookup by id anywhere in the tree, used by WaitForViewModel.
        /// </summary>
        public ViewStateEntry FindEntry(string aId)
        {
            return iModelViewState.Find(aId);
        }

        /// <summary>
        /// Core show. It marks the id loading, aligns the parent's active child, reuses or closes
        /// an existing entry, and records the new entry. It then asks the base navigator for the
        /// view model and finally replays any saved child stack.
        /// </summary>
        protected void ShowViewModel(Type aVMType, INavigationParameters aParameters, bool aIsReplayed, INavigableViewModel aViewModel)
        {
            // The loading flag is raised before any early return below. An aborted show clears
            // its id from the loading list again before returning.
            SetLoading(true, aParameters);
            Log(string.Format("NavigationController.ShowViewModel: {0}, {1}, Replayed:{2}", aVMType, aParameters, aIsReplayed));
            // Stays empty unless an existing, not yet loaded entry under the parent has a saved
            // stack to replay.
            var futureActiveChildStack = Enumerable.Empty<ViewStateEntry>();

            // Replay View stack up to parent of view to create, say Tab root if showing a Track on Tab root Search screen.
            ViewStateEntry parentEntry = null;
            bool parentRelationshipAlreadyExists = false;
            // A show without ParentId, such as the root, skips all parent handling and just adds
            // its entry.
            if (aParameters.ParentId != null)
            {
                parentEntry = iModelViewState.Find(aParameters.ParentId);

                if (parentEntry == null)
                {
                    // Abort.
                    // When backing out of a pane via backswiping, a requested replay would lead to ViewStack parents not being found.
                    SetLoading(false, aParameters);
                    return;
                }

                // Close old active child ViewStack if it is not an exception.
                if (parentEntry.ActiveChild != null && parentEntry.ActiveChild.Parameters.Id != aParameters.Id)
                {
                    var currentActiveChild = parentEntry.ActiveChild;

                    // Nothing is closed when a modal or search is opening, or when the current
                    // child is a modal or a tab, because those are layered over the previous child
                    // rather than replacing it.
                    if (!aVMType.IsModalViewModel() &&
                        !currentActiveChild.IsModalViewModel() &&
                        !currentActiveChild.IsTabViewModel() &&
                        !aVMType.IsSearchViewModel())
                    {
                        Log(string.Format("NavigationController.ShowViewModel: Close active child : {0}", currentActiveChild.Parameters.Id));
                        CloseViewStack(parentEntry.ActiveChildStack);
                        
                        // Removal happens when a blank replaces an edit-playlist child, or when a
                        // single-child parent gets a non-blank child. Otherwise the old child's
                        // state stays in the parent for replay.
                        var blankReplacesEditPlaylist = aVMType.IsBlankViewModel() && parentEntry.ActiveChild.IsEditPlaylistViewModel();

                        // Remove the availability of the browsable leaf, if it no longer required.
                        if (blankReplacesEditPlaylist ||
                           (parentEntry.Contains(currentActiveChild) && !parentEntry.SupportsMultipleChildren() && !aVMType.IsBlankViewModel()))
                        {
                            parentEntry.RemoveChild(currentActiveChild);
                            if (currentActiveChild == iModelViewState.BrowsableLeaf)
                            {
                                iModelViewState.BrowsableLeaf = null;
                            }
                        }
                    }
                }

                // An existing child with the same id means this is a revisit, so its stored state
                // may be merged and its saved stack replayed.
                var entry = parentEntry.Find(aParameters.Id);
                if (entry != null)
                {
                    parentRelationshipAlreadyExists = true;

                    // Persisted entries merge their stored parameters into the incoming
                    // aParameters, so restored state carries over.
                    if (entry.ShouldPersistViewStateInParent())
                    {
                        aParameters.Merge(entry.Parameters);
                    }
                    // The existing instance is closed silently unless it persists under a parent
                    // other than the Kazoo root, where the live instance is kept.
                    if (!entry.ShouldPersistViewStateInParent() || parentEntry.IsKazooViewModel())
                    {
                        // Close to avoid the show event being fired before child the replay is complete,
                        // but retain the state in the parent's child collection.
                        entry.Parameters.PreventAnimationOnClose = true;
                        CloseViewStack(entry.ActiveChildStack, aPreventAnimation: true);
                        CloseViewModel(entry, aPreventAnimation: true);
                    }

                    // For tab entries the flag is true only when the tab already has children; for
                    // every other entry it is always true.
                    aParameters.PreventNavigateDownOnFirstItem = entry.IsTabViewModel() ? entry.Children.Any() : true;

                    // A tab counts as loaded when any child holds a view model; other entries
                    // count as loaded when they hold one themselves.
                    var viewModelLoaded = entry.IsTabViewModel() ? entry.Children.Any(v => v.Value.ViewModel != null) : entry.ViewModel != null;
                    // Replay is queued only for a non-Kazoo, non-replayed show with nothing
                    // loaded. Replayed shows pass true here, so a replay never starts another
                    // replay.
                    if (aVMType.IsKazooViewModel() == false && aIsReplayed == false && viewModelLoaded == false)
                    {
                        futureActiveChildStack = entry.ActiveChildStack;
                    }
                }
            }

            // Add/Update the ViewStateEntry into relationship tree.
            aParameters.IsReplayed = aIsReplayed;
            // Replays and revisits open without animation; only a first visit animates.
            aParameters.PreventAnimationOnOpen = aIsReplayed || parentRelationshipAlreadyExists;
            var newEntry = iModelViewState.AddOrUpdate(aParameters, aVMType);
            // Blank entries are added to the tree but never become the parent's active child.
            if (parentEntry != null && !newEntry.IsBlankViewModel())
            {
                var parentIsSearch = parentEntry.ActiveChild.IsSearchViewModel() || parentEntry.ActiveChild.IsModalViewModel();
                var newEntryIsSearch = newEntry.IsSearchViewModel() || newEntry.IsModalViewModel();
                // Opening a search or modal pushes the current active child onto the stack, so
                // that point can be returned to.
                if (parentEntry.ActiveChild != null && newEntryIsSearch)
                {
                    // Store previous active child if it is a search - we need to preserve this navigation point.
                    parentEntry.PushToTopOfStack(parentEntry.ActiveChild);
                }
                // While the parent's active child is a search or modal, the new entry is pushed
                // above it instead of replacing it.
                if (parentIsSearch == false)
                {
                    parentEntry.ActiveChild = newEntry;
                }
                else
                {
                    parentEntry.PushToTopOfStack(newEntry);
                }
            }
            
            // Associate the instance of the ViewModel with our entry.
            // This will occur when a new instance has been created - the exception being when a SplitView VM is created - where the View
            // is created/hosted seperately from the VM created in the Injector.
            if (aViewModel != null)
            {
                newEntry.ViewModel = aViewModel;
            }

            // Do the actual object creation.
            base.ShowViewModel(aVMType, new Dictionary<string, string>{{ kSerializedParametersIdentifier, NavigationParameterSerialization.Serialize(aParameters) }}, null);

            // Do the deserialisation in the ShowViewModel call below, then replay from here.
            if (futureActiveChildStack.Any())
            {
                // The above ShowViewModel call will be caught by x.IoC framework in the KazooApp, which calls FindCachedViewModel before instantiating
                // a new instance of the ViewModel.  This call matches the correct instance of the ViewModel based on the Parameters.Guid that we've just
                // inserted into the ViewState above, and places the ViewModel instance onto the View EntryStateTree.
                //
                // Now we have an instance of the View.Activity+View+VM, we get this above so we can use it further query the leaf path and parameters of any Activity state.
                //
                // Replay the ViewStack.
                ReplayViewStack(futureActiveChildStack);
            }

            // Publishing happens after any replay, so observers see the final tree once the
            // replayed shows are done.
            OnViewStateChanged();
        }

        /// <summary>
        /// Rebuilds the three navigation actions from the current root, active child and browsable
        /// leaf, then publishes their availability. Skipped during pops and when no root exists.
        /// </summary>
        void UpdateBackState()
        {
            if (iPoppingViewStacks || iModelViewState.Root == null)
            {
                return;
            }

            UpdateBrowsableLeaf();

            // Clearing first ensures that a case which sets nothing leaves all three actions
            // unavailable instead of keeping stale closures.
            iMainFrameNavigateBackAction = null;
            iMainFrameNavigateRootAction = null;
            iSplitViewNavigateBackAction = null;

            var kazooView = iModelViewState.Root;
            var isSplitViewBrowsing = AllowSplitViewBrowsing(kazooView);
            var rootChild = kazooView.ActiveChild;
            var leaf = iModelViewState.BrowsableLeaf;

            // Settings is handled first and needs no leaf; for every other root type, a null leaf
            // leaves all actions unset.
            if (rootChild.IsSettingsViewModel())
            {
                SetNavigationActionsForSettingsRoot(kazooView, rootChild);
            }
            else if (leaf != null)
            {
                if (kazooView.IsSearchVisible())
                {
                    SetNavigationActionsForSearchRoot(kazooView, rootChild, leaf, isSplitViewBrowsing);
                }
                else if (rootChild.IsTabsHostViewModel())
                {
                    SetNavigationActionsForTabbedRoot(kazooView, rootChild, leaf, isSplitViewBrowsing);
                }
                else if (rootChild.IsPlaylistsRoot())
                {
                    SetNavigationActionsForPlaylistsRoot(rootChild, leaf, isSplitViewBrowsing);
                }
                else if (rootChild.IsBrowsableTileRoot())
                {
                    SetNavigationActionsForHeirarchicalRoot(rootChild, leaf);
                }
            }
            
            // Published after all branches, so each Can observable matches its action exactly.
            iObservableCanMainFrameNavigateBack.OnNext(iMainFrameNavigateBackAction != null);
            iObservableCanMainFrameNavigateRoot.OnNext(iMainFrameNavigateRootAction != null);
            iObservableCanSplitViewNavigateBack.OnNext(iSplitViewNavigateBackAction != null);
        }

        /// <summary>
        /// Back pops from settings to the root view; root and split-pane back are not offered here.
        /// </summary>
        private void SetNavigationActionsForSettingsRoot(ViewStateEntry aKazooView, ViewStateEntry aSettingsRoot)
        {
            iMainFrameNavigateBackAction = () =>
            {
                PopTo(aSettingsRoot, aKazooView, false);
                OnViewStateChanged();
            };
            iMainFrameNavigateRootAction = null;
            iSplitViewNavigateBackAction = null;
        }

        /// <summary>
        /// Chooses back, root and split-pane back while search is visible; searchRootChild is what
        /// the search root currently shows.
        /// </summary>
        private void SetNavigationActionsForSearchRoot(ViewStateEntry aKazooView, ViewStateEntry aSearchRoot, ViewStateEntry aLeafView, bool aSplitViewBrowsing)
        {
            var searchRootChild = aSearchRoot.ActiveChild;

            // Main frame back.
            if (aSplitViewBrowsing && aLeafView.IsSplitPaneView() == false && searchRootChild.IsSearchTabsViewModel())
            {
                // Ignore SearchTab root state - note we don't have this issue non-split pane tabs - they only ever have 1 child in the view stack - TabRoot/RootTab
                // But search has Search/SearchTabs./SearchTab for single pane tab operation.
                iMainFrameNavigateBackAction = () =>
                {
                    PopTo(aLeafView, aLeafView.Parent, false);
                    OnViewStateChanged();
                };
            }
            else if (aSplitViewBrowsing == false && searchRootChild.IsSearchTabsViewModel())
            {
                if (searchRootChild.ActiveChildStack.Count() > 1)
                {
                    iMainFrameNavigateBackAction = () =>
                    {
                        PopTo(aLeafView, aLeafView.Parent, false);
                        OnViewStateChanged();
                    };
                }
            }
            // Without a narrower case, back pops the leaf all the way to the root view.
            if (iMainFrameNavigateBackAction == null)
            {
                iMainFrameNavigateBackAction = () =>
                {
                    PopTo(aLeafView, aKazooView, false);
                    OnViewStateChanged();
                };
            }

            // Main frame root.
            iMainFrameNavigateRootAction = () =>
            {
                PopTo(aLeafView, aKazooView, true);
                if (aKazooView.ActiveChildStack.Any())
                {
                    // Close what the Search was showing before searching began, and restore it.
                    var searchSource = aKazooView.ActiveChild;
                    var deepestChild = aKazooView.ActiveChildStack.Last();

                    PopTo(deepestChild, aKazooView, aPreventAnimation: true);

                    ShowViewModel(searchSource.GetVMType(), searchSource.Parameters, false, null);
                }
                OnViewStateChanged();
            };

            // Split pane back.
            if (aSplitViewBrowsing && searchRootChild.IsSearchTabsViewModel())
            {
                // Lazy Where, so the left-pane entries are counted now but recomputed when the
                // action runs.
                var expandableChildren = searchRootChild.ActiveChildStack.Where(v => v.IsSplitPaneLeftView());
                if (expandableChildren.Count() > 1)
                {
                    iSplitViewNavigateBackAction = () =>
                    {
                        // Split back pops to the parent of the last left-pane entry.
                        var splitViewIterable = expandableChildren.Last();
                        PopTo(aLeafView, splitViewIterable.Parent, false);
                        OnViewStateChanged();
                    };
                }
            }
        }

        /// <summary>
        /// Tabbed root actions are built only when the leaf is below the browse root; at the browse
        /// root itself no action is offered.
        /// </summary>
        private void SetNavigationActionsForTabbedRoot(ViewStateEntry aKazooView, ViewStateEntry aBrowseRoot, ViewStateEntry aLeafView, bool aSplitViewBrowsing)
        {
            if (aLeafView != aBrowseRoot)
            {
                // Main frame back.
                if (aSplitViewBrowsing && aLeafView.IsSplitPaneView() == false)
                {
                    iMainFrameNavigateBackAction = () =>
                    {
                        PopTo(aLeafView, aLeafView.Parent, false);
                        OnViewStateChanged();
                    };
                }
                else if (aSplitViewBrowsing == false)
                {
                    if (aBrowseRoot.ActiveChildStack.Count() > 1)
                    {
                        iMainFrameNavigateBackAction = () =>
                        {
                            PopTo(aLeafView, aLeafView.Parent, false);
                            OnViewStateChanged();
                        };
                    }
                }

                // Main frame root.
                if (aSplitViewBrowsing ? aBrowseRoot.ActiveChildStack.Count() > 2 : aBrowseRoot.ActiveChildStack.Count() > 1)
                {
                    iMainFrameNavigateRootAction = () =>
                    {
                        // The tab is read before popping so it can be shown again at its root
                        // state after the pop closes everything.
                        var tabSource = aKazooView.ActiveChild;
                        PopTo(aLeafView, aKazooView, true);
                        ShowViewModel(tabSource.GetVMType(), tabSource.Parameters, false, null);
                        OnViewStateChanged();
                    };
                }

                // Split pane back.
                if (aSplitViewBrowsing && aLeafView.IsSplitPaneView())
                {
                    var expandableChildren = aBrowseRoot.ActiveChildStack.Where(v => v.IsSplitPaneLeftView());

                    if (expandableChildren.Count() > 1)
                    {
                        iSplitViewNavigateBackAction = () =>
                        {
                            // Pops to the second-to-last left-pane entry and replays its parent's
                            // active stack; for left panes A, B and C it pops to B and shows that
                            // stack again.
                            var splitViewIterable = expandableChildren.ElementAt(expandableChildren.Count() - 2);
                            PopTo(aLeafView, splitViewIterable, false);

                            var viewstack = splitViewIterable.Parent.ActiveChildStack;
                            ReplayViewStack(viewstack);

                            OnViewStateChanged();
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Playlists: single pane offers back and root, both popping one level to the leaf's
        /// parent, root without animation. Split mode offers only back, for a leaf outside the
        /// split pane.
        /// </summary>
        private void SetNavigationActionsForPlaylistsRoot(ViewStateEntry aPlaylistsRoot, ViewStateEntry aLeafView, bool aSplitViewBrowsing)
        {
            // Main frame back/root.
            if (aSplitViewBrowsing == false && aPlaylistsRoot.ActiveChildStack.Any())
            {
                iMainFrameNavigateBackAction = () =>
                {
                    PopTo(aLeafView, aLeafView.Parent, false);
                    OnViewStateChanged();
                };
                iMainFrameNavigateRootAction = () =>
                {
                    PopTo(aLeafView, aLeafView.Parent, true);
                    OnViewStateChanged();
                };
            }
            else if (aSplitViewBrowsing && aLeafView.IsSplitPaneView() == false && aPlaylistsRoot.ActiveChildStack.Any())
            {
                iMainFrameNavigateBackAction = () =>
                {
                    PopTo(aLeafView, aLeafView.Parent, false);
                    OnViewStateChanged();
                };
            }
        }

        /// <summary>
        /// Back pops one level; root pops everything above the browse root without animation. Both
        /// need a non-empty active stack.
        /// </summary>
        private void SetNavigationActionsForHeirarchicalRoot(ViewStateEntry aBrowseRoot, ViewStateEntry aLeafView)
        {
            // Main frame back/root.
            if (aBrowseRoot.ActiveChildStack.Any())
            {
                iMainFrameNavigateBackAction = () =>
                {
                    PopTo(aLeafView, aLeafView.Parent, false);
                    OnViewStateChanged();
                };
                

                iMainFrameNavigateRootAction = () =>
                {
                    PopTo(aLeafView, aBrowseRoot, true);
                    OnViewStateChanged();
                };
            }
        }

        /// <summary>
        /// The leaf is the last entry of the root's active stack. It is only replaced while the
        /// root's active child is browsable, and it is cleared when there is no root.
        /// </summary>
        private void UpdateBrowsableLeaf()
        {
            var root = iModelViewState.Root;
            if (root != null)
            {
                var newLeaf = root.ActiveChildStack.LastOrDefault();
                if (root.ActiveChild.IsBrowsableRoot() && newLeaf != iModelViewState.BrowsableLeaf)
                {
                    iModelViewState.BrowsableLeaf = newLeaf;
                }
            }
            else
            {
                iModelViewState.BrowsableLeaf = null;
            }
        }

        /// <summary>
        /// Walks parent links from aEntry up to aAncestor, closing and detaching each entry but not
        /// aAncestor. The asserts require aAncestor to lie on that path.
        /// </summary>
        void PopTo(ViewStateEntry aEntry, ViewStateEntry aAncestor, bool aPreventAnimation)
        {
            Do.Assert(aEntry != null);
            Do.Assert(aAncestor != null);

            // Nested ViewModelClosed calls still publish, but back actions are not rebuilt until
            // the pop ends; callers then call OnViewStateChanged.
            iPoppingViewStacks = true;

            while (aEntry != aAncestor)
            {
                var viewEntry = aEntry;
                aEntry = aEntry.Parent;
                Do.Assert(aEntry != null);
                CloseViewModel(viewEntry, aPreventAnimation);
                // Closing may already have removed the entry from its parent through
                // ViewModelClosed, hence the Contains check.
                if (aEntry.Contains(viewEntry))
                {
                    aEntry.RemoveChild(viewEntry);
                }
                // The leaf is cleared so UpdateBrowsableLeaf picks a new one on the next rebuild.
                if (viewEntry == iModelViewState.BrowsableLeaf)
                {
                    iModelViewState.BrowsableLeaf = null;
                }
            }
            iPoppingViewStacks = false;
        }

        /// <summary>
        /// Closes with normal animation.
        /// </summary>
        void CloseViewStack(IEnumerable<ViewStateEntry> aViewStack)
        {
            CloseViewStack(aViewStack, false);
        }

        void CloseViewStack(IEnumerable<ViewStateEntry> aViewStack, bool aPreventAnimation)
        {
            iPoppingViewStacks = true;
            // Iterate stack in reverse order, ensuring children are closed before parents that show/depend on them.
            foreach (ViewStateEntry e in aViewStack.Reverse())
            {
                // Tab entries and entries without a view model are skipped, so tabs keep their
                // instances.
                if (e.ViewModel != null && e.IsTabViewModel() == false)
                {
                    CloseViewModel(e, aPreventAnimation);
                }
            }
            iPoppingViewStacks = false;
        }

        /// <summary>
        /// Shows each entry in order as a replayed show, and stops at the first tab entry, so
        /// entries after it are not replayed.
        /// </summary>
        void ReplayViewStack(IEnumerable<ViewStateEntry> aViewStack)
        {
            foreach (var entry in aViewStack)
            {
                Log(string.Format("NavigationController.ReplayViewStack: Navigate: {0}", entry));
                var vmType = entry.GetVMType();
                if (entry.IsTabViewModel())
                {
                    return;
                }
                ShowViewModel(vmType, entry.Parameters, true, null);
            }
        }

        private void CloseViewModel(ViewStateEntry aEntry)
        {
            CloseViewModel(aEntry, false);
        }

        /// <summary>
        /// Sets the close animation flag, then closes. ViewModelClosed clears entry.ViewModel, so a
        /// still-set value means the platform did not report the close, and it is reported here.
        /// </summary>
        private void CloseViewModel(ViewStateEntry aEntry, bool aPreventAnimation)
        {
            if (aEntry.ViewModel != null)
            {
                Log(string.Format("NavigationController.CloseViewModel {0}", aEntry.Parameters));
                aEntry.Parameters.PreventAnimationOnClose = aPreventAnimation;
                aEntry.ViewModel.Close();

                if (aEntry.ViewModel != null)
                {
                    // ViewModelClosed will only be called by the framework if the platform does not do this (i.e KazooStore.)
                    ViewModelClosed(aEntry.ViewModel);
                }
            }
        }

        /// <summary>
        /// Writes only when verbose logging is on; the message is still formatted by the caller.
        /// </summary>
        private void Log(string aString)
        {
            if (iVerboseLogging)
            {
                iLog.Write(aString);
            }
        }

        /// <summary>
        /// Back state is rebuilt before the tree is emitted, so ViewState subscribers read
        /// up-to-date Can values.
        /// </summary>
        protected void OnViewStateChanged()
        {
            UpdateBackState();
            iObservableViewState.OnNext(iModelViewState);
        }

        /// <summary>
        /// Only IDisposable view models that are not tabs are disposed; tab instances stay alive
        /// for reuse.
        /// </summary>
        static bool ShouldDispose(IMvxViewModel aViewModel)
        {
            return aViewModel is IDisposable && aViewModel.GetType().IsTabViewModel() == false;
        }

        /// <summary>
        /// Navigating turns true when the first id is added and false whenever the list is empty
        /// after a removal. For example, showing A and then B emits true once; A loading emits
        /// nothing, and B loading emits false.
        /// </summary>
        void SetLoading(bool aLoading, INavigationParameters aParameters)
        {
            if (aLoading)
            {
                if (!iLoadingViewModels.Any())
                {
                    iObservableNavigating.OnNext(true);
                }
                if (!iLoadingViewModels.Contains(aParameters.Id))
                {
                    iLoadingViewModels.Add(aParameters.Id);
                }
            }
            else
            {
                if (iLoadingViewModels.Contains(aParameters.Id))
                {
                    iLoadingViewModels.Remove(aParameters.Id);
                }
                if (!iLoadingViewModels.Any())
                {
                    iObservableNavigating.OnNext(false);
                }
            }
        }

        /// <summary>
        /// Split browsing follows IsSplitViewAvailable. The one exception is a visible search whose
        /// tabs show a search result tab with PresentationHintSimpleView set, or no active tab at
        /// all, which forces single pane.
        /// </summary>
        bool AllowSplitViewBrowsing(ViewStateEntry aRoot)
        {
            if (aRoot.IsKazooViewModel() && aRoot.IsSearchVisible())
            {
                // Search/SearchTabs/Search(X)
                var searchVm = aRoot.ActiveChild;
                Do.Assert(searchVm.IsSearchViewModel());
                
                // SearchTabs/Search(X)
                var child = searchVm.ActiveChild;
                if (child.IsSearchTabsViewModel())
                {
                    // Search(X)
                    var navEntry = child.ActiveChild;
                    if (navEntry == null)
                    {
                        return false;
                    }
                    if (navEntry.IsSearchResultTab())
                    {
                        var navParams = navEntry.Parameters as ISearchTabbedNavigationParameters;
                        Do.Assert(navParams != null);
                        return IsSplitViewAvailable && navParams.PresentationHintSimpleView == false;
                    }
                }
            }
            return IsSplitViewAvailable;
        }

        /// <summary>
        /// Removes top-level children of the root that are not meant to persist, clearing the
        /// browsable leaf if it was one of them. Deeper entries are left as they are.
        /// </summary>
        void PruneViewState()
        {
            if (iModelViewState.Root != null)
            {
                // Remove search results, at top level in tree, that are not meant to persist.
                // If they persist, the heirarchy goes completely awry as the search browser and the held leaf doesn't match.
                var viewsToRemove = iModelViewState.Root.Children
                    .Where(c => c.Value.ShouldPersistViewStateInParent() == false)
                    .Select(c => c.Value).ToList();

                // Performed in a 2-step operation because enumerating Children of Root while removing children from Root throws.
                if(viewsToRemove.Any())
                {
                    foreach (var viewStateEntry in viewsToRemove)
                    {
                        Log(string.Format("PruneViewState - removing {0} ({1})", viewStateEntry, viewStateEntry.ViewModelType));
                        iModelViewState.Root.RemoveChild(viewStateEntry);

                        // Remove the browable leaf if this is it - otherwise we may inadvertently push a result ViewModel when using it.
                        if (viewStateEntry == iModelViewState.BrowsableLeaf)
                        {
                            iModelViewState.BrowsableLeaf = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends only the settings subscription; the subjects and the tree stay as they are.
        /// </summary>
        public void Dispose()
        {
            iVerboseLoggingSubscription.Dispose();
        }
    }
}
