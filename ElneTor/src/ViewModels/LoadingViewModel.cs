/*
 * Exposes a single initialization status string for a loading view. Every assignment raises a
 * change notification, even when the new text equals the old one.
 */
using System.Windows.Threading;
using Common.Wpf;

namespace ElneTor.ViewModels {
    public class LoadingViewModel : BindableBase{
        private string initializationStatus;

        public LoadingViewModel(Dispatcher dispatcher)
            : base(dispatcher) {
        }

        public string InitializationStatus {
            get {
                return this.initializationStatus;
            }
            set {
                this.initializationStatus = value;
                this.NotifyOfPropertyChange("InitializationStatus");
            }
        }
    }

}
