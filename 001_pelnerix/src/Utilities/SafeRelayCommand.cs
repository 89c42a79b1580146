/*
 * Wraps MvvmLight's RelayCommand so that an exception thrown by the executed action is logged
 * through log4net and swallowed instead of reaching the caller, while construction and can-execute
 * logic are passed to the base class.
 */
using GalaSoft.MvvmLight.Command;
using log4net;
using System;
using System.Reflection;

namespace pelnerix.Utilities
{
    public class SafeRelayCommand : RelayCommand
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public SafeRelayCommand(Action execute) : base(execute)
        {
        }

        public SafeRelayCommand(Action execute, Func<bool> canExecute) : base(execute, canExecute)
        {
        }

        public override void Execute(object parameter)
        {
            try
            {
                base.Execute(parameter);
            }
            catch (Exception e)
            {
                log.Error("Error in command", e);
            }
        }
    }
}
