/*
 * Backs the backup (download) page. It reads a device's stored data files over the serial service,
 * turns the received text into normalized CSV and saves it as .xlsx files in a chosen folder.
 * ExecuteStartBackup runs one request per day. OnRawDataReceived appends incoming text on the UI
 * thread and updates progress, while the day loop waits for the data to go idle, sends STOP, and
 * writes the file. A second path handles numbered block frames: ProcessBackupFrame routes them,
 * ParseBackupFileData collects each file's blocks in memory, and SaveReceivedFile writes the file
 * out. _isBackupInProgress gates every handler, _previewTcs links the preview event to whichever
 * command is waiting for it, and the status key and arguments are stored so a language switch can
 * rebuild every visible text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Protocols;
using TELROTIA.Services;

namespace TELROTIA.ViewModels
{
    /// <summary>
    /// 下载页 ViewModel（备份模式）
    /// </summary>
    public class BackupViewModel : ObservableObject
    {
        private readonly ISerialService _serialService;
        /// <summary>
        /// Holds the run's start time and in-progress flag, which the elapsed and estimated time
        /// texts read. The start path fills it in, and every end path clears IsInProgress.
        /// </summary>
        private BackupSession _backupSession = new();
        private bool _isBackupInProgress;
        private double _progressPercent;
        private string _backupDirectory = string.Empty;
        private DateTime _startTime;
        private DateTime _endTime;
        /// <summary>
        /// Ticks once a second, but only to refresh the time texts. The IsBackupInProgress setter
        /// starts and stops it, so it runs only while a backup is active.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _elapsedTimer;
        private ObservableCollection<string> _backedUpFiles = new();
        private string _statusMessage = Loc.T("StatusReady");
        /// <summary>
        /// Key and arguments of the last SetStatus call, kept so OnLanguageChanged can translate
        /// the same message again. A null key means the status still holds the initial ready text.
        /// </summary>
        private string? _statusKey;
        private object[] _statusArgs = Array.Empty<object>();
        /// <summary>
        /// Collects the payload of the file currently arriving through the block-frame path. It
        /// stays null during enumeration or when that file's entry is not selected.
        /// </summary>
        private MemoryStream? _currentFileStream;
        private string _currentBackupFileName = string.Empty;
        private int _expectedFileSize;
        /// <summary>
        /// Byte-based progress uses three values: the sum of sizes of all selected files, the
        /// expected bytes of days already finished, and the expected bytes of the day in progress.
        /// When sizes are unknown they stay 0, and OnRawDataReceived falls back to a fixed per-day
        /// estimate.
        /// </summary>
        private long _sessionExpectedBytes;
        private long _finishedDayBytes;
        private long _currentDayExpectedBytes;
        private int _receivedFileBytes;
        private string _currentFileName = string.Empty;
        private bool _enumerateOnly;           // true = 仅枚举文件列表（预读），不执行完整下载
        /// <summary>
        /// Planned and completed day counts for the current run. They drive the per-day progress
        /// bands when byte sizes are unknown.
        /// </summary>
        private int _totalBackupDays;
        private int _finishedBackupDays;
        /// <summary>
        /// Number of distinct files begun since the last start status frame. It is the numerator of
        /// frame-path progress.
        /// </summary>
        private int _sessionFilesStarted;
        private int _totalReceivedRawLines;
        private int _totalBackupFiles;        // 根据协议，总文件数
        private int _currentBackupFileIndex = -1; // 根据协议，当前已开始接收的文件编号（从 0 开始）
        private int _lastReadCount = -1;        // 当前文件已处理到的块号（-1 表示尚未开始）
        #pragma warning disable CS0414
        private int _currentBackupBlockCount;   // 当前文件已处理块数（方便状态显示）
        #pragma warning restore CS0414
        /// <summary>
        /// The translated ready text last shown. A language switch compares against it to tell
        /// whether the status still shows the untouched ready message.
        /// </summary>
        private string _readyText = Loc.T("StatusReady");
        /// <summary>
        /// Freezes the elapsed time once a run has ended. It is null while a run is active or
        /// before any run.
        /// </summary>
        private DateTime? _backupEndedAt;
        /// <summary>
        /// When set, the next completion status frame is consumed once, the flag is cleared, and
        /// the run is not ended.
        /// </summary>
        private bool _suppressCompletionFrame;
        /// <summary>
        /// Time the last raw chunk arrived. The day loop uses it for its 2-second idle cutoff and
        /// to decide whether a second STOP is needed.
        /// </summary>
        private DateTime _lastDataTime;
        /// <summary>
        /// Non-null only while a file-list preview is awaited. OnBackupPreviewReceived completes
        /// it, and CanExecuteStartBackup keeps Start disabled meanwhile.
        /// </summary>
        private TaskCompletionSource<List<(string Name, long Size)>>? _previewTcs;
        /// <summary>
        /// Written by the Stop command and read by the day loop after each await, so it is
        /// volatile.
        /// </summary>
        private volatile bool _cancelBackupRequested;
        private bool _allSelected = true;
        /// <summary>
        /// Raw text of the day being received. It is cleared before each day's request and read
        /// whole when that day is written.
        /// </summary>
        private readonly StringBuilder _backupDataBuilder = new();
        private readonly List<(string Name, long Size)> _jsonProbeFiles = new();
        private bool _jsonProbing;
        /// <summary>
        /// Saved file name and valid row count for each saved day. The list text can then be
        /// rebuilt in the current language without parsing display strings.
        /// </summary>
        private readonly List<(string SaveName, int ValidRows)> _backedUpFileEntries = new();
        /// <summary>
        /// The DeviceFiles entry that the current block-frame file updates. It is found by file
        /// name, or created when no entry matches.
        /// </summary>
        private DeviceFileEntry? _currentFileEntry;

        /// <summary>
        /// Changing the value pushes it to every entry. Toggling single entries does not update
        /// this flag back.
        /// </summary>
        public bool AllSelected
        {
            get => _allSelected;
            set
            {
                if (SetProperty(ref _allSelected, value))
                {
                    foreach (var item in DeviceFiles)
                        item.IsSelected = value;
                }
            }
        }

        public BackupSession BackupSession
        {
            get => _backupSession;
            set => SetProperty(ref _backupSession, value);
        }

        public bool IsBackupInProgress
        {
            get => _isBackupInProgress;
            // The setter runs its side effects only on a real change. It starts or stops the timer
            // and re-queries all command states, because almost every CanExecute depends on the
            // in-progress flag.
            set
            {
                if (SetProperty(ref _isBackupInProgress, value))
                {
                    if (value) _elapsedTimer!.Start();
                    else _elapsedTimer!.Stop();
                    OnPropertyChanged(nameof(DownloadTimeText));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public double ProgressPercent
        {
            get => _progressPercent;
            set
            {
                // All four dependent texts are derived from the percentage, so each is renotified
                // whenever it changes.
                if (SetProperty(ref _progressPercent, value))
                {
                    OnPropertyChanged(nameof(ProgressText));
                    OnPropertyChanged(nameof(DownloadTimeText));
                    OnPropertyChanged(nameof(EstimatedTimeText));
                    OnPropertyChanged(nameof(BackupProgressLineText));
                }
            }
        }

        /// <summary>进度文字：100%以下显示1位小数，100%时显示整数</summary>
        public string ProgressText => ProgressPercent >= 100 ? $"{ProgressPercent:0}%" : $"{ProgressPercent:0.0}%";

        /// <summary>
        /// With a file list, the count is the number of selected entries. Without one, it is the
        /// number of days in the inclusive date range: 1st to 3rd gives 3, and an end before the
        /// start gives a negative span that is clamped to 0.
        /// </summary>
        public string DeviceFilesCountText
        {
            get
            {
                int count;
                if (DeviceFiles.Count > 0)
                {
                    count = DeviceFiles.Count(e => e.IsSelected);
                }
                else
                {
                    int days = (_endTime.Date - _startTime.Date).Days + 1;
                    count = Math.Max(0, days);
                }
                return $"{count} {Loc.T("FilesSuffix")}";
            }
        }

        public string BackedUpFilesCountText => $"{BackedUpFiles.Count} {Loc.T("FilesSuffix")}";

        public int TotalRows
        {
            get => _totalReceivedRawLines;
            private set { if (SetProperty(ref _totalReceivedRawLines, value)) OnPropertyChanged(nameof(TotalRowsText)); }
        }

        public string TotalRowsText => $"{TotalRows} {Loc.T("RowsSuffix")}";

        /// <summary>
        /// The end point is the recorded end time, or now while the session is running. Hours come
        /// from TotalHours, so they do not wrap at 24: 26 h 5 min shows as "26:05:00". A negative
        /// span is clamped to zero.
        /// </summary>
        public string DownloadTimeText
        {
            get
            {
                if (_backupSession.StartTime == default) return "--";
                DateTime? end = _backupEndedAt ?? (_backupSession.IsInProgress ? DateTime.Now : (DateTime?)null);
                if (end is null) return "--";
                var elapsed = end.Value - _backupSession.StartTime;
                if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
                return $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
            }
        }

        /// <summary>
        /// The estimate extrapolates linearly as remaining = elapsed × (100 − p) / p. For example,
        /// 2 minutes at 25% gives 2 × 75 / 25 = 6 minutes, "00:06:00". It is capped at 99 hours,
        /// shows a calculating text at 0%, and returns null when no run is active.
        /// </summary>
        public string? EstimatedTimeText
        {
            get
            {
                if (!_backupSession.IsInProgress 
                    || _backupSession.StartTime == default 
                    || _backupEndedAt.HasValue) return null;

                if (ProgressPercent <= 0) return Loc.T("EstimatedTimeCalculating");

                var elapsed = DateTime.Now - _backupSession.StartTime;
                var est = elapsed * (100 - ProgressPercent) / ProgressPercent;
                if (est < TimeSpan.Zero) est = TimeSpan.Zero;
                if (est > TimeSpan.FromHours(99)) est = TimeSpan.FromHours(99);
                return $"{(int)est.TotalHours:00}:{est.Minutes:00}:{est.Seconds:00}";
            }
        }

        public string BackupProgressLineText
        {
            get
            {
                // An empty current name shows as "--". The total reuses DeviceFilesCountText, so
                // it follows either the selection count or the day count.
                var currentFile = string.IsNullOrEmpty(CurrentFileName) ? "--" : CurrentFileName;
                var totalFiles = DeviceFilesCountText;
                return $"{Loc.T("CurrentFile")} {currentFile}    {Loc.T("TotalFiles")} {totalFiles}";
            }
        }

        public string BackupDirectory
        {
            get => _backupDirectory;
            set => SetProperty(ref _backupDirectory, value);
        }

        public DateTime StartTime
        {
            get => _startTime;
            set
            {
                if (SetProperty(ref _startTime, value))
                    OnPropertyChanged(nameof(DeviceFilesCountText));
            }
        }

        public DateTime EndTime
        {
            get => _endTime;
            set
            {
                if (SetProperty(ref _endTime, value))
                    OnPropertyChanged(nameof(DeviceFilesCountText));
            }
        }

        public ObservableCollection<string> BackedUpFiles
        {
            get => _backedUpFiles;
            set => SetProperty(ref _backedUpFiles, value);
        }

        /// <summary>
        /// Filled by a preview reply or by block frames naming new files. The selected entries
        /// decide which days a backup requests.
        /// </summary>
        public ObservableCollection<DeviceFileEntry> DeviceFiles { get; } = new();

        /// <summary>根据当前语言重建备份列表显示文字</summary>
        private void RebuildBackedUpFilesDisplay()
        {
            BackedUpFiles.Clear();
            foreach (var (name, rows) in _backedUpFileEntries)
                BackedUpFiles.Add(Loc.T("Nav_BackedUpFileEntry", name, rows));
            OnPropertyChanged(nameof(BackedUpFilesCountText));
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string CurrentFileName
        {
            get => _currentFileName;
            set { if (SetProperty(ref _currentFileName, value)) OnPropertyChanged(nameof(BackupProgressLineText)); }
        }

        public ICommand StartBackupCommand { get; }
        public ICommand StopBackupCommand { get; }
        public ICommand OpenBackupFolderCommand { get; }
        public ICommand BrowseBackupFolderCommand { get; }
        public ICommand DeleteDeviceFilesCommand { get; }
        public ICommand RefreshFileListCommand { get; }
        public ICommand ResetBackupCommand { get; }

        public BackupViewModel(ISerialService serialService)
        {
            // A null service is rejected at once, because every command predicate and handler
            // dereferences it.
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));

            // Each RelayCommand gets a predicate. WPF re-evaluates these predicates only when
            // CommandManager.InvalidateRequerySuggested is raised, which is why state changes
            // below call it.
            StartBackupCommand = new RelayCommand(ExecuteStartBackup, CanExecuteStartBackup);
            StopBackupCommand = new RelayCommand(ExecuteStopBackup, CanExecuteStopBackup);
            OpenBackupFolderCommand = new RelayCommand(ExecuteOpenBackupFolder, CanExecuteOpenBackupFolder);
            BrowseBackupFolderCommand = new RelayCommand(ExecuteBrowseBackupFolder, CanExecuteBrowseBackupFolder);
            // Deleting device storage needs a connection and is blocked during a run.
            DeleteDeviceFilesCommand = new RelayCommand(
                ExecuteDeleteDeviceFiles,
                _ => _serialService.IsConnected && !_isBackupInProgress);
            // Refreshing the list sends a preview request, so it needs a connection and a folder,
            // and is blocked during a run.
            RefreshFileListCommand = new RelayCommand(
                ExecuteRefreshFileList,
                _ => _serialService.IsConnected
                     && !string.IsNullOrEmpty(_backupDirectory)
                     && !_isBackupInProgress);
            ResetBackupCommand = new RelayCommand(
                ExecuteResetBackup,
                _ => !_isBackupInProgress);

            // Default folder is Documents\TELROTIA\Backup; it is created on first save.
            _backupDirectory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments), "TELROTIA", "Backup");
            // The default range is today only, which means one day to back up when no file list
            // exists.
            _startTime = DateTime.Today;
            _endTime = DateTime.Today;

            _elapsedTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _elapsedTimer.Tick += (_, _) =>
            {
                // The Tick handler checks the flag as well, so a tick already queued just after a
                // stop does nothing.
                if (_isBackupInProgress)
                {
                    OnPropertyChanged(nameof(DownloadTimeText));
                    OnPropertyChanged(nameof(EstimatedTimeText));
                    OnPropertyChanged(nameof(BackupProgressLineText));
                }
            };

            // Service events can come from the serial side. Each handler below runs its work
            // through Application.Current.Dispatcher.Invoke before touching view-model state.
            _serialService.ConnectionStateChanged += OnConnectionStateChanged;
            _serialService.RawDataReceived += OnRawDataReceived;
            _serialService.BackupPreviewReceived += OnBackupPreviewReceived;

            // Any add or remove refreshes the counts. Each added entry is also hooked so that
            // ticking its checkbox refreshes the selected-file count.
            DeviceFiles.CollectionChanged += (_, e) =>
            {
                OnPropertyChanged(nameof(DeviceFilesCountText));
                OnPropertyChanged(nameof(BackupProgressLineText));
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (DeviceFileEntry newItem in e.NewItems!)
                        newItem.OnDeviceFileSelectedChanged += () =>
                        {
                            OnPropertyChanged(nameof(DeviceFilesCountText));
                            OnPropertyChanged(nameof(BackupProgressLineText));
                        };
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (DeviceFileEntry oldItem in e.OldItems!)
                        oldItem.OnDeviceFileSelectedChanged -= () =>
                        {
                            OnPropertyChanged(nameof(DeviceFilesCountText));
                            OnPropertyChanged(nameof(BackupProgressLineText));
                        };
                }
            };

            // 语言切换时重建本地化文本
            Loc.LanguageChanged += OnLanguageChanged;
            // Keeps the saved-file count in step with every list change, including Clear.
            BackedUpFiles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(BackedUpFilesCountText));
        }

        /// <summary>
        /// Rebuilds all localized display strings after a language switch.
        /// </summary>
        private void OnLanguageChanged()
        {
            // 重建状态栏文字
            if (_statusKey is not null)
                StatusMessage = _statusArgs.Length == 0 ? Loc.T(_statusKey) : Loc.T(_statusKey, _statusArgs);
            else
            {
                // With no key recorded, the status is replaced only if it still equals the old
                // ready text. The stored ready text is then updated for the next switch.
                var newReady = Loc.T("StatusReady");
                if (_statusMessage == _readyText)
                    StatusMessage = newReady;
                _readyText = newReady;
            }

            // 重建依赖进度的显示文字
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(TotalRowsText));
            OnPropertyChanged(nameof(DeviceFilesCountText));

            // 重建备份文件列表显示
            RebuildBackedUpFilesDisplay();

            OnPropertyChanged(nameof(BackupProgressLineText));
            OnPropertyChanged(nameof(EstimatedTimeText));
        }

        /// <summary>
        /// 设置当前状态栏文字（记录 key 和 args 以便语言切换时重建）
        /// </summary>
        private void SetStatus(string key, params object[] args)
        {
            // Key and arguments are stored before the message is set, so a language switch at any
            // later point translates the same message.
            _statusKey = key;
            _statusArgs = args;
            StatusMessage = args.Length == 0 ? Loc.T(key) : Loc.T(key, args);
        }

        /// <summary>
        /// Runs on the UI thread. All commands are re-queried on any connection change.
        /// </summary>
        private void OnConnectionStateChanged(object? sender, bool connected)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                CommandManager.InvalidateRequerySuggested();
                // A disconnect during a run ends it here and drops the frame-path buffer. The day
                // loop, on its next 200 ms check, also sees IsConnected false and throws, which
                // routes it to its error branch.
                if (!connected && _isBackupInProgress)
                {
                    IsBackupInProgress = false;
                    SetStatus("Nav_BackupInterrupted");
                    _enumerateOnly = false;
                    _jsonProbing = false;
                    CleanupFileStream();
                }
                else if (!connected)
                {
                    _jsonProbing = false;
                }
            });
        }

        private void OnBinaryFrameReceived(object? sender, BinaryFrameEventArgs e)
        {
            // Only command 7 frames are processed; any other command is ignored before switching
            // to the UI thread.
            if (e.Cmd != 7)
                return;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ProcessBackupFrame(e.Content);
            });
        }

        /// <summary>
        /// Handles raw text chunks: appends them to the day buffer, updates status and row counts,
        /// and estimates progress.
        /// </summary>
        private void OnRawDataReceived(object? sender, string data)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Chunks arriving outside a run are dropped, so leftover data after STOP does not
                // grow a finished buffer.
                if (!_isBackupInProgress) return;

                _backupDataBuilder.Append(data);
                _lastDataTime = DateTime.Now;

                // The status shows the number of '\n'-separated segments in the whole day buffer,
                // so n newlines give n + 1. The buffer is copied to a string on every chunk.
                var rowCount = _backupDataBuilder.ToString().Split('\n').Length;
                SetStatus("Nav_ReceivingBackupData", rowCount);

                // TotalRows counts only the newlines in this chunk. It adds up across all days of
                // the run and is reset only at start or reset.
                int lineCount = data.Count(c => c == '\n');
                if (lineCount > 0) TotalRows += lineCount;

                // 有精确期望字节数：直接按字节计算
                if (_sessionExpectedBytes > 0 && _currentDayExpectedBytes > 0)
                {
                    long dayBytes = Math.Min(_backupDataBuilder.Length, _currentDayExpectedBytes);
                    ProgressPercent = Math.Min(99.0,
                        (_finishedDayBytes + dayBytes) * 100.0 / _sessionExpectedBytes);
                }
                else if (_totalBackupDays > 0)
                {
                    double dayStart = _finishedBackupDays * 99.0 / _totalBackupDays;
                    double dayEnd = (_finishedBackupDays + 1) * 99.0 / _totalBackupDays;
                    const double estimatedDayBytes = 30000.0;
                    double dayRange = Math.Max(0.1, dayEnd - dayStart);
                    long dayBytes = Math.Min(_backupDataBuilder.Length, (long)estimatedDayBytes);
                    double localProgress = dayStart + (dayBytes / estimatedDayBytes) * dayRange;
                    ProgressPercent = Math.Min(dayEnd, Math.Min(99.0, localProgress));
                }
            });
        }

        private void OnBackupPreviewReceived(object? sender, List<(string Name, long Size)> files)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Completes the pending preview wait, if any. TrySetResult does nothing when the
                // task is already completed, and the null check covers replies with no request
                // waiting.
                _previewTcs?.TrySetResult(files);
            });
        }

        /// <summary>
        /// Byte 1 selects the handler: 0x02 is a status frame and 0x03 a file-data frame. Other
        /// values and frames shorter than 2 bytes are ignored.
        /// </summary>
        private void ProcessBackupFrame(byte[] content)
        {
            if (content.Length < 2) return;
            byte subCmd = content[1];
            switch (subCmd)
            {
                case 0x02:
                    ParseBackupStatus(content);
                    break;
                case 0x03:
                    ParseBackupFileData(content);
                    break;
            }
        }

        /// <summary>
        /// Byte 2 of a status frame is the state. 0x01 starts a session and resets the per-session
        /// file counters; 0x00 ends it. Other values change nothing, and any exception is shown in
        /// the status bar instead of propagating.
        /// </summary>
        private void ParseBackupStatus(byte[] content)
        {
            try {
                if (content.Length < 3) return;
                if (!_isBackupInProgress) return;
                byte sub = content[2];
                if (sub == 0x01)
                {
                    SetStatus(_enumerateOnly ? "Nav_ReadingFileListEnum" : "Nav_BackupStarted");
                    ProgressPercent = 0;
                    _currentBackupFileIndex = -1;
                    _totalBackupFiles = 0;
                    _sessionFilesStarted = 0;
                }
                else if (sub == 0x00)
                {
                    // A pending suppression consumes exactly one completion frame. The run then
                    // stays in progress.
                    if (_suppressCompletionFrame)
                    {
                        _suppressCompletionFrame = false;
                        return;
                    }
                    // The last file has no following file change to trigger its save, so any
                    // buffered file is written here before the run ends.
                    if (_currentFileStream is not null && !string.IsNullOrEmpty(_currentBackupFileName))
                        SaveReceivedFile(_currentBackupFileName);
                    IsBackupInProgress = false;
                    ProgressPercent = 100;
                    _backupSession.IsInProgress = false;
                    _backupEndedAt = DateTime.Now;
                    OnPropertyChanged(nameof(DownloadTimeText));
                    OnPropertyChanged(nameof(EstimatedTimeText));
                    OnPropertyChanged(nameof(BackupProgressLineText));
                    // Enumeration ends quietly with the number of listed files. A full download
                    // also shows a completion message box.
                    if (_enumerateOnly)
                    {
                        _enumerateOnly = false;
                        SetStatus("Nav_EnumComplete", DeviceFiles.Count);
                        CleanupFileStream();
                        CommandManager.InvalidateRequerySuggested();
                    }
                    else
                    {
                        SetStatus("Nav_BackupComplete");
                        CleanupFileStream();
                        CommandManager.InvalidateRequerySuggested();
                        LocalizedMessageBox.Show(
                            Loc.T("Nav_BackupCompleteMsg"),
                            Loc.T("Nav_BackupCompleteTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
            } catch (Exception ex) {
                SetStatus("Nav_ParseBackupStatusError", ex.Message);
            }
        }

        /// <summary>
        /// Layout of a file-data frame, all integers big-endian: bytes 2–5 hold the total file
        /// count, 6–9 the file index, 10–21 an ASCII name of up to 12 bytes ending at the first
        /// zero, and 22–25 the block number. The payload starts at byte 26. For example, 00 00 01
        /// 02 reads as 258, and frames shorter than 26 bytes are dropped.
        /// </summary>
        private void ParseBackupFileData(byte[] content)
        {
            if (!_isBackupInProgress) return;
            try {
                if (content.Length < 26) return;
                int totalFiles = (content[2] << 24) | (content[3] << 16) | (content[4] << 8) | content[5];
                int fileIndex = (content[6] << 24) | (content[7] << 16) | (content[8] << 8) | content[9];
                int nameEnd = 0;
                for (int i = 0; i < 12; i++)
                {
                    if (content[10 + i] == 0x00) break;
                    nameEnd++;
                }
                string fileName = Encoding.ASCII.GetString(content, 10, nameEnd);
                int readCount = (content[22] << 24) | (content[23] << 16) | (content[24] << 8) | content[25];

                // The total is taken from the first frame that carries a nonzero value and kept
                // for the session.
                if (_totalBackupFiles == 0 && totalFiles > 0)
                    _totalBackupFiles = totalFiles;

                // A change of index or name marks a new file. The previous file's buffer is saved
                // before the per-file counters are reset.
                if (fileIndex != _currentBackupFileIndex || fileName != _currentBackupFileName)
                {
                    if (_currentFileStream is not null && !string.IsNullOrEmpty(_currentBackupFileName))
                        SaveReceivedFile(_currentBackupFileName);

                    _currentBackupFileIndex = fileIndex;
                    _currentBackupFileName = fileName;
                    _currentBackupBlockCount = 0;
                    _lastReadCount = -1;
                    CurrentFileName = fileName;
                    _receivedFileBytes = 0;
                    _sessionFilesStarted++;

                    _currentFileEntry = null;
                    // A matching entry from the preview is reused; otherwise a new one is added,
                    // which also updates the list counts. Its size, block count and saved path
                    // restart from zero.
                    foreach (var entry in DeviceFiles)
                    {
                        if (entry.FileName == fileName) { _currentFileEntry = entry; break; }
                    }
                    if (_currentFileEntry is null)
                    {
                        _currentFileEntry = new DeviceFileEntry { FileName = fileName };
                        DeviceFiles.Add(_currentFileEntry);
                    }
                    _currentFileEntry.SizeBytes = 0;
                    _currentFileEntry.BlockCount = 0;
                    _currentFileEntry.SavedPath = string.Empty;

                    // A memory buffer is allocated only for a full download of a selected entry.
                    // Otherwise blocks are counted but their bytes are not kept.
                    _currentFileStream = _enumerateOnly || !_currentFileEntry.IsSelected ? null : new MemoryStream();
                }

                // 按 readCount 识别并跳过重复/乱序块：只接受比上一块大的块号，
                // 跳过空帧，避免覆盖历史数据
                int dataLength = content.Length - 26;
                // Block numbers must rise. With blocks 0, 1, 1, 3, the second 1 is skipped while 3
                // is accepted, so a gap is not detected here.
                if (dataLength > 0 && readCount > _lastReadCount)
                {
                    _lastReadCount = readCount;
                    _receivedFileBytes += dataLength;
                    _currentBackupBlockCount = readCount + 1;
                    _currentFileStream?.Write(content, 26, dataLength);
                    if (_currentFileEntry is not null)
                    {
                        _currentFileEntry.SizeBytes = _receivedFileBytes;
                        _currentFileEntry.BlockCount = readCount + 1;
                    }
                }

                // 按已开始接收的文件序号/当日间隔估算进度
                if (_totalBackupFiles > 0)
                    ProgressPercent = Math.Min(99.0, _sessionFilesStarted * 100.0 / Math.Max(1, _totalBackupFiles));
                else if (_totalBackupDays > 0)
                    ProgressPercent = Math.Min(99.0, (_finishedBackupDays + _sessionFilesStarted) * 99.0 / _totalBackupDays);

                if (_enumerateOnly)
                    SetStatus("Nav_ReadingFileList", fileName, _sessionFilesStarted, _totalBackupFiles);
                else
                    SetStatus("Nav_ReceivingFile", fileName, readCount + 1, _sessionFilesStarted, _totalBackupFiles, _receivedFileBytes);
            } catch (Exception ex) {
                SetStatus("Nav_ParseFileDataError", ex.Message);
            }
        }

        /// <summary>
        /// Runs without being awaited. It reads the collected buffer as UTF-8 text, normalizes it,
        /// writes the .xlsx on a worker thread, and records the path on the entry and session. The
        /// finally block always releases the buffer.
        /// </summary>
        private async void SaveReceivedFile(string fileName)
        {
            try
            {
                if (_currentFileStream is null)
                    return;
                // An entry deselected while its data was arriving is dropped without writing
                // anything.
                if (_currentFileEntry is not null && !_currentFileEntry.IsSelected)
                {
                    CleanupFileStream();
                    return;
                }

                if (!Directory.Exists(_backupDirectory))
                    Directory.CreateDirectory(_backupDirectory);

                // Only the extension changes: "X.CSV" is saved as "X.xlsx" in the backup folder.
                string saveName = Path.ChangeExtension(fileName, ".xlsx");
                string filePath = Path.Combine(_backupDirectory, saveName);

                _currentFileStream.Position = 0;
                string csv;
                // leaveOpen keeps the stream alive after reading, so CleanupFileStream alone
                // disposes it.
                using (var reader = new StreamReader(_currentFileStream, Encoding.UTF8, false, 4096, leaveOpen: true))
                    csv = reader.ReadToEnd();
                string normalized = NormalizeCsv(csv, out int validRows);

                await Task.Run(() => WriteBackupXlsx(filePath, normalized)).ConfigureAwait(false);

                var fileSize = new FileInfo(filePath).Length;
                BackedUpFiles.Add(filePath);
                _backupSession.FileName = saveName;
                _backupSession.FileSize = fileSize;
                if (_currentFileEntry is not null)
                {
                    _currentFileEntry.SizeBytes = fileSize;
                    _currentFileEntry.SavedPath = filePath;
                }
            }
            catch (IOException)
            {
                // I/O errors are reported with the file-in-use message; any other error shows the
                // file name and exception text.
                LocalizedMessageBox.Show(Loc.T("Nav_ErrFileInUse"), Loc.T("Nav_SaveError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(Loc.T("Nav_SaveFileError", fileName, ex.Message), Loc.T("Nav_SaveError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                CleanupFileStream();
            }
        }

        /// <summary>
        /// Disposes and clears the frame-path buffer and resets the per-file byte counters. It
        /// works when no buffer exists, and then only resets the counters.
        /// </summary>
        private void CleanupFileStream()
        {
            _currentFileStream?.Dispose();
            _currentFileStream = null;
            _receivedFileBytes = 0;
            _expectedFileSize = 0;
        }

        private bool CanExecuteStartBackup(object? parameter)
        {
            // Start stays enabled during an enumerate-only run, but not while a file list preview
            // is awaited.
            return _serialService.IsConnected
                   && !string.IsNullOrEmpty(_backupDirectory)
                   && (!_isBackupInProgress || _enumerateOnly)
                   && _previewTcs is null;
        }

        private async void ExecuteStartBackup(object? parameter)
        {
            // 构建日期集合：有选中文件时按文件名（仅 8 位数字日期，如 "20260510.CSV"）解析并转为
            // "yyyyMMdd"，跳过非日期条目；
            // 无文件列表时按起止日期逐日备份。
            var days = new List<string>();
            // The function of the selection check: when a list exists but nothing is ticked, the
            // run is refused instead of falling back to the date range.
            if (DeviceFiles.Count > 0)
            {
                if (DeviceFiles.All(e => !e.IsSelected))
                {
                    LocalizedMessageBox.Show(Loc.T("Nav_SelectAtLeastOneFile"), Loc.T("Nav_NoFileSelectedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                foreach (var entry in DeviceFiles.Where(e => e.IsSelected))
                {
                    var namePart = Path.GetFileNameWithoutExtension(entry.FileName);
                    // Only names whose base is exactly 8 digits become days. For example,
                    // "20260510.CSV" gives "20260510", while a non-numeric name is skipped.
                    if (namePart.Length == 8 && long.TryParse(namePart, out _))
                        days.Add(namePart);
                }
            }
            else
            {
                for (var day = _startTime.Date; day <= _endTime.Date; day = day.AddDays(1))
                    days.Add(day.ToString("yyyyMMdd"));
            }

            // Duplicates are removed, and the fixed-width yyyyMMdd strings sort as text in date
            // order, so days are requested oldest first.
            days = days.Distinct().OrderBy(x => x).ToList();
            if (days.Count == 0)
            {
                LocalizedMessageBox.Show(Loc.T("Nav_NoBackupDates"), Loc.T("Nav_NoFileSelectedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 无文件列表时先发预读枚举，列出内部存储文件及大小，
            // 以便界面显示文件名并让用户选择。
            if (DeviceFiles.Count == 0 && _serialService.IsConnected)
            {
                SetStatus("Nav_ReadingStorageList");
                try
                {
                    _previewTcs = new TaskCompletionSource<List<(string Name, long Size)>>();
                    if (await _serialService.GetBackupStartPreAsync(
                            _startTime.ToString("yyyyMMdd"), _endTime.ToString("yyyyMMdd")))
                    {
                        // The preview reply has 5 seconds to arrive. Any failure or timeout leaves
                        // the list empty, and the run continues by date range.
                        if (await Task.WhenAny(_previewTcs.Task, Task.Delay(5000)) == _previewTcs.Task)
                        {
                            foreach (var (name, size) in _previewTcs.Task.Result)
                                DeviceFiles.Add(new DeviceFileEntry { FileName = name, SizeBytes = size, IsSelected = true });
                        }
                    }
                }
                catch { /* 枚举失败不影响按日期备份 */ }
                finally
                {
                    _previewTcs = null;
                }
            }

            // 累计期望字节数（备份过程中按字节推进进度，比时间估算更准确）
            _sessionExpectedBytes = 0;
            _finishedDayBytes = 0;
            _currentDayExpectedBytes = 0;
            // Byte-based progress is enabled only when every selected entry has a known size above
            // zero. A single unknown size leaves the total at 0, so the per-day estimate is used
            // instead.
            if (DeviceFiles.Count > 0)
            {
                var selectedForEst = DeviceFiles.Where(e => e.IsSelected).ToList();
                if (selectedForEst.Count > 0 && selectedForEst.All(e => e.SizeBytes > 0))
                    _sessionExpectedBytes = selectedForEst.Sum(e => e.SizeBytes);
            }

            // The flag must be set before the first request, because OnRawDataReceived drops any
            // data while it is false.
            IsBackupInProgress = true;
            _backupSession.IsInProgress = true;
            _backupSession.StartTime = DateTime.Now;
            _backupSession.BackupDirectory = _backupDirectory;
            _backupEndedAt = null;
            TotalRows = 0;
            _totalReceivedRawLines = 0;
            OnPropertyChanged(nameof(DownloadTimeText));
            ProgressPercent = 0;

            _totalBackupDays = days.Count;
            _finishedBackupDays = 0;
            _backedUpFileEntries.Clear();
            BackedUpFiles.Clear();
            _cancelBackupRequested = false;

            // Polling stops for the whole run so its traffic does not mix into the raw backup
            // stream. The finally block restarts it at 100.
            _serialService.StopPolling();

            int totalDays = days.Count;
            int finishedDays = 0;
            bool stoppedByUser = false;

            try
            {
                foreach (var day in days)
                {
                    SetStatus("Nav_BackingUpDay", day, finishedDays + 1, totalDays);

                    _backupDataBuilder.Clear();
                    _lastDataTime = DateTime.Now;
                    // The expected size comes from the selected entry whose base name equals the
                    // day. A missing entry gives 0, which turns off byte progress for this day.
                    _currentDayExpectedBytes = DeviceFiles
                        .FirstOrDefault(e => e.IsSelected && Path.GetFileNameWithoutExtension(e.FileName) == day)
                        ?.SizeBytes ?? 0;

                    // 发送备份请求
                    string fileName = DeviceFiles
                        .FirstOrDefault(e => Path.GetFileNameWithoutExtension(e.FileName) == day)
                        ?.FileName ?? (day + ".CSV");
                    string saveName = Path.ChangeExtension(fileName, ".xlsx");
                    CurrentFileName = saveName;
                    // Raw mode is switched on before the request, so the first bytes of the reply
                    // arrive as raw text.
                    _serialService.StartBackupRawMode();

                    // Each request covers a single day, with start and end both set to that day. A
                    // failed send aborts the run with a communication error.
                    if (!await _serialService.GetBackupStartAsync(day, day))
                        throw new InvalidOperationException(Loc.T("Nav_CommFailed"));

                    // 等待接收（最多 15 秒等第一批，无数据间隔 2 秒则停止）
                    bool dataStarted = false;
                    DateTime dayWaitStart = DateTime.Now;
                    // Polls every 200 ms. Before data starts, it gives up after 15 s and the day
                    // ends with nothing saved; once data has started, it stops after 2 s without a
                    // new chunk. A disconnect throws, and a stop request leaves the loop.
                    while (true)
                    {
                        await Task.Delay(200);
                        if (!_serialService.IsConnected) throw new InvalidOperationException(Loc.T("Nav_ConnectionLost"));
                        if (_cancelBackupRequested) { stoppedByUser = true; break; }

                        if (!dataStarted)
                        {
                            if (_backupDataBuilder.Length > 0) { dataStarted = true; }
                            else if ((DateTime.Now - dayWaitStart).TotalSeconds > 15) { break; }
                        }
                        else
                        {
                            if ((DateTime.Now - _lastDataTime).TotalSeconds > 2) break;
                        }
                    }

                    // 发送停止命令确保设备停止发送备份数据；
                    // 若 0.5 秒内仍有数据到达，则再补发一次 STOP。
                    int stopAttempt = 1;
                    const int maxStopAttempt = 2;
                    while (true)
                    {
                        await _serialService.GetBackupStopAsync();             // 告知设备备份完成
                        await Task.Delay(300);                                  // 等待串口缓冲排空
                        if ((DateTime.Now - _lastDataTime).TotalSeconds >= 0.5) break;
                        if (stopAttempt >= maxStopAttempt) break;
                        stopAttempt++;
                    }

                    _serialService.StopBackupRawMode();
                    string raw = _backupDataBuilder.ToString();
                    
                    // A day that returned only whitespace writes no file, yet still counts as
                    // finished below.
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        string normalized = NormalizeCsv(raw, out int validRows);
                        string filePath = Path.Combine(_backupDirectory, saveName);
                        // Writing goes through the retry helper; an I/O failure after all attempts
                        // reaches the IOException branch.
                        await WriteXlsxWithRetryAsync(filePath, normalized);
                        _backedUpFileEntries.Add((saveName, validRows));
                        BackedUpFiles.Add(Loc.T("Nav_BackedUpFileEntry", saveName, validRows));

                        // The device entry is matched by its exact file name, which the lookup
                        // above only found when a list was present.
                        var devEntry = DeviceFiles.FirstOrDefault(e => e.FileName == fileName);
                        if (devEntry is not null)
                        {
                            devEntry.SavedPath = filePath;
                            devEntry.SizeBytes = new FileInfo(filePath).Length;
                        }

                        _backupSession.FileName = saveName;
                        _backupSession.FileSize = new FileInfo(filePath).Length;
                    }

                    finishedDays++;
                    _finishedBackupDays = finishedDays;
                    // Finished bytes grow by the expected size of the day, not the amount
                    // received, so the next day's byte progress starts at that day's true offset.
                    _finishedDayBytes += _currentDayExpectedBytes;
                    _currentDayExpectedBytes = 0;
                    // 用户主动停止时保持进度在真实位置，不要拉到 99% 给人「快完成了」的错觉
                    if (!stoppedByUser)
                        ProgressPercent = Math.Min(99.0, finishedDays * 99.0 / Math.Max(1, totalDays));

                    if (stoppedByUser) break;
                }

                // Only an uninterrupted run reaches 100%. The end time is recorded before the flag
                // drops, so the elapsed text freezes at the real end.
                if (!stoppedByUser) ProgressPercent = 100;
                _backupEndedAt = DateTime.Now;
                IsBackupInProgress = false;
                _backupSession.IsInProgress = false;
                OnPropertyChanged(nameof(DownloadTimeText));
                OnPropertyChanged(nameof(EstimatedTimeText));
                OnPropertyChanged(nameof(BackupProgressLineText));
                if (stoppedByUser) SetStatus("Nav_BackupStoppedStatus", finishedDays, totalDays, _backupDirectory);
                else SetStatus("Nav_BackupDoneStatus", finishedDays, _backupDirectory);
                LocalizedMessageBox.Show(
                    stoppedByUser
                        ? Loc.T("Nav_BackupStoppedMsg", finishedDays, totalDays, _backupDirectory)
                        : Loc.T("Nav_BackupDoneMsg", finishedDays, _backupDirectory),
                    stoppedByUser ? Loc.T("Nav_BackupStopTitle") : Loc.T("Nav_BackupCompleteTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (IOException)
            {
                _serialService.StopBackupRawMode();
                _backupEndedAt = DateTime.Now;
                OnPropertyChanged(nameof(DownloadTimeText));
                IsBackupInProgress = false;
                _backupSession.IsInProgress = false;
                SetStatus("Nav_ErrFileInUse");
                OnPropertyChanged(nameof(EstimatedTimeText));
                OnPropertyChanged(nameof(BackupProgressLineText));
                LocalizedMessageBox.Show(Loc.T("Nav_ErrFileInUse"), Loc.T("Nav_SaveError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                _serialService.StopBackupRawMode();
                _backupEndedAt = DateTime.Now;
                OnPropertyChanged(nameof(DownloadTimeText));
                IsBackupInProgress = false;
                _backupSession.IsInProgress = false;
                SetStatus("Nav_BackupError", ex.Message);
                OnPropertyChanged(nameof(EstimatedTimeText));
                OnPropertyChanged(nameof(BackupProgressLineText));
                LocalizedMessageBox.Show(Loc.T("Nav_BackupError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit path: a leftover stop request is cleared so the next run does
                // not stop at once, polling resumes, and the commands are re-enabled.
                _cancelBackupRequested = false;
                _serialService.StartPolling(100);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Tries the write up to 5 times, 500 ms apart, on IOException only. At the fifth attempt
        /// the exception filter no longer matches, so that IOException reaches the caller; other
        /// exceptions propagate on the first try.
        /// </summary>
        private static async Task WriteXlsxWithRetryAsync(string filePath, string csv)
        {
            const int MaxAttempts = 5;
            int attempt = 1;
            while (true)
            {
                try
                {
                    await Task.Run(() => WriteBackupXlsx(filePath, csv)).ConfigureAwait(false);
                    return;
                }
                catch (IOException) when (attempt < MaxAttempts)
                {
                    await Task.Delay(500);
                }
                attempt++;
            }
        }

        /// <summary>
        /// Converts CSV text into a worksheet named "Backup". The first non-empty line is the
        /// header, and each later line becomes one row.
        /// </summary>
        private static void WriteBackupXlsx(string filePath, string csv)
        {
            var lines = csv.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Text with no lines produces no file at all.
            if (lines.Length == 0) return;
            var header = lines[0].Split(',').Select(h => h.Trim()).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            using var writer = new XlsxStreamWriter();
            writer.Start(filePath, header, "Backup", "yyyy/mm/dd hh:mm:ss", 0);
            for (int i = 1; i < lines.Length; i++)
            {
                var rawCells = lines[i].Split(',');
                var cells = new List<string>(rawCells.Length);
                for (int j = 0; j < rawCells.Length; j++)
                {
                    var s = rawCells[j].Trim();
                    // Only the first cell is tried as a timestamp and rewritten in a fixed
                    // invariant format. Cells that fail to parse are written as they are.
                    if (j == 0 && CsvTimestamp.TryParse(s, out var dt))
                        s = dt.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                    cells.Add(s);
                }
                var fmts = new List<int>(cells.Count);
                // The first three columns get format code -1 and every later column code 4;
                // XlsxStreamWriter interprets these codes.
                for (int j = 0; j < cells.Count; j++)
                    fmts.Add(j <= 2 ? -1 : 4);
                writer.WriteRow(cells, 0, fmts);
            }
        }

        /// <summary>
        /// Clears the list first, so a failed or unanswered preview leaves it empty. Each file from
        /// the reply is then added ticked.
        /// </summary>
        private async void ExecuteRefreshFileList(object? parameter)
        {
            DeviceFiles.Clear();

            SetStatus("Nav_ReadingStorageList");
            try
            {
                _previewTcs = new TaskCompletionSource<List<(string Name, long Size)>>();

                bool sent = await _serialService.GetBackupStartPreAsync(
                    _startTime.ToString("yyyyMMdd"),
                    _endTime.ToString("yyyyMMdd"));
                if (!sent)
                {
                    SetStatus("Nav_SendPreviewFailed");
                    return;
                }

                // The wait is 5 seconds. A late reply finds _previewTcs already cleared and is not
                // used.
                var completed = await Task.WhenAny(_previewTcs.Task, Task.Delay(5000));
                if (completed != _previewTcs.Task)
                {
                    SetStatus("Nav_NoPreviewResponse");
                    return;
                }

                foreach (var (name, size) in _previewTcs.Task.Result)
                    DeviceFiles.Add(new DeviceFileEntry
                    {
                        FileName = name,
                        SizeBytes = size,
                        IsSelected = true
                    });

                SetStatus("Nav_StorageListComplete", DeviceFiles.Count);
            }
            catch
            {
                SetStatus("Nav_SendPreviewFailed");
            }
            finally
            {
                _previewTcs = null;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Splits on '\n', trims trailing CR, spaces and tabs, and skips blank lines. Lines
        /// starting with "Time,Error", ignoring spaces and case, are header lines: only the first
        /// one is kept, with units added. Rows that fail validation are dropped. Output is
        /// CRLF-joined with a trailing CRLF.
        /// </summary>
        private static string NormalizeCsv(string raw, out int dataRowCount)
        {
            string? header = null;
            // 直接逐行整理为 CSV（时间戳 → yyyy/MM/dd HH:mm:ss；数值固定小数位），
            // 再写入 Excel 工作簿（xlsx）
            var rows = new List<string>();
            foreach (var rawLine in raw.Split('\n'))
            {
                var line = rawLine.TrimEnd('\r', ' ', '\t');
                if (string.IsNullOrWhiteSpace(line)) continue;

                var compact = line.Replace(" ", string.Empty);
                // 表头行
                if (compact.StartsWith("Time,Error", StringComparison.OrdinalIgnoreCase))
                {
                    if (header == null)
                        header = EnsureExtraSensorUnits(line);
                    continue;
                }
                if (IsValidBackupDataRow(line))
                    rows.Add(FormatBackupDataLine(line));
            }

            // Used when the data contained no header line, so the file always has a header row.
            var defaultHeader = "Time,Error,Battery(%),C(mS/cm),T(degC),D(dbar),S(PSU),SoundVelocity(m/s),Density(kg/m3)";
            var lines = new List<string>() { header ?? defaultHeader };
            lines.AddRange(rows);
            // The count covers data rows only, so text with just a header gives 0.
            dataRowCount = rows.Count;
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>
        /// 为备份表头的扩展传感器（C/T/D/S 及比率）补单位后缀，未知列保持原名。
        /// </summary>
        private static string EnsureExtraSensorUnits(string headerLine)
        {
            // Columns that already contain '(' and names without a known unit keep their original
            // text. Only a column that gains a unit is also trimmed.
            var cols = headerLine.Split(',');
            for (int i = 0; i < cols.Length; i++)
            {
                var name = cols[i].Trim();
                if (name.Contains('(')) continue;   // 已带单位
                var unit = ExtraSensorUnits.GetUnit(name);
                if (!string.IsNullOrEmpty(unit))
                    cols[i] = name + "(" + unit + ")";
            }
            return string.Join(",", cols);
        }

        /// <summary>
        /// 按列格式化备份数据行：数值列固定小数位（Error/Battery 保持原样、
        /// C/T/D/S 及比率 4位、速度/密度 2位），时间戳列转为 yyyy/MM/dd HH:mm:ss。
        /// 单位保留在表头列名中，不附加到单元格。
        /// </summary>
        private static string FormatBackupDataLine(string line)
        {
            var cols = line.Split(',');
            if (cols.Length < 2) return line;

            if (!CsvTimestamp.TryParse(cols[0], out var dt)) return line;
            cols[0] = CsvTimestamp.ToDisplayText(dt);

            for (int i = 1; i < cols.Length; i++)
            {
                int dec = GetColumnDecimals(i);
                if (dec >= 0 && double.TryParse(cols[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    cols[i] = v.ToString("F" + dec, CultureInfo.InvariantCulture);
            }

            return string.Join(",", cols);
        }

        /// <summary>
        /// 数值列固定小数位：-1=按原样(Error / Battery 及未知列)，
        /// 4=C/T/D/S 及比率，2=速度/密度。
        /// </summary>
        private static int GetColumnDecimals(int columnIndex) => columnIndex switch
        {
            1 or 2 => -1,   // Error / Battery: 保持原样
            3 or 4 or 5 or 6 => 4,   // C / T / D / S 及比率
            7 or 8 => 2,   // Sound Velocity / Density
            _ => -1
        };

        /// <summary>
        /// A row is valid only with at least two columns, a parseable first-column timestamp, and
        /// every later column an invariant double. A trailing comma leaves an empty last field,
        /// which makes the row invalid.
        /// </summary>
        private static bool IsValidBackupDataRow(string line)
        {
            var cols = line.Split(',');
            if (cols.Length < 2) return false;
            if (!CsvTimestamp.TryParse(cols[0], out _)) return false;
            for (int i = 1; i < cols.Length; i++)
            {
                if (!double.TryParse(cols[i], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false;
            }
            return true;
        }

        private bool CanExecuteStopBackup(object? parameter)
        {
            // Stop needs a live connection; after a disconnect the run ends through
            // OnConnectionStateChanged instead.
            return _isBackupInProgress && _serialService.IsConnected;
        }

        private void ExecuteStopBackup(object? parameter)
        {
            // 只标记取消，让 ExecuteStartBackup 的循环检测到并在安全点退出。
            if (LocalizedMessageBox.Show(
                    Loc.T("Nav_ConfirmStopBackup"),
                    Loc.T("StopBackup"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The day loop sees the flag after its next 200 ms delay, sends STOP, saves the data
            // it already has for that day, and ends without starting further days.
            _cancelBackupRequested = true;
            SetStatus("Nav_StoppingBackup");
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// 重置：清除已下载的文件列表、状态与计数，
        /// 回到刚进入下载页时的初始状态。
        /// </summary>
        private void ExecuteResetBackup(object? parameter)
        {
            _cancelBackupRequested = false;
            _enumerateOnly = false;
            _suppressCompletionFrame = false;
            _jsonProbing = false;
            _allSelected = true;

            // 释放备份接收缓冲
            CleanupFileStream();
            _sessionExpectedBytes = 0;
            _finishedDayBytes = 0;
            _currentDayExpectedBytes = 0;
            _totalBackupDays = 0;
            _finishedBackupDays = 0;
            _receivedFileBytes = 0;
            _lastReadCount = -1;
            _sessionFilesStarted = 0;
            _totalBackupFiles = 0;
            _currentBackupFileIndex = -1;
            _currentBackupBlockCount = 0;
            _currentBackupFileName = string.Empty;
            _currentFileEntry = null;

            // 重置时间区间与进度
            StartTime = DateTime.Today;
            EndTime = DateTime.Today;
            ProgressPercent = 0;
            CurrentFileName = string.Empty;

            // 重置备份会话状态
            IsBackupInProgress = false;
            _backupSession.IsInProgress = false;
            _backupEndedAt = null;
            TotalRows = 0;
            _totalReceivedRawLines = 0;
            OnPropertyChanged(nameof(DownloadTimeText));

            // 清除文件列表与已备份记录
            DeviceFiles.Clear();
            _backedUpFileEntries.Clear();
            BackedUpFiles.Clear();
            _backupDataBuilder.Clear();

            SetStatus("StatusReady");
            CommandManager.InvalidateRequerySuggested();
        }

        private bool CanExecuteOpenBackupFolder(object? parameter)
        {
            // Open is enabled only once the folder exists, which happens after the first save or
            // when the user picks an existing folder.
            return !string.IsNullOrEmpty(_backupDirectory) && Directory.Exists(_backupDirectory);
        }

        private bool CanExecuteBrowseBackupFolder(object? parameter)
        {
            return !_isBackupInProgress;
        }

        private void ExecuteOpenBackupFolder(object? parameter)
        {
            try
            {
                if (Directory.Exists(_backupDirectory))
                {
                    // Passing the path through ArgumentList lets spaces in the folder name reach
                    // explorer.exe as one argument.
                    var startInfo = new System.Diagnostics.ProcessStartInfo("explorer.exe");
                    startInfo.ArgumentList.Add(_backupDirectory);
                    System.Diagnostics.Process.Start(startInfo);
                }
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(Loc.T("Nav_OpenFolderError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 页面激活时调用：未在备份且尚无文件列表时，若已联机则提示读取文件列表
        /// </summary>
        public void OnPageActivated()
        {
            // Does nothing during a run or when a list already exists; with no connection the
            // status is left as it is.
            if (_isBackupInProgress || DeviceFiles.Count > 0)
                return;

            if (_serialService.IsConnected)
            {
                SetStatus("Nav_ClickReadList");
            }
        }

        private async void ExecuteDeleteDeviceFiles(object? parameter)
        {
            try
            {
                // 清除内部存储空间是不可恢复的危险操作，二次确认避免误点后数据丢失
                var confirm = LocalizedMessageBox.Show(
                    Loc.T("Nav_ConfirmDeleteFiles"),
                    Loc.T("DeleteDeviceFiles"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes)
                    return;

                // The local list is cleared only after the device reports success; a failure keeps
                // it unchanged.
                bool ok = await _serialService.ClearStorageSpaceAsync();

                if (ok)
                {
                    DeviceFiles.Clear();
                    SetStatus("Nav_DeviceFilesDeleted");
                }
                else
                {
                    SetStatus("Nav_DeleteFilesFailed");
                }
            }
            catch (Exception ex)
            {
                SetStatus("Nav_DeleteFilesError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Nav_DeleteFilesError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private void ExecuteBrowseBackupFolder(object? parameter)
        {
            try
            {
                // A WinForms folder dialog is used. Cancelling leaves the current directory
                // unchanged, and the chosen path is not checked further here.
                using var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = Loc.T("Nav_SelectBackupDir"),
                    UseDescriptionForTitle = true
                };
                
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    BackupDirectory = dialog.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(Loc.T("Nav_SelectFolderError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
