using System;
using System.Windows.Input;

namespace Common.Wpf
{
	/// <summary>
	/// A command that can always run and hands its parameter to the action.
	/// </summary>
	public class RelayCommand : ICommand
	{
		private readonly Action<object> execute;

		public RelayCommand(Action<object> execute)
		{
			this.execute = execute;
		}

		public event EventHandler CanExecuteChanged { add { } remove { } }

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			execute(parameter);
		}
	}
}
