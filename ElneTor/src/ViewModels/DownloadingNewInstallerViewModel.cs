/*
 * A bindable view model with no state of its own; it only passes the dispatcher to BindableBase.
 */
using System.Windows.Threading;
using Common.Wpf;

namespace ElneTor.ViewModels {
    public class DownloadingNewInstallerViewModel : BindableBase {
        public DownloadingNewInstallerViewModel(Dispatcher dispatcher)
            : base(dispatcher) {
        }
    }

}
