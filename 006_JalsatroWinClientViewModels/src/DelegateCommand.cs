/*
 * Wraps an action and an optional predicate as a WPF ICommand, logging every execution through
 * LogHelper before running the action. CanExecute caches the predicate's last answer and raises
 * CanExecuteChanged whenever the answer differs from the cached one. The non-generic form fixes
 * the parameter type to object.
 */
using System;
using System.Windows.Input;
using log4net;

namespace Jalsatro.WinClient.ViewModels
{
    public class DelegateCommand<T> : ICommand
    {
        private readonly Func<T, bool> canExecute;

        private readonly Action<T> executeAction;

        /// <summary>
        /// Starts false, so the first predicate answer of true counts as a change and raises
        /// CanExecuteChanged.
        /// </summary>
        private bool canExecuteCache;

        private ILog log = LogManager.GetLogger("DelegateCommand");

        private readonly LogPackage logData;
        
        public DelegateCommand(Action<T> executeAction, Func<T, bool> canExecute, LogPackage logData = null)
        {
            this.executeAction = executeAction;
            this.canExecute = canExecute;
            this.logData = logData;
        }

        public DelegateCommand(Action<T> executeAction, LogPackage logData = null)
        {
            this.executeAction = executeAction;
            this.logData = logData;
        }

        private void LogExecution(object parameter)
        {
            // The parameter is logged as its ToString text, or null when there is none.
            var log = parameter != null ? parameter.ToString() : null;

            // The caller's logger and message are used only when both a package and its logger are
            // given; otherwise this class's own logger logs "Executed".
            if (logData != null && logData.Logger != null)
            {
                LogHelper.UserInput(logData.Logger, logData.Message, log);
            }
            else
            {
                LogHelper.UserInput(this.log, "Executed", log);
            }
            
        }

        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            if (this.canExecute != null)
            {
                // Casting a null parameter works for reference types but throws when T is a value
                // type.
                bool temp = this.canExecute((T)parameter);

                if (this.canExecuteCache != temp)
                {
                    this.canExecuteCache = temp;
                    if (this.CanExecuteChanged != null)
                    {
                        this.CanExecuteChanged(this, new EventArgs());
                    }
                }

                return this.canExecuteCache;
            }

            // Without a predicate the command is always enabled and no change is raised.
            return true;
        }

        public void Execute(object parameter)
        {
            LogExecution(parameter);
            this.executeAction((T)parameter);
        }

        public event EventHandler CanExecuteChanged;

        public virtual void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
        #endregion
    }

    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute, LogPackage logData = null) : base(execute, canExecute, logData)
        {

        }

        /// <summary>
        /// Passes an always-true predicate, so CanExecute returns true and raises a change at most
        /// once, on its first call.
        /// </summary>
        public DelegateCommand(Action<object> execute, LogPackage logData = null) : base(execute, _ => true, logData)
        {

        }
    }
}
