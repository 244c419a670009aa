/*
 * Drives the firmware tab: it picks a firmware file, sends it to the device over the serial
 * service and shows progress and status in the UI. The file comes from one of two places. In
 * manual mode the user browses for one. In online mode a manifest is fetched and the chosen entry
 * is downloaded. Either way the path ends up in NewFirmwarePath, whose setter parses a three-part
 * version from the file name. StartUpgradeCoreAsync then hands the path and version bytes to the
 * serial service. From then on, service events marshalled to the UI thread advance the state until
 * a terminal state clears IsUpgradeInProgress. Many texts remember the localization key or the
 * old-language text they came from, so a language switch can relabel only the texts the user has
 * not changed.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Services;
using Microsoft.Win32;

namespace TELROTIA.ViewModels
{
    /// <summary>
    /// ViewModel for firmware upgrade and calibration tab
    /// Contains data and commands for firmware upgrade and calibration UI
    /// </summary>
    public class FirmwareViewModel : ObservableObject
    {
        /// <summary>
        /// Does the upgrade itself and is also the source of connection, device-info and
        /// upgrade-progress events. Those events can arrive off the UI thread, so every handler
        /// marshals through the dispatcher.
        /// </summary>
        private readonly ISerialService _serialService;
        /// <summary>
        /// Fetches the manifest and downloads packages. Its static CompareVersion orders two
        /// version strings and is used for both the status text and the downgrade warning.
        /// </summary>
        private readonly OnlineFirmwareService _onlineService;
        /// <summary>
        /// Replaced with a fresh instance on every progress step rather than changed in place, so
        /// each step raises a single UpgradeSession change.
        /// </summary>
        private FirmwareUpgradeSession _upgradeSession = new FirmwareUpgradeSession();
        /// <summary>
        /// Starts equal to _unknownText, which lets OnLanguageChanged recognise a version that was
        /// never read and relabel it.
        /// </summary>
        private string _currentFirmwareVersion = Loc.T("Unknown");
        /// <summary>
        /// Empty means no file is chosen. Every assignment through the property re-runs
        /// UpdateFirmwareFileInfo, which refreshes the size and version fields.
        /// </summary>
        private string _newFirmwarePath = string.Empty;
        private int _progressPercent;
        private string _statusMessage = Loc.T("StatusReady");
        private string _readyText = Loc.T("StatusReady");  // source text that mirrors the Ready status; used so a
                                                            // language switch relabels only the unmodified status
        private string _readingText = Loc.T("Fw_ReadingVersion"); // source text that mirrors the "Reading version"
                                                                   // status, relabeled together on a language switch
        private bool _isUpgradeInProgress;
        /// <summary>
        /// Zero disables StartUpgrade. It is also reset to zero when the path no longer points to
        /// an existing file.
        /// </summary>
        private long _firmwareFileSize;
        private string _newFirmwareVersion = string.Empty;
        /// <summary>
        /// Three bytes parsed from the firmware file name by ParseVersionFromFileName. Null means
        /// the name did not parse, which disables both the manual and the online upgrade. The array
        /// is passed as is to StartFirmwareUpgradeAsync.
        /// </summary>
        private byte[] _newFirmwareVersionBytes;

        /// <summary>
        /// Online upgrade feature toggle.
        /// </summary>
        private const bool OnlineUpgradeFeatureEnabled = true;

        // ---- Online upgrade state ----
        private string _onlineLatestVersion = Loc.T("Fw_OnlineNone");
        private string _onlineLatestDate = string.Empty;
        private string _onlineNotes = string.Empty;
        private string _onlineStatusText = Loc.T("Fw_OnlineIdle");
        /// <summary>
        /// Null until a check succeeds, and set back to null when a check fails. OnlineTarget falls
        /// back to its Latest entry, so while this is null there is no online target and online
        /// upgrade stays disabled.
        /// </summary>
        private FirmwareManifest _onlineManifest;
        /// <summary>
        /// MinValue means the first silent check is never throttled by the ten-minute rule.
        /// </summary>
        private DateTime _lastOnlineCheck = DateTime.MinValue;
        private bool _isCheckingOnline;
        private bool _isDownloadingOnline;
        /// <summary>
        /// Kept as a fraction from 0 to 1, while the download reports 0 to 100. The progress
        /// callback divides by 100, so 42 becomes 0.42.
        /// </summary>
        private double _onlinePercent;
        private FirmwareManifestEntry _selectedHistoryEntry;

        /// <summary>
        /// Defaults to false, so the tab opens in online mode.
        /// </summary>
        private bool _isManualUpgradeMode;
        private string _noneText = Loc.T("Fw_OnlineNone");
        /// <summary>
        /// This mirrors the "Unknown" device version, so OnLanguageChanged relabels it only while
        /// no version has been read.
        /// </summary>
        private string _unknownText = Loc.T("Unknown");
        /// <summary>
        /// Key and arguments of the last online status. OnLanguageChanged replays them through
        /// Loc.T so the status line follows a language switch while keeping its values.
        /// </summary>
        private string _onlineStatusKey = "Fw_OnlineIdle";
        private object[] _onlineStatusArgs;

        /// <summary>
        /// Upgrade session (from Models namespace)
        /// </summary>
        public FirmwareUpgradeSession UpgradeSession
        {
            get => _upgradeSession;
            set => SetProperty(ref _upgradeSession, value);
        }

        /// <summary>
        /// Current device firmware version
        /// </summary>
        public string CurrentFirmwareVersion
        {
            get => _currentFirmwareVersion;
            set
            {
                // The block runs only when SetProperty reports true. IsCustomDevice is derived
                // from this field, and several CanExecute checks depend on it, so both are
                // refreshed here.
                if (SetProperty(ref _currentFirmwareVersion, value))
                {
                    OnPropertyChanged(nameof(IsCustomDevice));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Custom-build detection. The X version of a unit's firmware version
        /// (x.y.X) is the build identity: the official release reports X = 1,
        /// while a self-compiled, in-house or debug build carries any other value.
        /// </summary>
        public bool IsCustomDevice
        {
            get
            {
                // Before a version has been read the field holds the localized "Unknown", and that
                // is treated as not custom. Comparing against the current-language text is why
                // OnLanguageChanged re-raises this property.
                string trimmed = _currentFirmwareVersion?.Trim() ?? string.Empty;
                if (trimmed.Length == 0 || trimmed == Loc.T("Unknown"))
                {
                    return false; // not read yet - offer the online path normally
                }
                // Strips any run of leading V or v and then splits on dots. For "V1.4.1" the parts
                // are "1","4","1", the third part is "1" and the result is false. For "V1.4.7" the
                // result is true.
                string[] parts = trimmed.TrimStart('V', 'v').Split('.');
                if (parts.Length != 3)
                {
                    return false; // unknown format - don't lock the UI
                }
                // A true result disables the online check and the online upgrade. Manual upgrade
                // is still possible.
                return parts[2].Trim() != "1";
            }
        }

        /// <summary>
        /// True when a manual firmware file has been chosen.
        /// </summary>
        public bool HasFirmwarePath => !string.IsNullOrWhiteSpace(_newFirmwarePath);

        /// <summary>
        /// True = manual-only upgrade mode (the classic X-file path with the Browse button).
        /// False = online upgrade mode (the online manifest/download path).
        /// </summary>
        public bool IsManualUpgradeMode
        {
            get => _isManualUpgradeMode;
            set
            {
                if (SetProperty(ref _isManualUpgradeMode, value))
                {
                    OnPropertyChanged(nameof(IsOnlineUpgradeMode));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Has no field of its own. Its change event is raised from the IsManualUpgradeMode setter.
        /// </summary>
        public bool IsOnlineUpgradeMode => !_isManualUpgradeMode;

        /// <summary>
        /// Path of the new firmware file
        /// </summary>
        public string NewFirmwarePath
        {
            get => _newFirmwarePath;
            set
            {
                if (SetProperty(ref _newFirmwarePath, value))
                {
                    // The file information is refreshed before HasFirmwarePath is raised and
                    // commands are requeried. This way CanExecuteStartUpgrade already sees the new
                    // size and version bytes.
                    UpdateFirmwareFileInfo();
                    OnPropertyChanged(nameof(HasFirmwarePath));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Upgrade progress percentage
        /// </summary>
        public int ProgressPercent
        {
            get => _progressPercent;
            set
            {
                if (SetProperty(ref _progressPercent, value))
                {
                    // ProgressPercentText is computed from this field, so it needs its own change
                    // notice.
                    OnPropertyChanged(nameof(ProgressPercentText));
                }
            }
        }

        /// <summary>
        /// Progress percentage text
        /// </summary>
        public string ProgressPercentText => $"{_progressPercent}%";

        /// <summary>
        /// Whether upgrade is in progress
        /// </summary>
        public bool IsUpgradeInProgress
        {
            get => _isUpgradeInProgress;
            set
            {
                if (SetProperty(ref _isUpgradeInProgress, value))
                {
                    // Most CanExecute methods check this flag, so a change must requery every
                    // command at once.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Status message
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Version information of the new firmware
        /// </summary>
        public string NewFirmwareVersion
        {
            get => _newFirmwareVersion;
            set => SetProperty(ref _newFirmwareVersion, value);
        }

        /// <summary>
        /// New firmware file size (bytes)
        /// </summary>
        public long FirmwareFileSize
        {
            get => _firmwareFileSize;
            set => SetProperty(ref _firmwareFileSize, value);
        }

        /// <summary>
        /// Connection status
        /// </summary>
        public bool IsConnected => _serialService.IsConnected;

        // ---- Online upgrade properties ----

        /// <summary>Version string of the latest version (e.g. "V1.0.0"); None when unavailable.</summary>
        public string OnlineLatestVersion
        {
            get => _onlineLatestVersion;
            set => SetProperty(ref _onlineLatestVersion, value);
        }

        /// <summary>Release date of the latest version.</summary>
        public string OnlineLatestDate
        {
            get => _onlineLatestDate;
            set => SetProperty(ref _onlineLatestDate, value);
        }

        /// <summary>Release notes of the latest version.</summary>
        public string OnlineNotes
        {
            get => _onlineNotes;
            set => SetProperty(ref _onlineNotes, value);
        }

        /// <summary>Online upgrade status text.</summary>
        public string OnlineStatusText
        {
            get => _onlineStatusText;
            set => SetProperty(ref _onlineStatusText, value);
        }

        /// <summary>Online download percentage 0..1.</summary>
        public double OnlinePercent
        {
            get => _onlinePercent;
            set => SetProperty(ref _onlinePercent, value);
        }

        /// <summary>Whether the manifest is being checked.</summary>
        public bool IsCheckingOnline
        {
            get => _isCheckingOnline;
            set
            {
                if (SetProperty(ref _isCheckingOnline, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>Whether the firmware package is being downloaded.</summary>
        public bool IsDownloadingOnline
        {
            get => _isDownloadingOnline;
            set
            {
                if (SetProperty(ref _isDownloadingOnline, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Historical versions (incl. latest first), shown in the UI Grid for the user to pick
        /// which version to download and upgrade to.
        /// </summary>
        public ObservableCollection<FirmwareManifestEntry> HistoryEntries { get; } =
            new ObservableCollection<FirmwareManifestEntry>();

        /// <summary>The version the user selected in the history Grid (null = use the latest version).</summary>
        public FirmwareManifestEntry SelectedHistoryEntry
        {
            get => _selectedHistoryEntry;
            set
            {
                if (SetProperty(ref _selectedHistoryEntry, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// The version to upgrade to: the one the user selected in the history Grid, or, when none is
        /// selected, the latest online version.
        /// </summary>
        private FirmwareManifestEntry OnlineTarget => _selectedHistoryEntry ?? _onlineManifest?.Latest;

        #region Command Properties

        /// <summary>
        /// Browse firmware command
        /// </summary>
        public ICommand BrowseFirmwareCommand { get; }

        /// <summary>
        /// Start upgrade command
        /// </summary>
        public ICommand StartUpgradeCommand { get; }

        /// <summary>
        /// Cancel upgrade command
        /// </summary>
        public ICommand CancelUpgradeCommand { get; }

        /// <summary>
        /// Read current firmware version command
        /// </summary>
        public ICommand ReadCurrentVersionCommand { get; }

        /// <summary>
        /// Check for the latest online version (online upgrade).
        /// </summary>
        public ICommand CheckOnlineUpdateCommand { get; }

        /// <summary>
        /// Online upgrade: download latest firmware + feed it into the existing upgrade flow.
        /// </summary>
        public ICommand OnlineUpgradeCommand { get; }

        /// <summary>
        /// Switch between manual-only upgrade and online upgrade
        /// </summary>
        public ICommand SwitchUpgradeModeCommand { get; }

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public FirmwareViewModel(ISerialService serialService, OnlineFirmwareService onlineService)
        {
            // Both services are required, because the constructor subscribes to the serial service
            // and the commands call both.
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
            _onlineService = onlineService ?? throw new ArgumentNullException(nameof(onlineService));

            // Initialize commands
            BrowseFirmwareCommand = new RelayCommand(ExecuteBrowseFirmware, CanExecuteBrowseFirmware);
            StartUpgradeCommand = new RelayCommand(ExecuteStartUpgrade, CanExecuteStartUpgrade);
            CancelUpgradeCommand = new RelayCommand(ExecuteCancelUpgrade, CanExecuteCancelUpgrade);
            ReadCurrentVersionCommand = new RelayCommand(ExecuteReadCurrentVersion, CanExecuteReadVersion);
            CheckOnlineUpdateCommand = new RelayCommand(ExecuteCheckOnlineUpdate, CanExecuteCheckOnlineUpdate);
            OnlineUpgradeCommand = new RelayCommand(ExecuteOnlineUpgrade, CanExecuteOnlineUpgrade);
            SwitchUpgradeModeCommand = new RelayCommand(ExecuteSwitchUpgradeMode, CanExecuteSwitchUpgradeMode);
            // The language event triggers OnLanguageChanged, which relabels texts the user has not
            // changed.
            Loc.LanguageChanged += OnLanguageChanged;

            // Subscribe to service events
            _serialService.ConnectionStateChanged += OnConnectionStateChanged;
            _serialService.DeviceInfoUpdated += OnDeviceInfoUpdated;
            _serialService.FirmwareUpgradeProgress += OnFirmwareUpgradeProgress;
        }

        /// <summary>
        /// Every relabel here follows one pattern. The current value is compared with the
        /// remembered old-language text, it is replaced only when the two match, and then the new
        /// text is remembered. For example, "Ready" becomes the new language's ready text, while
        /// "File loaded" stays as it is because it never matched.
        /// </summary>
        private void OnLanguageChanged()
        {
            string newReady = Loc.T("StatusReady");
            if (StatusMessage == _readyText)   // only while the status line is still the untouched default
            {
                StatusMessage = newReady;
            }
            _readyText = newReady;

            string newReading = Loc.T("Fw_ReadingVersion");
            // Covers a language switch made while a version read is pending. OnDeviceInfoUpdated
            // later compares against the updated _readingText and still recognises the status.
            if (StatusMessage == _readingText)
            {
                StatusMessage = newReading;
            }
            _readingText = newReading;

            if (_onlineStatusKey != null)
            {
                // Rebuilt from the stored key, so the online status text is always current,
                // including any formatted arguments.
                OnlineStatusText = _onlineStatusArgs != null && _onlineStatusArgs.Length > 0
                    ? Loc.T(_onlineStatusKey, _onlineStatusArgs)
                    : Loc.T(_onlineStatusKey);
            }

            string newNone = Loc.T("Fw_OnlineNone");
            if (OnlineLatestVersion == _noneText)
            {
                OnlineLatestVersion = newNone;
            }
            _noneText = newNone;

            string newUnknown = Loc.T("Unknown");
            // The field is compared rather than the property, but the replacement goes through the
            // property. That raises IsCustomDevice and requeries commands.
            if (_currentFirmwareVersion == _unknownText)
            {
                CurrentFirmwareVersion = newUnknown;
            }
            _unknownText = newUnknown;

            if (_onlineManifest?.Latest != null)
            {
                // The notes are picked again because GetEffectiveNotes chooses its text according
                // to Loc.IsWestern.
                OnlineNotes = _onlineManifest.Latest.GetEffectiveNotes(Loc.IsWestern) ?? string.Empty;
            }

            OnPropertyChanged(nameof(ProgressPercentText));
            OnPropertyChanged(nameof(IsCustomDevice));   // "Unknown" is not a custom device, whatever the language
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Sets the online status text from a localization key and remembers the key and
        /// arguments so the text can be translated again on a language switch.
        /// </summary>
        private void SetOnlineStatus(string key, params object[] args)
        {
            // The key and arguments are stored before the text is set, so a later language switch
            // rebuilds exactly this message.
            _onlineStatusKey = key;
            _onlineStatusArgs = args;
            // When no arguments are given, params supplies an empty array. That selects the plain
            // overload, and the formatting overload is used only when there are values to insert.
            OnlineStatusText = args.Length > 0 ? Loc.T(key, args) : Loc.T(key);
        }

        #region Online upgrade

        /// <summary>
        /// Custom units never get an online check. Checks also never overlap with another check, a
        /// download or a running upgrade.
        /// </summary>
        private bool CanExecuteCheckOnlineUpdate(object parameter) =>
            !IsCustomDevice && !_isCheckingOnline && !_isDownloadingOnline && !_isUpgradeInProgress;

        private void ExecuteSwitchUpgradeMode(object parameter)
        {
            // Clearing the path sends "" through the NewFirmwarePath setter. File.Exists fails, so
            // the size, version text and version bytes are reset and Start is disabled until a
            // file is chosen in the new mode.
            IsManualUpgradeMode = !IsManualUpgradeMode;
            NewFirmwarePath = string.Empty;
        }

        private bool CanExecuteSwitchUpgradeMode(object parameter) => !_isUpgradeInProgress;

        private bool CanExecuteBrowseFirmware(object parameter) => !_isUpgradeInProgress;

        /// <summary>
        /// A command handler must return void. CheckOnlineUpdateAsync handles its own errors, so
        /// nothing escapes this async void method.
        /// </summary>
        private async void ExecuteCheckOnlineUpdate(object parameter)
        {
            await CheckOnlineUpdateAsync(silent: false);
        }

        /// <summary>
        /// Check for the latest online version. silent=true skips the checking status and error
        /// pop-ups and does not repeat a check made within the last 10 minutes. silent=false means
        /// an explicit click: a network failure pops up an error.
        /// </summary>
        public async Task CheckOnlineUpdateAsync(bool silent)
        {
            // Returns before the busy flag is set, so a custom unit sees no status change at all.
            if (IsCustomDevice)
            {
                // No firmware is ever promoted to a custom unit - never hit the network for nothing,
                // and leave online mode untouched (a custom unit never wanted it).
                return;
            }
            // Guards against re-entry for callers that do not go through CanExecute, such as
            // silent checks started elsewhere.
            if (_isCheckingOnline || _isDownloadingOnline || _isUpgradeInProgress) return;
            // Only silent checks are throttled. A silent check five minutes after the last
            // completed request is skipped, and one eleven minutes after it runs. An explicit
            // click always runs.
            if (silent && DateTime.Now - _lastOnlineCheck < TimeSpan.FromMinutes(10))
            {
                return; // throttle: do not request repeatedly within 10 minutes
            }

            // The setter requeries commands, so the check and upgrade buttons are disabled while
            // the request is running. The finally block always clears the flag.
            IsCheckingOnline = true;
            if (!silent)
            {
                SetOnlineStatus("Fw_OnlineChecking");
            }
            try
            {
                FirmwareManifest manifest = await _onlineService.GetManifestAsync();
                // The time is stamped only after the request returns, null result included. A
                // request that throws does not start the throttle window.
                _lastOnlineCheck = DateTime.Now;
                // A null manifest is thrown so that it goes through the same cleanup and
                // server-error status as a network failure.
                if (manifest == null) throw new InvalidOperationException("manifest is null");

                _onlineManifest = manifest;
                HistoryEntries.Clear();
                foreach (FirmwareManifestEntry entry in manifest.History) HistoryEntries.Add(entry);
                // Clearing the selection makes OnlineTarget fall back to Latest after every
                // successful check.
                SelectedHistoryEntry = null; // default to the latest version

                FirmwareManifestEntry latest = manifest.Latest;
                if (latest == null)
                {
                    // This text matches _noneText, so OnLanguageChanged keeps relabelling it.
                    OnlineLatestVersion = Loc.T("Fw_OnlineNone");
                    OnlineLatestDate = string.Empty;
                    OnlineNotes = string.Empty;
                    SetOnlineStatus("Fw_OnlineNone");
                    return;
                }

                // The manifest version carries no prefix, so "V" is added for display. The raw
                // value is still what is passed to CompareVersion.
                OnlineLatestVersion = "V" + latest.Version;
                OnlineLatestDate = latest.EffectiveDate ?? string.Empty;
                OnlineNotes = latest.GetEffectiveNotes(Loc.IsWestern) ?? string.Empty;

                // With no device version there is nothing to compare against. The status just
                // reports what is available online.
                if (_currentFirmwareVersion == Loc.T("Unknown") || string.IsNullOrWhiteSpace(_currentFirmwareVersion))
                {
                    SetOnlineStatus("Fw_OnlineNoDeviceVersion", latest.Version);
                    return;
                }

                // A positive result means the online version is newer, zero means equal and a
                // negative result means the device is newer. Each result has its own status key.
                int cmp = OnlineFirmwareService.CompareVersion(latest.Version, _currentFirmwareVersion);
                if (cmp > 0)
                {
                    SetOnlineStatus("Fw_OnlineNewFound", _currentFirmwareVersion, "V" + latest.Version);
                }
                else if (cmp == 0)
                {
                    SetOnlineStatus("Fw_OnlineUpToDate", _currentFirmwareVersion);
                }
                else
                {
                    SetOnlineStatus("Fw_OnlineDeviceNewer", _currentFirmwareVersion, "V" + latest.Version);
                }
            }
            catch
            {
                // On failure drop the cached manifest and the history list.
                _onlineManifest = null;
                // Clearing the history together with the manifest leaves OnlineTarget null, which
                // disables online upgrade until a check succeeds.
                HistoryEntries.Clear();
                SelectedHistoryEntry = null;
                SetOnlineStatus("Fw_OnlineServerError");
                // Silent checks record the error only in the status line. An explicit click also
                // shows a dialog.
                if (!silent)
                {
                    LocalizedMessageBox.Show(Loc.T("Fw_OnlineServerErrorBody"), Loc.T("Error"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                IsCheckingOnline = false;
                // Also picks up the new OnlineTarget. The history and selection changes above
                // affect CanExecuteOnlineUpgrade.
                CommandManager.InvalidateRequerySuggested();
            }

        }

        /// <summary>
        /// Requires a connected, non-custom unit that is not busy and a target taken from a
        /// successful manifest check.
        /// </summary>
        private bool CanExecuteOnlineUpgrade(object parameter) =>
            !IsCustomDevice &&
            _serialService.IsConnected && !_isUpgradeInProgress && !_isCheckingOnline && !_isDownloadingOnline &&
            OnlineTarget != null;

        private async void ExecuteOnlineUpgrade(object parameter)
        {
            FirmwareManifestEntry target = OnlineTarget;
            // Checked again because the state can change between the CanExecute query and the
            // execution.
            if (target == null || !_serialService.IsConnected) return;

            try
            {
                // Upgrading to an older version is possible (downgrade); warn the user with a distinct
                // message before downloading/flashing so an intentional rollback is not mistaken for the
                // latest update.
                bool isDowngrade = OnlineFirmwareService.CompareVersion(target.Version, _currentFirmwareVersion) < 0;
                string confirmBody = Loc.T("Fw_OnlineConfirmBody",
                    _currentFirmwareVersion, "V" + target.Version, target.Size);
                if (isDowngrade)
                {
                    confirmBody += "\n\n" + Loc.T("Fw_OnlineRollbackHint");
                }
                if (LocalizedMessageBox.Show(confirmBody,
                    Loc.T("Fw_OnlineConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    // Returns when the dialog result is anything other than Yes. Nothing has been
                    // downloaded or changed yet.
                    return;
                }

                // The setter requeries, so Start, Check and online upgrade stay disabled while the
                // download runs.
                IsDownloadingOnline = true;
                OnlinePercent = 0;
                SetOnlineStatus("Fw_OnlineDownloading");

                // Progress<T> posts its callback to the context captured at construction, which is
                // the UI thread here. That makes it safe to set the bound property from download
                // callbacks.
                IProgress<double> progress = new Progress<double>(v => OnlinePercent = v / 100.0);
                // Task.Run starts the download off the UI thread and unwraps the inner task, so
                // the awaited result is the local file path.
                string localPath = await Task.Run(() => _onlineService.DownloadAsync(target, progress,
                    _onlineManifest?.SourceEndpoint));

                // Feed the downloaded file into the existing manual upgrade flow.
                NewFirmwarePath = localPath;
                if (_newFirmwareVersionBytes == null)
                {
                    throw new InvalidOperationException(Loc.T("Fw_InvalidVersionFileStatus"));
                }
                // The download flag is cleared before the upgrade starts, and
                // StartUpgradeCoreAsync then sets IsUpgradeInProgress to keep the commands locked.
                IsDownloadingOnline = false;
                SetOnlineStatus("Fw_OnlineDownloaded", Path.GetFileName(localPath));

                // Any exception from starting the upgrade also lands in the catch below and is
                // reported with the download-failed text.
                await StartUpgradeCoreAsync();
            }
            catch (Exception ex)
            {
                // Resets the download state, shows the exception message in the status and in a
                // dialog, and requeries so the buttons come back.
                IsDownloadingOnline = false;
                OnlinePercent = 0;
                SetOnlineStatus("Fw_OnlineDownloadFailed", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Fw_OnlineDownloadFailed", ex.Message), Loc.T("Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Connection status changed
        /// </summary>
        private void OnConnectionStateChanged(object sender, bool connected)
        {
            // Invoke blocks the calling thread until the UI update has finished. The IsConnected
            // notice is raised because that property has no setter of its own.
            Application.Current.Dispatcher.Invoke(() =>
            {
                OnPropertyChanged(nameof(IsConnected));
                CommandManager.InvalidateRequerySuggested();

                // A lost connection while an upgrade is running is the only case that ends the
                // upgrade state from here. A disconnect while idle just refreshes bindings.
                if (!connected && _isUpgradeInProgress)
                {
                    // 升级过程中断开连接
                    IsUpgradeInProgress = false;
                    StatusMessage = Loc.T("Fw_ConnLostStatus");
                    LocalizedMessageBox.Show(Loc.T("Fw_ConnLostBody"),
                        Loc.T("Fw_UpgradeWarningTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        }

        /// <summary>
        /// Device basic information updated
        /// </summary>
        private void OnDeviceInfoUpdated(object sender, DeviceInfo deviceInfo)
        {
            // Invoke runs synchronously on the UI thread. An empty version in the event is
            // ignored, so a partial info update never wipes a known version.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Also reflects the firmware version in the UI after reading current firmware version
                if (!string.IsNullOrEmpty(deviceInfo.FirmwareVersion))
                {
                    CurrentFirmwareVersion = deviceInfo.FirmwareVersion;
                    // Puts back Ready only if the status still shows the reading text set by
                    // ExecuteReadCurrentVersion. Any other message is left alone.
                    if (StatusMessage == _readingText)
                    {
                        StatusMessage = _readyText;
                    }

                    // If the online check completed before this version arrived, re-run the
                    // comparison - otherwise the shown version stays stale ("no device version")
                    // until a manual re-check.
                    if (_onlineManifest?.Latest != null)
                    {
                        // Uses the cached manifest only and makes no network request.
                        RefreshOnlineCompare();
                    }
                }
            });
        }

        /// <summary>
        /// Re-evaluate the cached latest version against the current device version.
        /// </summary>
        private void RefreshOnlineCompare()
        {
            // Repeats the comparison done in CheckOnlineUpdateAsync, with the same status keys, so
            // both routes show the same text for the same versions.
            FirmwareManifestEntry latest = _onlineManifest?.Latest;
            if (latest == null) return;

            if (CurrentFirmwareVersion == Loc.T("Unknown") || string.IsNullOrWhiteSpace(CurrentFirmwareVersion))
            {
                SetOnlineStatus("Fw_OnlineNoDeviceVersion", latest.Version);
                return;
            }

            int cmp = OnlineFirmwareService.CompareVersion(latest.Version, CurrentFirmwareVersion);
            if (cmp > 0)
            {
                SetOnlineStatus("Fw_OnlineNewFound", CurrentFirmwareVersion, "V" + latest.Version);
            }
            else if (cmp == 0)
            {
                SetOnlineStatus("Fw_OnlineUpToDate", CurrentFirmwareVersion);
            }
            else
            {
                SetOnlineStatus("Fw_OnlineDeviceNewer", CurrentFirmwareVersion, "V" + latest.Version);
            }
        }

        /// <summary>
        /// Firmware upgrade progress event
        /// </summary>
        private void OnFirmwareUpgradeProgress(object sender, FirmwareUpgradeEventArgs e)
        {
            // BeginInvoke queues the work without blocking the sender, which matters because some
            // states open modal dialogs. Events of equal priority are handled in the order they
            // were posted.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                switch (e.State)
                {
                    case FirmwareUpgradeState.ResetNotice:
                        // Shows the device's error flags and version as formatted arguments. This
                        // state does not change the upgrade flag.
                        StatusMessage = Loc.T("Fw_RequestReset", e.DeviceErrorFlags, e.DeviceVersion);
                        break;
                    case FirmwareUpgradeState.UpdateAccepted:
                        // Device acknowledged, beginning transfer
                        if (!string.IsNullOrEmpty(e.DeviceVersion))
                        {
                            // The device reports its own version when it accepts the update. That
                            // replaces whatever was read earlier and so affects IsCustomDevice.
                            CurrentFirmwareVersion = e.DeviceVersion;
                        }
                        // The total block count is known only from this point. The session
                        // restarts at block 0 with the path, size and versions current at this
                        // moment.
                        UpgradeSession = new FirmwareUpgradeSession
                        {
                            FirmwareFilePath = _newFirmwarePath,
                            FileSize = _firmwareFileSize,
                            TotalBlocks = e.TotalBlocks,
                            CurrentBlock = 0,
                            IsInProgress = true,
                            CurrentVersion = _currentFirmwareVersion,
                            NewVersion = _newFirmwareVersion
                        };
                        StatusMessage = Loc.T("Fw_RequestUpdate", e.RequestIndex);
                        break;
                    case FirmwareUpgradeState.BlockSent:
                        // The percentage comes from the service as is. The block counts below go
                        // into both the session and the status text.
                        ProgressPercent = e.ProgressPercent;
                        UpgradeSession = new FirmwareUpgradeSession
                        {
                            FirmwareFilePath = _newFirmwarePath,
                            FileSize = _firmwareFileSize,
                            TotalBlocks = e.TotalBlocks,
                            CurrentBlock = e.CurrentBlock,
                            IsInProgress = true,
                            CurrentVersion = _currentFirmwareVersion,
                            NewVersion = _newFirmwareVersion
                        };
                        StatusMessage = Loc.T("Fw_UpgradeProgress", e.CurrentBlock, e.TotalBlocks);
                        break;
                    case FirmwareUpgradeState.TransferComplete:
                        // Each terminal state below clears IsUpgradeInProgress before its dialog.
                        // The setter requeries, so the commands are already usable when the dialog
                        // closes.
                        IsUpgradeInProgress = false;
                        ProgressPercent = 100;
                        UpgradeSession = new FirmwareUpgradeSession
                        {
                            FirmwareFilePath = _newFirmwarePath,
                            FileSize = _firmwareFileSize,
                            TotalBlocks = e.TotalBlocks,
                            CurrentBlock = e.TotalBlocks,
                            IsInProgress = false,
                            CurrentVersion = _currentFirmwareVersion,
                            NewVersion = _newFirmwareVersion
                        };
                        StatusMessage = Loc.T("Fw_UpgradeDoneStatus");
                        LocalizedMessageBox.Show(Loc.T("Fw_UpgradeDoneBody"),
                            Loc.T("Fw_UpgradeCompleteTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    case FirmwareUpgradeState.AlreadyUpToDate:
                        IsUpgradeInProgress = false;
                        StatusMessage = Loc.T("Fw_SameVersionStatus");
                        LocalizedMessageBox.Show(Loc.T("Fw_SameVersionBody"),
                            Loc.T("Fw_SameVersionTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    case FirmwareUpgradeState.VersionIncompatible:
                        IsUpgradeInProgress = false;
                        StatusMessage = Loc.T("Fw_VersionMismatchStatus");
                        // Shows the version the device reported next to the version parsed from
                        // the file name.
                        LocalizedMessageBox.Show(Loc.T("Fw_VersionMismatchBody",
                            e.DeviceVersion, _newFirmwareVersion),
                            Loc.T("Fw_UpgradeFailedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    case FirmwareUpgradeState.Failed:
                        IsUpgradeInProgress = false;
                        StatusMessage = Loc.T("Fw_UpgradeErrorStatus");
                        LocalizedMessageBox.Show(Loc.T("Fw_UpgradeErrorBody"),
                            Loc.T("Fw_UpgradeErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }

                // Runs after every state, including states that do not change the upgrade flag,
                // because block and session changes can affect bound command states.
                CommandManager.InvalidateRequerySuggested();
            });
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Update firmware file information
        /// </summary>
        private void UpdateFirmwareFileInfo()
        {
            try
            {
                // A missing file, including an empty path, falls to the else branch and clears all
                // derived values. Start then stays disabled.
                if (File.Exists(_newFirmwarePath))
                {
                    FileInfo fileInfo = new FileInfo(_newFirmwarePath);
                    FirmwareFileSize = fileInfo.Length;
                    _newFirmwareVersionBytes = ParseVersionFromFileName(_newFirmwarePath);
                    // An example: a file named "fw_2.0.1.bin" gives bytes {2,0,1}, shown as
                    // "V2.0.1". A name that does not parse leaves the version text empty.
                    NewFirmwareVersion = _newFirmwareVersionBytes != null
                        ? $"V{_newFirmwareVersionBytes[0]}.{_newFirmwareVersionBytes[1]}.{_newFirmwareVersionBytes[2]}"
                        : string.Empty;
                    // The size is still recorded for an unparseable name. The status says the
                    // version is invalid, and the null bytes keep Start disabled.
                    StatusMessage = _newFirmwareVersionBytes != null
                        ? Loc.T("Fw_FileLoaded", fileInfo.Length)
                        : Loc.T("Fw_InvalidVersionFileStatus");
                }
                else
                {
                    FirmwareFileSize = 0;
                    NewFirmwareVersion = string.Empty;
                    _newFirmwareVersionBytes = null;
                }
            }
            catch (Exception ex)
            {
                // If reading the file fails, the version bytes are cleared so no upgrade can start
                // with the old values. The error text goes to the status.
                _newFirmwareVersionBytes = null;
                StatusMessage = Loc.T("Fw_ReadFileError", ex.Message);
            }
        }

        private static byte[] ParseVersionFromFileName(string path)
        {
            // Only the last extension is removed. "FW_V1.2.3.bin" becomes "FW_V1.2.3", while
            // "fw1.2.3" with no extension loses ".3" and later fails the three-part check.
            string name = Path.GetFileNameWithoutExtension(path);
            int start = 0;
            // Skips every leading non-digit, so a prefix such as "FW_V" is ignored. A name with no
            // digit at all returns null.
            while (start < name.Length && !char.IsDigit(name[start]))
            {
                start++;
            }
            if (start >= name.Length)
            {
                return null;
            }

            string[] parts = name.Substring(start).Split('.');
            if (parts.Length != 3)
            {
                return null;
            }

            byte[] version = new byte[3];
            for (int i = 0; i < 3; i++)
            {
                // Each part must parse as a byte (0 to 255). "1.2.300" and "1.2.3_beta" both
                // return null.
                if (!byte.TryParse(parts[i], out version[i]))
                {
                    return null;
                }
            }
            return version;
        }

        /// <summary>
        /// Read current firmware version
        /// </summary>
        private bool CanExecuteReadVersion(object parameter)
        {
            // Reading needs a connection and no running upgrade, because both use the same serial
            // service.
            return _serialService.IsConnected && !_isUpgradeInProgress;
        }

        /// <summary>
        /// Execute reading current firmware version
        /// </summary>
        private async void ExecuteReadCurrentVersion(object parameter)
        {
            try
            {
                // The reading text is set first. The version itself comes back through the
                // DeviceInfoUpdated event, which swaps this text for Ready, not through the
                // awaited call.
                StatusMessage = Loc.T("Fw_ReadingVersion");
                await _serialService.RequestBasicDataAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = Loc.T("Fw_ReadVersionErrorStatus", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Fw_ReadVersionErrorBody", ex.Message),
                    Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Execute browse firmware
        /// </summary>
        private void ExecuteBrowseFirmware(object parameter)
        {
            try
            {
                // The filter and title are localized when the dialog opens, so they follow the
                // current language.
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = Loc.T("Fw_FileFilter"),
                    Title = Loc.T("Fw_SelectFile")
                };

                // ShowDialog returns bool?, so comparing with true treats both cancel and null as
                // no choice. The path is then left unchanged.
                if (openFileDialog.ShowDialog() == true)
                {
                    NewFirmwarePath = openFileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = Loc.T("Fw_BrowseErrorStatus", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Fw_BrowseErrorBody", ex.Message),
                    Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Start upgrade command
        /// </summary>
        private bool CanExecuteStartUpgrade(object parameter)
        {
            // Checked on every requery. File.Exists catches a file deleted after it was chosen,
            // and the null-bytes check blocks file names that did not parse.
            return _serialService.IsConnected
                && !_isUpgradeInProgress
                && !_isDownloadingOnline
                && !string.IsNullOrEmpty(_newFirmwarePath)
                && File.Exists(_newFirmwarePath)
                && _firmwareFileSize > 0
                && _newFirmwareVersionBytes != null;
        }

        /// <summary>
        /// Execute start upgrade
        /// </summary>
        private async void ExecuteStartUpgrade(object parameter)
        {
            try
            {
                // Checked again because the command can run without going through CanExecute. This
                // gives a specific message rather than a failed start.
                if (_newFirmwareVersionBytes == null)
                {
                    LocalizedMessageBox.Show(Loc.T("Fw_InvalidVersionFileBody"),
                        Loc.T("Fw_UpgradeFailedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The confirmation shows the current device version, the file name and its size in
                // bytes.
                if (LocalizedMessageBox.Show(Loc.T("Fw_UpgradeConfirmBody",
                        _currentFirmwareVersion, Path.GetFileName(_newFirmwarePath), _firmwareFileSize),
                    Loc.T("Fw_UpgradeConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                // Shares the core with the online path. Exceptions from it reach the catch below,
                // which clears the upgrade flag and reports the error.
                await StartUpgradeCoreAsync();
            }
            catch (Exception ex)
            {
                IsUpgradeInProgress = false;
                StatusMessage = Loc.T("Fw_StartErrorStatus", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Fw_StartErrorBody", ex.Message),
                    Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Core upgrade start (shared by the manual and online download paths).
        /// </summary>
        private async Task StartUpgradeCoreAsync()
        {
            // The flag is set before any await so every command is locked at once and a second
            // start cannot overlap. The session has no block count yet; the UpdateAccepted event
            // fills it in.
            IsUpgradeInProgress = true;
            ProgressPercent = 0;
            UpgradeSession = new FirmwareUpgradeSession
            {
                FirmwareFilePath = _newFirmwarePath,
                FileSize = _firmwareFileSize,
                IsInProgress = true,
                CurrentVersion = _currentFirmwareVersion,
                NewVersion = _newFirmwareVersion
            };

            StatusMessage = Loc.T("Fw_EnteringBoot");
            // A false result is handled here. A true result only means the upgrade started: later
            // progress events decide success or failure and clear the flag.
            if (!await _serialService.StartFirmwareUpgradeAsync(_newFirmwarePath, _newFirmwareVersionBytes))
            {
                IsUpgradeInProgress = false;
                StatusMessage = Loc.T("Fw_StartFailedStatus");
                LocalizedMessageBox.Show(Loc.T("Fw_StartFailedBody"),
                    Loc.T("Fw_UpgradeErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Cancel upgrade command
        /// </summary>
        private bool CanExecuteCancelUpgrade(object parameter)
        {
            // Cancel is offered only while an upgrade is marked as running.
            return _isUpgradeInProgress;
        }

        /// <summary>
        /// Execute cancel upgrade
        /// </summary>
        private void ExecuteCancelUpgrade(object parameter)
        {
            try
            {
                MessageBoxResult result = LocalizedMessageBox.Show(Loc.T("Fw_CancelConfirmBody"),
                    Loc.T("Fw_CancelConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    // After asking the service to cancel, the UI state is reset here right away
                    // instead of waiting for a progress event.
                    _serialService.CancelFirmwareUpgrade();

                    IsUpgradeInProgress = false;
                    ProgressPercent = 0;
                    StatusMessage = Loc.T("Fw_Canceled");

                    CommandManager.InvalidateRequerySuggested();
                }
            }
            catch (Exception ex)
            {
                // A failure during cancellation leaves IsUpgradeInProgress as it was and only
                // reports the error.
                StatusMessage = Loc.T("Fw_CancelErrorStatus", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Fw_CancelErrorBody", ex.Message),
                    Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
