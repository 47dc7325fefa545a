/*
 * Holds log text for display and a command that clears it. Construction also creates a
 * FileLogHandler for AppData.LogPath, exposed read-only to callers.
 */
using System.Windows.Threading;
using Common.LogHandlers;
using Common.Wpf;
using ElneTor.Models;

namespace ElneTor.ViewModels {
    public class LogViewModel : BindableBase {
        private string logText;

        public LogViewModel(Dispatcher dispatcher)
            : base(dispatcher) {
            this.FileLogHandler = new FileLogHandler(AppData.LogPath);
            this.InitializeCommands();
        }

        public FileLogHandler FileLogHandler { get; private set; }
        public RelayCommand ClearLogCommand { get; private set; }

        /// <summary>
        /// Returns early when the new text equals the current one, so clearing an already empty log
        /// raises no notification.
        /// </summary>
        public string LogText {
            get {
                return this.logText;
            }
            set {
                if (value == this.logText) {
                    return;
                }
                this.logText = value;
                this.NotifyOfPropertyChange("LogText");
            }
        }

        private void InitializeCommands() {
            // Clearing only empties the displayed text. The command parameter is ignored, and the
            // FileLogHandler is not used here.
            this.ClearLogCommand = new RelayCommand(param => {
                this.LogText = string.Empty;
            });
        }
    }

}
