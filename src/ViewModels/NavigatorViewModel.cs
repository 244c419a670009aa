/*
 * Manages the serial-port connection bar and the list of loaded datasets for the navigator page.
 * Port names come from the system, are sorted by their numeric part, and are re-read every two
 * seconds by a dispatcher timer that also drops a connection whose port has disappeared. Manual
 * connect and auto-connect both open a port through the serial service, confirm the device by
 * waiting for a "GSDR" JSON frame, and only then confirm the connection and start polling. Dataset
 * files (.json, .csv, .xlsx, .xlsm) are parsed into records, kept in an observable list keyed by
 * path, and exported or handed to the parent through an event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using TELROTIA.Models;
using TELROTIA.Services;
using TELROTIA.Helpers;
using TELROTIA.Protocols;
using Microsoft.Win32;

namespace TELROTIA.ViewModels
{
    /// <summary>
    /// 数据导航页面的主视图模型
    /// </summary>
    public class NavigatorViewModel : ObservableObject
    {
        private readonly ISerialService _serialService;
        private readonly IDataExportService _dataExportService;
        /// <summary>
        /// Background-priority timer that re-checks the port list and the live connection state
        /// every two seconds; it is started in the constructor.
        /// </summary>
        private readonly DispatcherTimer _portWatcher;
        
        /// <summary>
        /// Refreshed in place by RefreshPorts (cleared and refilled) rather than replaced, so
        /// existing bindings keep the same collection.
        /// </summary>
        private ObservableCollection<string> _availablePorts = new ObservableCollection<string>();
        private string _selectedPort;
        /// <summary>
        /// Default rate; the value is also the first rate tried in both baud lists.
        /// </summary>
        private int _selectedBaudRate = 115200;
        private DeviceType _deviceType;
        private ObservableCollection<DatasetFile> _datasetList = new ObservableCollection<DatasetFile>();
        private DatasetFile _selectedDataset;
        private bool _isConnected;
        private bool _isAutoConnecting;
        /// <summary>
        /// Once true, ExecuteConnect opens the chosen port and rate without the device probe;
        /// nothing in this class sets it back to false.
        /// </summary>
        private bool _manualConnectMode;
        private string _autoConnectStatus = string.Empty;
        /// <summary>
        /// Manual connect walks these rates in list order for every scanned port, so 115200 is
        /// tried before 9600.
        /// </summary>
        private ObservableCollection<int> _availableBaudRates = new ObservableCollection<int>
        {
            115200,
            9600
        };
        
        /// <summary>
        /// 可用的串口列表
        /// </summary>
        public ObservableCollection<string> AvailablePorts
        {
            get => _availablePorts;
            set => SetProperty(ref _availablePorts, value);
        }
        
        /// <summary>
        /// 选中的串口
        /// </summary>
        public string SelectedPort
        {
            get => _selectedPort;
            set => SetProperty(ref _selectedPort, value);
        }
        
        /// <summary>
        /// 选中的波特率
        /// </summary>
        public int SelectedBaudRate
        {
            get => _selectedBaudRate;
            set => SetProperty(ref _selectedBaudRate, value);
        }

        /// <summary>供连接栏波特率下拉绑定</summary>
        public ObservableCollection<int> AvailableBaudRates
        {
            get => _availableBaudRates;
            set => SetProperty(ref _availableBaudRates, value);
        }

        /// <summary>首页对话框选择的设备类型（CTD / SVP / WL / DO）</summary>
        public DeviceType DeviceType
        {
            get => _deviceType;
            set => SetProperty(ref _deviceType, value);
        }
        
        /// <summary>
        /// 数据集列表
        /// </summary>
        public ObservableCollection<DatasetFile> DatasetList
        {
            get => _datasetList;
            set => SetProperty(ref _datasetList, value);
        }
        
        /// <summary>
        /// 选中的数据集
        /// </summary>
        public DatasetFile SelectedDataset
        {
            get => _selectedDataset;
            set => SetProperty(ref _selectedDataset, value);
        }
        
        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            private set => SetProperty(ref _isConnected, value);
        }
        
        /// <summary>
        /// 是否正在自动连接
        /// </summary>
        public bool IsAutoConnecting
        {
            get => _isAutoConnecting;
            set => SetProperty(ref _isAutoConnecting, value);
        }
        
        /// <summary>
        /// 是否处于手动连接模式
        /// </summary>
        public bool IsManualConnectMode
        {
            get => _manualConnectMode;
            private set => SetProperty(ref _manualConnectMode, value);
        }
        
        /// <summary>
        /// 自动连接状态信息
        /// </summary>
        public string AutoConnectStatus
        {
            get => _autoConnectStatus;
            set => SetProperty(ref _autoConnectStatus, value);
        }
        
        /// <summary>
        /// 刷新串口命令
        /// </summary>
        public ICommand RefreshPortsCommand { get; }
        
        /// <summary>
        /// 连接命令
        /// </summary>
        public ICommand ConnectCommand { get; }
        
        /// <summary>
        /// 断开连接命令
        /// </summary>
        public ICommand DisconnectCommand { get; }
        
        /// <summary>
        /// 打开数据文件命令
        /// </summary>
        public ICommand OpenDatasetCommand { get; }
        
        /// <summary>
        /// 导入数据集命令
        /// </summary>
        public ICommand ImportDatasetCommand { get; }
        
        /// <summary>
        /// 导出数据集命令
        /// </summary>
        public ICommand ExportDatasetCommand { get; }
        
        /// <summary>
        /// 自动连接命令
        /// </summary>
        public ICommand AutoConnectCommand { get; }

        /// <summary>
        /// 数据集导入请求事件，由父视图模型监听并切换到数据诊断页面
        /// </summary>
        public event Action<DatasetFile> DatasetImportRequested;
        
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="serialService">串口服务</param>
        /// <param name="dataExportService">数据导出服务</param>
        public NavigatorViewModel(ISerialService serialService, IDataExportService dataExportService)
        {
            // Both services are required; a null argument fails at construction rather than on
            // first use.
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
            _dataExportService = dataExportService ?? throw new ArgumentNullException(nameof(dataExportService));
            
            // 初始化命令
            RefreshPortsCommand = new RelayCommand(ExecuteRefreshPorts);
            ConnectCommand = new RelayCommand(ExecuteConnect, CanExecuteConnect);
            DisconnectCommand = new RelayCommand(ExecuteDisconnect, CanExecuteDisconnect);
            OpenDatasetCommand = new RelayCommand(ExecuteOpenDataset);
            ImportDatasetCommand = new RelayCommand(ExecuteImportDataset);
            ExportDatasetCommand = new RelayCommand(ExecuteExportDataset);
            // The async lambda lets the command await the scan; its exceptions are handled inside
            // ExecuteAutoConnectAsync.
            AutoConnectCommand = new RelayCommand(
                async p => await ExecuteAutoConnectAsync(p),
                p => CanExecuteAutoConnect(p));
            
            // 监听串口服务事件
            _serialService.ConnectionStateChanged += OnConnectionStateChanged;
            
            // 初始化时刷新可用串口
            RefreshPorts();

            // Created after the first RefreshPorts so the first tick compares against an already
            // filled list.
            _portWatcher = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            // The tick runs on the UI dispatcher, so it may touch AvailablePorts and bound
            // properties directly.
            _portWatcher.Tick += (_, _) => RefreshPortsIfChanged();
            _portWatcher.Start();
        }
        
        /// <summary>
        /// The service can raise this from a non-UI thread, so the property update and command
        /// requery are posted to the application dispatcher.
        /// </summary>
        private void OnConnectionStateChanged(object sender, bool connected)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                IsConnected = connected;
                // 以硬件实际状态为准，查询所有 CanExecute（含 CanExecuteDisconnect）
                CommandManager.InvalidateRequerySuggested();
            }));
        }

        /// <summary>端口名含数字则按数字升序排，避免 COM10 排在 COM2 前</summary>
        private static IOrderedEnumerable<string> OrderPortsByNumber(IEnumerable<string> ports)
        {
            // Sorts by the number formed from all digits in the name, then by the full name as a
            // tie-breaker; for example COM2 → 2 and COM10 → 10 put COM2 first.
            return ports
                .OrderBy(p =>
                {
                    // Every digit in the name is concatenated, so a name like "COM1A2" yields
                    // "12".
                    string digits = new string(p.Where(char.IsDigit).ToArray());
                    // Names with no digits, or with too many to fit an int, sort after all
                    // numbered ports.
                    return int.TryParse(digits, out int n) ? n : int.MaxValue;
                })
                .ThenBy(p => p);
        }

        private static HashSet<string> GetBluetoothPorts()
        {
            // Case-insensitive so a port found here matches names from SerialPort.GetPortNames
            // regardless of letter case.
            var btPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // WMI query for plug-and-play devices whose display name contains "(COM", i.e.
                // serial-style devices that show their port in parentheses.
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
                foreach (var obj in searcher.Get())
                {
                    var name = obj["Name"]?.ToString();
                    if (string.IsNullOrEmpty(name)) continue;
                    // Keeps only devices whose name mentions Bluetooth, in either Chinese or
                    // English.
                    if (name.IndexOf("蓝牙", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // Uses the last "(COM" so an earlier parenthesis in the device name is
                    // ignored; "… Bluetooth link (COM7)" gives open at "(COM7".
                    int open = name.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
                    if (open < 0) continue;
                    int close = name.IndexOf(')', open);
                    if (close < 0) continue;
                    // Takes the text between the parentheses, e.g. "COM7".
                    string port = name.Substring(open + 1, close - open - 1);
                    btPorts.Add(port);
                }
            }
            catch { }
            // Any WMI failure leaves the set empty, which makes the callers scan every port.
            return btPorts;
        }
        
        /// <summary>
        /// Used at startup, by the refresh command, before each connect or scan, and by the timer
        /// when the port set has changed.
        /// </summary>
        private void RefreshPorts()
        {
            try
            {
                var ports = OrderPortsByNumber(SerialPort.GetPortNames()).ToList();
                // Cleared even when the new list is empty, so a vanished port disappears from the
                // dropdown.
                AvailablePorts.Clear();
                foreach (var port in ports)
                {
                    AvailablePorts.Add(port);
                }

                // With no ports, SelectedPort is left at its old value.
                if (AvailablePorts.Count > 0)
                {
                    // Keeps the user's selection when it still exists; otherwise falls back to the
                    // lowest-numbered port.
                    if (string.IsNullOrEmpty(SelectedPort) || !AvailablePorts.Contains(SelectedPort))
                        SelectedPort = AvailablePorts[0];
                }
            }
            catch (Exception ex)
            {
                // 记录错误但不中断应用
                System.Diagnostics.Debug.WriteLine($"刷新串口失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Timer callback: syncs IsConnected with the service, drops a connection whose port
        /// vanished, and rebuilds the port list only when its contents changed.
        /// </summary>
        private void RefreshPortsIfChanged()
        {
            string[] ports;
            // If enumeration throws, this tick does nothing and the next tick tries again.
            try { ports = SerialPort.GetPortNames(); }
            catch { return; }

            // 以硬件状态为准，而非缓存属性
            IsConnected = _serialService.IsConnected;
            // Checks the service directly, not the cached IsConnected property.
            if (_serialService.IsConnected)
            {
                // The port name the service was configured with; if the system no longer lists it,
                // the device was unplugged.
                string requestedPort = _serialService.CurrentConfig.PortName;
                // Compared case-insensitively against the fresh enumeration.
                if (!string.IsNullOrEmpty(requestedPort) && !ports.Contains(requestedPort, StringComparer.OrdinalIgnoreCase))
                {
                    // Disconnect runs on the thread pool so the UI thread is not blocked; its
                    // exceptions are discarded.
                    _ = Task.Run(() => { try { _serialService.Disconnect(); } catch { } });
                    IsConnected = _serialService.IsConnected;
                    CommandManager.InvalidateRequerySuggested();
                }
            }

            // Same count and every new name already present means no change, so the list and
            // selection are left alone; the Contains check uses ordinary case-sensitive string
            // equality.
            if (ports.Length == AvailablePorts.Count && ports.All(p => AvailablePorts.Contains(p)))
                return;
            RefreshPorts();
        }
        
        private void ExecuteRefreshPorts(object parameter)
        {
            RefreshPorts();
        }
        
        private bool CanExecuteConnect(object parameter)
        {
            // This reads the service's live state rather than the cached IsConnected property. It
            // is off while an auto-connect scan probes the ports.
            return !_serialService.IsConnected &&
                   !IsAutoConnecting &&
                   !string.IsNullOrEmpty(SelectedPort) &&
                   SelectedBaudRate > 0;
        }
        
        /// <summary>
        /// 手动连接：先按用户选择尝试，失败则扫描其余非蓝牙端口与波特率；
        /// 仍失败则弹窗提示，用户确认后仅当前端口 + 当前波特率直接打开。
        /// </summary>
        private async void ExecuteConnect(object parameter)
        {
            try
            {
                // The user's choice is captured first because TryConnectAsync overwrites
                // SelectedPort and SelectedBaudRate on every attempt; the manual fallback below
                // must use the original pair.
                string userPort = SelectedPort;
                int userBaud = SelectedBaudRate;

                // After the user has once accepted an unverified connection, later connects go
                // straight to opening the port.
                if (_manualConnectMode)
                {
                    await ConnectWithoutVerifyAsync(userPort, userBaud);
                    return;
                }

                // Updates the dropdown; the scan then uses its own fresh, ordered enumeration.
                RefreshPorts();
                var ports = OrderPortsByNumber(SerialPort.GetPortNames()).ToArray();
                if (ports.Length == 0)
                {
                    LocalizedMessageBox.Show(Loc.T("Nav_NoSerialPortDetected"), Loc.T("Nav_ConnectFailed"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Bluetooth serial ports are left out of the scan; if every port is Bluetooth, all
                // of them are scanned.
                var btPorts = GetBluetoothPorts();
                var scanPorts = ports.Where(p => !btPorts.Contains(p)).ToArray();
                // For example, with ports COM3 and COM5 where COM5 is Bluetooth, only COM3 is
                // scanned; with only COM5, COM5 is scanned.
                if (scanPorts.Length == 0) scanPorts = ports;

                // Raised for the whole scan so CanExecuteAutoConnect stays false; it is cleared by
                // TryConnectAsync on success, below after a failed scan, or in the catch.
                _serialService.IsConnectionTesting = true;

                // The user's pair is tried first even if that port is Bluetooth and absent from
                // scanPorts.
                if (!string.IsNullOrEmpty(userPort))
                {
                    if (await TryConnectAsync(userPort, userBaud))
                        return;
                }

                // Order of attempts example: user COM5 at 115200, ports COM3 and COM5 →
                // COM5/115200, COM3/115200, COM3/9600, COM5/9600.
                foreach (var port in scanPorts)
                {
                    foreach (var baud in AvailableBaudRates)
                    {
                        // Skips the pair already tried above so no port and rate is opened twice.
                        if (port == userPort && baud == userBaud) continue;
                        if (await TryConnectAsync(port, baud))
                            return;
                    }
                }

                // Cleared before the message box so the auto-connect command becomes available
                // while the question is shown.
                _serialService.IsConnectionTesting = false;

                // The Yes/No question offers to open the user's original port and rate without
                // waiting for a device reply.
                var answer = LocalizedMessageBox.Show(
                    Loc.T("Nav_AllPortsNoResponseManual"),
                    Loc.T("Nav_ConnectFailed"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                // Any answer other than Yes ends the connect with nothing open.
                if (answer == MessageBoxResult.Yes)
                {
                    IsManualConnectMode = true;
                    await ConnectWithoutVerifyAsync(userPort, userBaud);
                }
            }
            catch (Exception ex)
            {
                _serialService.IsConnectionTesting = false;
                LocalizedMessageBox.Show(Loc.T("Nav_ConnectError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the port with 8N1 framing and no device probe, then confirms and starts polling; a
        /// failed open only shows a message.
        /// </summary>
        private async Task ConnectWithoutVerifyAsync(string port, int baud)
        {
            if (string.IsNullOrEmpty(port))
            {
                LocalizedMessageBox.Show(Loc.T("Nav_NoSerialPortDetected"), Loc.T("Nav_ConnectFailed"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Writes the pair back to the bound properties so the UI shows what was opened.
            SelectedPort = port;
            SelectedBaudRate = baud;
            var config = new SerialConfig
            {
                PortName = port,
                BaudRate = baud,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One
            };

            // The testing flag surrounds only the open call here; polling starts after it is
            // cleared.
            _serialService.IsConnectionTesting = true;
            bool ok = await Task.Run(() => _serialService.Connect(config, DeviceType));
            _serialService.IsConnectionTesting = false;

            if (!ok)
            {
                LocalizedMessageBox.Show(Loc.T("Nav_ManualConnectOpenFailed"), Loc.T("Nav_ConnectFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Called only after a successful open; the same confirm-then-poll order follows a
            // verified connection in TryConnectAsync and ExecuteAutoConnectAsync.
            _serialService.ConfirmConnection();
            _serialService.StartPolling(100);
        }

        /// <summary>
        /// One scan step: opens the port at 8N1, probes the device, and either keeps the connection
        /// (true) or closes it (false).
        /// </summary>
        private async Task<bool> TryConnectAsync(string port, int baud)
        {
            // The bound selection follows each attempt, so the dropdown shows the pair being
            // tried.
            SelectedPort = port;
            SelectedBaudRate = baud;
            var config = new SerialConfig
            {
                PortName = port,
                BaudRate = baud,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One
            };
            // Connect runs on the thread pool; a false result means the port could not be opened
            // and nothing needs to be closed.
            bool ok = await Task.Run(() => _serialService.Connect(config, DeviceType));
            if (!ok) return false;

            // The port opened but no GSDR reply came within 200 ms, so this is not the device.
            if (!await VerifyDeviceAsync(200))
            {
                // Closing the port before returning lets the next attempt open another port or the
                // same port at another rate.
                await Task.Run(() => _serialService.Disconnect());
                return false;
            }

            // The testing flag is cleared before confirming so the connection is treated as a
            // normal one from this point.
            _serialService.IsConnectionTesting = false;
            _serialService.ConfirmConnection();
            _serialService.StartPolling(100);
            return true;
        }

        /// <summary>
        /// Returns true if a JSON frame of type "GSDR" arrives within roughly timeoutMs after a
        /// sensor-data request was sent.
        /// </summary>
        private async Task<bool> VerifyDeviceAsync(int timeoutMs)
        {
            bool gotResponse = false;
            // Local handler sets a flag captured by the wait loop; other frame types are ignored.
            void Handler(object s, JsonFrameEventArgs e) { if (e.Type == "GSDR") gotResponse = true; }

            // Subscribed before the request is sent so a quick reply is not missed.
            _serialService.JsonFrameReceived += Handler;
            try
            {
                var sent = await _serialService.RequestSensorDataAsync();
                if (!sent) return false;

                // Checks every 20 ms; with timeoutMs 200 that is at most 10 waits, ending early
                // once the reply is seen.
                for (int elapsed = 0; elapsed < timeoutMs && !gotResponse; elapsed += 20)
                    await Task.Delay(20);

                return gotResponse;
            }
            catch { return false; }
            finally { _serialService.JsonFrameReceived -= Handler; }
        }
        
        /// <summary>
        /// Reads the service's live state, like CanExecuteConnect, so the button follows the
        /// hardware even before IsConnected is updated.
        /// </summary>
        private bool CanExecuteDisconnect(object parameter)
        {
            return _serialService.IsConnected;
        }
        
        /// <summary>
        /// Polling is stopped on the UI thread first, then the port is closed on the thread pool;
        /// IsConnected is updated by the service event or the timer, not here.
        /// </summary>
        private void ExecuteDisconnect(object parameter)
        {
            // 断开在后台线程执行，避免阻塞 UI 线程
            try { if (_serialService.IsPolling) _serialService.StopPolling(); } catch { }
            // The task is not awaited, so the command returns at once.
            Task.Run(() =>
            {
                try { _serialService.Disconnect(); }
                catch (Exception ex)
                {
                    // Errors from the background close are marshalled to the dispatcher because a
                    // message box must be shown on the UI thread.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        LocalizedMessageBox.Show(Loc.T("Nav_DisconnectError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
            });
        }
        
        private bool CanExecuteAutoConnect(object parameter)
        {
            // This blocks a second auto-connect while one is running, while a manual connect is
            // probing, as well as when already connected.
            return !_serialService.IsConnected && !IsAutoConnecting && !_serialService.IsConnectionTesting;
        }
        
        /// <summary>
        /// Scans every non-Bluetooth port at 115200 then 9600, keeping the first port whose device
        /// answers the GSDR probe.
        /// </summary>
        private async Task ExecuteAutoConnectAsync(object parameter)
        {
            // Set before any awaited work and followed by a requery so Connect and Auto-connect
            // disable immediately.
            IsAutoConnecting = true;
            AutoConnectStatus = Loc.T("Nav_ScanningPorts");
            CommandManager.InvalidateRequerySuggested();
            
            try
            {
                RefreshPorts();
                var ports = OrderPortsByNumber(SerialPort.GetPortNames()).ToArray();
                // A fixed rate list, independent of AvailableBaudRates.
                int[] baudRates = { 115200, 9600 };

                var btPorts = GetBluetoothPorts();
                var scanPorts = ports.Where(p => !btPorts.Contains(p)).ToArray();
                // Same Bluetooth filtering as manual connect; with no ports at all the loops do
                // nothing and the not-found message is shown.
                if (scanPorts.Length == 0) scanPorts = ports;

                foreach (var port in scanPorts)
                {
                    foreach (var baud in baudRates)
                    {
                        AutoConnectStatus = Loc.T("Nav_TryingPort", port, baud);
                        SelectedPort = port;
                        SelectedBaudRate = baud;

                        var config = new SerialConfig
                        {
                            PortName = port,
                            BaudRate = baud,
                            DataBits = 8,
                            Parity = Parity.None,
                            StopBits = StopBits.One
                        };

                        // Connect runs on the thread pool so the status text keeps updating
                        // between attempts.
                        bool connected = await Task.Run(() => _serialService.Connect(config, DeviceType));
                        if (connected)
                        {
                            // Same 200 ms probe as manual connect.
                            bool valid = await VerifyDeviceAsync(200);
                            if (valid)
                            {
                                _serialService.ConfirmConnection();
                                AutoConnectStatus = Loc.T("Nav_ConnectedPort", port, baud);
                                _serialService.StartPolling(100);
                                return;
                            }
                            else
                            {
                                // Closes a port that opened but did not answer, before moving to
                                // the next rate or port.
                                await Task.Run(() => _serialService.Disconnect());
                            }
                        }
                    }
                }

                // Reached only when no port and rate pair answered.
                AutoConnectStatus = Loc.T("Nav_DeviceNotFound");
                LocalizedMessageBox.Show(Loc.T("Nav_AutoConnectFailed"), Loc.T("Nav_AutoConnectFailedTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Errors only update the status text; no message box is shown here.
                AutoConnectStatus = Loc.T("Nav_ErrorPrefix", ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early return after success, so the commands
                // are re-enabled.
                IsAutoConnecting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
        
        /// <summary>
        /// Lets the user pick one file and passes it to AddDatasetFromFile, which reports its own
        /// load errors.
        /// </summary>
        private void ExecuteOpenDataset(object parameter)
        {
            try
            {
                // Filter and title text come from localized resources.
                var openFileDialog = new OpenFileDialog
                {
                    Filter = Loc.T("Nav_OpenDatasetFilter"),
                    Title = Loc.T("Nav_OpenDatasetTitle"),
                    Multiselect = false
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    AddDatasetFromFile(openFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(Loc.T("Nav_OpenDatasetError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// 从本地文件路径加载数据集（支持 .json / .csv / .xlsx / .xlsm）
        /// </summary>
        /// <param name="filePath">数据集文件路径</param>
        public void AddDatasetFromFile(string filePath)
        {
            // A null result means loading failed, with the reason in loadError; a JSON file that
            // deserializes to null also lands here with loadError still null.
            var dataset = LoadDatasetFromFile(filePath, out string loadError);
            if (dataset != null)
            {
                // Paths are compared with exact, case-sensitive string equality, so the same path
                // string is listed only once; opening it again replaces the listed entry.
                var listed = DatasetList.FirstOrDefault(d => d.FilePath == dataset.FilePath);
                if (listed == null)
                    DatasetList.Add(dataset);
                else
                    DatasetList[DatasetList.IndexOf(listed)] = dataset;
                // The new or replacing entry becomes the selection, so Import and Export act on it
                // next.
                SelectedDataset = dataset;
            }
            else
            {
                // The load error text is passed into the localized message.
                LocalizedMessageBox.Show(Loc.T("Nav_LoadDatasetFailed", loadError), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Chooses a parser by extension, case-insensitively; any other extension, or none, is read
        /// as JSON of a whole DatasetFile.
        /// </summary>
        private DatasetFile LoadDatasetFromFile(string filePath, out string error)
        {
            error = null;
            // FileNotFoundException derives from IOException, so a missing file also gets the
            // file-in-use message; other failures pass their own text.
            try
            {
                var ext = Path.GetExtension(filePath);
                if (string.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase))
                {
                    return LoadCsvDataset(filePath, out error);
                }
                // .xlsx and .xlsm share the same first-sheet reader.
                if (string.Equals(ext, ".xlsx", StringComparison.OrdinalIgnoreCase) || string.Equals(ext, ".xlsm", StringComparison.OrdinalIgnoreCase))
                {
                    return LoadXlsxDataset(filePath, out error);
                }
                else
                {
                    // JSON content is read with the shared-access reader so a file still open
                    // elsewhere can be loaded.
                    string jsonContent = ReadAllTextShared(filePath);
                    var dataset = JsonConvert.DeserializeObject<DatasetFile>(jsonContent);
                    // The stored path is replaced with the path actually opened, which
                    // AddDatasetFromFile uses to find duplicates.
                    if (dataset != null)
                        dataset.FilePath = filePath;
                    return dataset;
                }
            }
            catch (IOException) { error = Loc.T("Nav_ErrFileInUse"); return null; }
            catch (UnauthorizedAccessException) { error = Loc.T("Nav_ErrNoPermission"); return null; }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// Reads the whole file as text while allowing other processes to keep it open for reading
        /// or writing.
        /// </summary>
        private static string ReadAllTextShared(string filePath)
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Defaults to UTF-8 but switches encoding if a byte-order mark is present.
            using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        
        /// <summary>
        /// Hands the selected dataset to the parent through DatasetImportRequested after checking
        /// one is selected and it has records.
        /// </summary>
        private void ExecuteImportDataset(object parameter)
        {
            if (SelectedDataset == null)
            {
                LocalizedMessageBox.Show(Loc.T("Nav_ImportSelectFirst"), Loc.T("Nav_ImportDatasetTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A dataset with zero records is never raised to the parent.
            if (SelectedDataset.Records.Count == 0)
            {
                LocalizedMessageBox.Show(Loc.T("Nav_NoRecords"), Loc.T("Nav_ImportDatasetTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Nothing happens if no handler is attached.
            DatasetImportRequested?.Invoke(SelectedDataset);
        }

        /// <summary>
        /// 导入指定数据集（右键菜单调用）
        /// </summary>
        public void ImportDataset(DatasetFile dataset)
        {
            // A null argument leaves the current selection in place and imports that instead.
            if (dataset != null)
                SelectedDataset = dataset;
            ExecuteImportDataset(null);
        }

        /// <summary>
        /// 从列表中移除数据集
        /// </summary>
        public void RemoveDatasets(IEnumerable<DatasetFile> datasets)
        {
            // The input is copied first, so passing DatasetList itself or a view over it does not
            // change the collection while it is enumerated; SelectedDataset is left unchanged.
            foreach (var ds in datasets.ToList())
                DatasetList.Remove(ds);
        }

        /// <summary>
        /// 清空数据集列表
        /// </summary>
        public void ClearDatasets()
        {
            // The selection is cleared too, so Import and Export report that nothing is selected.
            DatasetList.Clear();
            SelectedDataset = null;
        }
        
        /// <summary>
        /// Saves the selected dataset in the format chosen by the dialog's filter index, defaulting
        /// the file name to the dataset's file name with .csv.
        /// </summary>
        private void ExecuteExportDataset(object parameter)
        {
            try
            {
                if (SelectedDataset == null)
                {
                    LocalizedMessageBox.Show(Loc.T("Nav_ExportSelectFirst"), Loc.T("Nav_ExportDatasetTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (SelectedDataset.Records.Count == 0)
                {
                    LocalizedMessageBox.Show(Loc.T("Nav_NoRecords"), Loc.T("Nav_ExportDatasetTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A dataset without a path, for example one not loaded from disk, is offered as
                // "dataset.csv".
                var baseName = string.IsNullOrEmpty(SelectedDataset.FilePath)
                    ? "dataset"
                    : Path.GetFileNameWithoutExtension(SelectedDataset.FilePath);

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = Loc.T("Nav_ExportDatasetFilter"),
                    Title = Loc.T("Nav_ExportDatasetTitle"),
                    FileName = baseName + ".csv"
                };

                // ShowDialog returns null or false when cancelled, so only an explicit true
                // continues.
                if (saveFileDialog.ShowDialog() != true)
                    return;

                var path = saveFileDialog.FileName;
                // FilterIndex is 1-based; index 2 is the Excel entry, and only that choice has its
                // extension forced to .xlsx.
                if (saveFileDialog.FilterIndex == 2)
                {
                    path = WithExtension(path, ".xlsx");
                }

                bool success;
                // Mapping: 2 → Excel, 3 → text, 4 → whole dataset through SaveDataset, anything
                // else (the first entry) → CSV; it depends on the order of the localized filter
                // string.
                switch (saveFileDialog.FilterIndex)
                {
                    case 2:
                        success = _dataExportService.ExportToExcel(SelectedDataset.Records, path);
                        break;
                    case 3:
                        success = _dataExportService.ExportToTxt(SelectedDataset.Records, path, true);
                        break;
                    case 4:
                        success = _dataExportService.SaveDataset(SelectedDataset, path);
                        break;
                    default:
                        success = _dataExportService.ExportToCsv(SelectedDataset.Records, path, true);
                        break;
                }

                if (success)
                    LocalizedMessageBox.Show(Loc.T("Nav_ExportSuccess", path), Loc.T("Nav_ExportDatasetTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    LocalizedMessageBox.Show(Loc.T("Nav_ExportFailed"), Loc.T("Nav_ExportDatasetTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(Loc.T("Nav_ExportError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Path.ChangeExtension replaces an existing extension or adds one: "data.csv" →
        /// "data.xlsx", "data" → "data.xlsx".
        /// </summary>
        private static string WithExtension(string path, string extension)
        {
            return Path.ChangeExtension(path, extension);
        }

        private DatasetFile LoadCsvDataset(string filePath, out string error)
        {
            // Splits on CRLF or LF; a trailing newline produces an empty last line, which the
            // parser skips.
            var allLines = ReadAllTextShared(filePath).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            return ParseDelimitedLines(allLines, filePath, out error);
        }

        private DatasetFile LoadXlsxDataset(string filePath, out string error)
        {
            List<string[]> rows;
            try
            {
                rows = XlsxReader.ReadFirstSheet(filePath);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
            // Each sheet row is joined with commas so the spreadsheet goes through the same parser
            // as CSV.
            var lines = rows.Select(r => string.Join(",", r)).ToArray();
            return ParseDelimitedLines(lines, filePath, out error);
        }

        private DatasetFile ParseDelimitedLines(string[] lines, string filePath, out string error)
        {
            error = null;
            // At least a header and one more line are needed; a header plus a trailing empty line
            // passes this check and then fails with the no-parseable-rows error.
            if (lines.Length < 2)
            {
                error = Loc.T("Nav_ErrFileEmpty");
                return null;
            }

            // Removes a UTF-8 byte-order mark that a text read may leave at the start of the
            // header.
            var headerLine = lines[0].TrimStart('\uFEFF');
            // The first header cell picks the layout: Index → template, Time → fixed time layout,
            // Timestamp → timestamp layout; "Timestamp," does not match "Time," because the fifth
            // character differs.
            bool isTemplate = headerLine.StartsWith("Index,", StringComparison.OrdinalIgnoreCase);
            bool isTimeFile = headerLine.StartsWith("Time,", StringComparison.OrdinalIgnoreCase);
            bool isTimestampFile = headerLine.StartsWith("Timestamp,", StringComparison.OrdinalIgnoreCase);
            if (!isTemplate && !isTimeFile && !isTimestampFile)
            {
                error = Loc.T("Nav_ErrUnknownHeader");
                return null;
            }

            // Header cells are not trimmed; FindHeader matches by substring, so surrounding spaces
            // do not matter there.
            var headers = headerLine.Split(',');
            // Returns the first column, scanning left to right, whose header contains any keyword
            // case-insensitively, or -1 if none does.
            int FindHeader(params string[] keywords)
            {
                for (int j = 0; j < headers.Length; j++)
                    foreach (var k in keywords)
                        if (headers[j].IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                            return j;
                return -1;
            }

            // Each quantity is searched under its Chinese, English and Russian header names; the
            // indices are used only by the template layout.
            int iCond = FindHeader("电导率", "Conductivity", "Электропроводность");
            int iTemp = FindHeader("温度", "Temperature", "Температура");
            int iPress = FindHeader("压力", "Pressure", "Давление");
            int iSal = FindHeader("盐度", "Salinity", "Солёность");
            int iSoundVel = FindHeader("声速", "Sound Velocity", "SoundVelocity", "Скорость звука");
            int iDens = FindHeader("密度", "Density", "Плотность");

            // If any named column is found, template rows are read by header name; otherwise by
            // fixed position.
            bool useDynHeader = iCond >= 0 || iTemp >= 0 || iPress >= 0 || iSal >= 0 || iSoundVel >= 0 || iDens >= 0;

            var records = new System.Collections.Generic.List<DataRecord>();
            // Row 0 is the header; data rows start at 1.
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Each cell is trimmed and one leading apostrophe removed, so "'12.5" becomes
                // "12.5".
                var parts = line.Split(',').Select(p =>
                {
                    string v = p.Trim();
                    if (v.Length > 0 && v[0] == '\'') v = v.Substring(1).Trim();
                    return v;
                }).ToArray();

                // A column that is not found (-1) or is beyond the row's end reads as 0; text that
                // is not an invariant-culture number throws and drops the row.
                double Read(int idx) => idx >= 0 && idx < parts.Length
                    ? double.Parse(parts[idx], System.Globalization.CultureInfo.InvariantCulture)
                    : 0;

                // Any parse exception inside a row drops that row silently and moves on.
                try
                {
                    DataRecord record;
                    // Template rows need a sample index in column 0 and a parseable timestamp in
                    // column 1, or the row is skipped.
                    if (isTemplate)
                    {
                        if (parts.Length < 2) continue;
                        if (!CsvTimestamp.TryParse(parts[1], out DateTime ts)) continue;
                        if (!useDynHeader)
                        {
                            // Fixed template order: index, timestamp, depth, temperature,
                            // conductivity, salinity, density, sound velocity.
                            if (parts.Length < 8) continue;
                            // The single depth column fills both Pressure and Depth.
                            double eqDepth = double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                            record = new DataRecord
                            {
                                SampleIndex = int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                                Timestamp = ts,
                                Pressure = eqDepth,
                                Depth = eqDepth,
                                Temperature = double.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture),
                                Conductivity = double.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture),
                                Salinity = double.Parse(parts[5], System.Globalization.CultureInfo.InvariantCulture),
                                Density = double.Parse(parts[6], System.Globalization.CultureInfo.InvariantCulture),
                                SoundVelocity = double.Parse(parts[7], System.Globalization.CultureInfo.InvariantCulture)
                            };
                            // Columns beyond the first eight become extra sensors keyed by header
                            // name.
                            ExtractExtraSensors(headers, parts, new[]{0,1,2,3,4,5,6,7}, record);
                        }
                        else
                        {
                            // The pressure column, wherever it sits, also fills Depth; missing
                            // quantities become 0.
                            double pVal = Read(iPress);
                            record = new DataRecord
                            {
                                SampleIndex = int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                                Timestamp = ts,
                                Pressure = pVal,
                                Depth = pVal,
                                Temperature = Read(iTemp),
                                Conductivity = Read(iCond),
                                Salinity = Read(iSal),
                                Density = Read(iDens),
                                SoundVelocity = Read(iSoundVel)
                            };
                            // Column 0 and every matched column are excluded from extras; a -1
                            // entry matches no column and has no effect.
                            var skip = new HashSet<int> { 0, iCond, iTemp, iPress, iSal, iSoundVel, iDens };
                            ExtractExtraSensors(headers, parts, skip, record);
                        }
                    }
                    else if (isTimestampFile)
                    {
                        // Timestamp layout: timestamp, temperature, conductivity, pressure,
                        // salinity; columns 5 and 6 are required but not read, and density and
                        // sound velocity are set to 0.
                        if (parts.Length < 7) continue;
                        if (!CsvTimestamp.TryParse(parts[0], out DateTime ts)) continue;
                        // SampleIndex below counts only accepted rows, so skipped lines leave no
                        // gaps: the third accepted row gets 3.
                        double pVal = double.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                        record = new DataRecord
                        {
                            Timestamp = ts,
                            Temperature = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                            Conductivity = double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture),
                            Pressure = pVal,
                            Depth = pVal,
                            Salinity = double.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture),
                            Density = 0,
                            SoundVelocity = 0,
                            SampleIndex = records.Count + 1
                        };
                        // Columns 0–6 are excluded from extras, so only columns from index 7
                        // onward can become extra sensors.
                        ExtractExtraSensors(headers, parts, new[]{0,1,2,3,4,5,6}, record);
                    }
                    else
                    {
                        // Time layout needs nine cells: timestamp in 0, columns 1 and 2 unused,
                        // then conductivity, temperature, pressure, salinity, sound velocity and
                        // density.
                        if (parts.Length < 9) continue;
                        if (!CsvTimestamp.TryParse(parts[0], out DateTime ts)) continue;
                        // Pressure in column 5 also fills Depth.
                        double pVal = double.Parse(parts[5], System.Globalization.CultureInfo.InvariantCulture);
                        record = new DataRecord
                        {
                            Timestamp = ts,
                            Conductivity = double.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture),
                            Temperature = double.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture),
                            Pressure = pVal,
                            Depth = pVal,
                            Salinity = double.Parse(parts[6], System.Globalization.CultureInfo.InvariantCulture),
                            SoundVelocity = double.Parse(parts[7], System.Globalization.CultureInfo.InvariantCulture),
                            Density = double.Parse(parts[8], System.Globalization.CultureInfo.InvariantCulture),
                            SampleIndex = records.Count + 1
                        };
                        // Columns from index 9 onward become extra sensors.
                        ExtractExtraSensors(headers, parts, new[]{0,1,2,3,4,5,6,7,8}, record);
                    }
                    records.Add(record);
                }
                catch { }
            }

            // Every data row was blank, too short, had a bad timestamp or failed to parse.
            if (records.Count == 0)
            {
                error = Loc.T("Nav_ErrNoParseableRows");
                return null;
            }

            // Deployment start and end are the first and last accepted records in file order, not
            // the earliest and latest times; the instrument ID is the file name with extension.
            return new DatasetFile
            {
                FilePath = filePath,
                InstrumentID = Path.GetFileName(filePath),
                DownloadTime = File.GetLastWriteTime(filePath),
                DeploymentStart = records[0].Timestamp,
                DeploymentEnd = records[records.Count - 1].Timestamp,
                RecordCount = records.Count,
                Records = records
            };
        }

        /// <summary>
        /// Cuts a header at its first ASCII or full-width opening parenthesis, so "Turbidity (NTU)"
        /// → "Turbidity"; a parenthesis at position 0 leaves the text unchanged.
        /// </summary>
        private static string ColumnBaseName(string headerText)
        {
            var name = headerText.Trim();
            int paren = name.IndexOfAny(new[] { '(', '（' });
            if (paren > 0) name = name.Substring(0, paren).Trim();
            return name;
        }

        /// <summary>
        /// Adds every non-skipped numeric cell to record.ExtraSensors under the header's base name.
        /// </summary>
        private static void ExtractExtraSensors(string[] headers, string[] parts,
            IEnumerable<int> skipIndices, DataRecord record)
        {
            // Copied to a set so skip lookups are constant-time whether an array or a set was
            // passed.
            var skip = new HashSet<int>(skipIndices);
            // Stops at the shorter of header and row, so extra cells without a header, or headers
            // without a cell, are ignored.
            for (int c = 0; c < headers.Length && c < parts.Length; c++)
            {
                if (skip.Contains(c)) continue;
                var name = ColumnBaseName(headers[c]);
                // A header that is blank, or becomes empty after trimming, yields no extra sensor.
                if (string.IsNullOrEmpty(name)) continue;
                // Invariant-culture float parsing; non-numeric cells are skipped, and a later
                // column with the same base name overwrites an earlier one.
                if (double.TryParse(parts[c], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v))
                    record.ExtraSensors[name] = v;
            }
        }
    }
}
