// Stand-in for the Redux library: one store of state, changed only by dispatching actions through
// the middlewares to the reducer. Subscribers get the current state at once, then every new state.
using System;
using System.Reactive.Subjects;

namespace Redux
{
    public interface IAction
    {
    }

    public delegate TState Reducer<TState>(TState previousState, IAction action);

    public delegate IAction Dispatcher(IAction action);

    /// <summary>
    /// Given the store, wraps the next dispatcher in the chain.
    /// </summary>
    public delegate Func<Dispatcher, Dispatcher> Middleware<TState>(IStore<TState> store);

    public interface IStore
    {
        IAction Dispatch(IAction action);
    }

    public interface IStore<TState> : IStore, IObservable<TState>
    {
        TState GetState();
    }

    public class Store<TState> : IStore<TState>
    {
        private readonly object iLock = new object();
        private readonly Reducer<TState> iReducer;
        private readonly Dispatcher iDispatcher;
        private readonly Subject<TState> iStates = new Subject<TState>();
        private TState iState;

        public Store(Reducer<TState> reducer, TState initialState = default(TState), params Middleware<TState>[] middlewares)
        {
            iReducer = reducer;
            iState = initialState;
            Dispatcher dispatcher = Reduce;
            foreach (var middleware in middlewares)
            {
                dispatcher = middleware(this)(dispatcher);
            }
            iDispatcher = dispatcher;
        }

        public IAction Dispatch(IAction action) => iDispatcher(action);

        public TState GetState() => iState;

        public IDisposable Subscribe(IObserver<TState> observer)
        {
            observer.OnNext(iState);
            return iStates.Subscribe(observer);
        }

        private IAction Reduce(IAction action)
        {
            TState state;
            lock (iLock)
            {
                state = iState = iReducer(iState, action);
            }
            iStates.OnNext(state);
            return action;
        }
    }
}
