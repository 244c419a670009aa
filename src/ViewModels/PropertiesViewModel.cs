/*
 * Keeps the properties panel's view of the connected instrument: device identity and type, latest
 * sample, battery, clock and storage. The constructor attaches handlers to five serial-service
 * events. Each handler switches to the UI thread with Dispatcher.Invoke, swaps in the new model
 * object, then raises change notifications for the read-only properties computed from it, because
 * those properties have no setters that would notify on their own. Two flags, set when CDOM or pH
 * appears in incoming samples, change the displayed type name and are cleared when the device
 * changes or disconnects. Simulated samples arrive through UpdateLiveData instead of the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Services;

namespace TELROTIA.ViewModels
{
    /// <summary>
    /// 属性面板 ViewModel
    /// </summary>
    public class PropertiesViewModel : ObservableObject
    {
        /// <summary>
        /// Source of all device events. It is assigned once in the constructor and is readonly
        /// after that.
        /// </summary>
        private readonly ISerialService _serialService;
        private int _selectedTabIndex = 0;

        // 设备信息
        private DeviceInfo _currentDevice = new DeviceInfo();

        /// <summary>
        /// Replacing the device object notifies only CurrentDevice. The computed device properties
        /// below are refreshed by RaiseDevicePropertiesChanged, which the handlers call after
        /// assigning.
        /// </summary>
        public DeviceInfo CurrentDevice
        {
            get => _currentDevice;
            set => SetProperty(ref _currentDevice, value);
        }

        // 最新数据
        private CTDDataPoint _lastData = new CTDDataPoint();
        /// <summary>
        /// Holds the most recent sample. Flattened properties such as Temperature read from it, and
        /// they are re-announced through RaiseDataPropertiesChanged.
        /// </summary>
        public CTDDataPoint LastData
        {
            get => _lastData;
            set => SetProperty(ref _lastData, value);
        }

        // RTC 信息
        private RtcInfo _rtcInfo = new RtcInfo();
        /// <summary>
        /// OnRtcReceived replaces this object whole. SetRtcFromPc writes the field directly
        /// instead, so on that path only RtcTimeString is announced.
        /// </summary>
        public RtcInfo RtcInfo
        {
            get => _rtcInfo;
            set => SetProperty(ref _rtcInfo, value);
        }

        // 存储信息
        private StorageInfo _storageInfo = new StorageInfo();
        public StorageInfo StorageInfo
        {
            get => _storageInfo;
            set => SetProperty(ref _storageInfo, value);
        }

        // 更新间隔，默认为 100
        private int _updateInterval = 100;

        public int UpdateInterval
        {
            get => _updateInterval;
            set => SetProperty(ref _updateInterval, value);
        }

        // 多 Tab 支持
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetProperty(ref _selectedTabIndex, value);
        }

        // 数据属性 - 用于绑定
        public double Temperature => _lastData.Temperature;
        public double Conductivity => _lastData.Conductivity;
        public double Depth => _lastData.Depth;
        public double Salinity => _lastData.Salinity;
        public double SoundVelocity => _lastData.SoundVelocity;
        public double Density => _lastData.Density;
        public double BatteryVoltage => _lastData.BatteryVoltage;
        public bool HasDataError => _lastData.HasError;

        // 电池百分比：充满（BatteryStatus=2）⇒ 100%；充电中最多 99%；否则取设备电量
        public double BatteryPercent
        {
            get
            {
                // Status 2 overrides the reported level. For example, status 1 with level 100
                // shows 99, so 100 appears only once the device reports complete. Status 0 or any
                // other code passes the level through unchanged.
                if (_currentDevice.BatteryStatus == 2) return 100;                // 充满
                if (_currentDevice.BatteryStatus == 1) return Math.Min(_currentDevice.BatteryLevel, 99); // 充电中
                return _currentDevice.BatteryLevel;                                // 未充电
            }
        }

        public string BatteryVoltageText
        {
            get
            {
                // Written as not-greater-than-zero so that NaN falls to the placeholder, as well
                // as zero or negative readings. A reading of 3.876 gives "3.88 V".
                if (!(_lastData.BatteryVoltage > 0)) return "--";
                return $"{_lastData.BatteryVoltage:F2} V";
            }
        }

        public string BatteryChargeStateText
        {
            get
            {
                // Status codes other than 0, 1 and 2 show "--" instead of a localized string.
                // OnLanguageChanged re-announces this text when the language switches.
                return _currentDevice.BatteryStatus switch
                {
                    0 => Loc.T("Plot_NotCharging"),
                    1 => Loc.T("Plot_Charging"),
                    2 => Loc.T("Plot_ChargeComplete"),
                    _ => "--"
                };
            }
        }

        public string DeviceID => _currentDevice.DeviceID;
        public string FirmwareVersion => _currentDevice.FirmwareVersion;
        public int DeviceKind => _currentDevice.DeviceTypeCode;

        public bool ShowDeviceDebugInfo
        {
            get => _showDeviceDebugInfo;
            set => SetProperty(ref _showDeviceDebugInfo, value);
        }

        public string DeviceTypeName
        {
            get
            {
                // Checks run in priority order: fixed names for 171 and 172, then names implied by
                // observed extra sensors, then the table entry for a known kind, then the name the
                // device reported, and finally a localized Unknown.
                int kind = _currentDevice.DeviceTypeCode;

                // 多参数型（171 / 172）直接取标准名称
                if ((kind == 171 || kind == 172) && _deviceTypeNameKeys.TryGetValue(kind, out var multiParamKey))
                    return Loc.T(multiParamKey);

                // 运行中观测到扩展传感器（CDOM / pH）时显示对应机型名称
                if (_hasCdom && DeviceTypeCapabilities.SupportsExtraSensors(kind))
                    return Loc.T("Svc_TypeMultiParamProbe");
                // Reached only when CDOM has not been seen, so a probe that reports both sensors
                // is named after CDOM.
                if (_hasPh && DeviceTypeCapabilities.SupportsExtraSensors(kind))
                    return Loc.T("Svc_TypeSelfContainedPh");

                // A kind that IsKnownKind accepts but the table lacks shows the Unknown key. It
                // does not fall through to the device-reported name.
                if (DeviceTypeCapabilities.IsKnownKind(kind))
                    return Loc.T(_deviceTypeNameKeys.TryGetValue(kind, out var key) ? key : "Unknown");
                if (!string.IsNullOrEmpty(_currentDevice.DeviceTypeName))
                    return _currentDevice.DeviceTypeName;
                return Loc.T("Unknown");
            }
        }

        public bool IsDeviceConnected => _currentDevice.IsConnected;

        /// <summary>
        /// 直传（无存储）型设备：型号码 112 / 122 / 142 / 152 / 162 / 172。
        /// </summary>
        public bool IsDirectRead => IsDirectReadCode(_currentDevice.DeviceTypeCode);

        // 「自容模块」组：仅对非直传型（自容型）显示
        public Visibility SelfContainedModuleVisibility =>
            IsDirectRead ? Visibility.Collapsed : Visibility.Visible;

        // 直传型判定谓词（静态）
        static bool IsDirectReadCode(int code) => code switch
        {
            112 or 122 or 142 or 152 or 162 => true,
            172 => true,
            _ => false,
        };

        // 存储信息属性
        public long StorageTotalBytes => _storageInfo.TotalBytes;
        public long StorageFreeBytes => _storageInfo.FreeBytes;
        public long StorageUsedBytes => _storageInfo.UsedBytes;
        /// <summary>
        /// SpacePercent is treated as the used share and clamped to 0–100. For example, 104 gives
        /// 100 used and 0 free, and -3 gives 0 used and 100 free.
        /// </summary>
        public double StorageUsedPercent => Math.Max(0, Math.Min(100, _storageInfo.SpacePercent));
        public double StorageFreePercent => Math.Max(0, 100 - StorageUsedPercent);

        public string StorageSpaceText
        {
            get
            {
                double free = StorageFreePercent;
                // Exactly 100 is shown without a decimal, while 62.5 free reads "62.5%".
                // StorageUsedPercentText below follows the same rule without the percent sign.
                return free >= 100 ? "100%" : $"{free:F1}%";
            }
        }

        public string StorageUsedPercentText
        {
            get
            {
                double used = StorageUsedPercent;
                return used >= 100 ? "100" : $"{used:F1}";
            }
        }

        // RTC时间字符串
        public string RtcTimeString
        {
            get
            {
                // Years outside 2000–2100 are treated as an unset clock. ToDateTime returns
                // DateTime.MinValue on an out-of-range month or day, which gives the same
                // placeholder.
                if (_rtcInfo.Year < 2000 || _rtcInfo.Year > 2100)
                {
                    return "--:--:--";
                }
                var dateTime = _rtcInfo.ToDateTime();
                return dateTime == DateTime.MinValue ? "--:--:--" : dateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        /// <summary>
        /// 用 PC 时间设置显示的 RTC 时间
        /// </summary>
        public void SetRtcFromPc(DateTime pcTime)
        {
            // Runs synchronously on the UI thread, so a caller on a worker thread waits until the
            // update is done. It changes only the displayed copy; nothing is sent through the
            // serial service here.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Assigns the field instead of the RtcInfo property, so bindings to RtcInfo itself
                // are not notified; only RtcTimeString is raised.
                _rtcInfo = new RtcInfo
                {
                    Year = pcTime.Year,
                    Month = pcTime.Month,
                    Date = pcTime.Day,
                    Hour = pcTime.Hour,
                    Minute = pcTime.Minute,
                    Second = pcTime.Second
                };
                OnPropertyChanged(nameof(RtcTimeString));
            });
        }

        // ViewModel构造函数
        public PropertiesViewModel(ISerialService serialService)
        {
            // Null is rejected here because OnConnectionStateChanged later reads the service's
            // current device.
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));

            // 订阅事件
            _serialService.DataReceived += OnDataReceived;
            _serialService.DeviceInfoUpdated += OnDeviceInfoUpdated;
            _serialService.RtcReceived += OnRtcReceived;
            _serialService.StorageInfoReceived += OnStorageInfoReceived;
            _serialService.ConnectionStateChanged += OnConnectionStateChanged;

            Loc.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Only the charge-state text and the type name are built from Loc.T at read time, so only
        /// those two are re-announced after a language switch.
        /// </summary>
        private void OnLanguageChanged()
        {
            OnPropertyChanged(nameof(BatteryChargeStateText));
            OnPropertyChanged(nameof(DeviceTypeName));
        }
        private void OnConnectionStateChanged(object? sender, bool connected)
        {
            // Connection changes refresh both the data and device groups, because
            // IsDeviceConnected, the battery figures and the type name all come from the device
            // object.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 仅在服务端设备对象非空时同步，避免断开后用 null 覆盖最后一次已知值
                var dev = _serialService.CurrentDevice;
                if (dev != null) CurrentDevice = dev;
                if (!connected)
                {
                    // The extra-sensor flags describe the probe that was attached, so a disconnect
                    // clears them and re-announces the type name. They are learned again from
                    // later samples.
                    if (_hasCdom || _hasPh)
                    {
                        _hasCdom = false;
                        _hasPh = false;
                        OnPropertyChanged(nameof(DeviceTypeName));
                    }
                }

                RaiseDataPropertiesChanged();
                RaiseDevicePropertiesChanged();
            });
        }
        private void OnDataReceived(object? sender, CTDDataPoint data)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                    LastData = data;
                    // 扩展传感器观测：数据中出现 CDOM / pH 即标记，免于依赖设备型号码。
                    if (!_hasCdom || !_hasPh)
                    {
                        // The scan runs only while a flag is still unset, and only for kinds where
                        // SupportsExtraSensors is true. Keys match ignoring case, so "PH" also
                        // counts. Each flag is set once and announces DeviceTypeName at that
                        // moment.
                        if (data?.ExtraSensors != null && DeviceTypeCapabilities.SupportsExtraSensors(_currentDevice.DeviceTypeCode))
                        {
                            foreach (var key in data.ExtraSensors.Keys)
                            {
                                if (!_hasCdom && string.Equals(key, "CDOM", StringComparison.OrdinalIgnoreCase))
                                {
                                    _hasCdom = true;
                                    OnPropertyChanged(nameof(DeviceTypeName));
                                }
                                else if (!_hasPh && string.Equals(key, "pH", StringComparison.OrdinalIgnoreCase))
                                {
                                    _hasPh = true;
                                    OnPropertyChanged(nameof(DeviceTypeName));
                                }
                            }
                        }
                    }

                    RaiseDataPropertiesChanged();
                });
        }
        /// <summary>
        /// 模拟数据实时更新（不经过 Dispatcher.Invoke，直接在 UI 线程调用）
        /// </summary>
        public void UpdateLiveData(CTDDataPoint data)
        {
            // Called from SimulationViewModel inside its own Dispatcher.Invoke, so it is already
            // on the UI thread. It leaves the extra-sensor flags alone, so simulated samples never
            // change the type name.
            LastData = data;
            RaiseDataPropertiesChanged();
        }
        private void OnDeviceInfoUpdated(object? sender, DeviceInfo deviceInfo)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                    // _lastDeviceId starts empty, so the first report with a non-empty ID always
                    // takes this branch. A repeat report from the same ID, on a kind that supports
                    // extras, keeps the flags, so a type name learned from samples survives
                    // routine device-info refreshes.
                    if (deviceInfo != null &&
                        (deviceInfo.DeviceID != _lastDeviceId ||
                         !DeviceTypeCapabilities.SupportsExtraSensors(deviceInfo.DeviceTypeCode)))
                    {
                        // 换设备或机型不支持扩展传感器：清除扩展传感器观测
                        _lastDeviceId = deviceInfo.DeviceID;
                        if (_hasCdom || _hasPh)
                        {
                            _hasCdom = false;
                            _hasPh = false;
                            OnPropertyChanged(nameof(DeviceTypeName));
                        }
                    }
                    CurrentDevice = deviceInfo;
                    RaiseDevicePropertiesChanged();
                });
        }
        private void OnRtcReceived(object? sender, RtcInfo rtc)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                    // The RtcInfo setter notifies only RtcInfo. RtcTimeString is computed, so it
                    // must be raised separately.
                    RtcInfo = rtc;
                    OnPropertyChanged(nameof(RtcTimeString));
                });
        }
        private void OnStorageInfoReceived(object? sender, StorageInfo storage)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                    StorageInfo = storage;
                    RaiseStoragePropertiesChanged();
                });
        }
        /// <summary>
        /// Announces every property read from _lastData, plus the battery and storage texts, so
        /// bindings re-read them after LastData or the connection changes.
        /// </summary>
        private void RaiseDataPropertiesChanged()
        {
            OnPropertyChanged(nameof(Temperature));
            OnPropertyChanged(nameof(Conductivity));
            OnPropertyChanged(nameof(Depth));
            OnPropertyChanged(nameof(Salinity));
            OnPropertyChanged(nameof(SoundVelocity));
            OnPropertyChanged(nameof(Density));
            OnPropertyChanged(nameof(BatteryVoltage));
            OnPropertyChanged(nameof(BatteryPercent));
            OnPropertyChanged(nameof(BatteryVoltageText));
            OnPropertyChanged(nameof(BatteryChargeStateText));
            OnPropertyChanged(nameof(HasDataError));
            OnPropertyChanged(nameof(StorageUsedPercent));
            OnPropertyChanged(nameof(StorageFreePercent));
            OnPropertyChanged(nameof(StorageSpaceText));
            OnPropertyChanged(nameof(StorageUsedPercentText));
        }
        /// <summary>
        /// Announces every name computed from _currentDevice. BatteryPercent and
        /// BatteryChargeStateText appear here as well as in the data group because they read the
        /// device object, not the sample.
        /// </summary>
        private void RaiseDevicePropertiesChanged()
        {
            OnPropertyChanged(nameof(DeviceID));
            OnPropertyChanged(nameof(DeviceKind));
            OnPropertyChanged(nameof(FirmwareVersion));
            OnPropertyChanged(nameof(DeviceTypeName));
            OnPropertyChanged(nameof(IsDeviceConnected));
            OnPropertyChanged(nameof(IsDirectRead));
            OnPropertyChanged(nameof(SelfContainedModuleVisibility));
            OnPropertyChanged(nameof(BatteryPercent));
            OnPropertyChanged(nameof(BatteryChargeStateText));
            OnPropertyChanged(nameof(StorageUsedPercent));
            OnPropertyChanged(nameof(StorageFreePercent));
            OnPropertyChanged(nameof(StorageSpaceText));
            OnPropertyChanged(nameof(StorageUsedPercentText));
        }
        /// <summary>
        /// Covers the byte counts and the percentages and texts derived from _storageInfo.
        /// </summary>
        private void RaiseStoragePropertiesChanged()
        {
            OnPropertyChanged(nameof(StorageTotalBytes));
            OnPropertyChanged(nameof(StorageFreeBytes));
            OnPropertyChanged(nameof(StorageUsedBytes));
            OnPropertyChanged(nameof(StorageUsedPercent));
            OnPropertyChanged(nameof(StorageFreePercent));
            OnPropertyChanged(nameof(StorageSpaceText));
            OnPropertyChanged(nameof(StorageUsedPercentText));
        }
        /// <summary>
        /// Maps device kind codes to localization keys. The codes ending in 2 are exactly those
        /// that IsDirectReadCode accepts, and DeviceTypeName checks 171 and 172 before anything
        /// else.
        /// </summary>
        private static readonly Dictionary<int, string> _deviceTypeNameKeys = new Dictionary<int, string>
        {
            { 111, "Svc_TypeSelfContainedPressure" },
            { 112, "Svc_TypeDirectReadPressure" },
            { 121, "Svc_TypeSelfContainedTemperature" },
            { 122, "Svc_TypeDirectReadTemperature" },
            { 141, "Svc_TypeSelfContainedTempDepth" },
            { 142, "Svc_TypeDirectReadTempDepth" },
            { 151, "Svc_TypeSelfContainedTempSalt" },
            { 152, "Svc_TypeDirectReadTempSalt" },
            { 161, "Svc_TypeSelfContainedCTD" },
            { 162, "Svc_TypeDirectReadCTD" },
            { 171, "Svc_TypeSelfContainedMultiParam" },
            { 172, "Svc_TypeDirectReadMultiParam" },
        };

        /// <summary>
        /// Device ID from the last device-info report. OnDeviceInfoUpdated compares against it to
        /// decide when the extra-sensor flags belong to a different probe.
        /// </summary>
        private string _lastDeviceId = string.Empty;
        /// <summary>
        /// Backing field for ShowDeviceDebugInfo; it is only stored and announced.
        /// </summary>
        private bool _showDeviceDebugInfo;
        // 运行中观测到的扩展传感器（CDOM / pH），随设备更换或断开复位
        private bool _hasCdom;
        private bool _hasPh;
    }
}
