/*
 * Backs an admin screen that lists, uploads, deletes and downloads files kept on a server, grouped
 * by storage type (EEProm, firmware, icon, preset, voice prompt), plus Windows installers and a
 * crash list. The constructor builds the bound collections, wires every command to a shared helper
 * with its storage type, and starts one fetch per list. Each server call is started with
 * Task.Factory.StartNew and finished in a continuation on a pool thread, and list contents are
 * posted back through the application dispatcher so the observable collections change on the UI
 * thread. Uploads check the local file's extension first; presets and voice prompts also need a
 * display name and a query string of numeric product IDs. Every upload or delete continuation
 * starts a new fetch of the list it touched.
 */
using Common;
using Common.Models;
using Common.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ElneTor.ViewModels
{
    /// <summary>
    /// Upload, delete and download commands take the file path or name from their command
    /// parameter, not from the *ToUpload properties. Those properties are only filled by the browse
    /// commands, so the view has to pass them back as parameters.
    /// </summary>
    public class AdminViewModel : BindableBase
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="dispatcher">UI Dispatcher</param>
        /// <param name="serverCommunicator">Communicator to use</param>
        public AdminViewModel(Dispatcher dispatcher, ServerCommunicator serverCommunicator) : base(dispatcher)
        {
            // The collections must exist before the refresh calls below, because the refresh
            // callbacks clear and fill these instances. They are never replaced later, so a view
            // that binds to them once keeps seeing every update.
            CrashList = new ObservableCollection<Crash>();
            EEPromList = new ObservableCollection<string>();
            FirmwareList = new ObservableCollection<string>();
            IconList = new ObservableCollection<string>();
            PresetList = new ObservableCollection<string>();
            VoicePromptList = new ObservableCollection<string>();
            WindowsInstallerList = new ObservableCollection<string>();

            // Every list fetch, upload, delete and download goes through this one communicator.
            this.serverCommunicator = serverCommunicator;

            // This placeholder has no numbers in it, so int.TryParse fails on "ProductID1". An
            // upload started with this text unchanged logs an error and sends nothing.
            this.PresetProductIDs = @"ProductID1,ProductID2,ProductID3,...";
            this.VoicePromptProductIDs = @"ProductID1,ProductID2,ProductID3,...";
			
            // Commands are created before the refreshes start so that the command properties are
            // set once the constructor returns.
            InitializeCommands();
            // Each refresh returns at once. Its list fills later, when its own fetch completes,
            // and the lists can finish in any order. The installer list has its own method because
            // the switch in RefreshStorageList has no case for that type.
            RefreshCrashList();
            RefreshStorageList(ServerCommunicator.StorageType.EEProm);
            RefreshStorageList(ServerCommunicator.StorageType.Icon);
            RefreshStorageList(ServerCommunicator.StorageType.Firmware);
            RefreshStorageList(ServerCommunicator.StorageType.Preset);
            RefreshStorageList(ServerCommunicator.StorageType.VoicePrompt);
            RefreshWindowsInstallerList();
        }

        /// <summary>
        /// Path to the EEProm to upload
        /// </summary>
        public string EEPromToUpload
        {
            get { return this.eepromToUpload; }
            set
            {
                // An unchanged value returns early, so no change notification is raised. The same
                // guard is used in every setter below.
                if (value == this.eepromToUpload)
                {
                    return;
                }
                this.eepromToUpload = value;
                NotifyOfPropertyChange("EEPromToUpload");
            }
        }

        /// <summary>
        /// Path to the firmware file to upload
        /// </summary>
        public string FirmwareToUpload
        {
            get { return this.firmwareToUpload; }
            set
            {
                if (value == this.firmwareToUpload)
                {
                    return;
                }
                this.firmwareToUpload = value;
                NotifyOfPropertyChange("FirmwareToUpload");
            }
        }

        /// <summary>
        /// Path to the icon file to upload.
        /// </summary>
        public string IconToUpload
        {
            get { return this.iconToUpload; }
            set
            {
                if (value == this.iconToUpload)
                {
                    return;
                }
                this.iconToUpload = value;
                NotifyOfPropertyChange("IconToUpload");
            }
        }

        /// <summary>
        /// Path to the preset file to upload.
        /// </summary>
        public string PresetToUpload
        {
            get { return this.presetToUpload; }
            set
            {
                if (value == this.presetToUpload)
                {
                    return;
                }
                this.presetToUpload = value;
                NotifyOfPropertyChange("PresetToUpload");
            }
        }

        /// <summary>
        /// The list of product ids to load onto, for presets.
        /// </summary>
        public string PresetProductIDs
        {
            get { return this.presetProductIDs; }
            set
            {
                if (value == this.presetProductIDs)
                {
                    return;
                }
                this.presetProductIDs = value;
                NotifyOfPropertyChange("PresetProductIDs");
            }
        }

        /// <summary>
        /// The display name for a preset.
        /// </summary>
        public string PresetDisplayName
        {
            get { return this.presetDisplayName; }
            set
            {
                if (value == this.presetDisplayName)
                {
                    return;
                }
                this.presetDisplayName = value;
                NotifyOfPropertyChange("PresetDisplayName");
            }
        }

        /// <summary>
        /// Path to the voice prompt file to upload.
        /// </summary>
        public string VoicePromptToUpload
        {
            get { return this.voicePromptToUpload; }
            set
            {
                if (value == this.voicePromptToUpload)
                {
                    return;
                }
                this.voicePromptToUpload = value;
                NotifyOfPropertyChange("VoicePromptToUpload");
            }
        }

        /// <summary>
        /// The list of product ids to load onto, for voice prompts.
        /// </summary>
        public string VoicePromptProductIDs
        {
            get { return this.voicePromptProductIDs; }
            set
            {
                if (value == this.voicePromptProductIDs)
                {
                    return;
                }
                this.voicePromptProductIDs = value;
                NotifyOfPropertyChange("VoicePromptProductIDs");
            }
        }

        /// <summary>
        /// The display name for a voice prompt.
        /// </summary>
        public string VoicePromptDisplayName
        {
            get { return this.voicePromptDisplayName; }
            set
            {
                if (value == this.voicePromptDisplayName)
                {
                    return;
                }
                this.voicePromptDisplayName = value;
                NotifyOfPropertyChange("VoicePromptDisplayName");
            }
        }

        /// <summary>
        /// Path to the Windows Installer to upload.
        /// </summary>
        public string WindowsInstallerToUpload
        {
            get { return this.windowsInstallerToUpload; }
            set
            {
                if (value == this.windowsInstallerToUpload)
                {
                    return;
                }
                this.windowsInstallerToUpload = value;
                NotifyOfPropertyChange("WindowsInstallerToUpload");
            }
        }

        /// <summary>
        /// Is an upload currently in progress?
        /// </summary>
        public bool IsCurrentlyUploading
        {
            get { return this.isCurrentlyUploading; }
            set
            {
                // One flag covers uploads of every type. It is set on a pool thread when an upload
                // starts and cleared in that upload's continuation.
                if (value == this.isCurrentlyUploading)
                {
                    return;
                }
                this.isCurrentlyUploading = value;
                NotifyOfPropertyChange("IsCurrentlyUploading");                
            }
        }

        /// <summary>
        /// The currently selected crash
        /// </summary>
        public Crash SelectedCrash
        {
            get
            {
                return this.selectedCrash;
            }
            set
            {
                if (value == this.selectedCrash)
                {
                    return;
                }
                this.selectedCrash = value;
                NotifyOfPropertyChange("SelectedCrash");
            }
        }

        /// <summary>
        /// Browse for eeprom command
        /// </summary>
        public RelayCommand BrowseForEEPromCommand { get; private set; }

        /// <summary>
        /// Browse for firmware command
        /// </summary>
        public RelayCommand BrowseForFirmwareCommand { get; private set; }

        /// <summary>
        /// Browse for icon command
        /// </summary>
        public RelayCommand BrowseForIconCommand { get; private set; }

        /// <summary>
        /// Browse for preset command
        /// </summary>
        public RelayCommand BrowseForPresetCommand { get; private set; }

        /// <summary>
        /// Browse for voice prompt command
        /// </summary>
        public RelayCommand BrowseForVoicePromptCommand { get; private set; }

        /// <summary>
        /// Browse for windows installer command
        /// </summary>
        public RelayCommand BrowseForWindowsInstallerCommand { get; private set; }

        /// <summary>
        /// Upload eeprom command
        /// </summary>
        public RelayCommand UploadEEPromCommand { get; private set; }

        /// <summary>
        /// Upload firmware command
        /// </summary>
        public RelayCommand UploadFirmwareCommand { get; private set; }

        /// <summary>
        /// Upload icon command
        /// </summary>
        public RelayCommand UploadIconCommand { get; private set; }

        /// <summary>
        /// Upload preset command
        /// </summary>
        public RelayCommand UploadPresetCommand { get; private set; }

        /// <summary>
        /// Upload voice prompt command
        /// </summary>
        public RelayCommand UploadVoicePromptCommand { get; private set; }

        /// <summary>
        /// Upload windows Installer command
        /// </summary>
        public RelayCommand UploadWindowsInstallerCommand { get; private set; }

        /// <summary>
        /// Delete eeprom command.
        /// </summary>
        public RelayCommand DeleteEEPromCommand { get; private set; }

        /// <summary>
        /// Delete firmware command.
        /// </summary>
        public RelayCommand DeleteFirmwareCommand { get; private set; }

        /// <summary>
        /// Delete Icon command.
        /// </summary>
        public RelayCommand DeleteIconCommand { get; private set; }

        /// <summary>
        /// Delete Preset command.
        /// </summary>
        public RelayCommand DeletePresetCommand { get; private set; }

        /// <summary>
        /// Delete voice prompt command.
        /// </summary>
        public RelayCommand DeleteVoicePromptCommand { get; private set; }

        /// <summary>
        /// Delete Windows Installer command.
        /// </summary>
        public RelayCommand DeleteWindowsInstallerCommand { get; private set; }

        /// <summary>
        /// Download eeprom command.
        /// </summary>
        public RelayCommand DownloadEEPromCommand { get; private set; }

        /// <summary>
        /// Download firmware command.
        /// </summary>
        public RelayCommand DownloadFirmwareCommand { get; private set; }

        /// <summary>
        /// Download Icon command.
        /// </summary>
        public RelayCommand DownloadIconCommand { get; private set; }

        /// <summary>
        /// Download Preset command.
        /// </summary>
        public RelayCommand DownloadPresetCommand { get; private set; }

        /// <summary>
        /// Download voice prompt command.
        /// </summary>
        public RelayCommand DownloadVoicePromptCommand { get; private set; }

        /// <summary>
        /// Download Windows Installer command.
        /// </summary>
        public RelayCommand DownloadWindowsInstallerCommand { get; private set; }

        /// <summary>
        /// List of eeprom files.
        /// </summary>
        public ObservableCollection<string> EEPromList { get; private set; }

        /// <summary>
        /// List of firmware files.
        /// </summary>
        public ObservableCollection<string> FirmwareList { get; private set; }

        /// <summary>
        /// List of icon files.
        /// </summary>
        public ObservableCollection<string> IconList { get; private set; }

        /// <summary>
        /// List of preset files.
        /// </summary>
        public ObservableCollection<string> PresetList { get; private set; }

        /// <summary>
        /// List of voice prompt files.
        /// </summary>
        public ObservableCollection<string> VoicePromptList { get; private set; }

        /// <summary>
        /// List of windows installer files.
        /// </summary>
        public ObservableCollection<string> WindowsInstallerList { get; private set; }

        /// <summary>
        /// List of crash logs.
        /// </summary>
        public ObservableCollection<Crash> CrashList { get; private set; }

        /// <summary>
        /// Setup the commands.
        /// </summary>
        private void InitializeCommands()
        {
            // Each browse command opens a file dialog and only stores the chosen path in its
            // property. Nothing is checked or uploaded at this point.
            this.BrowseForEEPromCommand = new RelayCommand((param) =>
            {
                var browser = new OpenFileDialog();
                // ShowDialog returns a nullable bool. False (the dialog was cancelled) returns
                // early and keeps the previous path.
                if (!browser.ShowDialog().Value)
                {
                    return;
                }
                this.EEPromToUpload = browser.FileName;
            });

            this.BrowseForFirmwareCommand = new RelayCommand((param) =>
            {
                var browser = new OpenFileDialog();
                if (!browser.ShowDialog().Value)
                {
                    return;
                }
                this.FirmwareToUpload = browser.FileName;
            });

            this.BrowseForIconCommand = new RelayCommand((param) =>
            {
                var browser = new OpenFileDialog();
                if (!browser.ShowDialog().Value)
                {
                    return;
                }
                this.IconToUpload = browser.FileName;
            });

            this.BrowseForPresetCommand = new RelayCommand((param) =>
            {
                var browser = new OpenFileDialog();
                if (!browser.ShowDialog().Value)
                {
                    return;
                }
                this.PresetToUpload = browser.FileName;
            });

            this.BrowseForVoicePromptCommand = new RelayCommand((param) =>
            {
                var browser = new OpenFileDialog();
                if (!browser.ShowDialog().Value)
                {
                    return;
                }
                this.VoicePromptToUpload = browser.FileName;
            });

            this.BrowseForWindowsInstallerCommand = new RelayCommand((param) =>
            {
                var browser = new OpenFileDialog();
                if (!browser.ShowDialog().Value)
                {
                    return;
                }
                this.WindowsInstallerToUpload = browser.FileName;
            });

            // The five storage types share UploadFile. A parameter that is not a string becomes
            // null through "as", and UploadFile then logs it as an invalid path.
            this.UploadEEPromCommand = new RelayCommand((param) => { UploadFile(param as string, ServerCommunicator.StorageType.EEProm); });
            this.UploadFirmwareCommand = new RelayCommand((param) => { UploadFile(param as string, ServerCommunicator.StorageType.Firmware); });
            this.UploadIconCommand = new RelayCommand((param) => { UploadFile(param as string, ServerCommunicator.StorageType.Icon); });
            this.UploadPresetCommand = new RelayCommand((param) => { UploadFile(param as string, ServerCommunicator.StorageType.Preset); });
            this.UploadVoicePromptCommand = new RelayCommand((param) => { UploadFile(param as string, ServerCommunicator.StorageType.VoicePrompt); });
            // Installers skip the extension switch and are checked by file-name pattern in
            // UploadInstaller instead.
            this.UploadWindowsInstallerCommand = new RelayCommand((param) => { UploadInstaller(param as string); });

            // For these five types, a null or empty parameter is ignored by DeleteFile and nothing
            // is sent.
            this.DeleteEEPromCommand = new RelayCommand((param) => { DeleteFile(param as string, ServerCommunicator.StorageType.EEProm); });
            this.DeleteFirmwareCommand = new RelayCommand((param) => { DeleteFile(param as string, ServerCommunicator.StorageType.Firmware); });
            this.DeleteIconCommand = new RelayCommand((param) => { DeleteFile(param as string, ServerCommunicator.StorageType.Icon); });
            this.DeletePresetCommand = new RelayCommand((param) => { DeleteFile(param as string, ServerCommunicator.StorageType.Preset); });
            this.DeleteVoicePromptCommand = new RelayCommand((param) => { DeleteFile(param as string, ServerCommunicator.StorageType.VoicePrompt); });
            // The parameter is discarded here, because the installer delete call takes no file
            // name.
            this.DeleteWindowsInstallerCommand = new RelayCommand((param) => { DeleteWindowsInstaller(); });

            // Each download asks for a target folder first and writes the fetched bytes there
            // under the same name.
            this.DownloadEEPromCommand = new RelayCommand((param) => { DownloadFile(param as string, ServerCommunicator.StorageType.EEProm); });
            this.DownloadFirmwareCommand = new RelayCommand((param) => { DownloadFile(param as string, ServerCommunicator.StorageType.Firmware); });
            this.DownloadIconCommand = new RelayCommand((param) => { DownloadFile(param as string, ServerCommunicator.StorageType.Icon); });
            this.DownloadPresetCommand = new RelayCommand((param) => { DownloadFile(param as string, ServerCommunicator.StorageType.Preset); });
            this.DownloadVoicePromptCommand = new RelayCommand((param) => { DownloadFile(param as string, ServerCommunicator.StorageType.VoicePrompt); });
            // The parameter only names the local file. The bytes come from
            // GetLatestWindowsInstallerAsync.
            this.DownloadWindowsInstallerCommand = new RelayCommand((param) => { DownloadWindowsInstaller(param as string); });
        }

        /// <summary>
        /// Refresh the crash log list
        /// </summary>
        private void RefreshCrashList()
        {
            // The outer task only starts the async fetch and attaches the continuation. The list
            // itself is filled inside the continuation.
            Task.Factory.StartNew(() =>
            {
                this.serverCommunicator.GetCrashListAsync().
                    ContinueWith((param) =>
                    {
                        // If the fetch failed, Result rethrows the error inside this continuation,
                        // and the list is left unchanged.
                        var crashList = param.Result;
                        // A null result leaves the list as it was instead of clearing it.
                        if (crashList == null)
                        {
                            return;
                        }
                        // The continuation runs on a pool thread, so the bound collection is
                        // changed through the application dispatcher rather than from here.
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            // The list is cleared and filled again, so it ends up exactly matching
                            // the server result, in the server's order.
                            this.CrashList.Clear();
                            foreach (var crash in crashList)
                            {
                                this.CrashList.Add(crash);
                            }
                        }));
                    });
            });
        }

        /// <summary>
        /// Refresh particular storage file list
        /// </summary>
        /// <param name="storageType"></param>
        private void RefreshStorageList(ServerCommunicator.StorageType storageType)
        {
            // storageType is captured by the closures, so the continuation fills the list for the
            // type that was asked for, even if several refreshes are running at once.
            Task.Factory.StartNew(delegate()
            {
                this.serverCommunicator.GetStorageListAsync(storageType).
                        ContinueWith((param) =>
                        {
                            var storageList = param.Result;
                            if (storageList == null)
                            {
                                return;
                            }
                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                // Picks which bound collection receives the names. This happens on
                                // the UI thread inside the posted action.
                                ObservableCollection<string> targetList = null;
                                switch (storageType)
                                {
                                    case ServerCommunicator.StorageType.EEProm:
                                        targetList = this.EEPromList;
                                        break;
                                    case ServerCommunicator.StorageType.Firmware:
                                        targetList = this.FirmwareList;
                                        break;
                                    case ServerCommunicator.StorageType.Icon:
                                        targetList = this.IconList;
                                        break;
                                    case ServerCommunicator.StorageType.Preset:
                                        targetList = this.PresetList;
                                        break;
                                    case ServerCommunicator.StorageType.VoicePrompt:
                                        targetList = this.VoicePromptList;
                                        break;
                                    // WindowsInstaller or any other type lands here and throws
                                    // inside the dispatcher action. Installer refreshes must go
                                    // through RefreshWindowsInstallerList.
                                    default:
                                        throw new ArgumentException("Unkown storage type", "storageType");
                                }
                                targetList.Clear();
                                foreach (var name in storageList)
                                {
                                    targetList.Add(name);
                                }
                            }));
                        });
            });
        }

        /// <summary>
        /// Refresh windows installer list
        /// </summary>
        private void RefreshWindowsInstallerList()
        {
            // Same fetch, null check and dispatcher pattern as the storage lists, but it always
            // targets WindowsInstallerList.
            Task.Factory.StartNew(() =>
            {
                this.serverCommunicator.GetInstallerListAsync().
                    ContinueWith((param) =>
                    {
                        var storageList = param.Result;
                        if (storageList == null)
                        {
                            return;
                        }
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            var targetList = this.WindowsInstallerList;
                            targetList.Clear();
                            foreach (var name in storageList)
                            {
                                targetList.Add(name);
                            }
                        }));
                    });
            });
        }

        /// <summary>
        /// Upload a file
        /// </summary>
        /// <param name="filePath">local path to the file</param>
        /// <param name="storageType">type to upload it to</param>
        private void UploadFile(string filePath, ServerCommunicator.StorageType storageType)
        {
            // A null, empty or missing path is logged and nothing is sent. This also covers a
            // command parameter that was not a string.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                Logger.Error("Invalid filepath: '{0}'", filePath);
                return;
            }
            // Only the extension checks use the lower-cased copy, so "LOGO.PNG" passes the ".png"
            // test. The file itself is still read through filePath.
            string lowerCasePath = filePath.ToLowerInvariant();
            bool invalid = false;
            string reason = string.Empty;
            // Each case sets invalid and a reason. A type with no case here, such as
            // WindowsInstaller, stays valid with no reason.
            switch (storageType)
            {
                    case ServerCommunicator.StorageType.EEProm:
                    invalid = (Path.GetExtension(lowerCasePath) != ".eeprom" && Path.GetExtension(lowerCasePath) != ".binary");
                    if (invalid)
                    {
                        reason = "File extension must be '.eeprom' or '.binary'";
                    }
                    else
                    {
                        // A valid eeprom file is converted before upload, so filePath may now
                        // point to a new temp file rather than the user's file. Text that is not
                        // pairs of hex digits makes the upload invalid.
                        try
                        {
                            filePath = ConvertEEPromToBytes(filePath);
                        }
                        catch (Exception ex)
                        {
                            invalid = true;
                            reason = ex.Message;
                        }
                    }
                    break;
                case ServerCommunicator.StorageType.Firmware:
                    // Only the extension is checked for firmware and icons. Their contents are
                    // sent as they are, and no query string is added.
                    invalid = (Path.GetExtension(lowerCasePath) != ".vtbhex");
                    if (invalid)
                    {
                        reason = "File extension must be '.vtbhex'";
                    }
                    break;
                case ServerCommunicator.StorageType.Icon:
                    invalid = (Path.GetExtension(lowerCasePath) != ".png");
                    if (invalid)
                    {
                        reason = "File extension must be '.png'";
                    }
                    break;
                case ServerCommunicator.StorageType.Preset:
                    invalid = (Path.GetExtension(lowerCasePath) != ".preset");
                    if (invalid)
                    {
                        reason = "File extension must be '.preset'";
                    }
                    else
                    {
                        // The display name is checked only after the extension passes, so the log
                        // gives one reason at a time.
                        invalid = string.IsNullOrEmpty(this.PresetDisplayName);
                        if (invalid)
                        {
                            reason = "Display Name is empty";
                        }
                    }
                    break;
                case ServerCommunicator.StorageType.VoicePrompt:
                    invalid = (Path.GetExtension(lowerCasePath) != ".mem");
                    if (invalid)
                    {
                        reason = "File extension must be '.mem'";
                    }
                    else
                    {
                        invalid = string.IsNullOrEmpty(this.VoicePromptDisplayName);
                        if (invalid)
                        {
                            reason = "Display Name is empty";
                        }
                    }
                    break;
            }
            // An invalid upload is logged and dropped. No task is started and IsCurrentlyUploading
            // stays false.
            if (invalid)
            {
                Logger.Error("Invalid upload for file: '{0}' : {1}", filePath, reason);
                return;
            }

            // Stays empty for EEProm, firmware and icon uploads, so they send no query string.
            StringBuilder optionalArgs = new StringBuilder();
            switch (storageType)
            {
                case ServerCommunicator.StorageType.Preset:
                    // Example: "12, 34" splits into "12" and " 34"; Trim makes both parse. With
                    // display name "My Preset" this builds
                    // "?productID=12&productID=34&displayName=My%20Preset". "12,,34" also gives
                    // two IDs, because empty entries are removed.
                    var productIDStrings = this.PresetProductIDs.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    for (int productIDIndex = 0; productIDIndex < productIDStrings.Length; ++productIDIndex)
                    {
                        int productID;
                        // An entry of spaces only, such as the middle one in "12, ,34", survives
                        // RemoveEmptyEntries, trims to "", and fails here. Any such failure stops
                        // the whole upload.
                        if(!int.TryParse(productIDStrings[productIDIndex].Trim(), out productID))
                        {
                            Logger.Error("Make sure all Product IDs are valid numbers");
                            return;
                        }
                        // The first ID opens the query with '?', and later ones are joined with
                        // '&'.
                        optionalArgs.AppendFormat("{0}productID={1}", productIDIndex == 0 ? '?' : '&', productID);
                    }
                    // The display name is URL encoded; it opens the query when no ID was given.
                    optionalArgs.AppendFormat("{0}displayName={1}", optionalArgs.Length == 0 ? '?' : '&', Uri.EscapeDataString(this.PresetDisplayName));
                    break;
                case ServerCommunicator.StorageType.VoicePrompt:
                    // The voice prompt query is built the same way as the preset one. Example: "7"
                    // and "Hello" give "?productID=7&displayName=Hello".
                    var voicePromptProductIDStrings = this.VoicePromptProductIDs.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    for (int productIDIndex = 0; productIDIndex < voicePromptProductIDStrings.Length; ++productIDIndex)
                    {
                        int productID;
                        if (!int.TryParse(voicePromptProductIDStrings[productIDIndex].Trim(), out productID))
                        {
                            Logger.Error("Make sure all Product IDs are valid numbers");
                            return;
                        }
                        optionalArgs.AppendFormat("{0}productID={1}", productIDIndex == 0 ? '?' : '&', productID);
                    }
                    optionalArgs.AppendFormat("{0}displayName={1}", optionalArgs.Length == 0 ? '?' : '&', Uri.EscapeDataString(this.VoicePromptDisplayName));
                    break;
            }

            // filePath here may be the temp ".binary" file made by ConvertEEPromToBytes, not the
            // path the user picked.
            Task.Factory.StartNew(delegate()
            {
                // The flag is set inside the started task, before the put begins.
                this.IsCurrentlyUploading = true;
                this.serverCommunicator.PutFileAsync(filePath, storageType, optionalArgs.ToString()).
                     ContinueWith((param) =>
                     {
                         // The continuation runs whether the put succeeded or failed. It clears
                         // the flag and fetches the list again either way.
                         this.IsCurrentlyUploading = false;
                         RefreshStorageList(storageType);
                     });
                     
            });
        }

        /// <summary>
        /// Upload windows installer
        /// </summary>
        /// <param name="filePath">local path to the file</param>
        private void UploadInstaller(string filePath)
        {
            // Same path guard as UploadFile, because the command parameter may be null, empty or a
            // path that does not exist.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                Logger.Error("Invalid filepath: '{0}'", filePath);
                return;
            }

            // The match is against the whole path and is case sensitive. It needs at least two
            // underscores and a lower-case ".msi" ending. Example: "C:\Setups\Tool_x64_1.0.msi"
            // matches with groups "C:\Setups\Tool" and "1.0". The groups are not used after the
            // match.
            var expression = @"^(.+)_.+_(.+)\.msi$";
            var match = System.Text.RegularExpressions.Regex.Match(filePath, expression);
            if(!match.Success)
            {
                Logger.Error("Installer filepath must match regex pattern {0}", expression);
                return;
            }

            // Unlike UploadFile, no query string is built. The path alone is passed to
            // PutInstallerAsync.
            Task.Factory.StartNew(() =>
            {
                this.IsCurrentlyUploading = true;
                this.serverCommunicator.PutInstallerAsync(filePath).
                     ContinueWith((param) =>
                     {
                         this.IsCurrentlyUploading = false;
                         RefreshWindowsInstallerList();
                     });

            });
        }

        /// <summary>
        /// Convert a hex text eeprom file to a binary file
        /// </summary>
        /// <param name="eepromFile">path to the eeprom file</param>
        /// <returns>path to the binary file</returns>
        private static string ConvertEEPromToBytes(string eepromFile)
        {
            // A file that is already ".binary", in any case, is returned unchanged and no copy is
            // made.
            if(Path.GetExtension(eepromFile).ToLowerInvariant() == ".binary")
            {
                return eepromFile;
            }

            string newPath = Path.Combine(Path.GetTempPath(), string.Format("{0}.binary", Path.GetFileNameWithoutExtension(eepromFile)));
            byte[] bytes = File.ReadAllBytes(eepromFile);
            // White space, such as line breaks, is dropped, then each pair of characters is read as
            // one hex byte. For example, the text "0A1F" gives the bytes 0x0A and 0x1F. Any other
            // non-hex character makes Convert.ToByte throw. An odd digit count makes the last
            // Substring throw.
            string text = new string(Encoding.Default.GetString(bytes).Where(c => !char.IsWhiteSpace(c)).ToArray());
            // Integer division sizes the buffer. For example, 8 hex digits give 4 bytes.
            byte[] eepromBytes = new byte[text.Length / 2];
            for (int i = 0; i < text.Length; i += 2)
            {
                // The hex digits may be upper or lower case. The result is written to newPath,
                // which replaces filePath in UploadFile.
                eepromBytes[i / 2] = Convert.ToByte(text.Substring(i, 2), 16);
            }
            File.WriteAllBytes(newPath, eepromBytes);
            return newPath;
        }

        /// <summary>
        /// Delete a file
        /// </summary>
        /// <param name="file">name of the file</param>
        /// <param name="storageType">type to delete it from</param>
        private void DeleteFile(string file, ServerCommunicator.StorageType storageType)
        {
            // A null or empty name returns quietly, with no log entry, unlike the upload paths.
            if(string.IsNullOrEmpty(file))
            {
                return;
            }
            Task.Factory.StartNew(delegate()
            {
                // The list is fetched again once the delete completes, whether or not the delete
                // succeeded.
                this.serverCommunicator.DeleteFileAsync(file, storageType).
                    ContinueWith((param) =>
                    {
                        RefreshStorageList(storageType);
                    });
            });
        }

        /// <summary>
        /// Delete windows installer
        /// </summary>
        private void DeleteWindowsInstaller()
        {
            Task.Factory.StartNew(() =>
            {
                this.serverCommunicator.DeleteWindowsInstallerAsync().
                    ContinueWith((param) =>
                    {
                        RefreshWindowsInstallerList();
                    });
            });
        }

        /// <summary>
        /// Download a file
        /// </summary>
        /// <param name="file">name of the file</param>
        /// <param name="storageType">type of storage that the file is in</param>
        private void DownloadFile(string file, ServerCommunicator.StorageType storageType)
        {
            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            // The folder dialog runs on the calling UI thread before any server call, so
            // cancelling it costs no request.
            string localPath = string.Empty;
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The server-side name is reused as the local file name inside the chosen
                    // folder.
                    localPath = Path.Combine(dialog.SelectedPath, file);
                }
                else
                {
                    return;
                }
            }

            // The fetch and the disk write both happen off the UI thread. No list is refreshed
            // afterwards, because a download changes nothing on the server.
            Task.Factory.StartNew(delegate()
            {
                this.serverCommunicator.GetFileAsync(file, storageType).
                    ContinueWith((param) =>
                    {
                        // Result rethrows a failed request here on the pool thread. A null result
                        // leaves an existing file as it is.
                        byte[] fileData = param.Result;
                        if (fileData == null)
                        {
                            return;
                        }

                        // Any existing file at the target path is deleted and then created again,
                        // so the result holds only the downloaded bytes.
                        if (File.Exists(localPath))
                        {
                            File.Delete(localPath);
                        }

                        // Errors from the disk write, such as a locked file, surface inside this
                        // continuation and do not reach the UI.
                        using (FileStream fs = File.Create(localPath))
                        {
                            fs.Write(fileData, 0, fileData.Length);
                        }
                    });
            });
        }

        /// <summary>
        /// Download windows installer
        /// </summary>
        /// <param name="file">name of the file</param>
        private void DownloadWindowsInstaller(string file)
        {
            // The name from the command parameter is only used as the local file name. The server
            // returns the latest installer whatever name was picked. An empty name is ignored.
            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            string localPath = string.Empty;
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    localPath = Path.Combine(dialog.SelectedPath, file);
                }
                else
                {
                    return;
                }
            }

            Task.Factory.StartNew(delegate ()
            {
                // The selected name plays no part in the request. The latest installer is written
                // under whatever name was passed in.
                this.serverCommunicator.GetLatestWindowsInstallerAsync().
                    ContinueWith((param) =>
                    {
                        // As in DownloadFile, a failed request rethrows here, and a null result
                        // leaves any existing local file unchanged.
                        byte[] fileData = param.Result;
                        if (fileData == null)
                        {
                            return;
                        }

                        if (File.Exists(localPath))
                        {
                            File.Delete(localPath);
                        }

                        using (FileStream fs = File.Create(localPath))
                        {
                            fs.Write(fileData, 0, fileData.Length);
                        }
                    });
            });
        }

        /// <summary>
        /// Set once in the constructor and used by every server call in this class.
        /// </summary>
        private ServerCommunicator serverCommunicator;
        
        /// <summary>
        /// Backing field for IsCurrentlyUploading, written from pool threads by the upload tasks.
        /// </summary>
        private bool isCurrentlyUploading;
        private string eepromToUpload;
        private string firmwareToUpload;
        private string iconToUpload;
        private string presetToUpload;
        /// <summary>
        /// Raw comma-separated text. It is only split and parsed when a preset upload starts.
        /// </summary>
        private string presetProductIDs;
        private string presetDisplayName;
        private string voicePromptToUpload;
        private string voicePromptProductIDs;
        private string voicePromptDisplayName;
        private string windowsInstallerToUpload;
        private Crash selectedCrash;
    }
}
