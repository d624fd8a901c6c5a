// Stand-in for MvvmCross.Core.ViewModels' commands: ICommand over delegates; Execute runs only when
// CanExecute allows, and RaiseCanExecuteChanged tells bound views to ask again.
using System;
using System.Windows.Input;

namespace MvvmCross.Core.ViewModels
{
    public interface IMvxCommand : ICommand
    {
        void RaiseCanExecuteChanged();
        void Execute();
        bool CanExecute();
    }

    public interface IMvxCommand<T> : IMvxCommand
    {
        void Execute(T parameter);
        bool CanExecute(T parameter);
    }

    public abstract class MvxCommandBase
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// CanExecuteChanged is raised here on the calling thread, unlike MvvmCross, which hands
        /// the raise to its main-thread dispatcher.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class MvxCommand : MvxCommandBase, IMvxCommand
    {
        private readonly Action iExecute;
        private readonly Func<bool> iCanExecute;

        public MvxCommand(Action execute, Func<bool> canExecute = null)
        {
            iExecute = execute;
            iCanExecute = canExecute;
        }

        public bool CanExecute(object parameter) => CanExecute();

        public bool CanExecute() => iCanExecute == null || iCanExecute();

        public void Execute(object parameter) => Execute();

        public void Execute()
        {
            if (CanExecute())
            {
                iExecute();
            }
        }
    }

    public class MvxCommand<T> : MvxCommandBase, IMvxCommand<T>
    {
        private readonly Action<T> iExecute;
        private readonly Func<T, bool> iCanExecute;

        public MvxCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            iExecute = execute;
            iCanExecute = canExecute;
        }

        public bool CanExecute(object parameter) => CanExecute(parameter == null ? default(T) : (T)parameter);

        public bool CanExecute() => CanExecute(default(T));

        public bool CanExecute(T parameter) => iCanExecute == null || iCanExecute(parameter);

        public void Execute(object parameter) => Execute(parameter == null ? default(T) : (T)parameter);

        public void Execute() => Execute(default(T));

        public void Execute(T parameter)
        {
            if (CanExecute(parameter))
            {
                iExecute(parameter);
            }
        }
    }
}
