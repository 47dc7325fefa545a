using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace Common.Wpf
{
	/// <summary>
	/// Raises PropertyChanged on the dispatcher it was given, so properties may be set from any
	/// thread.
	/// </summary>
	public abstract class BindableBase : INotifyPropertyChanged
	{
		private readonly Dispatcher dispatcher;

		public event PropertyChangedEventHandler PropertyChanged;

		protected BindableBase(Dispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
		}

		public void NotifyOfPropertyChange(string propertyName)
		{
			var handler = PropertyChanged;
			if (handler == null)
			{
				return;
			}

			if (dispatcher.CheckAccess())
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
			else
			{
				dispatcher.BeginInvoke((Action)(() => handler(this, new PropertyChangedEventArgs(propertyName))));
			}
		}
	}
}
