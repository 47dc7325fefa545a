/*
 * Wraps a Device model so a WPF view can bind to it. Identity and firmware properties read and
 * write straight through to the Device built in the constructor, while view-only state (headers,
 * selections, image) sits in private fields. Setters raise change notifications through
 * BindableBase. ResetValues fills the device with the -1 sentinel, so IsInvalid reads true until a
 * real ProductID is set. Setting CurrentPresetType picks the header text, and setting
 * DeviceSupportsPresets resizes the device image.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using Common;
using Common.Wpf;
using static Common.Models.DBEnums;

namespace ElneTor.ViewModels {
    public class DeviceViewModel : BindableBase {
        // "Constants"
        private const int Invalid = -1;

        #region Private Variables

        private int currentPresetType, deviceImagePixelSize;
        private int selectedAvailableChatPresetIndex, selectedAvailableGamePresetIndex;
        private int selectedAvailableVoicePromptIndex;

        private bool deviceSupportsPresets, firmwareNeedsUpdate, isCnxDevice;
        private string firmwareStatus;
        private string presetHeader1, presetHeader2;
        private byte[] pngImageBytes;

        private Device device;
        private DeviceViewModelCreationParams parameters;

        private ImageSource deviceImageSource;
        /// <summary>
        /// Holds the stream behind the last decoded PNG; each non-null PngImageBytes assignment
        /// replaces it.
        /// </summary>
        private MemoryStream deviceImageSourceMemoryStream;

        private Preset selectedAvailableChatPreset, selectedAvailableGamePreset;
        private VoicePrompt selectedVoicePrompt;
        #endregion

        /// <summary>
        /// Validate runs before any field is used. The device must exist before ResetValues,
        /// because ResetValues writes through the pass-through properties. CurrentPresetType can be
        /// set before that because its setter only touches the header fields. The collections start
        /// empty and are created after the reset, which does not use them.
        /// </summary>
        public DeviceViewModel(Dispatcher dispatcher, DeviceViewModelCreationParams parameters) : base(dispatcher) {
            this.parameters = parameters;
            this.parameters.Validate();

            // Value 0 is cast to PresetType; if it matches neither GamePresets nor ChatPresets,
            // the voice-prompt headers are chosen by the default branch.
            this.CurrentPresetType = 0;
            // Fresh Version and DeviceIdentity objects give the pass-through properties something
            // to write into; IsInvalid and the identity getters read device.Identity directly.
            var deviceCreationData = new DeviceCreationData() {
                Firmware = new Common.Models.Version(),
                Identity = new DeviceIdentity()
            };
            this.device = new Device(deviceCreationData);

            this.ResetValues();

            this.AvailableChatPresets = new ObservableCollection<Preset>();
            this.AvailableGamePresets = new ObservableCollection<Preset>();
            this.AvailableVoicePrompts = new ObservableCollection<VoicePrompt>();

            this.ChatPresetsOnDevice = new ObservableCollection<string>();
            this.GamePresetsOnDevice = new ObservableCollection<string>();

        }


        #region Public Properties

        /// <summary>
        /// Unlike ProductID and Name, this setter returns early when the value is unchanged, so
        /// re-assigning the same ID raises no notification.
        /// </summary>
        public int BootloaderProductID {
            get {
                return this.device.Identity.BootloadProductID;
            }
            set {
                if (value == this.device.Identity.BootloadProductID) {
                    return;
                }
                this.device.Identity.BootloadProductID = value;
                this.NotifyOfPropertyChange("BootloaderProductID");
            }
        }

        public ObservableCollection<Preset> AvailableChatPresets { get; private set; }
        public ObservableCollection<Preset> AvailableGamePresets { get; private set; }
        public ObservableCollection<VoicePrompt> AvailableVoicePrompts { get; private set; }
        public ObservableCollection<string> ChatPresetsOnDevice { get; private set; }
        public ObservableCollection<string> GamePresetsOnDevice { get; private set; }

        /// <summary>
        /// Any int is accepted and cast to PresetType. GamePresets and ChatPresets get their own
        /// headers, and every other value, including out-of-range ones, falls to the voice-prompt
        /// text. Notification fires even when the value is unchanged.
        /// </summary>
        public int CurrentPresetType {
            get {
                return this.currentPresetType;
            }

            set {
                this.currentPresetType = value;
                this.NotifyOfPropertyChange("CurrentPresetType");

                switch ((PresetType)this.currentPresetType) {
                    case PresetType.GamePresets:
                        this.PresetHeader1 = "Select a preset below to enhance";
                        this.PresetHeader2 = "your game audio!";
                        break;
                    case PresetType.ChatPresets:
                        this.PresetHeader1 = "Select a preset below to transform your voice";
                        this.PresetHeader2 = "or alter incoming chat audio!";
                        break;

                    case PresetType.VoicePrompts:
                    default:
                        this.PresetHeader1 = "Select a new set of voice prompts";
                        this.PresetHeader2 = "to play in your headset!";
                        break;

                }
            }
        }

        public int DeviceImagePixelSize {
            get {
                return this.deviceImagePixelSize;
            }
            set {
                this.deviceImagePixelSize = value;
                this.NotifyOfPropertyChange("DeviceImagePixelSize");
            }
        }

        public int ProductID {
            get {
                return this.device.Identity.ProductID;
            }
            set {
                this.device.Identity.ProductID = value;
                this.NotifyOfPropertyChange("ProductID");
            }
        }

        public int SelectedAvailableChatPresetIndex {
            get {
                return this.selectedAvailableChatPresetIndex;
            }
            set {
                this.selectedAvailableChatPresetIndex = value;
                this.NotifyOfPropertyChange("SelectedAvailableChatPresetIndex");
            }
        }

        public int SelectedAvailableGamePresetIndex {
            get {
                return this.selectedAvailableGamePresetIndex;
            }
            set {
                this.selectedAvailableGamePresetIndex = value;
                this.NotifyOfPropertyChange("SelectedAvailableGamePresetIndex");
            }
        }

        public int SelectedAvailableVoicePromptIndex {
            get {
                return this.selectedAvailableVoicePromptIndex;
            }
            set {
                this.selectedAvailableVoicePromptIndex = value;
                this.NotifyOfPropertyChange("SelectedAvailableVoicePromptIndex");
            }
        }

        /// <summary>
        /// Also drives the image size: true sets DeviceImagePixelSize to 275 and false to 325,
        /// which raises a second notification.
        /// </summary>
        public bool DeviceSupportsPresets {
            get {
                return this.deviceSupportsPresets;
            }
            set {
                this.deviceSupportsPresets = value;
                this.NotifyOfPropertyChange("DeviceSupportsPresets");

                this.DeviceImagePixelSize = value ? 275 : 325;
            }
        }

        public bool FirmwareNeedsUpdate {
            get {
                return this.firmwareNeedsUpdate;
            }
            set {
                this.firmwareNeedsUpdate = value;
                this.NotifyOfPropertyChange("FirmwareNeedsUpdate");
            }
        }

        public bool IsCnxDevice {
            get {
                return this.isCnxDevice;
            }
            set {
                this.isCnxDevice = value;
                this.NotifyOfPropertyChange("IsCnxDevice");
            }
        }

        /// <summary>
        /// Computed on each read with no notification of its own. It is true while ProductID still
        /// holds -1, for example right after construction or ResetValues.
        /// </summary>
        public bool IsInvalid {
            get {
                return (this.device.Identity.ProductID == Invalid);
            }

        }

        /// <summary>
        /// Assigning null stores null but leaves DeviceImageSource showing the previous image.
        /// Non-null bytes are wrapped in a new MemoryStream, decoded by ImageUtils, and published
        /// through DeviceImageSource.
        /// </summary>
        public byte[] PngImageBytes {
            get {
                return this.pngImageBytes;
            }

            set {
                this.pngImageBytes = value;
                if (value == null) {
                    return;
                }
                this.deviceImageSourceMemoryStream = new MemoryStream(this.pngImageBytes);
                this.DeviceImageSource = ImageUtils.PngByteArrayToImageSource(this.deviceImageSourceMemoryStream);
            }
        }

        /// <summary>
        /// Derived from Name, so Name "X" yields "X Connected". The Name setter does not notify
        /// this property; RefreshDeviceConnectionString does.
        /// </summary>
        public string DeviceConnectionString {
            get {
                return String.Format("{0} Connected", this.Name);
            }
        }

        /// <summary>
        /// Built from the current Version fields; after ResetValues it reads "Version -1.-1.0".
        /// </summary>
        public string DeviceFirmwareString {
            get {
                return String.Format("Version {0}.{1}.{2}", this.FirmwareVersion.MajorVersion, this.FirmwareVersion.MinorVersion, this.FirmwareVersion.ReleaseVersion);
            }
        }

        public string FirmwareStatus {
            get {
                return this.firmwareStatus;
            }
            set {
                this.firmwareStatus = value;
                this.NotifyOfPropertyChange("FirmwareStatus");
            }
        }

        public string Name {
            get {
                return this.device.Identity.Name;
            }
            set {
                this.device.Identity.Name = value;
                this.NotifyOfPropertyChange("Name");
            }
        }

        public string PresetHeader1 {
            get {
                return this.presetHeader1;
            }
            set {
                this.presetHeader1 = value;
                this.NotifyOfPropertyChange("PresetHeader1");
            }
        }

        public string PresetHeader2 {
            get {
                return this.presetHeader2;
            }
            set {
                this.presetHeader2 = value;
                this.NotifyOfPropertyChange("PresetHeader2");
            }
        }

        /// <summary>
        /// The setter swaps the whole Version object on the device, while ResetValues changes
        /// fields on the existing object, which raises no notification here.
        /// </summary>
        public Common.Models.Version FirmwareVersion {
            get {
                return this.device.FirmwareVersion;
            }
            set {
                this.device.FirmwareVersion = value;
                this.NotifyOfPropertyChange("FirmwareVersion");
            }
        }

        public ImageSource DeviceImageSource {
            get {
                return this.deviceImageSource;
            }
            set {
                this.deviceImageSource = value;
                this.NotifyOfPropertyChange("DeviceImageSource");
            }
        }

        public Preset SelectedAvailableChatPreset {
            get {
                return this.selectedAvailableChatPreset;
            }
            set {
                this.selectedAvailableChatPreset = value;
                this.NotifyOfPropertyChange("SelectedAvailableChatPreset");
            }
        }

        public Preset SelectedAvailableGamePreset {
            get {
                return this.selectedAvailableGamePreset;
            }

            set {
                this.selectedAvailableGamePreset = value;
                this.NotifyOfPropertyChange("SelectedAvailableGamePreset");
            }
        }

        public VoicePrompt SelectedVoicePrompt {
            get {
                return this.selectedVoicePrompt;
            }

            set {
                this.selectedVoicePrompt = value;
                this.NotifyOfPropertyChange("SelectedVoicePrompt");
            }
        }

        /// <summary>
        /// Both commands come from the creation parameters, so their behaviour is defined by
        /// whoever built those parameters.
        /// </summary>
        public RelayCommand ShowFirmwareUpdateYesNoCommand {
            get {
                return this.parameters.ShowFirmwareUpdateYesNoCommand;
            }
        }

        public RelayCommand ShowRestoreYesNoCommand {
            get {
                return this.parameters.ShowRestoreYesNoCommand;
            }
        }

        #endregion





        #region Public Methods

        /// <summary>
        /// Writes the sentinels through the properties. BootloaderProductID, ProductID and Name
        /// raise notifications, but the version fields are changed in place without one.
        /// ReleaseVersion gets 0 rather than -1, and IsInvalid depends only on ProductID.
        /// </summary>
        public void ResetValues() {
            this.FirmwareVersion.MajorVersion = DeviceViewModel.Invalid;
            this.FirmwareVersion.MinorVersion = DeviceViewModel.Invalid;
            this.FirmwareVersion.ReleaseVersion = 0;

            this.BootloaderProductID = DeviceViewModel.Invalid;
            this.ProductID = DeviceViewModel.Invalid;

            this.Name = String.Empty;
        }

        /// <summary>
        /// Call after Name changes, since nothing else raises the notification for the derived
        /// connection string.
        /// </summary>
        public void RefreshDeviceConnectionString() {
            this.NotifyOfPropertyChange("DeviceConnectionString");
        }

        #endregion

    }
}
