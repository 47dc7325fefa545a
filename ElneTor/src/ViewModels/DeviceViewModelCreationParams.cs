using Common;
using Common.Wpf;
using DeviceLib;
using System.Windows;

namespace ElneTor.ViewModels
{
    /// <summary>
    /// parameters to go into creating a DeviceViewModel
    /// </summary>
    public class DeviceViewModelCreationParams
    {
        /// <summary>
        /// Commands handed to a device view model for its firmware-update and restore confirmation
        /// prompts.
        /// </summary>
        public RelayCommand ShowFirmwareUpdateYesNoCommand;
        public RelayCommand ShowRestoreYesNoCommand;

        /// <summary>
        /// Currently checks nothing.
        /// </summary>
        public void Validate()
        {
        }
    }
}
