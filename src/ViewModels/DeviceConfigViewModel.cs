/*
 * Holds the editable state behind a device settings screen and turns user actions into requests on
 * an ISerialService. The requests cover sampling mode (continuous, interval, burst or zone), the
 * surprise-sampling DW trigger, Modbus address, work time, clock, ID, baud rate, pressure zero,
 * pulse trigger, device kind and storage clearing. Each command handler is async: it sets IsBusy,
 * validates the text input, awaits the service call, reports through SetStatus and in its finally
 * block clears IsBusy and re-queries command state. Device replies arrive as service events, are
 * marshalled onto the UI dispatcher and are written into the same properties while
 * _updatingFromDevice is true, so they do not count as user edits. The sample-mode and DW-channel
 * option lists are rebuilt from the connected device's type code, and every visible text is
 * re-translated when the language changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Services;

namespace TELROTIA.ViewModels
{
    /// <summary>设备设置视图模型</summary>
    public class DeviceConfigViewModel : ObservableObject
    {
        /// <summary>
        /// Every device request, the connection state and the current device record come from this
        /// service. The constructor throws on null, so the field is never null afterwards.
        /// </summary>
        private readonly ISerialService _serialService;
        
        /// <summary>采样配置</summary>
        private SamplingConfig _samplingConfig = new SamplingConfig { SampleHz = 1 };
        /// <summary>
        /// Assigning a new config attaches dirty tracking to the new instance. The initial instance
        /// is hooked in the constructor instead, because the field initializer does not run this
        /// setter.
        /// </summary>
        public SamplingConfig SamplingConfig
        {
            get => _samplingConfig;
            set { if (SetProperty(ref _samplingConfig, value)) HookConfigDirtyTracking(value); }
        }

        /// <summary>定时采集间隔文本（1–43200 秒）</summary>
        private string _sampleIntervalText = "1";
        public string SampleIntervalText
        {
            get => _sampleIntervalText;
            // The text reaches SampleHz only when it parses as an integer, and the 1–43200 range
            // is checked later in ExecuteSetSampling. For example, "50000" is still copied here,
            // while "abc" leaves SampleHz unchanged. In interval mode SampleHz holds seconds, not
            // hertz.
            set
            {
                if (!SetProperty(ref _sampleIntervalText, value)) return;
                if (int.TryParse(value, out var sec)) SamplingConfig.SampleHz = sec;
            }
        }

        /// <summary>用户修改采样参数时标记配置已变更</summary>
        private void HookConfigDirtyTracking(SamplingConfig config)
        {
            // Any property change on the config marks the settings as edited, except while a
            // device reply is being applied.
            config.PropertyChanged += (_, _) =>
            {
                if (!_updatingFromDevice)
                    _configDirty = true;
            };
        }

        /// <summary>
        /// Backs IsBusy. CanExecuteConfigCommand and CanExecuteSetSurpriseDW return false while it
        /// is true, so device commands cannot overlap from the UI.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// True only inside device-reply handlers and ExecuteReadConfig, each time inside
        /// try/finally. Setters check it to skip dirty marking, and SelectedSampleModeIndex also
        /// skips writing back into SamplingConfig.
        /// </summary>
        private bool _updatingFromDevice;
        /// <summary>
        /// Set by user edits and by zone toggles, and cleared at the start of ExecuteReadConfig.
        /// </summary>
        private bool _configDirty;
        
        /// <summary>状态消息</summary>
        private string _statusMessage = Loc.T("StatusReady");
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>当前状态消息的语言键与参数（切换语言时重新翻译）</summary>
        private string? _statusKey;
        /// <summary>
        /// Together with _statusKey, this holds the key and arguments of the last SetStatus call,
        /// so OnLanguageChanged can rebuild the same message in the new language. While _statusKey
        /// is still null, the language handler falls back to _readyText.
        /// </summary>
        private object[] _statusArgs = Array.Empty<object>();
        /// <summary>
        /// Holds the ready text as translated in the previous language. OnLanguageChanged compares
        /// StatusMessage with it to decide whether the ready message is still showing and should be
        /// replaced.
        /// </summary>
        private string _readyText = Loc.T("StatusReady");
        
        /// <summary>设备忙标志</summary>
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>间歇采样周期（小时，device_set_other_sample_mode）</summary>
        private string _burstPeriodHours = "2";
        /// <summary>
        /// Free text in hours, which may contain decimals or a comma. TryParseHoursToSeconds
        /// converts it only when burst mode is sent.
        /// </summary>
        public string BurstPeriodHours
        {
            get => _burstPeriodHours;
            set { if (SetProperty(ref _burstPeriodHours, value) && !_updatingFromDevice) _configDirty = true; }
        }

        /// <summary>间歇活跃时间（秒）</summary>
        private string _burstDurSeconds = "600";
        /// <summary>
        /// Free text in seconds, converted by TryParseSeconds only when burst mode is sent.
        /// </summary>
        public string BurstDurSeconds
        {
            get => _burstDurSeconds;
            set { if (SetProperty(ref _burstDurSeconds, value) && !_updatingFromDevice) _configDirty = true; }
        }

        /// <summary>Burst hz=...（1–10）</summary>
        private int _selectedBurstHzIndex = 4;
        /// <summary>
        /// Index into BurstHzValues; the default 4 selects 5 Hz.
        /// </summary>
        public int SelectedBurstHzIndex
        {
            get => _selectedBurstHzIndex;
            set { if (SetProperty(ref _selectedBurstHzIndex, value) && !_updatingFromDevice) _configDirty = true; }
        }

        /// <summary>Burst 频率下拉项：1–10 (Hz)</summary>
        public ObservableCollection<string> AvailableBurstHz { get; } = new();

        /// <summary>
        /// Maps a dropdown index to hertz (index i gives i + 1). The burst dropdown, the DW Hz
        /// index and NearestIndex all share this table.
        /// </summary>
        private static readonly int[] BurstHzValues = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

        /// <summary>刷新 Burst 频率选项</summary>
        private void RefreshBurstOptions()
        {
            // Clears and refills the list so it always holds exactly the ten values.
            AvailableBurstHz.Clear();
            foreach (var hz in BurstHzValues)
                AvailableBurstHz.Add(hz.ToString());
        }

        /// <summary>小时文本（支持小数）→ 秒（device_set_other_sample_mode period）</summary>
        private static bool TryParseHoursToSeconds(string? text, out int seconds)
        {
            // Trace: "1,5" becomes "1.5", which parses as 1.5 hours with the invariant culture and
            // gives 5400 seconds.
            seconds = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (!double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var hours)) return false;
            // Non-positive values and values above 8760 hours are rejected before multiplying, so
            // the int cast cannot overflow.
            if (hours <= 0 || hours > 8760) return false;
            // Rounds to the nearest second. Very small inputs such as 0.0001 hours give 0.36,
            // which rounds to 0 and is rejected by the check below.
            seconds = (int)Math.Round(hours * 3600.0);
            return seconds > 0;
        }

        private static string FormatHours(int seconds)
        {
            // Inverse of TryParseHoursToSeconds for device replies: 7200 seconds gives "2", and
            // 1000 seconds gives 0.2777…, shown as "0.278".
            var hours = seconds / 3600.0;
            return hours.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same number as FormatHours, followed by the localized hour unit, for status messages.
        /// </summary>
        private static string FormatHoursText(int seconds) => FormatHours(seconds) + " " + Loc.T("Dev_Hour");

        /// <summary>秒文本（支持小数）→ 秒（device_set_other_sample_mode dur）</summary>
        private static bool TryParseSeconds(string? text, out int seconds)
        {
            // Accepts a comma or a point as the decimal separator, like the hours parser.
            seconds = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (!double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value)) return false;
            // The range check runs on the raw value, so "600.6" passes and rounds to 601, while
            // "0.4" passes here but rounds to 0 and is then rejected.
            if (value <= 0 || value > 525600) return false;
            seconds = (int)Math.Round(value);
            return seconds > 0;
        }

        /// <summary>
        /// The argument is an int, so the "0.##" pattern never produces decimals; 600 prints as
        /// "600".
        /// </summary>
        private static string FormatSeconds(int seconds) => seconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Adds the localized second unit for status messages.
        /// </summary>
        private static string FormatSecondsText(int seconds) => FormatSeconds(seconds) + " " + Loc.T("Dev_Second");

        /// <summary>zone 频率下拉索引（1–10 Hz → 索引 0–9）</summary>
        private static int ZoneHzIndex(int hz) => Math.Clamp(hz, 1, 10) - 1;

        /// <summary>区间 1 起始/结束（device_sample_zone_pressure_m，0 = 关闭）</summary>
        private string _zone1Start = "0";
        /// <summary>
        /// Zone bounds are kept as text and parsed by ParseZoneInt only when zone mode is sent. A
        /// zone whose start and end are both 0 counts as off.
        /// </summary>
        public string Zone1Start
        {
            get => _zone1Start;
            set { if (SetProperty(ref _zone1Start, value) && !_updatingFromDevice) _configDirty = true; }
        }

        private string _zone1End = "200";
        public string Zone1End
        {
            get => _zone1End;
            set { if (SetProperty(ref _zone1End, value) && !_updatingFromDevice) _configDirty = true; }
        }

        /// <summary>区间 1 采样频率下拉（1–10 Hz → 索引 0–9）</summary>
        private int _selectedZone1HzIndex;
        /// <summary>
        /// The default index 0 selects 1 Hz; the sent value is the index plus 1.
        /// </summary>
        public int SelectedZone1HzIndex
        {
            get => _selectedZone1HzIndex;
            set { if (SetProperty(ref _selectedZone1HzIndex, value) && !_updatingFromDevice) _configDirty = true; }
        }

        /// <summary>区间 2</summary>
        private string _zone2Start = "200";
        public string Zone2Start
        {
            get => _zone2Start;
            set { if (SetProperty(ref _zone2Start, value) && !_updatingFromDevice) _configDirty = true; }
        }

        private string _zone2End = "1000";
        public string Zone2End
        {
            get => _zone2End;
            set { if (SetProperty(ref _zone2End, value) && !_updatingFromDevice) _configDirty = true; }
        }

        /// <summary>
        /// The default index 4 selects 5 Hz.
        /// </summary>
        private int _selectedZone2HzIndex = 4;
        public int SelectedZone2HzIndex
        {
            get => _selectedZone2HzIndex;
            set { if (SetProperty(ref _selectedZone2HzIndex, value) && !_updatingFromDevice) _configDirty = true; }
        }

        /// <summary>区间 3</summary>
        private string _zone3Start = "1000";
        public string Zone3Start
        {
            get => _zone3Start;
            set { if (SetProperty(ref _zone3Start, value) && !_updatingFromDevice) _configDirty = true; }
        }

        private string _zone3End = "2000";
        public string Zone3End
        {
            get => _zone3End;
            set { if (SetProperty(ref _zone3End, value) && !_updatingFromDevice) _configDirty = true; }
        }

        /// <summary>
        /// The default index 9 selects 10 Hz.
        /// </summary>
        private int _selectedZone3HzIndex = 9;
        public int SelectedZone3HzIndex
        {
            get => _selectedZone3HzIndex;
            set { if (SetProperty(ref _selectedZone3HzIndex, value) && !_updatingFromDevice) _configDirty = true; }
        }

        /// <summary>分区独立启用开关，禁用区以 0 下发。</summary>
        private bool _zone1Enabled = true;
        /// <summary>
        /// Toggling a zone goes through SetZoneEnabled rather than the usual dirty check.
        /// </summary>
        public bool Zone1Enabled { get => _zone1Enabled; set => SetZoneEnabled(ref _zone1Enabled, value); }

        private bool _zone2Enabled = true;
        public bool Zone2Enabled { get => _zone2Enabled; set => SetZoneEnabled(ref _zone2Enabled, value); }

        private bool _zone3Enabled = true;
        public bool Zone3Enabled { get => _zone3Enabled; set => SetZoneEnabled(ref _zone3Enabled, value); }

        /// <summary>
        /// Marks the settings edited even during device updates. It re-queries commands because
        /// CanExecuteSetSampling reads the three flags.
        /// </summary>
        private void SetZoneEnabled(ref bool field, bool value)
        {
            if (!SetProperty(ref field, value)) return;
            _configDirty = true;
            CommandManager.InvalidateRequerySuggested();   // 联动刷新「设置」使能状态
        }

        /// <summary>默认采样频率下拉（1–10 Hz → 索引 0–9）</summary>
        private int _selectedZoneDefaultHzIndex;
        /// <summary>
        /// Sent as defaultHz (index plus 1) with every zone-mode request, whatever the zone toggles
        /// are.
        /// </summary>
        public int SelectedZoneDefaultHzIndex
        {
            get => _selectedZoneDefaultHzIndex;
            set { if (SetProperty(ref _selectedZoneDefaultHzIndex, value) && !_updatingFromDevice) _configDirty = true; }
        }

        /// <summary>解析区间数值（非负整数，无效时为 0）</summary>
        private static int ParseZoneInt(string? text)
        {
            // Examples: "  150 " gives 150, "-5" gives 0 and "abc" or null gives 0, so an invalid
            // entry turns into the off value.
            return int.TryParse((text ?? string.Empty).Trim(), out var value) ? Math.Max(0, value) : 0;
        }

        /// <summary>
        /// All commands are created in the constructor with RelayCommand, together with their
        /// can-execute predicates.
        /// </summary>
        public ICommand SetSamplingCommand { get; }
        public ICommand SetModbusCommand { get; }
        public ICommand SetWorkTimeCommand { get; }
        public ICommand ClearStorageCommand { get; }
        public ICommand SetRTCCommand { get; }
        public ICommand SetIDCommand { get; }
        public ICommand SetBaudrateCommand { get; }
        public ICommand SetPressureZeroCommand { get; }
        public ICommand PulseSampleTriggerCommand { get; }
        public ICommand SetKindCommand { get; }
        public ICommand SetDebugKindCommand { get; }
        public ICommand SetDebugDeviceIdCommand { get; }
        public ICommand ReadConfigCommand { get; }
        /// <summary>
        /// Created with a null predicate, so unlocking stays available while disconnected or busy.
        /// </summary>
        public ICommand UnlockAfterSalesCommand { get; }

        /// <summary>Zone Hz 下拉项（1–10）</summary>
        public ObservableCollection<string> AvailableZoneHz { get; } =
            new(Enumerable.Range(1, 10).Select(h => h.ToString()));

        /// <summary>区间描述文本（Dev_ZoneItem 模板）</summary>
        internal static string FormatZoneItem(int s, int e, int h) => Loc.T("Dev_ZoneItem", s, e, h);
        
        /// <summary>采样模式下拉项（仅压力型号含分区采样）</summary>
        public ObservableCollection<LocalizedText> AvailableSampleModes { get; } = new();
        
        /// <summary>可选择的设备类型列表（111–172）</summary>
        public ObservableCollection<LocalizedText> AvailableDeviceTypes { get; } = new();
        
        /// <summary>采样速率选项列表（1-10 Hz）</summary>
        public ObservableCollection<int> AvailableSampleRates { get; } = new() { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        
        /// <summary>波特率选项列表</summary>
        public ObservableCollection<int> AvailableBaudRates { get; } = new() { 115200, 9600 };

        /// <summary>下拉文本按语言键刷新（不足时补项）</summary>
        private static void SetOptionTexts(ObservableCollection<LocalizedText> list, params string[] keys)
        {
            // Grows the list to the number of keys but never shrinks it. Existing items are reused
            // and only their Text is reassigned, so the collection is never cleared.
            while (list.Count < keys.Length)
                list.Add(new LocalizedText());
            for (var i = 0; i < keys.Length; i++)
                list[i].Text = Loc.T(keys[i]);
        }
        
        /// <summary>惊喜采样 DW 通道下拉（与 device_channel_status 对位）：
        /// 有电导 C → 通道号 1；有温度 T → 通道号 2；有压力 D → 通道号 3。
        /// 项的显示文本随型号动态生成（如 FT7‑ECTD:「电导 C / 温度 T / 压力 D」）。
        /// </summary>
        private List<int> _surpriseDWChannelValues = new() { 1, 2, 3 };
        /// <summary>
        /// Replaced as a whole when the set of channels changes, and updated in place when only the
        /// language changes. The private setter raises PropertyChanged so bindings follow a
        /// replaced collection.
        /// </summary>
        private ObservableCollection<LocalizedText> _surpriseDWChannels = new();
        public ObservableCollection<LocalizedText> SurpriseDWChannels
        {
            get => _surpriseDWChannels;
            private set => SetProperty(ref _surpriseDWChannels, value);
        }

        /// <summary>惊喜采样启用开关（device_set_surprise_sample_dw）</summary>
        private bool _surpriseDWEnable;
        /// <summary>
        /// No dirty tracking; its value is read only when the DW request is sent or when DW is
        /// being disabled after a mode change.
        /// </summary>
        public bool SurpriseDWEnable
        {
            get => _surpriseDWEnable;
            set => SetProperty(ref _surpriseDWEnable, value);
        }

        /// <summary>设备当前模式是否允许设置 DW（null = 未知）</summary>
        private bool? _deviceModeAllowsSurpriseDW;

        /// <summary>
        /// Index into _surpriseDWChannelValues, not a channel number. The default 2 points at
        /// channel 3 in the initial list {1, 2, 3}. Changing it also refreshes the speed unit.
        /// </summary>
        private int _surpriseDWChannelIndex = 2;
        public int SurpriseDWChannelIndex
        {
            get => _surpriseDWChannelIndex;
            set { if (SetProperty(ref _surpriseDWChannelIndex, value)) OnPropertyChanged(nameof(SurpriseDWSpeedUnit)); }
        }

        /// <summary>速度单位随通道变化</summary>
        public string SurpriseDWSpeedUnit => CurrentSurpriseDWChannel switch
        {
            1 => "mS/cm/s",
            2 => "℃/s",
            _ => "dbar/s"
        };

        /// <summary>
        /// The index is clamped into the current list. Example: with list {2, 3} and a stale index
        /// 2, the clamp gives 1, so the channel is 3. An empty list yields 3.
        /// </summary>
        private int CurrentSurpriseDWChannel =>
            _surpriseDWChannelValues.Count <= 0
                ? 3
                : _surpriseDWChannelValues[Math.Clamp(_surpriseDWChannelIndex, 0, _surpriseDWChannelValues.Count - 1)];

        /// <summary>
        /// Parsed by TryParseSurpriseDWSpeed when sent; it must be a finite number above 0.
        /// </summary>
        private string _surpriseDWSpeedText = "10";
        public string SurpriseDWSpeedText
        {
            get => _surpriseDWSpeedText;
            set => SetProperty(ref _surpriseDWSpeedText, value);
        }

        /// <summary>
        /// Device replies may write values here that are not in the dropdown. What is sent is this
        /// text, not the index.
        /// </summary>
        private string _surpriseDWHzText = "10";
        public string SurpriseDWHzText
        {
            get => _surpriseDWHzText;
            set => SetProperty(ref _surpriseDWHzText, value);
        }

        /// <summary>
        /// Selecting from the dropdown overwrites the Hz text, but typing text does not move the
        /// index.
        /// </summary>
        private int _surpriseDWHzIndex = 9;
        public int SurpriseDWHzIndex
        {
            get => _surpriseDWHzIndex;
            set
            {
                if (!SetProperty(ref _surpriseDWHzIndex, value)) return;
                // Clamps the index before looking up the table: -1 gives 1 Hz and 12 gives 10 Hz.
                // The field is written directly so the text setter's own check is bypassed.
                var hz = BurstHzValues[Math.Clamp(value, 0, BurstHzValues.Length - 1)];
                _surpriseDWHzText = hz.ToString();
                OnPropertyChanged(nameof(SurpriseDWHzText));
            }
        }

        /// <summary>已连接且设备模式未明确禁止时可编辑</summary>
        public bool SurpriseDWEditable => _serialService.IsConnected && _deviceModeAllowsSurpriseDW != false;

        /// <summary>
        /// Its predicate also requires SurpriseDWEditable, so it is disabled once the device mode
        /// is known to forbid DW.
        /// </summary>
        public ICommand SetSurpriseDWCommand { get; }

        /// <summary>设备型号代码（与 DeviceTypeNameKeys 依次对应）</summary>
        private static readonly int[] KindValues = { 111, 112, 121, 122, 141, 142, 151, 152, 161, 162, 171, 172 };

        /// <summary>型号名称 UI 语言键（与 KindValues 依次对应）</summary>
        private static readonly string[] DeviceTypeNameKeys =
        {
            "Dev_DeviceType111", "Dev_DeviceType112", "Dev_DeviceType121", "Dev_DeviceType122",
            "Dev_DeviceType141", "Dev_DeviceType142", "Dev_DeviceType151", "Dev_DeviceType152",
            "Dev_DeviceType161", "Dev_DeviceType162", "Dev_DeviceType171", "Dev_DeviceType172"
        };

        /// <summary>设备型号下拉索引（device_kind）</summary>
        private int _selectedDeviceKindIndex;
        
        /// <summary>型号设置密码输入</summary>
        private string _kindPassword = string.Empty;

        /// <summary>本次会话售后密码已验证</summary>
        private bool _hasAuthenticated;

        /// <summary>脉冲采样触发应答标志（收到 PulseSampleTrigger 回应时置 true）</summary>
        private volatile bool _pulseResponseReceived;

        /// <summary>选中的采样模式索引（0=连续采样 1=定时采集 2=间歇采样 3=分区采样）</summary>
        private int _selectedSampleModeIndex;

        /// <summary>
        /// Commands are created first, then service events are subscribed, then the option lists
        /// are filled. No device is known yet at that point, so the kind-dependent lists use the
        /// current device, or 0 when there is none.
        /// </summary>
        public DeviceConfigViewModel(ISerialService serialService)
        {
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
            SetSamplingCommand = new RelayCommand(ExecuteSetSampling, CanExecuteSetSampling);
            SetModbusCommand = new RelayCommand(ExecuteSetModbus, CanExecuteConfigCommand);
            SetWorkTimeCommand = new RelayCommand(ExecuteSetWorkTime, CanExecuteConfigCommand);
            ClearStorageCommand = new RelayCommand(ExecuteClearStorage, CanExecuteConfigCommand);
            SetRTCCommand = new RelayCommand(ExecuteSetRTC, CanExecuteConfigCommand);
            SetIDCommand = new RelayCommand(ExecuteSetID, CanExecuteConfigCommand);
            SetBaudrateCommand = new RelayCommand(ExecuteSetBaudrate, CanExecuteConfigCommand);
            SetPressureZeroCommand = new RelayCommand(ExecuteSetPressureZero, CanExecuteConfigCommand);
            PulseSampleTriggerCommand = new RelayCommand(ExecutePulseSampleTrigger, CanExecuteConfigCommand);
            SetKindCommand = new RelayCommand(ExecuteSetKind, CanExecuteConfigCommand);
            SetDebugKindCommand = new RelayCommand(ExecuteSetDebugKind, CanExecuteConfigCommand);
            SetDebugDeviceIdCommand = new RelayCommand(ExecuteSetDebugDeviceId, CanExecuteConfigCommand);
            ReadConfigCommand = new RelayCommand(ExecuteReadConfig, CanExecuteConfigCommand);
            // No predicate, so this command is always enabled.
            UnlockAfterSalesCommand = new RelayCommand(ExecuteUnlockAfterSales, null);
            SetSurpriseDWCommand = new RelayCommand(ExecuteSetSurpriseDW, CanExecuteSetSurpriseDW);

            // Service events may be raised off the UI thread, so every handler below that touches
            // bound state goes through Application.Current.Dispatcher.
            _serialService.ConnectionStateChanged += OnConnectionStateChanged;
            _serialService.SamplingConfigReceived += OnSamplingConfigReceived;
            _serialService.DeviceInfoUpdated += OnDeviceInfoUpdated;
            _serialService.PulseSampleTriggerReceived += OnPulseSampleTriggerReceived;
            _serialService.OtherSampleModeConfigReceived += OnOtherSampleModeConfigReceived;
            _serialService.SurpriseSampleDWConfigReceived += OnSurpriseSampleDWConfigReceived;

            // Fills the burst Hz options once; their numeric texts need no translation.
            RefreshBurstOptions();
            RefreshSurpriseDWChannelOptions();
            RefreshSampleModeOptions();
            SetOptionTexts(AvailableDeviceTypes, DeviceTypeNameKeys);
            // The field initializer bypasses the SamplingConfig setter, so the first config
            // instance is hooked here.
            HookConfigDirtyTracking(_samplingConfig);
            // Subscribes for language changes. Nothing in this class unsubscribes, so the handler
            // lives as long as Loc holds it.
            Loc.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>切换语言后刷新下拉文本与状态消息</summary>
        private void OnLanguageChanged()
        {
            // Re-translates the option lists without rebuilding them. The channel and mode lists
            // keep their items when the device kind is unchanged.
            RefreshSampleModeOptions();
            SetOptionTexts(AvailableDeviceTypes, DeviceTypeNameKeys);
            RefreshSurpriseDWChannelOptions();
            // After any SetStatus call, the last message is rebuilt from its key and arguments in
            // the new language.
            if (_statusKey != null)
            {
                StatusMessage = _statusArgs.Length == 0 ? Loc.T(_statusKey) : Loc.T(_statusKey, _statusArgs);
                return;
            }
            var ready = Loc.T("StatusReady");
            // Before any SetStatus call, the ready text is swapped only if the message still
            // equals the old ready text.
            if (StatusMessage == _readyText)
                StatusMessage = ready;
            _readyText = ready;
        }

        /// <summary>
        /// Every status update goes through here so the message can be re-translated later.
        /// Arguments are stored as given, so values already formatted into text stay in their
        /// original language.
        /// </summary>
        private void SetStatus(string key, params object[] args)
        {
            _statusKey = key;
            _statusArgs = args;
            StatusMessage = args.Length == 0 ? Loc.T(key) : Loc.T(key, args);
        }

        private void OnDeviceInfoUpdated(object? sender, DeviceInfo info)
        {
            // Invoke is synchronous, so the service thread waits until the lists have been
            // rebuilt.
            Application.Current.Dispatcher.Invoke(() => RefreshKindDependentOptions());
        }

        private void OnConnectionStateChanged(object? sender, bool connected)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // On disconnect, the DW permission is reset to unknown and the lists are rebuilt
                // for kind 0, so they show whatever options that code yields.
                if (!connected)
                {
                    _deviceModeAllowsSurpriseDW = null;
                    RefreshSurpriseDWChannelOptions(0);
                    RefreshSampleModeOptions(0);
                }
                else
                {
                    // On connect, the lists are rebuilt from the device the service now reports.
                    RefreshKindDependentOptions();
                }
                // SurpriseDWEditable reads IsConnected, so it has to be re-raised on both connect
                // and disconnect.
                OnPropertyChanged(nameof(SurpriseDWEditable));
                CommandManager.InvalidateRequerySuggested();
            });
        }

        private void OnSamplingConfigReceived(object? sender, SamplingConfig config)
        {
        }

        /// <summary>
        /// Shared predicate: the device must be connected and no command may be running.
        /// </summary>
        private bool CanExecuteConfigCommand(object? parameter) => _serialService.IsConnected && !IsBusy;

        /// <summary>分区采样时至少启用一个区间</summary>
        private bool CanExecuteSetSampling(object? parameter)
        {
            if (!CanExecuteConfigCommand(parameter)) return false;
            // Zone mode (SampleMode 3) also needs at least one zone switched on; the other modes
            // only need the shared check.
            return _samplingConfig.SampleMode != 3 || Zone1Enabled || Zone2Enabled || Zone3Enabled;
        }

        private void ExecuteUnlockAfterSales(object? parameter)
        {
            // Once authenticated, further presses only report that the after-sales section is
            // shown.
            if (_hasAuthenticated)
            {
                SetStatus("Dev_AfterSalesShown");
                return;
            }
            if (string.IsNullOrEmpty(AfterSalesPassword))
            {
                SetStatus("Dev_EnterAfterSalesPassword");
                return;
            }
            // Only an exact, case-sensitive match with the built-in string sets both the session
            // flag and IsAfterSalesUnlocked. Any other non-empty entry only reports the
            // wrong-password status.
            if (AfterSalesPassword == "<AFTER_SALES_PASSWORD>")
            {
                _hasAuthenticated = true;
                IsAfterSalesUnlocked = true;
                SetStatus("Dev_AfterSalesUnlocked");
                return;
            }
            SetStatus("Dev_AfterSalesPasswordWrong");
        }

        /// <summary>
        /// SampleMode holds the UI index: 0 continuous, 1 interval, 2 burst, 3 zone. Burst and zone
        /// have their own parameters and requests; continuous and interval share
        /// SetSampleModeHzAsync.
        /// </summary>
        private async void ExecuteSetSampling(object? parameter)
        {
            try
            {
                IsBusy = true;
                if (_samplingConfig.SampleMode == 2)
                {
                    // The DW follow-up runs only if the mode request succeeded. For mode 2 it
                    // turns DW off on the device.
                    if (await SetBurstSamplingAsync())
                        await ApplySurpriseDWAfterModeSetAsync(2);
                    return;
                }
                if (_samplingConfig.SampleMode == 3)
                {
                    if (await SetZoneSamplingAsync())
                        await ApplySurpriseDWAfterModeSetAsync(3);
                    return;
                }

                SetStatus("Dev_SettingSampleMode");
                if (_samplingConfig.SampleMode == 1)
                {
                    // The interval is re-parsed here rather than trusted from SampleHz, because
                    // the text setter copies any integer without a range check.
                    if (!int.TryParse(SampleIntervalText?.Trim(), out var sec) || sec < 1 || sec > 43200)
                    {
                        SetStatus("Dev_IntervalRangeError");
                        LocalizedMessageBox.Show(Loc.T("Dev_IntervalRangeError"), Loc.T("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Interval seconds are sent in the Hz slot; for example, "60" sends mode 1
                    // with the value 60.
                    _samplingConfig.SampleHz = sec;
                }

                // In continuous mode SampleHz is sent as is. SelectedSampleModeIndex resets it to
                // 1 when it falls outside 1–10 on switching to mode 0.
                if (!await _serialService.SetSampleModeHzAsync(_samplingConfig.SampleMode, _samplingConfig.SampleHz))
                {
                    SetStatus("Dev_SetSampleModeFailed");
                    return;
                }

                // The success message picks hertz for continuous and the localized second unit for
                // interval.
                var continuous = SamplingConfig.SampleMode == 0;
                var modeText = continuous ? Loc.T("Dev_ContinuousFull") : Loc.T("Dev_Interval");
                var unit = continuous ? "Hz" : Loc.T("Dev_Second");
                SetStatus("Dev_SetSampleModeSuccess", modeText, SamplingConfig.SampleHz, unit);
                // Continuous mode marks DW as allowed; interval mode marks it forbidden and
                // disables DW on the device.
                await ApplySurpriseDWAfterModeSetAsync(_samplingConfig.SampleMode);
            }
            catch (Exception ex)
            {
                SetStatus("Dev_SetSampleModeError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_SetSampleModeError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including the early returns after validation, so IsBusy
                // never stays set.
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Trace with the defaults: "2" hours gives a period of 7200 seconds, "600" gives a
        /// duration of 600 and index 4 gives 5 Hz. The call is SetOtherSampleModeAsync(7200, 600,
        /// 5).
        /// </summary>
        private async Task<bool> SetBurstSamplingAsync()
        {
            if (!TryParseHoursToSeconds(_burstPeriodHours, out var period))
            {
                SetStatus("Dev_BurstHoursInvalid");
                LocalizedMessageBox.Show(Loc.T("Dev_BurstHoursInvalid"), Loc.T("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (!TryParseSeconds(_burstDurSeconds, out var dur))
            {
                SetStatus("Dev_BurstMinuteInvalid");
                LocalizedMessageBox.Show(Loc.T("Dev_BurstMinuteInvalid"), Loc.T("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // Clamped, so an out-of-range index still maps to 1–10 Hz.
            var hz = BurstHzValues[Math.Clamp(_selectedBurstHzIndex, 0, BurstHzValues.Length - 1)];
            SetStatus("Dev_SettingBurstMode");
            if (!await _serialService.SetOtherSampleModeAsync(period, dur, hz))
            {
                SetStatus("Dev_SetBurstModeFailed");
                return false;
            }
            SetStatus("Dev_SetBurstModeSuccess", FormatHoursText(period), FormatSecondsText(dur), hz);
            return true;
        }

        private async Task<bool> SetZoneSamplingAsync()
        {
            // Repeats the CanExecuteSetSampling rule, because the command can be invoked before
            // the UI re-queries.
            if (!Zone1Enabled && !Zone2Enabled && !Zone3Enabled)
            {
                SetStatus("Dev_ZoneAllDisabled");
                LocalizedMessageBox.Show(Loc.T("Dev_ZoneAllDisabled"), Loc.T("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Disabled zones are sent as 0, the off value, whatever their text boxes contain.
            var ds1 = Zone1Enabled ? ParseZoneInt(Zone1Start) : 0;
            var de1 = Zone1Enabled ? ParseZoneInt(Zone1End) : 0;
            var ds2 = Zone2Enabled ? ParseZoneInt(Zone2Start) : 0;
            var de2 = Zone2Enabled ? ParseZoneInt(Zone2End) : 0;
            var ds3 = Zone3Enabled ? ParseZoneInt(Zone3Start) : 0;
            var de3 = Zone3Enabled ? ParseZoneInt(Zone3End) : 0;

            (bool Enabled, int Start, int End, string Name)[] zones =
            {
                (Zone1Enabled, ds1, de1, Loc.T("Dev_ZoneRow1")),
                (Zone2Enabled, ds2, de2, Loc.T("Dev_ZoneRow2")),
                (Zone3Enabled, ds3, de3, Loc.T("Dev_ZoneRow3"))
            };

            // 已启用且非关闭的区间：结束须大于开始，且开始不得小于前一区间的结束
            var lastEnd = -1;
            foreach (var zone in zones)
            {
                // Zones that are off (0 to 0) are skipped and do not move lastEnd. Example: 0–200
                // then 200–1000 passes, because 200 is not below 200; 0–200 then 150–1000 fails on
                // the second zone.
                if (!zone.Enabled || (zone.Start == 0 && zone.End == 0)) continue;
                if (zone.End <= zone.Start)
                {
                    SetStatus("Dev_ZoneEndMustGreater", zone.Name);
                    LocalizedMessageBox.Show(Loc.T("Dev_ZoneEndMustGreater", zone.Name), Loc.T("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                // lastEnd starts at -1, so the first active zone has no lower bound.
                if (lastEnd >= 0 && zone.Start < lastEnd)
                {
                    SetStatus("Dev_ZoneStartMustGreater", zone.Name);
                    LocalizedMessageBox.Show(Loc.T("Dev_ZoneStartMustGreater", zone.Name), Loc.T("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                lastEnd = zone.End;
            }

            // An off zone is sent with 0 Hz; an active zone sends its index plus 1, for example
            // index 4 sends 5 Hz.
            var hz1 = ds1 == 0 && de1 == 0 ? 0 : SelectedZone1HzIndex + 1;
            var hz2 = ds2 == 0 && de2 == 0 ? 0 : SelectedZone2HzIndex + 1;
            var hz3 = ds3 == 0 && de3 == 0 ? 0 : SelectedZone3HzIndex + 1;
            var defaultHz = SelectedZoneDefaultHzIndex + 1;

            SetStatus("Dev_SettingZoneMode");
            if (!await _serialService.SetZoneSampleModeAsync(ds1, de1, hz1, ds2, de2, hz2, ds3, de3, hz3, defaultHz))
            {
                SetStatus("Dev_SetZoneModeFailed");
                return false;
            }

            // The summary lists all three zones, including off ones as 0/0/0, followed by the
            // default Hz.
            var summary = string.Join("；", FormatZoneItem(ds1, de1, hz1), FormatZoneItem(ds2, de2, hz2), FormatZoneItem(ds3, de3, hz3));
            SetStatus("Dev_SetZoneModeSuccess", summary + "；" + Loc.T("Dev_ZoneDefaultItem", defaultHz));
            return true;
        }

        /// <summary>设备回报间歇(12)/分区(11)采样配置时同步到界面</summary>
        private void OnOtherSampleModeConfigReceived(object? sender, OtherSampleModeConfig cfg)
        {
            // Only device mode 12 (shown as burst, index 2) and mode 11 (shown as zone, index 3)
            // carry these parameters; other replies are ignored.
            if (cfg.Mode != 12 && cfg.Mode != 11) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Zone mode on the device allows DW and burst mode forbids it, matching the rule
                // ApplySurpriseDWAfterModeSetAsync uses for UI indexes 3 and 2.
                _deviceModeAllowsSurpriseDW = cfg.Mode == 11;
                OnPropertyChanged(nameof(SurpriseDWEditable));
                // The flag is set before the properties are written and cleared in finally, so a
                // failing assignment cannot leave later user edits untracked.
                _updatingFromDevice = true;
                try
                {
                    if (cfg.Mode == 12)
                    {
                        // Both are written because the index setter returns early during device
                        // updates and would not copy the mode into SamplingConfig.
                        SelectedSampleModeIndex = 2;
                        _samplingConfig.SampleMode = 2;
                        // The device reports seconds and the field shows hours: 7200 seconds
                        // appears as "2".
                        BurstPeriodHours = FormatHours(cfg.BurstPeriod);
                        BurstDurSeconds = FormatSeconds(cfg.BurstDur);
                        // Snaps a reported rate to the nearest dropdown entry; for example, 0
                        // selects 1 Hz and 15 selects 10 Hz.
                        SelectedBurstHzIndex = NearestIndex(BurstHzValues, cfg.BurstHz);
                    }
                    else
                    {
                        SelectedSampleModeIndex = 3;
                        _samplingConfig.SampleMode = 3;
                        Zone1Start = cfg.DStart1.ToString();
                        Zone1End = cfg.DEnd1.ToString();
                        // ZoneHzIndex clamps the reported rate, so 0 (an off zone) shows as index
                        // 0, which is 1 Hz.
                        SelectedZone1HzIndex = ZoneHzIndex(cfg.D1Hz);
                        Zone2Start = cfg.DStart2.ToString();
                        Zone2End = cfg.DEnd2.ToString();
                        SelectedZone2HzIndex = ZoneHzIndex(cfg.D2Hz);
                        Zone3Start = cfg.DStart3.ToString();
                        Zone3End = cfg.DEnd3.ToString();
                        SelectedZone3HzIndex = ZoneHzIndex(cfg.D3Hz);
                        SelectedZoneDefaultHzIndex = ZoneHzIndex(cfg.DefaultHz);
                    }
                }
                finally
                {
                    _updatingFromDevice = false;
                }
            });
        }

        private void OnSurpriseSampleDWConfigReceived(object? sender, SurpriseSampleDWConfig cfg)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _updatingFromDevice = true;
                try
                {
                    SurpriseDWEnable = cfg.Enable == 1;
                    // The reported value is a channel number and is translated into a position in
                    // the current list.
                    var index = _surpriseDWChannelValues.IndexOf(cfg.ChannelIndex);
                    // A channel this device kind does not list falls back to the last entry, which
                    // is pressure when that channel exists.
                    SurpriseDWChannelIndex = index >= 0 ? index : Math.Max(0, _surpriseDWChannelValues.Count - 1);
                    SurpriseDWSpeedText = cfg.Speed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    // The raw reported rate is kept as text, so the exact device value is sent
                    // back even when the dropdown cannot show it.
                    SurpriseDWHzText = cfg.Hz.ToString();
                    // Written to the field directly, because the SurpriseDWHzIndex setter would
                    // replace the text with the table value. For example, a report of 15 Hz keeps
                    // the text "15" while the index shows 10.
                    _surpriseDWHzIndex = NearestIndex(BurstHzValues, cfg.Hz);
                    OnPropertyChanged(nameof(SurpriseDWHzIndex));
                }
                finally
                {
                    _updatingFromDevice = false;
                }
            });
        }

        /// <summary>
        /// The connection and busy checks repeat those inside SurpriseDWEditable and add the IsBusy
        /// rule.
        /// </summary>
        private bool CanExecuteSetSurpriseDW(object? parameter) => SurpriseDWEditable && _serialService.IsConnected && !IsBusy;

        private async void ExecuteSetSurpriseDW(object? parameter)
        {
            try
            {
                IsBusy = true;
                // Unknown (null) after a disconnect or before any read, so the mode is fetched
                // before deciding.
                if (!_deviceModeAllowsSurpriseDW.HasValue)
                {
                    // 设备模式未知：先读取一次配置
                    SetStatus("Dev_ReadingConfig");
                    await _serialService.RequestBasicDataAsync();
                    // Fixed waits give the reply time to arrive. If it arrives late, the old
                    // CurrentDevice is used.
                    await Task.Delay(800);
                    var info = _serialService.CurrentDevice;
                    if (info != null)
                    {
                        // Device codes 0 and 11 allow DW and 1 and 12 forbid it. Any other code
                        // keeps the value, which may still be null.
                        _deviceModeAllowsSurpriseDW = info.SampleMode switch
                        {
                            0 or 11 => true,
                            1 or 12 => false,
                            _ => _deviceModeAllowsSurpriseDW
                        };
                    }
                    // The reply to this request arrives through OnOtherSampleModeConfigReceived,
                    // which can also set the permission.
                    await _serialService.GetOtherSampleModeAsync();
                    await Task.Delay(300);
                    OnPropertyChanged(nameof(SurpriseDWEditable));
                }

                // Only an explicit false blocks the request; an unknown permission (null) still
                // lets it through.
                if (_deviceModeAllowsSurpriseDW == false)
                {
                    SetStatus("Dev_SurpriseDWSetFailed");
                    LocalizedMessageBox.Show(Loc.T("Dev_SurpriseDWSetFailed"), Loc.T("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!TryParseSurpriseDWSpeed(_surpriseDWSpeedText, out var speed))
                {
                    SetStatus("Dev_SurpriseDWSpeedInvalid");
                    LocalizedMessageBox.Show(Loc.T("Dev_SurpriseDWSpeedInvalid"), Loc.T("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!TryParseSurpriseDWHz(_surpriseDWHzText, out var hz))
                {
                    SetStatus("Dev_SurpriseDWHzInvalid");
                    LocalizedMessageBox.Show(Loc.T("Dev_SurpriseDWHzInvalid"), Loc.T("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var enable = _surpriseDWEnable ? 1 : 0;
                // The channel list is rebuilt from the current device kind before the channel is
                // read, so the number sent matches what that kind offers.
                RefreshKindDependentOptions();
                var channel = CurrentSurpriseDWChannel;
                SetStatus("Dev_SurpriseDWSetting");
                // Enable is sent as 1 or 0, the channel as its number (1, 2 or 3), the speed as a
                // double and the rate as an int.
                if (!await _serialService.SetSurpriseSampleDWAsync(enable, channel, speed, hz))
                {
                    SetStatus("Dev_SurpriseDWSetFailed");
                    return;
                }

                // The channel name and unit in the success message follow the same mapping as
                // SurpriseDWSpeedUnit.
                var channelName = channel switch
                {
                    1 => Loc.T("Dev_SurpriseChC"),
                    2 => Loc.T("Dev_SurpriseChT"),
                    _ => Loc.T("Dev_SurpriseChD")
                };
                SetStatus("Dev_SurpriseDWSetSuccess",
                    _surpriseDWEnable ? Loc.T("Dev_SurpriseDWEnabled") : Loc.T("Dev_SurpriseDWDisabled"),
                    channelName, speed, SurpriseDWSpeedUnit, hz);
            }
            catch (Exception ex)
            {
                SetStatus("Dev_SurpriseDWSetError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_SurpriseDWSetError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Accepts a comma decimal. Zero, negative, NaN and infinity are rejected, so "0" and "-1"
        /// fail.
        /// </summary>
        private static bool TryParseSurpriseDWSpeed(string? text, out double speed)
        {
            speed = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            return double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out speed)
                   && !double.IsNaN(speed) && !double.IsInfinity(speed) && speed > 0;
        }

        /// <summary>
        /// Integers only, with no upper bound; "2.5" fails and "0" fails.
        /// </summary>
        private static bool TryParseSurpriseDWHz(string? text, out int hz)
        {
            hz = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            return int.TryParse(text.Trim(), out hz) && hz > 0;
        }

        /// <summary>取数组中与给定值最接近的项的索引</summary>
        private static int NearestIndex(int[] values, int value)
        {
            // Uses strict less-than, so on a tie the earlier index wins. For example, 0 in the Hz
            // table is nearest to index 0.
            var best = 0;
            for (var i = 1; i < values.Length; i++)
            {
                if (Math.Abs(values[i] - value) < Math.Abs(values[best] - value))
                    best = i;
            }
            return best;
        }

        private async void ExecuteSetModbus(object? parameter)
        {
            try
            {
                // Checked before IsBusy is set; the finally block still clears IsBusy and
                // re-queries commands.
                if (SamplingConfig.ModbusAddr < 1 || SamplingConfig.ModbusAddr > 247)
                {
                    SetStatus("Dev_ModbusRangeError");
                    return;
                }
                IsBusy = true;
                SetStatus("Dev_SettingModbus");
                if (!await _serialService.SetModbusAddressAsync(_samplingConfig.ModbusAddr))
                {
                    SetStatus("Dev_SetModbusFailed");
                    return;
                }
                SetStatus("Dev_SetModbusSuccess", SamplingConfig.ModbusAddr);
            }
            catch (Exception ex)
            {
                SetStatus("Dev_SetModbusError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_SetModbusError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void ExecuteClearStorage(object? parameter)
        {
            // The dialog defaults to No, so only an explicit Yes sends the clear request.
            if (LocalizedMessageBox.Show(Loc.T("Dev_ClearStorageConfirmBody"), Loc.T("Dev_ClearStorageConfirmTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                SetStatus("Dev_ClearStorageCancelled");
                return;
            }
            try
            {
                IsBusy = true;
                SetStatus("Dev_ClearingStorage");
                if (!await _serialService.ClearStorageSpaceAsync())
                {
                    SetStatus("Dev_ClearStorageFailed");
                    return;
                }
                SetStatus("Dev_ClearStorageSent");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_ClearStorageError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_ClearStorageError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void ExecuteSetWorkTime(object? parameter)
        {
            try
            {
                IsBusy = true;
                // Both times must be non-empty; their format is not checked here.
                if (string.IsNullOrEmpty(_samplingConfig.WorkStartTime) || string.IsNullOrEmpty(_samplingConfig.WorkStopTime))
                {
                    SetStatus("Dev_FillWorkTimeFirst");
                    return;
                }
                SetStatus("Dev_SettingWorkTime");
                if (!await _serialService.SetWorkTimeAsync(_samplingConfig.WorkStartTime, _samplingConfig.WorkStopTime))
                {
                    SetStatus("Dev_SetWorkTimeFailed");
                    return;
                }
                SetStatus("Dev_SetWorkTimeSuccess");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_SetWorkTimeError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_SetWorkTimeError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void ExecuteSetRTC(object? parameter)
        {
            try
            {
                IsBusy = true;
                SetStatus("Dev_SyncingRTC");
                // The same local time is formatted twice: once for display and once as the
                // 14-digit string sent to the device.
                var now = DateTime.Now;
                var pcTime = now.ToString("yyyy-MM-dd HH:mm:ss");
                var rtcText = now.ToString("yyyyMMddHHmmss");
                if (await _serialService.SetRTCAsync(rtcText))
                {
                    // The main window's view model is updated only when the DataContext is a
                    // MainViewModel; otherwise the cast gives null and nothing happens.
                    var mainVm = Application.Current.MainWindow.DataContext as MainViewModel;
                    mainVm?.SetDeviceRtcFromPc(now);
                    // A fire-and-forget refresh 500 ms later re-reads the device record. Its
                    // exceptions are not observed here, and the success dialog does not wait for
                    // it.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(500);
                        await _serialService.RequestBasicDataAsync();
                    });
                    SetStatus("Dev_RTCSyncSuccess", pcTime);
                    LocalizedMessageBox.Show(Loc.T("Dev_RTCSyncedTo", pcTime), Loc.T("Dev_SyncSuccess"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                SetStatus("Dev_RTCSyncFailed");
                LocalizedMessageBox.Show(Loc.T("Dev_RTCSyncFailedCheck"), Loc.T("Dev_SyncFailed"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                SetStatus("Dev_SetRTCError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_SetRTCError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void ExecuteSetID(object? parameter)
        {
            try
            {
                IsBusy = true;
                SetStatus("Dev_SettingDeviceID");
                // This check runs after the "setting" status is shown, so on empty input only the
                // dialog reports the problem.
                if (string.IsNullOrWhiteSpace(DeviceIdInput))
                {
                    LocalizedMessageBox.Show(Loc.T("Dev_DeviceIDEmpty"), Loc.T("Dev_InvalidInput"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The input is sent without trimming, unlike the debug ID command.
                var result = await _serialService.SetIDAsync(DeviceIdInput);
                if (result)
                {
                    await Task.Delay(500);
                    await _serialService.RequestBasicDataAsync();
                }
                SetStatus(result ? "Dev_SetDeviceIDSuccess" : "Dev_SetDeviceIDFailed");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_SetDeviceIDError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_SetDeviceIDError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void ExecuteSetBaudrate(object? parameter)
        {
            try
            {
                IsBusy = true;
                SetStatus("Dev_SettingBaudRate", SelectedBaudRate);
                // Nothing is sent unless the user confirms; a No leaves the "setting" status in
                // place.
                if (LocalizedMessageBox.Show(Loc.T("Dev_BaudRateChangeConfirm", SelectedBaudRate), Loc.T("Dev_BaudRateChangeTitle"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                if (await _serialService.SetSerialBaudrateAsync(SelectedBaudRate))
                {
                    SetStatus("Dev_BaudRateChanged");
                    // After the device accepts the new rate, the link is closed.
                    _serialService.Disconnect();
                    return;
                }
                SetStatus("Dev_SetBaudRateFailed");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_SetBaudRateError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_SetBaudRateError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void ExecuteSetPressureZero(object? parameter)
        {
            try
            {
                IsBusy = true;
                // Confirmation is asked after IsBusy is set; the finally block clears it on a No
                // as well.
                if (LocalizedMessageBox.Show(Loc.T("Dev_PressureZeroConfirm"), Loc.T("SetPressureZero"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                SetStatus("Dev_SettingPressureZero");
                var ok = await _serialService.SetPressureZeroAsync();
                SetStatus(ok ? "Dev_PressureZeroSuccess" : "Dev_PressureZeroFailed");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_PressureZeroError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_PressureZeroError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void ExecutePulseSampleTrigger(object? parameter)
        {
            try
            {
                IsBusy = true;
                SetStatus("Dev_PulseSampleSending");
                // The flag is cleared before sending, so a reply left over from an earlier trigger
                // is not counted.
                _pulseResponseReceived = false;
                if (!await _serialService.SendJsonRequestAsync("PulseSampleTrigger", null))
                {
                    SetStatus("Dev_PulseSampleFailed");
                    return;
                }
                // 最多等待 3 秒应答
                for (var i = 0; i < 30 && !_pulseResponseReceived; i++)
                    await Task.Delay(100);
                // The loop stops early once OnPulseSampleTriggerReceived sets the flag. Otherwise
                // it ends after 30 × 100 ms and reports that no reply came.
                SetStatus(_pulseResponseReceived ? "Dev_PulseSampleTriggered" : "Dev_PulseSampleNoResponse");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_PulseSampleError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_PulseSampleError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void OnPulseSampleTriggerReceived(object? sender, EventArgs e)
        {
            // Set without the dispatcher. The field is volatile so the polling loop in
            // ExecutePulseSampleTrigger sees the write.
            _pulseResponseReceived = true;
        }

        private async void ExecuteSetKind(object? parameter)
        {
            try
            {
                // Setting the kind requires the after-sales unlock from ExecuteUnlockAfterSales.
                if (!IsAfterSalesUnlocked)
                {
                    LocalizedMessageBox.Show(Loc.T("Dev_UnlockAfterSalesFirst"), Loc.T("Dev_NotUnlocked"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                IsBusy = true;
                // KindValues and AvailableDeviceTypes share one order, so a single index gives
                // both the code and its display name.
                var kind = KindValues[SelectedDeviceKindIndex];
                var kindName = AvailableDeviceTypes[SelectedDeviceKindIndex].Text;
                SetStatus("Dev_SettingDeviceKind", kindName, kind);
                var success = await _serialService.SetKindAsync(kind);
                if (success)
                {
                    // Waits one second before re-reading device info, which then raises
                    // DeviceInfoUpdated and rebuilds the kind-dependent lists.
                    await Task.Delay(1000);
                    await _serialService.RequestBasicDataAsync();
                }
                SetStatus(success ? "Dev_SetDeviceKindSuccess" : "Dev_SetDeviceKindFailed", kindName, kind);
                if (success)
                    LocalizedMessageBox.Show(Loc.T("Dev_DeviceKindSetTo", kindName, kind), Loc.T("Dev_SetSuccess"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("Dev_SetDeviceKindError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_SetDeviceKindError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void ExecuteSetDebugKind(object? parameter)
        {
            try
            {
                // The index starts at -1 (nothing selected), so it is bounds-checked before
                // indexing KindValues.
                if (DebugDeviceKindIndex < 0 || DebugDeviceKindIndex >= KindValues.Length)
                {
                    LocalizedMessageBox.Show(Loc.T("Dev_InvalidInput"), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var kind = KindValues[DebugDeviceKindIndex];
                IsBusy = true;
                SetStatus("Dev_SettingDeviceKind", kind.ToString(), kind);
                if (!await _serialService.SetKindAsync(kind))
                {
                    SetStatus("Dev_SetDeviceKindFailed");
                    return;
                }
                await Task.Delay(1000);
                await _serialService.RequestBasicDataAsync();
                SetStatus("Dev_SetSuccess");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_SetDeviceKindError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_SetDeviceKindError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async void ExecuteSetDebugDeviceId(object? parameter)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(DebugDeviceIdInput))
                {
                    LocalizedMessageBox.Show(Loc.T("Dev_InvalidInput"), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                IsBusy = true;
                SetStatus("Dev_SettingDeviceID");
                // Trimmed before sending.
                if (!await _serialService.SetIDAsync(DebugDeviceIdInput.Trim()))
                {
                    SetStatus("Dev_SetDeviceIDFailed");
                    return;
                }
                await Task.Delay(500);
                await _serialService.RequestBasicDataAsync();
                SetStatus("Dev_SetSuccess");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_SetDeviceIDError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_SetDeviceIDError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>从设备读取当前配置并同步到界面</summary>
        private async void ExecuteReadConfig(object? parameter)
        {
            try
            {
                IsBusy = true;
                // Starting a read clears the edited flag. Values then written under
                // _updatingFromDevice do not set it again.
                _configDirty = false;
                SetStatus("Dev_ReadingConfig");
                // The timestamp is captured before the request; only a newer timestamp after the
                // wait counts as a reply to this read.
                var lastTime = _serialService.LastBasicDataTime;
                await _serialService.RequestBasicDataAsync();
                await Task.Delay(800);
                var info = _serialService.CurrentDevice;
                if (info == null || !(_serialService.LastBasicDataTime > lastTime))
                {
                    SetStatus("Dev_ReadConfigNoReply");
                    return;
                }

                _updatingFromDevice = true;
                try
                {
                    // Maps device mode codes to UI indexes: 0 → 0, 1 → 1, 12 → 2 (burst), 11 → 3
                    // (zone). Unknown codes give -1 and leave the dropdown as it was.
                    var modeIndex = info.SampleMode switch
                    {
                        0 => 0,
                        1 => 1,
                        12 => 2,
                        11 => 3,
                        _ => -1
                    };
                    if (modeIndex >= 0)
                        SelectedSampleModeIndex = modeIndex;
                    // For an unknown code, the raw device code is stored in SampleMode.
                    _samplingConfig.SampleMode = modeIndex >= 0 ? modeIndex : info.SampleMode;
                    _samplingConfig.SampleHz = info.SampleHz;
                    // The text setter also parses the value into SampleHz, repeating the
                    // assignment above.
                    SampleIntervalText = info.SampleHz.ToString();
                    _samplingConfig.ModbusAddr = info.ModbusAddress;
                    _deviceModeAllowsSurpriseDW = info.SampleMode switch
                    {
                        0 or 11 => true,
                        1 or 12 => false,
                        _ => _deviceModeAllowsSurpriseDW
                    };
                    OnPropertyChanged(nameof(SurpriseDWEditable));
                    if (!string.IsNullOrEmpty(info.WorkStartTime))
                        _samplingConfig.WorkStartTime = info.WorkStartTime;
                    if (!string.IsNullOrEmpty(info.WorkStopTime))
                        _samplingConfig.WorkStopTime = info.WorkStopTime;
                    // Only rates offered in AvailableBaudRates are taken over, so the dropdown
                    // never gets a value it cannot show.
                    if (info.Baudrate == 115200 || info.Baudrate == 9600)
                        SelectedBaudRate = info.Baudrate;
                }
                finally
                {
                    _updatingFromDevice = false;
                }

                SetStatus("Dev_ReadConfigSuccess");
                // Burst or zone parameters and the DW settings come back later through
                // OnOtherSampleModeConfigReceived and OnSurpriseSampleDWConfigReceived. The 150 ms
                // gap spaces the two requests.
                await _serialService.GetOtherSampleModeAsync();
                await Task.Delay(150);
                await _serialService.GetSurpriseSampleDWAsync();
            }
            catch (Exception ex)
            {
                SetStatus("Dev_ReadConfigError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_ReadConfigError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// 根据当前设备型号（或给定型号）刷新「惊喜采样 DW」通道下拉，只展示本机具有的测量通道：
        /// 有电导 C → 通道号 1；有温度 T → 通道号 2；有压力 D → 通道号 3。
        /// 项的显示文本随型号动态生成（如 FT7‑ECSTD：「电导 C / 温度 T / 压力 D」）。
        /// </summary>
        private void RefreshSurpriseDWChannelOptions(int? kindOverride = null)
        {
            // Maps a channel number to its label key; anything other than 1 or 2 is labelled
            // pressure.
            string KeyOf(int channel) => channel switch { 1 => "Dev_SurpriseChC", 2 => "Dev_SurpriseChT", _ => "Dev_SurpriseChD" };

            // An explicit kind wins over the current device. With neither, kind 0 is used.
            var kind = kindOverride ?? _serialService.CurrentDevice?.DeviceTypeCode ?? 0;
            var channels = new List<int>();
            if (DeviceTypeCapabilities.HasConductivity(kind)) channels.Add(1);  // 有电导 → 电导选项
            if (DeviceTypeCapabilities.HasTemperature(kind)) channels.Add(2);   // 有温度 → 温度选项
            if (DeviceTypeCapabilities.HasPressure(kind)) channels.Add(3);      // 有压力 → 压力选项
            // When no capability matches, all three channels are offered instead of an empty list.
            if (channels.Count == 0) channels.AddRange(new[] { 1, 2, 3 });      // 兜底：型号未知则展示全部
            // 通道集合不变时只刷新文本；否则重建
            if (channels.SequenceEqual(_surpriseDWChannelValues) && SurpriseDWChannels.Count == channels.Count)
            {
                for (var i = 0; i < channels.Count; i++)
                    SurpriseDWChannels[i].Text = Loc.T(KeyOf(channels[i]));   // 切语言时刷新文本
                // Same channel set: only the texts are updated. An out-of-range index is reset to
                // pressure (3) if listed, otherwise to the last entry.
                if (_surpriseDWChannelIndex < 0 || _surpriseDWChannelIndex >= channels.Count)
                    _surpriseDWChannelIndex = channels.Contains(3) ? channels.IndexOf(3) : channels.Count - 1;
                OnPropertyChanged(nameof(SurpriseDWChannelIndex));
                OnPropertyChanged(nameof(SurpriseDWSpeedUnit));
                return;
            }

            // Read before the list is replaced, so the previously chosen channel number can be
            // looked up in the new list.
            var prevChannel = CurrentSurpriseDWChannel;       // 切型号前，尽量保持通道号不变
            _surpriseDWChannelValues = channels;
            var names = new ObservableCollection<LocalizedText>();
            foreach (var ch in channels)
                names.Add(new LocalizedText { Text = Loc.T(KeyOf(ch)) });
            SurpriseDWChannels = names;
            // Example: {1, 2, 3} with channel 1 chosen becomes {2, 3}. Channel 1 is missing, so
            // the index of 3 (1) is selected.
            var index = channels.IndexOf(prevChannel);
            if (index < 0) index = channels.Contains(3) ? channels.IndexOf(3) : channels.Count - 1;
            SurpriseDWChannelIndex = Math.Clamp(index, 0, channels.Count - 1);
            OnPropertyChanged(nameof(SurpriseDWSpeedUnit));
        }

        /// <summary>型号变化（USB 同步/设置型号成功/加载测试结果）后调用：刷新采样模式 + 惊喜采样 DW 的通道下拉</summary>
        public void RefreshKindDependentOptions()
        {
            // Passing the kind explicitly makes both lists use the same code, with 0 when no
            // device is known.
            var kind = _serialService.CurrentDevice?.DeviceTypeCode ?? 0;
            RefreshSurpriseDWChannelOptions(kind);
            RefreshSampleModeOptions(kind);
        }

        /// <summary>按设备型号刷新采样模式下拉项，并校正当前选中项（无压力型号：无分区采样）</summary>
        private void RefreshSampleModeOptions(int? kindOverride = null)
        {
            // Zone mode is appended fourth only for kinds where HasPressure is true, so list
            // position i always equals UI mode index i.
            var kind = kindOverride ?? _serialService.CurrentDevice?.DeviceTypeCode ?? 0;
            var keys = new List<string>
            {
                "Dev_SampleModeContinuous",     // 0 连续采样
                "Dev_SampleModeInterval",       // 1 定时采集
                "Dev_SampleModeBurst",          // 2 间歇采样
            };
            if (DeviceTypeCapabilities.HasPressure(kind))
                keys.Add("Dev_SampleModeZone"); // 3 分区采样（仅压力型号）

            // 复用现有项，移除多余项
            while (AvailableSampleModes.Count < keys.Count)
                AvailableSampleModes.Add(new LocalizedText());
            // Removes the zone entry when switching to a kind without pressure.
            while (AvailableSampleModes.Count > keys.Count)
                AvailableSampleModes.RemoveAt(AvailableSampleModes.Count - 1);
            for (var i = 0; i < keys.Count; i++)
                AvailableSampleModes[i].Text = Loc.T(keys[i]);

            // A selection that no longer exists, such as zone on a kind without pressure, falls
            // back to continuous. Outside device updates, that also sets SampleMode to 0 and may
            // reset SampleHz.
            if (SelectedSampleModeIndex < 0 || SelectedSampleModeIndex >= keys.Count)
                SelectedSampleModeIndex = 0;
        }

        /// <summary>售后访问密码</summary>
        private string _afterSalesPassword = string.Empty;
        /// <summary>
        /// Compared in ExecuteUnlockAfterSales; it is never cleared after a successful unlock.
        /// </summary>
        public string AfterSalesPassword
        {
            get => _afterSalesPassword;
            set => SetProperty(ref _afterSalesPassword, value);
        }

        /// <summary>售后功能已解锁</summary>
        private bool _isAfterSalesUnlocked;
        /// <summary>
        /// Set only by a successful unlock, and checked by ExecuteSetKind.
        /// </summary>
        public bool IsAfterSalesUnlocked
        {
            get => _isAfterSalesUnlocked;
            set => SetProperty(ref _isAfterSalesUnlocked, value);
        }

        /// <summary>设备序列号输入（device_set_id）</summary>
        private string _deviceIdInput = "--------";
        /// <summary>
        /// The initial value is a non-empty placeholder, so the empty-input check in ExecuteSetID
        /// passes until the user clears the box.
        /// </summary>
        public string DeviceIdInput
        {
            get => _deviceIdInput;
            set => SetProperty(ref _deviceIdInput, value);
        }

        /// <summary>调试：设备型号下拉索引（-1 表示未选择，对应 KindValues）</summary>
        private int _debugDeviceKindIndex = -1;          // -1 = 未选择
        /// <summary>
        /// -1 means nothing selected; ExecuteSetDebugKind rejects any index outside KindValues.
        /// </summary>
        public int DebugDeviceKindIndex
        {
            get => _debugDeviceKindIndex;
            set => SetProperty(ref _debugDeviceKindIndex, value);
        }

        /// <summary>调试：设备序列号输入（device_set_id）</summary>
        private string _debugDeviceIdInput = string.Empty;
        public string DebugDeviceIdInput
        {
            get => _debugDeviceIdInput;
            set => SetProperty(ref _debugDeviceIdInput, value);
        }

        /// <summary>选中的波特率</summary>
        private int _selectedBaudRate = 115200;
        /// <summary>
        /// Starts at the first entry of AvailableBaudRates; ExecuteReadConfig overwrites it only
        /// with 115200 or 9600.
        /// </summary>
        public int SelectedBaudRate
        {
            get => _selectedBaudRate;
            set => SetProperty(ref _selectedBaudRate, value);
        }

        /// <summary>选中的采样模式索引（0=连续 1=定时 2=间歇 3=分区）</summary>
        public int SelectedSampleModeIndex
        {
            get => _selectedSampleModeIndex;
            set
            {
                // The mode flags and DW visibility depend on this index, so they are re-raised
                // before the device-update check returns.
                if (!SetProperty(ref _selectedSampleModeIndex, value)) return;
                OnPropertyChanged(nameof(IsContinuousMode));
                OnPropertyChanged(nameof(IsIntervalMode));
                OnPropertyChanged(nameof(IsBurstMode));
                OnPropertyChanged(nameof(IsZoneMode));
                OnPropertyChanged(nameof(IsSurpriseDWVisible));
                OnPropertyChanged(nameof(IsSurpriseDWAllowedMode));
                OnPropertyChanged(nameof(SurpriseDWEditable));
                // During device updates the handlers write SamplingConfig.SampleMode themselves
                // and must not mark the settings edited.
                if (_updatingFromDevice) return;
                _configDirty = true;
                // Copies the UI index straight into SampleMode, which the send path reads as 0 to
                // 3. Switching to continuous after an interval of 60 seconds resets SampleHz to 1.
                SamplingConfig.SampleMode = value;
                // 回到连续采样时若 Hz 超出 1–10 则重置
                if (value == 0 && (SamplingConfig.SampleHz < 1 || SamplingConfig.SampleHz > 10))
                    SamplingConfig.SampleHz = 1;
            }
        }

        /// <summary>型号代码 → 下拉索引（未找到为 -1）</summary>
        public static int FindKindIndex(int kind) => Array.IndexOf(KindValues, kind);

        public int SelectedDeviceKindIndex
        {
            get => _selectedDeviceKindIndex;
            set => SetProperty(ref _selectedDeviceKindIndex, value);
        }

        public string KindPassword
        {
            get => _kindPassword;
            set => SetProperty(ref _kindPassword, value);
        }

        /// <summary>
        /// These four flags mirror the dropdown position and are re-raised by the
        /// SelectedSampleModeIndex setter.
        /// </summary>
        public bool IsContinuousMode => SelectedSampleModeIndex == 0;
        public bool IsIntervalMode   => SelectedSampleModeIndex == 1;
        public bool IsBurstMode      => SelectedSampleModeIndex == 2;
        public bool IsZoneMode       => SelectedSampleModeIndex == 3;

        /// <summary>静默采样 DW 面板仅在连续采样与分区采样模式下显示。</summary>
        public bool IsSurpriseDWVisible => IsContinuousMode || IsZoneMode;
        /// <summary>允许设置 DW 的模式：连续采样(mode=0)与分区采样(mode=3)</summary>
        public bool IsSurpriseDWAllowedMode => IsContinuousMode || IsZoneMode;

        /// <summary>
        /// 采样模式设置后更新 DW 可编辑状态：
        ///   · 模式 0/3 允许设置 DW；
        ///   · 模式 1/2 不允许，并停用设备上的静默采样 DW。
        /// </summary>
        private async Task ApplySurpriseDWAfterModeSetAsync(int modeIndex)
        {
            // The argument is the UI index, not a device code: 0 and 3 allow DW, 1 and 2 forbid
            // it.
            _deviceModeAllowsSurpriseDW = (modeIndex == 0 || modeIndex == 3);
            OnPropertyChanged(nameof(SurpriseDWEditable));
            if (modeIndex == 1 || modeIndex == 2)
                await DisableSurpriseAfterModeSetAsync();      // 模式 1/2 不支持静默采样 DW
        }

        /// <summary>读取设备当前 DW 配置，若已启用则下发停用</summary>
        private async Task DisableSurpriseAfterModeSetAsync()
        {
            // Without a connection only the local switch is cleared.
            if (!_serialService.IsConnected)
            {
                SurpriseDWEnable = false;                      // 未连接：只更新 UI
                return;
            }
            try
            {
                // The waits give the device time after the mode change, then time for the DW reply
                // to update SurpriseDWEnable through OnSurpriseSampleDWConfigReceived.
                await Task.Delay(1000);
                await _serialService.GetSurpriseSampleDWAsync();
                await Task.Delay(300);
                if (SurpriseDWEnable)
                {
                    // Parse results are ignored, so an invalid speed or Hz text is sent as 0
                    // together with enable = 0.
                    TryParseSurpriseDWSpeed(SurpriseDWSpeedText, out var speed);
                    TryParseSurpriseDWHz(SurpriseDWHzText, out var hz);
                    var channel = CurrentSurpriseDWChannel;
                    await _serialService.SetSurpriseSampleDWAsync(0, channel, speed, hz);
                }
            }
            catch
            {
                // 异常不提示，避免模式设置后弹框
            }
            finally
            {
                // Runs even when the request fails or throws, so the UI always shows DW as off
                // after modes 1 and 2.
                SurpriseDWEnable = false;
            }
        }
    }
}
