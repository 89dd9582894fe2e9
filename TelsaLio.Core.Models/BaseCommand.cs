/*
 * Wraps a delegate as an ICommand so a view can bind to it; Execute runs the stored action, and
 * CanExecute reports every command as always available.
 */
using System;
using System.Windows.Input;

namespace TelsaLio.Core.Models
{
    public class BaseCommand<T> : ICommand
    {
        public event EventHandler CanExecuteChanged;
        private Action<T> _action;
        public BaseCommand(Action<T> action)
        {
            _action = action;
        }
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // The raw parameter is cast to T before the action runs, so a parameter of another
            // type makes this cast throw; a null action is skipped.
            var param = (T)parameter;
            _action?.Invoke(param);
        }
    }


    public class BaseCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;
        private Action _action;
        public BaseCommand(Action action)
        {
            _action = action;
        }
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action?.Invoke();
        }
    }



}
