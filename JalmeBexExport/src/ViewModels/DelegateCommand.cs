using System;
using System.Windows.Input;

namespace Jalmebex.ViewModels {
	/// <summary>
	/// Command that runs an action with its parameter; it can always execute.
	/// </summary>
	public class DelegateCommand<T> : ICommand {
		private readonly Action<T> _execute;

		public DelegateCommand(Action<T> execute) {
			_execute = execute;
		}

		public event EventHandler CanExecuteChanged { add { } remove { } }

		public bool CanExecute(object parameter) {
			return true;
		}

		public void Execute(object parameter) {
			_execute((T)parameter);
		}
	}
}
