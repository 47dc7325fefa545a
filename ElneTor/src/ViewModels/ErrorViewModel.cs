/*
 * Holds a title and description for an error view. Each setter stores the text and raises a
 * notification named after its property, with no check for an unchanged value, so the view
 * refreshes on every assignment.
 */
using System.Windows.Threading;
using Common.Wpf;

namespace ElneTor.ViewModels {
    public class ErrorViewModel : BindableBase {
        private string descriptionText;
        private string titleText;


        public ErrorViewModel(Dispatcher dispatcher)
            : base(dispatcher) {
        }

        public string DescriptionText {
            get {
                return this.descriptionText;
            }
            set {
                this.descriptionText = value;
                this.NotifyOfPropertyChange("DescriptionText");
            }
        }

        public string TitleText {
            get {
                return this.titleText;
            }
            set {
                this.titleText = value;
                this.NotifyOfPropertyChange("TitleText");
            }
        }
    }

}
