/*
 * An ICommand built from two optional callbacks: with no CanExecuteDelegate the command is always
 * enabled, and with no ExecuteDelegate Execute does nothing.
 */
using System;
using System.Windows.Input;

namespace myCollections.Controls
{
	public class SimpleCommand : ICommand
	{
		public Predicate<Object> CanExecuteDelegate { get; set; }
		public Action<Object> ExecuteDelegate { get; set; }

		public bool CanExecute(Object parameter)
		{
			if (CanExecuteDelegate != null)
				return CanExecuteDelegate(parameter);

			return true;
		}

		/// <summary>
		/// Handlers go to CommandManager.RequerySuggested, so WPF decides when CanExecute is asked
		/// again.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		public void Execute(Object parameter)
		{
			if (ExecuteDelegate != null)
				ExecuteDelegate(parameter);
		}
	}
}
