/*
 * Holds ContextCommand, the ICommand that the content pages give their context menu items.
 */
using System;
using System.Windows.Input;

namespace BRINONOR.Content
{
    static class BrowseFilesPage
    {
        /// <summary>
        /// Always executable; Execute hands the command parameter, cast to T, to the action.
        /// </summary>
        internal class ContextCommand<T> : ICommand
        {
            private Action<T> action;

            public ContextCommand(Action<T> action)
            {
                this.action = action;
            }

            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                action((T)parameter);
            }
        }
    }
}
