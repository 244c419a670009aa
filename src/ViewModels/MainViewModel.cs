/*
 * Acts as the main window's view model. It builds the child panel view models and subscribes to
 * the serial service's connection, data, device-info, error and log events, posting each to the
 * WPF dispatcher before it touches bound state. Incoming data points go to the plot, to the data
 * output table and, while recording, to an xlsx stream writer whose columns are fixed when
 * recording starts. The _dataSource field tracks whether data comes from the serial port (1),
 * simulation (2) or an imported dataset (3). Plot and table clears are mirrored through the shared
 * _syncClearing flag, and a 500 ms timer drives the heartbeat indicator and polls the connection
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Services;

namespace TELROTIA.ViewModels;

/// <summary>
/// 主窗口ViewModel
/// </summary>
public class MainViewModel : ObservableObject
{
    /// <summary>
    /// The same service instance is handed to the navigator, properties, config, calibration,
    /// backup and firmware view models, so they all share one connection and one set of events.
    /// </summary>
    private readonly ISerialService _serialService;
    private readonly IDataExportService _dataExportService;
    /// <summary>
    /// Holds the version text until device info with a firmware version arrives. From then on it
    /// holds the device type name and device ID.
    /// </summary>
    private string _title = $"TELROTIA Version {AppVersionText}";
    private string _statusMessage = Loc.T("StatusReady");
    /// <summary>
    /// Ready text in the language it was last rendered in. OnLanguageChanged compares StatusMessage
    /// against it to tell whether the status bar still shows the ready text and should be
    /// retranslated.
    /// </summary>
    private string _readyText = Loc.T("StatusReady");
    private LogMessageEventArgs? _lastLog; // 最近一条日志(即使当前界面不显示,语言切换时仍需能重渲)
    private string _lastLogText = string.Empty;
    private bool _isConnected;
    private object? _selectedView;
    private int _selectedTabIndex;
    /// <summary>
    /// Column snapshot taken when recording starts. The header row and every data row are built
    /// from this same list, so a row stays aligned with the header even if the table's visible
    /// columns change during recording.
    /// </summary>
    private List<(string header, Func<CTDDataPoint, string> selector, int decimals)> _recordColumns = new();
    private XlsxStreamWriter? _recordWriter;
    /// <summary>
    /// Row counter for the record file. It is reset to 0 at start, so the first row gets Index 1.
    /// Every 20th row it also triggers a flush.
    /// </summary>
    private int _recordIndex;
    private string _recordingFilePath = string.Empty;
    private bool _isRecording;
    /// <summary>
    /// Default folder is Documents\TELROTIA\Records. It is replaced by the folder the user picks
    /// when recording starts, and that choice becomes the preselected folder for the next pick.
    /// </summary>
    private string _recordingDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "TELROTIA", "Records");
    /// <summary>同步清除排他锁: 防止同步中的 Clear/Plot 相互回写造成重入</summary>
    private bool _syncClearing;

    /// <summary>
    /// 数据来源:1=串口,2=模拟,3=数据集导入
    /// </summary>
    private int _dataSource = 0;

    /// <summary>
    /// 应用版本号（程序集版本的前三段）
    /// </summary>
    private static string AppVersionText =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "4.0.0";

    /// <summary>
    /// 应用版本号
    /// </summary>
    public string AppVersion { get; } = AppVersionText;

    private string _recordingSavedNotification = string.Empty;
    private bool _isRecordingSavedNotificationVisible;
    /// <summary>
    /// Created and started in the constructor and never stopped. It runs on the UI thread, so its
    /// tick can set bound properties directly.
    /// </summary>
    private DispatcherTimer? _heartbeatTimer;
    private bool _heartbeatActive;
    /// <summary>
    /// Written on the serial event's thread in OnDataReceived and read by the heartbeat tick on the
    /// UI thread. MinValue means nothing has been received yet.
    /// </summary>
    private DateTime _lastDataReceivedTime = DateTime.MinValue;

    // RTC时钟相关
    private DateTime? _deviceRtcTime = null;
    /// <summary>
    /// Starts as the disconnected text. UpdateDeviceRtcString falls back to that same text whenever
    /// no valid device time is known.
    /// </summary>
    private string _deviceRtcString = Loc.T("StatusDisconnected");
    private string _lastErrorText = string.Empty;
    /// <summary>
    /// Together with _lastErrorText this sets a 2-second window in which a repeated identical error
    /// is not shown again. Only errors that are actually displayed move the window.
    /// </summary>
    private DateTime _lastErrorTime = DateTime.MinValue;
    /// <summary>
    /// 当前挂载的附加传感器所属设备号。
    /// 例行数采帧里的设备号不参与判断，避免数采重复帧把附加传感器反复清空重挂。
    /// </summary>
    private string? _extraSensorDeviceId;

    #region 属性

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        set => SetProperty(ref _isConnected, value);
    }

    public object? SelectedView
    {
        get => _selectedView;
        set => SetProperty(ref _selectedView, value);
    }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value);
    }

    public string RecordingDirectory
    {
        get => _recordingDirectory;
        set => SetProperty(ref _recordingDirectory, value);
    }

    public bool IsRecording
    {
        get => _isRecording;
        set => SetProperty(ref _isRecording, value);
    }

    public string RecordingSavedNotification
    {
        get => _recordingSavedNotification;
        set
        {
            // SetProperty returns true only when the text actually changes. Visibility follows
            // non-emptiness, so assigning null or an empty string hides the notification.
            if (SetProperty(ref _recordingSavedNotification, value))
            {
                IsRecordingSavedNotificationVisible = !string.IsNullOrEmpty(value);
            }
        }
    }

    public bool IsRecordingSavedNotificationVisible
    {
        get => _isRecordingSavedNotificationVisible;
        set => SetProperty(ref _isRecordingSavedNotificationVisible, value);
    }

    public bool HeartbeatActive
    {
        get => _heartbeatActive;
        set => SetProperty(ref _heartbeatActive, value);
    }

    #region RTC时钟相关属性

    /// <summary>
    /// 设备RTC时钟显示文本
    /// </summary>
    public string DeviceRtcString
    {
        get => _deviceRtcString;
        set => SetProperty(ref _deviceRtcString, value);
    }

    /// <summary>
    /// 更新设备RTC时钟显示
    /// </summary>
    private void UpdateDeviceRtcString()
    {
        // A null device time covers both no RTC reply and an unparseable one. This method is also
        // called on language change, so the date format stays fixed and only the surrounding text
        // is retranslated.
        if (_deviceRtcTime.HasValue)
        {
            DeviceRtcString = Loc.T("Shell_DeviceTime", _deviceRtcTime.Value.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        else
        {
            DeviceRtcString = Loc.T("StatusDisconnected");
        }
    }

    /// <summary>
    /// 设置设备RTC时间
    /// </summary>
    public void SetDeviceRtcFromPc(DateTime pcTime)
    {
        // Only the cached display time is set here; nothing is sent to the device in this method.
        // The properties panel receives the same time through its own method, so both panels show
        // the same value.
        _deviceRtcTime = pcTime;
        UpdateDeviceRtcString();
        // 同时更新属性管理面板中的RTC时间
        PropertiesVM.SetRtcFromPc(pcTime);
    }

    #endregion

    /// <summary>
    /// 当前记录文件路径
    /// </summary>
    public string RecordingFilePath
    {
        get => _recordingFilePath;
        set => SetProperty(ref _recordingFilePath, value);
    }

    #endregion

    #region 子ViewModel

    /// <summary>
    /// 导航面板ViewModel
    /// </summary>
    public NavigatorViewModel NavigatorVM { get; }

    /// <summary>
    /// 绘图区域ViewModel
    /// </summary>
    public PlotViewModel PlotVM { get; }

    /// <summary>
    /// 属性管理面板ViewModel
    /// </summary>
    public PropertiesViewModel PropertiesVM { get; }

    /// <summary>
    /// 配置面板ViewModel
    /// </summary>
    public DeviceConfigViewModel DeviceConfigVM { get; }

    /// <summary>
    /// 校准管理面板ViewModel
    /// </summary>
    public CalibrationViewModel CalibrationVM { get; }

    /// <summary>
    /// 数据备份面板ViewModel
    /// </summary>
    public BackupViewModel BackupVM { get; }

    /// <summary>
    /// 固件升级面板ViewModel
    /// </summary>
    public FirmwareViewModel FirmwareVM { get; }

    /// <summary>
    /// 模拟配置面板ViewModel
    /// </summary>
    public SimulationViewModel SimulationVM { get; }

    /// <summary>
    /// 数据输出面板ViewModel（绑定 CtdDataGrid）
    /// </summary>
    public DataOutputViewModel DataOutputVM { get; }

    #endregion

    #region 命令

    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand ShowConfigCommand { get; }
    public ICommand ShowBackupCommand { get; }
    public ICommand ShowCalibrationCommand { get; }
    public ICommand ShowFirmwareCommand { get; }
    public ICommand ShowSimulationCommand { get; }
    public ICommand AboutCommand { get; }
    public ICommand ClearPlotCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand DeleteHistoryCommand { get; }
    public ICommand SaveRealTimeDataCommand { get; }
    public ICommand SetPressureZeroCommand { get; }
    public ICommand ToggleFullscreenCommand { get; set; }

    /// <summary>导航到指定标签页</summary>
    public ICommand NavigateToTabCommand { get; }

    /// <summary>开始记录数据到文件</summary>
    public ICommand StartRecordingCommand { get; }

    /// <summary>停止记录数据</summary>
    public ICommand StopRecordingCommand { get; }

    /// <summary>切换记录状态</summary>
    public ICommand ToggleRecordingCommand { get; }

    /// <summary>打开记录文件所在文件夹</summary>
    public ICommand OpenRecordsFolderCommand { get; }

    #endregion

    /// <summary>
    /// Construction order matters. PlotVM, PropertiesVM and DataOutputVM must exist before
    /// SimulationVM, which takes all three, and the commands are created only after all child view
    /// models, since SetPressureZeroCommand reuses DeviceConfigVM's command.
    /// </summary>
    public MainViewModel(ISerialService serialService, IDataExportService dataExportService,
        OnlineFirmwareService onlineFirmwareService)
    {
        _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
        _dataExportService = dataExportService ?? throw new ArgumentNullException(nameof(dataExportService));

        // 初始化子ViewModel
        NavigatorVM = new NavigatorViewModel(_serialService, _dataExportService);
        PlotVM = new PlotViewModel();
        PropertiesVM = new PropertiesViewModel(_serialService);

        // 设备类型名变化时刷新标题栏
        PropertiesVM.PropertyChanged += (_, e) =>
        {
            // Only DeviceTypeName changes are handled. The title is rewritten only while connected
            // and only once the device has reported a firmware version, the same rule
            // OnDeviceInfoUpdated and OnLanguageChanged use.
            if (e.PropertyName != nameof(PropertiesVM.DeviceTypeName)) return;
            var dev = _serialService.CurrentDevice;
            if (IsConnected && dev != null && !string.IsNullOrEmpty(dev.FirmwareVersion))
                Title = $"TELROTIA - {PropertiesVM.DeviceTypeName} ({dev.DeviceID})";
        };
        DeviceConfigVM = new DeviceConfigViewModel(_serialService);
        CalibrationVM = new CalibrationViewModel(_serialService);
        BackupVM = new BackupViewModel(_serialService);
        FirmwareVM = new FirmwareViewModel(_serialService, onlineFirmwareService);
        DataOutputVM = new DataOutputViewModel();
        SimulationVM = new SimulationViewModel(PlotVM, PropertiesVM, DataOutputVM, () =>
        {
            // 启动模拟前断开串口连接并切换数据源
            DisconnectSerialIfConnected();
            // SwitchToSourceIfNeeded(2) sets the table's source to Simulation and clears the plot,
            // unless the source is already 2.
            SwitchToSourceIfNeeded(2);
        });

        // 模拟开始后自动跳转剖面图页
        SimulationVM.RequestTabSwitch += () =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke is synchronous, so whoever raises RequestTabSwitch waits until
                // the tab and the chart view have switched.
                NavigateToTab("datascroll");
                PlotVM.CurrentDisplayView = PlotDisplayView.ProfileChart;
            });

        // 双向同步: 绘图区「清除」→ 数据输出表也清空; 数据输出表「清除数据」→ 绘图区也清空
        PlotVM.PlotCleared += () => System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Prevents endless mutual clearing. Clearing the plot sets the flag and clears the
            // table. The table's Cleared event then reaches the handler below, sees the flag and
            // returns, so ClearPlot is not called a second time and PlotCleared is not raised
            // again.
            if (_syncClearing) return;
            _syncClearing = true;
            try { DataOutputVM.Clear(); } finally { _syncClearing = false; }
        });
        DataOutputVM.Cleared += () =>
        {
            // Mirror of the guard above. A table clear clears the plot, and the resulting
            // PlotCleared finds _syncClearing still true and stops there.
            if (_syncClearing) return;
            _syncClearing = true;
            try { PlotVM.ClearPlot(); } finally { _syncClearing = false; }
        };

        // 导航面板派发的「导入数据集」请求: 由本层把数据集装进绘图 + 数据输出
        NavigatorVM.DatasetImportRequested += dataset =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Only one data source may feed the plot, so a running simulation is stopped and
                // the serial port closed before the dataset is loaded.
                if (SimulationVM.IsSimulating) SimulationVM.StopCommand.Execute(null);
                DisconnectSerialIfConnected();

                // The flag stays set for the whole load. Without it, DataOutputVM.Clear() below
                // would raise Cleared, and the handler would call PlotVM.ClearPlot(), wiping the
                // dataset that LoadDataset just put into the plot.
                _syncClearing = true;
                try
                {
                    PlotVM.ClearExtraSensors();
                    DataOutputVM.ClearExtraColumns();
                    PlotVM.LoadDataset(dataset);
                    DataOutputVM.Clear();
                    // External lifts the 500-row cap before the rows go in.
                    DataOutputVM.SetSource(DataSourceKind.External);
                    // The table's Depth field takes the pressure when it is positive and the depth
                    // otherwise. For example, Pressure 12.5 with Depth 12.3 gives 12.5, while
                    // Pressure 0 with Depth 12.3 gives 12.3.
                    foreach (var r in dataset.Records)
                        DataOutputVM.AddDataPoint(new CTDDataPoint
                        {
                            Timestamp = r.Timestamp,
                            Depth = r.Pressure > 0 ? r.Pressure : r.Depth,
                            Temperature = r.Temperature,
                            Conductivity = r.Conductivity,
                            Salinity = r.Salinity,
                            Density = r.Density,
                            SoundVelocity = r.SoundVelocity,
                            ExtraSensors = r.ExtraSensors,
                        });
                }
                finally { _syncClearing = false; }

                // Set directly rather than through SwitchToSourceIfNeeded. That method would clear
                // the plot just loaded and would set the table source to Serial for any value
                // other than 2.
                _dataSource = 3;

                NavigateToTab("datascroll");
                PlotVM.CurrentDisplayView = PlotDisplayView.ProfileChart;
                // The status message takes the dataset's instrument ID and record count as format
                // arguments.
                StatusMessage = Loc.T("Shell_DatasetImported", dataset.InstrumentID, dataset.RecordCount);
            });

        // 初始化命令
        ConnectCommand = new RelayCommand(ExecuteConnect, CanExecuteConnect);
        DisconnectCommand = new RelayCommand(ExecuteDisconnect, CanExecuteDisconnect);
        ShowConfigCommand = new RelayCommand(ExecuteShowConfig);
        ShowBackupCommand = new RelayCommand(ExecuteShowBackup);
        ShowCalibrationCommand = new RelayCommand(ExecuteShowCalibration);
        ShowFirmwareCommand = new RelayCommand(ExecuteShowFirmware);
        ShowSimulationCommand = new RelayCommand(ExecuteShowSimulation);
        AboutCommand = new RelayCommand(ExecuteAbout);
        ClearPlotCommand = new RelayCommand(ExecuteClearPlot);
        // ExportCommand and SaveRealTimeDataCommand share the same handlers, so both produce the
        // same export dialog.
        ExportCommand = new RelayCommand(ExecuteSaveRealTimeData, CanExecuteSaveRealTimeData);
        DeleteHistoryCommand = new RelayCommand(ExecuteDeleteHistory);
        SaveRealTimeDataCommand = new RelayCommand(ExecuteSaveRealTimeData, CanExecuteSaveRealTimeData);
        // The config panel's own command instance is exposed here, so its CanExecute state and
        // behaviour are the panel's.
        SetPressureZeroCommand = DeviceConfigVM.SetPressureZeroCommand;
        ToggleFullscreenCommand = new RelayCommand(ExecuteToggleFullscreen);
        NavigateToTabCommand = new RelayCommand(ExecuteNavigateToTab);
        // These predicates read IsRecording. The start and stop handlers call
        // CommandManager.InvalidateRequerySuggested so the buttons re-evaluate after each change.
        StartRecordingCommand = new RelayCommand(ExecuteStartRecording, _ => !IsRecording);
        StopRecordingCommand = new RelayCommand(ExecuteStopRecording, _ => IsRecording);
        ToggleRecordingCommand = new RelayCommand(ExecuteToggleRecording);
        OpenRecordsFolderCommand = new RelayCommand(ExecuteOpenRecordsFolder);

        // 订阅串口事件
        _serialService.ConnectionStateChanged += OnConnectionStateChanged;
        // These events can arrive off the UI thread. Each handler below posts its UI work with
        // BeginInvoke instead of touching bound properties directly.
        _serialService.DataReceived += OnDataReceived;
        _serialService.DeviceInfoUpdated += OnDeviceInfoUpdated;
        _serialService.ErrorOccurred += OnErrorOccurred;
        _serialService.LogMessage += OnLogMessage;

        // 启动心跳计时器（500ms间隔）
        _heartbeatTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        // The indicator goes dark once no frame has arrived for more than 500 ms. For example,
        // with the last frame at t=0, a tick at 0.4 s keeps it lit and a tick at 0.9 s sees 900 >
        // 500 and turns it off, so it can take up to about one second to go dark.
        _heartbeatTimer.Tick += (s, e) =>
        {
            if (HeartbeatActive)
            {
                if ((DateTime.Now - _lastDataReceivedTime).TotalMilliseconds > 500)
                {
                    HeartbeatActive = false;
                }
            }

            // Polls the service on every tick, so IsConnected catches up even when no
            // ConnectionStateChanged event is delivered.
            IsConnected = _serialService.IsConnected;
        };
        _heartbeatTimer.Start();

        // 初始化视图
        SelectedView = DeviceConfigVM;
        SelectedTabIndex = 0;

        Loc.LanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged()
    {
        UpdateDeviceRtcString();

        // 状态栏: 跟随最近转换过的消息(或就绪瞬态)按新语言重渲; 用户未改状态栏时同步翻
        string ready = Loc.T("StatusReady");
        // Retranslates the status bar only if it still shows the ready text in the previous
        // language. _readyText is then moved to the new language so the next switch compares
        // against it.
        if (StatusMessage == _readyText) StatusMessage = ready;
        _readyText = ready;
        // Once any log has been received, the status bar is set to that latest log re-rendered in
        // the new language, replacing whatever was shown.
        if (_lastLog != null)
        {
            StatusMessage = _lastLog.Localize();
            _lastLogText = StatusMessage;
        }

        if (IsConnected)
        {
            // Uses the same condition as the constructor's DeviceTypeName handler, so the title is
            // retranslated only when it already shows device details.
            var dev = _serialService.CurrentDevice;
            if (dev != null && !string.IsNullOrEmpty(dev.FirmwareVersion))
                Title = $"TELROTIA - {PropertiesVM.DeviceTypeName} ({dev.DeviceID})";
        }
    }

    /// <summary>请求窗口切换到指定标签页(由 MainWindow 订阅以同步侧边栏按钮高亮)</summary>
    public event Action<string>? TabNavigationRequested;

    /// <summary>按标签 ID 导航: 通知窗口切换标签页并同步按钮高亮</summary>
    private void NavigateToTab(string tabId)
    {
        // 进入「设备配置」时按统一分档刷新量程/滤波器选项 (确保一进入就是目标设备的选项集)
        if (tabId == "config") DeviceConfigVM.RefreshKindDependentOptions();
        // The window does the actual tab switching. The config options are refreshed before the
        // event is raised, so the config tab opens with the current device's option set.
        TabNavigationRequested?.Invoke(tabId);
    }

    private void ExecuteNavigateToTab(object? parameter)
    {
        // A parameter that is not a string is ignored. "datascroll" additionally forces the
        // profile chart, matching what simulation start and dataset import do.
        if (parameter is string tabId)
        {
            NavigateToTab(tabId);
            if (tabId == "datascroll")
                PlotVM.CurrentDisplayView = PlotDisplayView.ProfileChart;
        }
    }

    #region 命令实现

    private bool CanExecuteConnect(object? parameter)
    {
        // Reads the service directly rather than the IsConnected property, which can lag behind by
        // a dispatcher post or a heartbeat tick.
        return !_serialService.IsConnected;
    }

    private void ExecuteConnect(object? parameter)
    {
        try
        {
            // This interim text is later replaced by OnConnectionStateChanged. The catch only sees
            // exceptions the navigator's command throws synchronously.
            StatusMessage = Loc.T("Shell_Connecting");
            NavigatorVM.ConnectCommand.Execute(parameter);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.T("Shell_ConnectError", ex.Message);
        }
    }

    private bool CanExecuteDisconnect(object? parameter)
    {
        return _serialService.IsConnected;
    }

    private void ExecuteDisconnect(object? parameter)
    {
        try
        {
            // Disconnection goes through the navigator's command, the same path
            // DisconnectSerialIfConnected uses.
            NavigatorVM.DisconnectCommand.Execute(parameter);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.T("Shell_DisconnectError", ex.Message);
        }
    }

    private void ExecuteShowConfig(object? parameter)
    {
        NavigateToTab("config");
        StatusMessage = Loc.T("DeviceConfiguration");
    }

    private void ExecuteShowBackup(object? parameter)
    {
        NavigateToTab("backup");
        StatusMessage = Loc.T("Shell_DataBackup");
    }

    private void ExecuteShowCalibration(object? parameter)
    {
        NavigateToTab("calibration");
        StatusMessage = Loc.T("CalibrationManagement");
    }

    private void ExecuteShowFirmware(object? parameter)
    {
        NavigateToTab("firmware");
        StatusMessage = Loc.T("FirmwareUpgrade");
    }

    private void ExecuteShowSimulation(object? parameter)
    {
        NavigateToTab("simulation");
        StatusMessage = Loc.T("Shell_SimulationMode");
    }

    private void ExecuteClearPlot(object? parameter)
    {
        PlotVM.ClearPlot();
        StatusMessage = Loc.T("Shell_ChartCleared");
    }

    private void ExecuteToggleFullscreen(object? parameter)
    {
        PlotVM.ToggleFullscreen();
    }

    /// <summary>
    /// Exceptions from the awaited clear are caught inside this async void handler. Without a
    /// connection it returns after a hint, and it does nothing unless the user confirms with Yes.
    /// </summary>
    private async void ExecuteDeleteHistory(object? parameter)
    {
        if (!_serialService.IsConnected)
        {
            StatusMessage = Loc.T("Shell_NotConnectedHint");
            LocalizedMessageBox.Show(Loc.T("Shell_ConnectFirstMsg"), Loc.T("StatusDisconnected"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = LocalizedMessageBox.Show(Loc.T("Shell_DeleteHistoryConfirm"), Loc.T("Shell_DeleteHistoryTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            var success = await _serialService.ClearStorageSpaceAsync();
            StatusMessage = success ? Loc.T("Shell_HistoryDeleted") : Loc.T("Shell_HistoryDeleteFailed");
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.T("Shell_DeleteHistoryError", ex.Message);
        }
    }

    private bool CanExecuteSaveRealTimeData(object? parameter)
    {
        // The export commands are enabled only while the plot holds at least one point. The
        // handler checks the count again in case it changed.
        return PlotVM.GetAllDataPoints().Count > 0;
    }

    private void ExecuteSaveRealTimeData(object? parameter)
    {
        try
        {
            var dataPoints = PlotVM.GetAllDataPoints();
            if (dataPoints.Count == 0)
            {
                StatusMessage = Loc.T("Shell_NoDataToSave");
                return;
            }

            // SampleIndex is 1-based, so the first point gets 1. Pressure and Depth both take the
            // point's Depth value.
            var dataRecords = dataPoints.Select((p, i) => new DataRecord
            {
                Timestamp = p.Timestamp,
                Temperature = p.Temperature,
                Conductivity = p.Conductivity,
                Pressure = p.Depth,
                Depth = p.Depth,
                Salinity = p.Salinity,
                SoundVelocity = p.SoundVelocity,
                Density = p.Density,
                SampleIndex = i + 1
            }).ToList();

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Loc.T("Shell_ExportFilter"),
                FilterIndex = 1,
                Title = Loc.T("Shell_SaveRealTimeData"),
                FileName = $"ctd_realtime_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                var filePath = saveFileDialog.FileName;
                // Only the Excel choice forces an extension. For example, "run1.csv" saved with
                // filter 2 becomes "run1.xlsx", while the other filters keep the name as entered.
                if (saveFileDialog.FilterIndex == 2) filePath = WithExtension(filePath, ".xlsx");
                bool success;
                string formatInfo;

                // FilterIndex is 1-based: 2 is Excel, 3 TXT, 4 MATLAB, 5 ODV. Index 1 or any other
                // value falls through to CSV.
                switch (saveFileDialog.FilterIndex)
                {
                    case 2: success = _dataExportService.ExportToExcel(dataRecords, filePath); formatInfo = "Excel"; break;
                    case 3: success = _dataExportService.ExportToTxt(dataRecords, filePath, true); formatInfo = "TXT"; break;
                    case 4: success = _dataExportService.ExportToMat(dataRecords, filePath, "data"); formatInfo = "MATLAB"; break;
                    case 5: success = _dataExportService.ExportToOdv(dataRecords, filePath, "CTD"); formatInfo = "ODV"; break;
                    default: success = _dataExportService.ExportToCsv(dataRecords, filePath, true); formatInfo = "CSV"; break;
                }

                if (success)
                {
                    StatusMessage = Loc.T("Shell_SavedRecords", dataRecords.Count, formatInfo);
                    LocalizedMessageBox.Show(Loc.T("Shell_SaveSuccessMsg", filePath), Loc.T("Shell_SaveComplete"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    StatusMessage = Loc.T("Shell_SaveFailed");
                    LocalizedMessageBox.Show(Loc.T("Shell_SaveFailed"), Loc.T("Shell_SaveError"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.T("Shell_SaveErrorMsg", ex.Message);
            LocalizedMessageBox.Show(Loc.T("Shell_SaveErrorMsg", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string WithExtension(string path, string extension)
        => Path.ChangeExtension(path, extension);

    private void ExecuteAbout(object? parameter)
    {
        // Builds the same version string as AppVersionText, with the same fallback when the
        // assembly has no version.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "4.0.0";
        LocalizedMessageBox.Show(
            Loc.T("Shell_AboutText", version),
            Loc.T("Shell_AboutTitle"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        StatusMessage = Loc.T("Shell_AboutStatus", version);
    }

    #endregion

    #region 事件处理

    /// <summary>
    /// On connect, unless a dataset is loaded, the plot and extra sensors are cleared and
    /// _extraSensorDeviceId is forgotten, so the next device info adopts the device's ID without a
    /// second clear. On disconnect the device kind drops to 0, and an imported dataset keeps its
    /// extra columns.
    /// </summary>
    private void OnConnectionStateChanged(object? sender, bool connected)
    {
        // 使用BeginInvoke异步处理UI更新，避免阻塞串口线程导致死锁
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new System.Action(() =>
            {
                IsConnected = connected;
                StatusMessage = connected ? Loc.T("StatusConnected") : Loc.T("Shell_StatusDisconnected");

                if (connected)
                {
                    if (_dataSource != 3)
                    {
                        PlotVM.ClearPlot();
                        PlotVM.ClearExtraSensors();
                        DataOutputVM.ClearExtraColumns();
                        _extraSensorDeviceId = null;
                    }
                }
                else
                {
                    PlotVM.SetDeviceKind(0);
                    DataOutputVM.SetDeviceKind(0);

                    if (_dataSource != 3)
                    {
                        PlotVM.ClearExtraSensors();
                        DataOutputVM.ClearExtraColumns();
                        _extraSensorDeviceId = null;
                    }
                }

                // Connect and Disconnect CanExecute read the service state, so WPF is asked to
                // re-query them after every connection change.
                CommandManager.InvalidateRequerySuggested();
            }));
    }

    /// <summary>
    /// The arrival time is stamped on the calling thread before the post, so a busy dispatcher does
    /// not make the heartbeat look stale. The heartbeat is lit only while the service reports a
    /// connection.
    /// </summary>
    private void OnDataReceived(object? sender, CTDDataPoint data)
    {
        // 更新心跳时间戳
        _lastDataReceivedTime = DateTime.Now;

        // 使用BeginInvoke异步处理数据，避免阻塞串口线程导致死锁
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new System.Action(() =>
            {
                // 设备正在发送数据，保持心跳
                if (_serialService.IsConnected)
                {
                    HeartbeatActive = true;
                }

                // The first serial frame after a simulation or dataset import clears the plot and
                // switches the table to Serial. The point then goes to plot, table and record file
                // in that order.
                SwitchToSourceIfNeeded(1);
                PlotVM.AddDataPoint(data);
                DataOutputVM.AddDataPoint(data);
                WriteRecordLine(data);
            }), System.Windows.Threading.DispatcherPriority.Normal);
    }

    /// <summary>
    /// 当数据源变化时,切换数据输出来源并清空绘图区
    /// </summary>
    private void SwitchToSourceIfNeeded(int source)
    {
        // This runs for every frame, so an unchanged source returns at once. Any source other than
        // 2 maps to Serial in the table.
        if (_dataSource == source) return;
        _dataSource = source;
        DataOutputVM.SetSource(source == 2 ? DataSourceKind.Simulation : DataSourceKind.Serial);
        PlotVM.ClearPlot();
    }

    /// <summary>
    /// 串口已连接时自动断开，确保数据源单向
    /// </summary>
    private void DisconnectSerialIfConnected()
    {
        // Uses the navigator's command so the disconnect follows the same path as the user's
        // Disconnect button.
        if (_serialService.IsConnected)
        {
            NavigatorVM.DisconnectCommand.Execute(null);
        }
    }

    /// <summary>
    /// 手动导入数据集文件
    /// </summary>
    public void ImportDatasetFile(string filePath)
    {
        // 先加载文件并添加到管理站
        NavigatorVM.AddDatasetFromFile(filePath);

        // 然后执行导入
        var dataset = NavigatorVM.DatasetList.FirstOrDefault(d =>
            string.Equals(d.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        // The dataset is found by case-insensitive path after loading. If loading added nothing
        // for that path, no import happens and no message is shown here.
        if (dataset != null)
        {
            NavigatorVM.ImportDataset(dataset);
        }
    }

    private void ExecuteStartRecording(object? parameter)
    {
        try
        {
            // Cancelling the folder dialog returns before any recording state changes.
            using var folderBrowser = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Loc.T("Shell_SelectRecordFolder"),
                UseDescriptionForTitle = true,
                SelectedPath = RecordingDirectory
            };

            if (folderBrowser.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            RecordingDirectory = folderBrowser.SelectedPath;
            // CreateDirectory does nothing if the folder already exists. The file name is stamped
            // to the second, giving a new file for each start.
            System.IO.Directory.CreateDirectory(RecordingDirectory);

            var fileName = $"ctd_record_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
            var filePath = System.IO.Path.Combine(RecordingDirectory, fileName);

            // The column set is fixed here. Headers are "Index" and "Time" followed by one header
            // per snapshot column, which is the same order WriteRecordLine uses for its cells.
            _recordColumns = BuildRecordColumns();
            var headers = new List<string> { "Index", "Time" };
            headers.AddRange(_recordColumns.Select(c => c.header));

            _recordWriter = new XlsxStreamWriter();
            _recordWriter.Start(filePath, headers, "CTD Data", null, 1);
            // Reset before IsRecording is set, so the first written row is numbered 1.
            _recordIndex = 0;
            RecordingFilePath = filePath;
            IsRecording = true;

            StatusMessage = Loc.T("Shell_RecordingTo", filePath);
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.T("Shell_StartRecordingError", ex.Message);
        }
    }

    private void ExecuteStopRecording(object? parameter)
    {
        try
        {
            // Disposing the writer closes the file. Clearing the columns leaves nothing stale for
            // the next start, which rebuilds them.
            _recordWriter?.Dispose();
            _recordWriter = null;
            _recordColumns.Clear();

            IsRecording = false;
            StatusMessage = Loc.T("Shell_RecordSaved", RecordingFilePath);
            RecordingSavedNotification = Loc.T("Shell_RecordSavedNotification", RecordingFilePath);
            CommandManager.InvalidateRequerySuggested();

            // A one-shot timer: it stops itself on the first tick, three seconds later, and hides
            // the notification by setting it to null.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                RecordingSavedNotification = null;
            };
            timer.Start();
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.T("Shell_StopRecordingError", ex.Message);
        }
    }

    private void ExecuteToggleRecording(object? parameter)
    {
        if (IsRecording)
            ExecuteStopRecording(parameter);
        else
            ExecuteStartRecording(parameter);
    }

    private void ExecuteOpenRecordsFolder(object? parameter)
    {
        try
        {
            // Prefers the folder of the last recorded file and falls back to RecordingDirectory.
            // The folder is created if it is missing, and quoted so paths with spaces reach
            // explorer as one argument.
            string folder = string.IsNullOrEmpty(RecordingFilePath)
                ? RecordingDirectory
                : System.IO.Path.GetDirectoryName(RecordingFilePath) ?? RecordingDirectory;

            if (!System.IO.Directory.Exists(folder))
                System.IO.Directory.CreateDirectory(folder);

            System.Diagnostics.Process.Start("explorer.exe", $"\"{folder}\"");
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.T("Shell_OpenFolderError", ex.Message);
        }
    }

    /// <summary>
    /// 根据当前勾选的数据输出列动态构建记录列定义
    /// </summary>
    private List<(string header, Func<CTDDataPoint, string> selector, int decimals)> BuildRecordColumns()
    {
        // Only columns visible in the data output table are recorded. The pressure column reads
        // the Depth field, and the fixed columns use F4, so a temperature of 12.34567 is written
        // as "12.3457".
        var cols = new List<(string, Func<CTDDataPoint, string>, int)>();
        if (DataOutputVM.IsConductivityVisible)
            cols.Add((Loc.T("ColConductivity"), d => d.Conductivity.ToString("F4"), 4));
        if (DataOutputVM.IsTemperatureVisible)
            cols.Add((Loc.T("ColTemperature"), d => d.Temperature.ToString("F4"), 4));
        if (DataOutputVM.IsPressureVisible)
            cols.Add((Loc.T("ColPressure"), d => d.Depth.ToString("F4"), 4));
        if (DataOutputVM.IsSalinityVisible)
            cols.Add((Loc.T("ColSalinity"), d => d.Salinity.ToString("F4"), 4));
        if (DataOutputVM.IsSoundVelocityVisible)
            cols.Add((Loc.T("ColSoundVelocity"), d => d.SoundVelocity.ToString("F4"), 4));
        if (DataOutputVM.IsDensityVisible)
            cols.Add((Loc.T("ColDensity"), d => d.Density.ToString("F4"), 4));
        // Extra sensor columns use their own display name, format and decimals. A point that lacks
        // that sensor gets an empty cell, so the columns stay aligned.
        foreach (var name in DataOutputVM.ExtraColumns)
            cols.Add((ExtraSensorUnits.DisplayName(name),
                d => d.ExtraSensors.TryGetValue(name, out var v) ? ExtraSensorUnits.FormatValue(name, v) : string.Empty,
                ExtraSensorUnits.Decimals(name)));
        return cols;
    }

    private void WriteRecordLine(CTDDataPoint data)
    {
        // Does nothing when no recording is active, so OnDataReceived can call it on every frame.
        if (_recordWriter == null) return;

        try
        {
            _recordIndex++;

            // The timestamp uses the invariant culture with milliseconds, so the Time column has
            // the same layout whatever the system culture.
            var cells = new List<string> { _recordIndex.ToString(), data.Timestamp.ToString("yyyy/MM/dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) };
            cells.AddRange(_recordColumns.Select(c => c.selector(data)));
            // The style list matches the cell list one for one. Index and Time get -1, followed by
            // each column's decimals.
            var style = new List<int> { -1, -1 };
            style.AddRange(_recordColumns.Select(c => c.decimals));
            _recordWriter.WriteRow(cells, 1, style);

            // Flushes after rows 20, 40, 60 and so on, rather than after every row.
            if (_recordIndex % 20 == 0) _recordWriter.Flush();
        }
        catch (Exception ex)
        {
            // A failed write stops the recording, which closes the writer. The write-error status
            // then replaces the saved status that stopping set.
            ExecuteStopRecording(null);
            StatusMessage = Loc.T("Shell_WriteError", ex.Message);
        }
    }

    private void OnDeviceInfoUpdated(object? sender, DeviceInfo deviceInfo)
    {
        // 使用BeginInvoke异步处理设备信息，避免阻塞串口线程导致死锁
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new System.Action(() =>
            {
                // The title shows device details only once a firmware version has been reported.
                if (!string.IsNullOrEmpty(deviceInfo.FirmwareVersion))
                {
                    Title = $"TELROTIA - {PropertiesVM.DeviceTypeName} ({deviceInfo.DeviceID})";
                }

                PlotVM.SetDeviceKind(deviceInfo.DeviceTypeCode);
                DataOutputVM.SetDeviceKind(deviceInfo.DeviceTypeCode);
                
                // An empty ID and the literal "--------" are both treated as no ID, which leaves
                // the extra-sensor state untouched.
                string? deviceId = string.IsNullOrWhiteSpace(deviceInfo.DeviceID) || deviceInfo.DeviceID == "--------" ? null : deviceInfo.DeviceID;
                // The first real ID after a connect is adopted without clearing. For example, null
                // then "A1" adopts A1, a repeated "A1" does nothing, and a later "B2" clears extra
                // sensors, columns and plot before adopting B2.
                if (deviceId != null && deviceId != _extraSensorDeviceId)
                {
                    if (_extraSensorDeviceId != null)
                    {
                        PlotVM.ClearExtraSensors();
                        DataOutputVM.ClearExtraColumns();
                        PlotVM.ClearPlot();
                    }
                    _extraSensorDeviceId = deviceId;
                }

                // 刷新RTC时钟（解析设备回复的标准时间）
                if (!string.IsNullOrEmpty(deviceInfo.RtcString) && deviceInfo.RtcString.Length >= 14)
                {
                    var dt = RtcInfo.FromString(deviceInfo.RtcString).ToDateTime();
                    _deviceRtcTime = dt == DateTime.MinValue ? null : dt;
                }
                else
                {
                    _deviceRtcTime = null;
                }

                UpdateDeviceRtcString();
            }));
    }

    /// <summary>
    /// The connection-testing check runs on the calling thread before anything is posted, so errors
    /// during a device search never reach the status bar.
    /// </summary>
    private void OnErrorOccurred(object? sender, string error)
    {
        // 正在搜索设备时直接忽略错误,不切换状态
        if (_serialService.IsConnectionTesting) return;

        // 使用BeginInvoke异步处理错误，避免阻塞串口线程导致死锁
        System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // 重复错误过滤: 相同错误在 2 秒内只显示一次
            if (error == _lastErrorText && (DateTime.Now - _lastErrorTime).TotalSeconds < 2) return;
            // Only displayed errors move the window. For example, "Timeout" at 0 s is shown, again
            // at 1.5 s it is dropped, and at 2.5 s it is shown because the window still counts
            // from 0 s.
            _lastErrorText = error;
            _lastErrorTime = DateTime.Now;
            StatusMessage = Loc.T("Shell_ErrorPrefix", error);
        }));
    }

    /// <summary>
    /// The event args are kept so OnLanguageChanged can re-localize the latest log. Each new log
    /// replaces the status bar text.
    /// </summary>
    private void OnLogMessage(object? sender, LogMessageEventArgs e)
    {
        // 使用BeginInvoke异步处理日志消息，避免阻塞串口线程导致死锁
        System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
        {
            _lastLog = e;
            StatusMessage = e.Localize();
            _lastLogText = StatusMessage;
        }));
    }

    #endregion
}
