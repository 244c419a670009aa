/*
 * Drives the calibration page. It holds temperature, conductivity and depth coefficient arrays,
 * plus CDOM (A, B) and pH (a₀, a₁) pairs, and moves them between the connected device, JSON, PDF,
 * DOCX and text files, and the bound text boxes. A device read registers a TaskCompletionSource,
 * which the matching Received handler completes on the UI thread within five seconds; replies that
 * nothing waits for are applied directly. Least-squares fits turn the CDOM and pH input grids into
 * coefficients. Two hand-built WordprocessingML writers produce record sheets that the table
 * reader parses back. Status text is kept as a key plus arguments so it can be re-rendered when
 * the language changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Services;
using TELROTIA.Views;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;

namespace TELROTIA.ViewModels
{
    /// <summary>
    /// Exposes most coefficients twice: as a double property, and as a ...Text property formatted
    /// by FormatCoef and parsed by ParseCoef. Mutations usually write the backing array or field
    /// directly and then raise change notifications by hand. Any new setter or mutation therefore
    /// has to notify every dependent name itself, or the page shows stale values.
    /// </summary>
    public class CalibrationViewModel : ObservableObject
    {
        /// <summary>
        /// Source of the current device, the connection flag and all send and receive calls. Every
        /// device-dependent property reads CurrentDevice through it, so the constructor rejects a
        /// null service instead of failing later inside a binding.
        /// </summary>
        private readonly ISerialService _serialService;
        /// <summary>
        /// Holds the Tp, Cp, Dp and Dtp arrays that the coefficient properties index at 0 to 3, so
        /// each array needs at least four elements. ApplyCalibrationToUI can swap out single
        /// arrays, and ImportCalibrationFromJson replaces the whole object through the
        /// CalibrationParams setter.
        /// </summary>
        private CalibrationParams _calibrationParams = new CalibrationParams();
        private bool _isBusy;
        private string _selectedSensor = "Temperature";
        private string _statusMessage = Loc.T("StatusReady");
        private string _fileNamesDisplay = "";
        /// <summary>
        /// Non-null only while SendReadAndAwaitAsync waits for a reply. OnCalibrationReceived hands
        /// a reply to it instead of to the page and clears it first, so one read consumes at most
        /// one reply.
        /// </summary>
        private TaskCompletionSource<CalibrationParams?>? _readCompletionSource;
        /// <summary>
        /// The module flags become true only in OnDataReceived, when live data carries a CDOM or pH
        /// channel. They are cleared on disconnect, on a device change, or for a device type
        /// without extra-sensor support.
        /// </summary>
        private bool _hasCdom;
        private bool _hasPh;

        #region 校准绑定字段

        public CalibrationParams CalibrationParams
        {
            get => _calibrationParams;
            set => SetProperty(ref _calibrationParams, value);
        }

        public ObservableCollection<string> AvailableSensors { get; } = new()
        {
            "Temperature",
            "Conductivity",
            "Depth/Pressure"
        };

        public string SelectedSensor
        {
            get => _selectedSensor;
            set => SetProperty(ref _selectedSensor, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>读取/导入后展示的源文件名（📄 xxx.json）；为空时显示粘贴提示。</summary>
        public string FileNamesDisplay
        {
            get => _fileNamesDisplay;
            // IsPasteBoxEmpty is computed from this value and has no field of its own, so its
            // change is raised only when SetProperty reports that the text really changed.
            set { if (SetProperty(ref _fileNamesDisplay, value)) OnPropertyChanged(nameof(IsPasteBoxEmpty)); }
        }

        /// <summary>粘贴区是否为空（FileNamesDisplay 为空或空串），用于控制空状态提示是否显示。</summary>
        public bool IsPasteBoxEmpty => string.IsNullOrEmpty(FileNamesDisplay);

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// Starts empty, so the first DeviceInfoUpdated that carries a non-empty id counts as a
        /// device change and clears the page.
        /// </summary>
        private string _lastDeviceId = string.Empty;
        /// <summary>
        /// Gate for ExecuteWriteCalibration. It is set only after a successful
        /// ExecuteReadCalibration and reset by clearing the coefficients or switching device.
        /// Importing a file or editing values does not change it.
        /// </summary>
        private bool _hasReadFromDevice;

        #region CDOM 标定

        private double _cdomA;
        private double _cdomB;

        /// <summary>CDOM 导入/读取后展示的源文件名（📄 xxx.json）；为空显示提示。</summary>
        private string _cdomFileNamesDisplay = "";
        public string CdomFileNamesDisplay
        {
            get => _cdomFileNamesDisplay;
            set => SetProperty(ref _cdomFileNamesDisplay, value);
        }

        /// <summary>设备 CDOM 参数查询响应到达时回调（用于 ExecuteReadCdom 的异步等待）。</summary>
        private TaskCompletionSource<CdomParameter?>? _cdomReadCompletionSource;

        /// <summary>
        /// The pH pair shown through PhA0Text and PhA1Text. A device read, a fit, a template or
        /// typing can fill it, and ExecuteWritePh sends it as it stands.
        /// </summary>
        private double _phA0;
        private double _phA1;
        private string _phFitPh1 = string.Empty;
        private string _phFitN1 = string.Empty;
        private string _phFitT1 = string.Empty;
        /// <summary>设备 PH 参数查询响应到达时回调（用于 ExecuteReadPh 的异步等待）。</summary>
        private TaskCompletionSource<PhParameter?>? _phReadCompletionSource;

        #endregion

        /// <summary>
        /// The ready text in the current language. OnLanguageChanged compares a key-less status
        /// against it to tell whether the message is still the untouched default.
        /// </summary>
        private string _defaultStatus = Loc.T("StatusReady");
        #endregion

        #region 状态文本（随语言切换刷新）

        /// <summary>
        /// Key and arguments of the last SetStatus call, kept so OnLanguageChanged can rebuild the
        /// message in a new language. Null means the current message was set as finished text and
        /// is left alone.
        /// </summary>
        private string? _statusKey;
        private object[] _statusArgs = System.Array.Empty<object>();

        #endregion

        #region pH 温度补偿系数

        /// <summary>
        /// Coefficients of the temperature factor f(T) = A₀ + A₁·T + A₂·T² used by ExecuteFitPh;
        /// the pH template prints the same values. At T = 20 the factor is 1.0732 − 0.078186 +
        /// 0.0049332 ≈ 0.99995, so readings near 20 ℃ are barely rescaled.
        /// </summary>
        private const double PhTempA0 = 1.0732;
        private const double PhTempA1 = -0.0039093;
        private const double PhTempA2 = 0.000012333;

        #endregion

        #region 温度/电导/深度系数

        /// <summary>
        /// The numeric views index straight into the arrays and raise only their own name. The
        /// formatted ...Text twins are brought up to date through RefreshAllCoefficientProperties,
        /// which the bulk operations call.
        /// </summary>
        public double TempCoef1
        {
            get => _calibrationParams.Tp[0];
            set { _calibrationParams.Tp[0] = value; OnPropertyChanged(); }
        }

        public double TempCoef2
        {
            get => _calibrationParams.Tp[1];
            set { _calibrationParams.Tp[1] = value; OnPropertyChanged(); }
        }

        public double TempCoef3
        {
            get => _calibrationParams.Tp[2];
            set { _calibrationParams.Tp[2] = value; OnPropertyChanged(); }
        }

        public double TempCoef4
        {
            get => _calibrationParams.Tp[3];
            set { _calibrationParams.Tp[3] = value; OnPropertyChanged(); }
        }

        public double CondCoef1
        {
            get => _calibrationParams.Cp[0];
            set { _calibrationParams.Cp[0] = value; OnPropertyChanged(); }
        }

        public double CondCoef2
        {
            get => _calibrationParams.Cp[1];
            set { _calibrationParams.Cp[1] = value; OnPropertyChanged(); }
        }

        public double CondCoef3
        {
            get => _calibrationParams.Cp[2];
            set { _calibrationParams.Cp[2] = value; OnPropertyChanged(); }
        }

        public double CondCoef4
        {
            get => _calibrationParams.Cp[3];
            set { _calibrationParams.Cp[3] = value; OnPropertyChanged(); }
        }

        public double DepthCoef1
        {
            get => _calibrationParams.Dp[0];
            set { _calibrationParams.Dp[0] = value; OnPropertyChanged(); }
        }

        public double DepthCoef2
        {
            get => _calibrationParams.Dp[1];
            set { _calibrationParams.Dp[1] = value; OnPropertyChanged(); }
        }

        public double DepthCoef3
        {
            get => _calibrationParams.Dp[2];
            set { _calibrationParams.Dp[2] = value; OnPropertyChanged(); }
        }

        public double DepthCoef4
        {
            get => _calibrationParams.Dp[3];
            set { _calibrationParams.Dp[3] = value; OnPropertyChanged(); }
        }

        /// <summary>以科学计数法（6 位小数、至少两位指数）显示系数；0 显示为 "0"。</summary>
        private static string FormatCoef(double v)
        {
            // Zero is special-cased so that cleared fields show a plain 0 instead of 0.000000E+00.
            if (v == 0) return "0";
            // The invariant E6 format always uses a dot as the decimal point and a three-digit
            // signed exponent; for example, 0.00123 becomes 1.230000E-003.
            var s = v.ToString("E6", System.Globalization.CultureInfo.InvariantCulture);
            var ePos = s.IndexOf('E');
            if (ePos < 0) return s;
            var mantissa = s.Substring(0, ePos);
            var exponent = s.Substring(ePos + 1);
            var sign = exponent[0];
            // Leading exponent zeros are trimmed and then padded back to two digits. So 003
            // becomes 3 and then 03, giving 1.230000E-03, and 12345 gives 1.234500E+04. For 1, the
            // exponent 000 trims to empty, becomes 0 and is then padded to 00.
            var digits = exponent.Substring(1).TrimStart('0');
            if (digits.Length == 0) digits = "0";
            if (digits.Length == 1) digits = "0" + digits;
            return $"{mantissa}E{sign}{digits}";
        }

        /// <summary>
        /// Lenient parser for text boxes: blank or unparsable input yields 0 instead of an error. A
        /// comma is treated as the decimal point, so 1,5 reads as 1.5, while text with thousands
        /// separators such as 1,234.5 fails and gives 0. Exponent forms such as 1.2E-03 are
        /// accepted through NumberStyles.Float.
        /// </summary>
        private static double ParseCoef(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            if (!double.TryParse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                return 0;
            return v;
        }

        private void SetCoef(double[] arr, int idx, string s)
        {
            // Writes into whichever array is passed, then refreshes every coefficient name so the
            // numeric and text views agree. This also re-renders the text just typed in FormatCoef
            // form.
            arr[idx] = ParseCoef(s);
            RefreshAllCoefficientProperties();
        }

        /// <summary>
        /// Each text property pairs one array with one index. Its setter goes through SetCoef, so
        /// typing abc stores 0 and the box then shows 0.
        /// </summary>
        public string TempCoef1Text { get => FormatCoef(_calibrationParams.Tp[0]); set => SetCoef(_calibrationParams.Tp, 0, value); }
        public string TempCoef2Text { get => FormatCoef(_calibrationParams.Tp[1]); set => SetCoef(_calibrationParams.Tp, 1, value); }
        public string TempCoef3Text { get => FormatCoef(_calibrationParams.Tp[2]); set => SetCoef(_calibrationParams.Tp, 2, value); }
        public string TempCoef4Text { get => FormatCoef(_calibrationParams.Tp[3]); set => SetCoef(_calibrationParams.Tp, 3, value); }
        public string CondCoef1Text { get => FormatCoef(_calibrationParams.Cp[0]); set => SetCoef(_calibrationParams.Cp, 0, value); }
        public string CondCoef2Text { get => FormatCoef(_calibrationParams.Cp[1]); set => SetCoef(_calibrationParams.Cp, 1, value); }
        public string CondCoef3Text { get => FormatCoef(_calibrationParams.Cp[2]); set => SetCoef(_calibrationParams.Cp, 2, value); }
        public string CondCoef4Text { get => FormatCoef(_calibrationParams.Cp[3]); set => SetCoef(_calibrationParams.Cp, 3, value); }
        public string DepthCoef1Text { get => FormatCoef(_calibrationParams.Dp[0]); set => SetCoef(_calibrationParams.Dp, 0, value); }
        public string DepthCoef2Text { get => FormatCoef(_calibrationParams.Dp[1]); set => SetCoef(_calibrationParams.Dp, 1, value); }
        public string DepthCoef3Text { get => FormatCoef(_calibrationParams.Dp[2]); set => SetCoef(_calibrationParams.Dp, 2, value); }
        public string DepthCoef4Text { get => FormatCoef(_calibrationParams.Dp[3]); set => SetCoef(_calibrationParams.Dp, 3, value); }

        #endregion

        #region 温度补偿参数

        /// <summary>
        /// The temperature-compensation settings are bound and refreshed together with the
        /// coefficients, but ExecuteWriteCalibration sends only Tp, Dp and Cp to the device.
        /// </summary>
        public bool DtpEnable
        {
            get => _calibrationParams.DtpEnable;
            set { _calibrationParams.DtpEnable = value; OnPropertyChanged(); }
        }

        public double DtpCoef1
        {
            get => _calibrationParams.Dtp[0];
            set { _calibrationParams.Dtp[0] = value; OnPropertyChanged(); }
        }

        public double DtpCoef2
        {
            get => _calibrationParams.Dtp[1];
            set { _calibrationParams.Dtp[1] = value; OnPropertyChanged(); }
        }

        public double DtpCoef3
        {
            get => _calibrationParams.Dtp[2];
            set { _calibrationParams.Dtp[2] = value; OnPropertyChanged(); }
        }

        public double DtpCoef4
        {
            get => _calibrationParams.Dtp[3];
            set { _calibrationParams.Dtp[3] = value; OnPropertyChanged(); }
        }

        public string CalibrationLab
        {
            get => _calibrationParams.CalibrationLab;
            set { _calibrationParams.CalibrationLab = value; OnPropertyChanged(); }
        }

        public DateTime LastCalibrationDate
        {
            get => _calibrationParams.LastCalibrationDate;
            set { _calibrationParams.LastCalibrationDate = value; OnPropertyChanged(); }
        }

        #endregion

        /// <summary>
        /// Built once in the constructor. Commands created with a CanExecute delegate are
        /// re-queried through CommandManager.InvalidateRequerySuggested after each busy period and
        /// each connection or data change.
        /// </summary>
        public ICommand ReadCalibrationCommand { get; }
        public ICommand WriteCalibrationCommand { get; }
        public ICommand ImportCalibrationCommand { get; }
        public ICommand ExportCalibrationCommand { get; }
        public ICommand ZeroPressureCommand { get; }
        public ICommand ClearCoefficientsCommand { get; }
        public ICommand ReadCdomCommand { get; }
        public ICommand WriteCdomCommand { get; }
        public ICommand ClearCdomCommand { get; }
        public ICommand ImportCdomCommand { get; }
        public ICommand ExportCdomCommand { get; }
        public ICommand FitCdomCommand { get; }
        public ICommand ExportCdomTemplateCommand { get; }
        public ICommand ImportCdomDocxCommand { get; }
        public ICommand ReadPhCommand { get; }
        public ICommand WritePhCommand { get; }
        public ICommand ClearPhCommand { get; }
        public ICommand FitPhCommand { get; }
        public ICommand ExportPhFitTemplateCommand { get; }
        public ICommand ImportPhFitDocxCommand { get; }
        /// <summary>按当前设备类型判断各传感器标定卡片是否可见。</summary>
        public bool ShowTempCard => DeviceTypeCapabilities.HasTemperature(_serialService.CurrentDevice.DeviceTypeCode);
        public bool ShowCondCard => DeviceTypeCapabilities.HasConductivity(_serialService.CurrentDevice.DeviceTypeCode);
        public bool ShowDepthCard => DeviceTypeCapabilities.HasPressure(_serialService.CurrentDevice.DeviceTypeCode);
        /// <summary>CTD 三卡整体显示（任一卡片可见即显示）。</summary>
        public bool ShowCtdGroup => ShowTempCard || ShowCondCard || ShowDepthCard;

        /// <summary>
        /// Uses the sensor-group title when neither a CDOM nor a pH module is present, and the
        /// CTD-group title otherwise. It must therefore be re-raised whenever either flag changes,
        /// which both setters do.
        /// </summary>
        public string CalibGroupTitle => !_hasCdom && !_hasPh ? Loc.T("SensorCalibGroup") : Loc.T("CtdCalibGroup");

        /// <summary>
        /// The setter is private, so only the event handlers decide visibility. A real change
        /// re-raises every property derived from the flag, because none of those properties notify
        /// on their own.
        /// </summary>
        public bool HasCdom
        {
            get => _hasCdom;
            private set
            {
                if (SetProperty(ref _hasCdom, value))
                {
                    OnPropertyChanged(nameof(CdomCardVisibility));
                    OnPropertyChanged(nameof(MountedSensorVisibility));
                    OnPropertyChanged(nameof(MountedSensorGroupTitle));
                    OnPropertyChanged(nameof(CalibGroupTitle));
                    OnPropertyChanged(nameof(CoefDropHint));
                }
            }
        }

        public bool CdomCardVisibility => _hasCdom;

        public bool HasPh
        {
            get => _hasPh;
            private set
            {
                if (SetProperty(ref _hasPh, value))
                {
                    OnPropertyChanged(nameof(PhCardVisibility));
                    OnPropertyChanged(nameof(MountedSensorVisibility));
                    OnPropertyChanged(nameof(MountedSensorGroupTitle));
                    OnPropertyChanged(nameof(CalibGroupTitle));
                    OnPropertyChanged(nameof(CoefDropHint));
                }
            }
        }

        public bool PhCardVisibility => _hasPh;

        /// <summary>
        /// True when either module is present; CoefDropHint switches to its module wording from
        /// this value.
        /// </summary>
        public bool MountedSensorVisibility => _hasCdom || _hasPh;

        /// <summary>
        /// Recomputed on each read; HasCdom, HasPh, RefreshSensorVisibility and OnLanguageChanged
        /// raise it.
        /// </summary>
        public string CoefDropHint => !MountedSensorVisibility ? Loc.T("Dev_CoefDropHint") : Loc.T("Dev_CoefDropHintModule");

        /// <summary>
        /// With both modules present, the pH and CDOM titles are joined with a slash. With neither
        /// present, it falls through to the pH title, while MountedSensorVisibility is false.
        /// </summary>
        public string MountedSensorGroupTitle
        {
            get
            {
                if (_hasCdom && _hasPh) return Loc.T("PhCalibGroup") + " / " + Loc.T("CdomCalibGroup");
                return _hasCdom ? Loc.T("CdomCalibGroup") : Loc.T("PhCalibGroup");
            }
        }

        /// <summary>设备带压力传感器时显示压力置零按钮。</summary>
        public Visibility PressureZeroVisibility => DeviceTypeCapabilities.HasPressure(_serialService.CurrentDevice.DeviceTypeCode)
            ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The setter stores the ParseCoef result, so invalid input becomes 0. Raising the same
        /// name makes bindings re-read the getter and show the normalized scientific form.
        /// </summary>
        public string CdomAText
        {
            get => FormatCoef(_cdomA);
            set { _cdomA = ParseCoef(value); OnPropertyChanged(); }
        }
        public string CdomBText
        {
            get => FormatCoef(_cdomB);
            set { _cdomB = ParseCoef(value); OnPropertyChanged(); }
        }

        /// <summary>
        /// Raw text of the five CDOM N/Y input pairs. They are kept as strings so empty boxes stay
        /// empty, and are parsed only when ExecuteFitCdom runs; template export writes them out
        /// verbatim.
        /// </summary>
        private string _cdomFitN1 = string.Empty;
        private string _cdomFitY1 = string.Empty;
        private string _cdomFitN2 = string.Empty;
        private string _cdomFitY2 = string.Empty;

        private string _cdomFitN3 = string.Empty;
        private string _cdomFitY3 = string.Empty;
        private string _cdomFitN4 = string.Empty;
        private string _cdomFitY4 = string.Empty;
        private string _cdomFitN5 = string.Empty;
        private string _cdomFitY5 = string.Empty;

        /// <summary>
        /// File name of the template last loaded into the CDOM fit grid; ExecuteClearCdom empties
        /// it.
        /// </summary>
        private string _cdomFitFileName = string.Empty;

        public string CdomFitN1Text { get => _cdomFitN1; set => SetProperty(ref _cdomFitN1, value); }
        public string CdomFitY1Text { get => _cdomFitY1; set => SetProperty(ref _cdomFitY1, value); }
        public string CdomFitN2Text { get => _cdomFitN2; set => SetProperty(ref _cdomFitN2, value); }
        public string CdomFitY2Text { get => _cdomFitY2; set => SetProperty(ref _cdomFitY2, value); }
        public string CdomFitN3Text { get => _cdomFitN3; set => SetProperty(ref _cdomFitN3, value); }
        public string CdomFitY3Text { get => _cdomFitY3; set => SetProperty(ref _cdomFitY3, value); }
        public string CdomFitN4Text { get => _cdomFitN4; set => SetProperty(ref _cdomFitN4, value); }
        public string CdomFitY4Text { get => _cdomFitY4; set => SetProperty(ref _cdomFitY4, value); }
        public string CdomFitN5Text { get => _cdomFitN5; set => SetProperty(ref _cdomFitN5, value); }
        public string CdomFitY5Text { get => _cdomFitY5; set => SetProperty(ref _cdomFitY5, value); }
        public string CdomFitFileName { get => _cdomFitFileName; set => SetProperty(ref _cdomFitFileName, value); }

        /// <summary>
        /// Same parse-on-set and format-on-get behaviour as the CDOM coefficient texts.
        /// </summary>
        public string PhA0Text { get => FormatCoef(_phA0); set { _phA0 = ParseCoef(value); OnPropertyChanged(); } }
        public string PhA1Text { get => FormatCoef(_phA1); set { _phA1 = ParseCoef(value); OnPropertyChanged(); } }

        /// <summary>
        /// The three pH input rows as typed. The N fields hold the sensor voltage U that
        /// ExecuteFitPh uses as its y values.
        /// </summary>
        public string PhFitPh1Text { get => _phFitPh1; set => SetProperty(ref _phFitPh1, value); }
        public string PhFitN1Text { get => _phFitN1; set => SetProperty(ref _phFitN1, value); }
        public string PhFitT1Text { get => _phFitT1; set => SetProperty(ref _phFitT1, value); }
        public string PhFitPh2Text { get => _phFitPh2; set => SetProperty(ref _phFitPh2, value); }
        public string PhFitN2Text { get => _phFitN2; set => SetProperty(ref _phFitN2, value); }
        public string PhFitT2Text { get => _phFitT2; set => SetProperty(ref _phFitT2, value); }
        public string PhFitPh3Text { get => _phFitPh3; set => SetProperty(ref _phFitPh3, value); }
        public string PhFitN3Text { get => _phFitN3; set => SetProperty(ref _phFitN3, value); }
        public string PhFitT3Text { get => _phFitT3; set => SetProperty(ref _phFitT3, value); }

        private string _phFitPh2 = string.Empty;
        private string _phFitN2 = string.Empty;
        private string _phFitT2 = string.Empty;
        private string _phFitPh3 = string.Empty;
        private string _phFitN3 = string.Empty;
        private string _phFitT3 = string.Empty;
        /// <summary>pH 拟合输入的来源文件名；为空则隐藏。</summary>
        private string _phFitFileName = string.Empty;

        /// <summary>pH 拟合输入的来源文件名；为空则隐藏。</summary>
        public string PhFitFileName { get => _phFitFileName; private set { _phFitFileName = value; OnPropertyChanged(); } }

        /// <summary>
        /// Wires each command to its handler. Reads, the calibration write and pressure zeroing
        /// share CanExecuteCalibrationCommand, and the CDOM and pH writes also need their module
        /// flag. The fit and template commands discard their parameter.
        /// </summary>
        public CalibrationViewModel(ISerialService serialService)
        {
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
            ReadCalibrationCommand = new RelayCommand(ExecuteReadCalibration, CanExecuteCalibrationCommand);
            WriteCalibrationCommand = new RelayCommand(ExecuteWriteCalibration, CanExecuteCalibrationCommand);
            ImportCalibrationCommand = new RelayCommand(ExecuteImportCalibration, null);
            ExportCalibrationCommand = new RelayCommand(ExecuteExportCalibration, null);
            ZeroPressureCommand = new RelayCommand(ExecuteZeroPressure, CanExecuteCalibrationCommand);
            ClearCoefficientsCommand = new RelayCommand(ExecuteClearCoefficients, null);
            ReadCdomCommand = new RelayCommand(ExecuteReadCdom, CanExecuteCalibrationCommand);
            WriteCdomCommand = new RelayCommand(ExecuteWriteCdom, CanExecuteCdomWriteCommand);
            ClearCdomCommand = new RelayCommand(ExecuteClearCdom, null);
            ImportCdomCommand = new RelayCommand(ExecuteImportCdom, null);
            ExportCdomCommand = new RelayCommand(ExecuteExportCdom, null);
            FitCdomCommand = new RelayCommand(_ => ExecuteFitCdom(), null);
            ExportCdomTemplateCommand = new RelayCommand(_ => ExecuteExportCdomTemplate(), null);
            ImportCdomDocxCommand = new RelayCommand(_ => ExecuteImportCdomFit(), null);
            ReadPhCommand = new RelayCommand(ExecuteReadPh, CanExecuteCalibrationCommand);
            WritePhCommand = new RelayCommand(ExecuteWritePh, CanExecutePhWriteCommand);
            ClearPhCommand = new RelayCommand(ExecuteClearPh, null);
            FitPhCommand = new RelayCommand(_ => ExecuteFitPh(), null);
            ExportPhFitTemplateCommand = new RelayCommand(_ => ExecuteExportPhFitTemplate(), null);
            ImportPhFitDocxCommand = new RelayCommand(_ => ExecuteImportPhFit(), null);

            // From here on, device events can arrive at any time. Each handler marshals onto the
            // UI thread with Dispatcher.Invoke before it touches bound state; OnDataReceived does
            // so only after its cheap checks.
            _serialService.ConnectionStateChanged += OnConnectionStateChanged;
            _serialService.CalibrationReceived += OnCalibrationReceived;
            _serialService.CdomParameterReceived += OnCdomParameterReceived;
            _serialService.PhParameterReceived += OnPhParameterReceived;
            _serialService.DeviceInfoUpdated += OnDeviceInfoUpdated;
            _serialService.DataReceived += OnDataReceived;
            Loc.LanguageChanged += OnLanguageChanged;
        }

        #region 状态 / 设备事件

        /// <summary>
        /// Records the key and arguments before formatting, so OnLanguageChanged can rebuild the
        /// same message later. Arguments such as file names and exception messages are plain
        /// strings, so only the template around them is translated again.
        /// </summary>
        private void SetStatus(string key, params object[] args)
        {
            _statusKey = key;
            _statusArgs = args;
            StatusMessage = args.Length == 0 ? Loc.T(key) : Loc.T(key, args);
        }

        /// <summary>
        /// Re-renders a key-based status in the new language. A message set without a key is
        /// replaced only when it is empty or still equals the previous language's ready text.
        /// _defaultStatus is updated afterwards so that the comparison uses the old wording. A
        /// recognized-coefficients summary therefore stays as it was, while an untouched ready
        /// message switches.
        /// </summary>
        private void OnLanguageChanged()
        {
            if (_statusKey != null)
            {
                StatusMessage = _statusArgs.Length == 0 ? Loc.T(_statusKey) : Loc.T(_statusKey, _statusArgs);
            }
            else if (StatusMessage == _defaultStatus || StatusMessage.Length == 0)
            {
                StatusMessage = Loc.T("StatusReady");
            }
            _defaultStatus = Loc.T("StatusReady");
            OnPropertyChanged(nameof(CalibGroupTitle));
            OnPropertyChanged(nameof(MountedSensorGroupTitle));
            OnPropertyChanged(nameof(CoefDropHint));
        }

        /// <summary>
        /// A disconnect hides both module cards; after a reconnect they stay hidden until live data
        /// shows the channels again. Either way, the sensor-card properties and the CanExecute
        /// states are re-evaluated.
        /// </summary>
        private void OnConnectionStateChanged(object? sender, bool connected)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!connected)
                {
                    HasCdom = false;
                    HasPh = false;
                }
                RefreshSensorVisibility();
                CommandManager.InvalidateRequerySuggested();
            });
        }

        /// <summary>设备切换时清空页面上的旧系数，并按设备类型刷新传感器卡片。</summary>
        private void OnDeviceInfoUpdated(object? sender, DeviceInfo info)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (info == null) return;
                // Only a different DeviceID triggers the reset; repeated updates for the same id
                // keep the page values. The reset zeroes the three coefficient arrays in place,
                // both module pairs and the read-before-write flag, so the next calibration write
                // needs a fresh read from the new device.
                if (info.DeviceID != _lastDeviceId)
                {
                    _lastDeviceId = info.DeviceID;
                    HasCdom = false;
                    HasPh = false;
                    for (int i = 0; i < 4; i++)
                    {
                        _calibrationParams.Tp[i] = 0;
                        _calibrationParams.Cp[i] = 0;
                        _calibrationParams.Dp[i] = 0;
                    }
                    _cdomA = 0;
                    _cdomB = 0;
                    _phA0 = 0;
                    _phA1 = 0;
                    RefreshAllCoefficientProperties();
                    OnPropertyChanged(nameof(CdomAText));
                    OnPropertyChanged(nameof(CdomBText));
                    OnPropertyChanged(nameof(PhA0Text));
                    OnPropertyChanged(nameof(PhA1Text));
                    CdomFileNamesDisplay = "";
                    _hasReadFromDevice = false;
                    FileNamesDisplay = "";
                    // Set directly with the key cleared, so OnLanguageChanged treats it as the
                    // default ready text.
                    _statusKey = null;
                    _statusArgs = System.Array.Empty<object>();
                    StatusMessage = Loc.T("StatusReady");
                }
                // Independent of the id check: a device type without extra-sensor support hides
                // the module cards even when the device stays the same.
                if (!DeviceTypeCapabilities.SupportsExtraSensors(info.DeviceTypeCode))
                {
                    HasCdom = false;
                    HasPh = false;
                }
                RefreshSensorVisibility();
            });
        }

        /// <summary>
        /// These properties are computed from CurrentDevice.DeviceTypeCode and have no setters, so
        /// they must be re-raised after any device or connection change to reach the bindings.
        /// </summary>
        private void RefreshSensorVisibility()
        {
            OnPropertyChanged(nameof(ShowTempCard));
            OnPropertyChanged(nameof(ShowCondCard));
            OnPropertyChanged(nameof(ShowDepthCard));
            OnPropertyChanged(nameof(ShowCtdGroup));
            OnPropertyChanged(nameof(PressureZeroVisibility));
            OnPropertyChanged(nameof(CalibGroupTitle));
            OnPropertyChanged(nameof(CoefDropHint));
        }

        /// <summary>实时数据中出现 CDOM / pH 通道时显示对应的标定卡片。</summary>
        private void OnDataReceived(object? sender, CTDDataPoint point)
        {
            // The cheap checks run on the raising thread, before any dispatcher call. Once both
            // cards are shown, every later data point returns here at once.
            if (point?.ExtraSensors == null) return;
            if (_hasCdom && _hasPh) return;
            if (!DeviceTypeCapabilities.SupportsExtraSensors(_serialService.CurrentDevice.DeviceTypeCode)) return;

            bool hasCdom = false;
            bool hasPh = false;
            // Channel keys match case-insensitively, so cdom or PH also count. Flags only ever
            // move to true here; hiding is left to the connection and device handlers.
            foreach (var key in point.ExtraSensors.Keys)
            {
                if (string.Equals(key, "CDOM", StringComparison.OrdinalIgnoreCase)) hasCdom = true;
                else if (string.Equals(key, "pH", StringComparison.OrdinalIgnoreCase)) hasPh = true;
            }
            if (!hasCdom && !hasPh) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (hasCdom) HasCdom = true;
                if (hasPh) HasPh = true;
                CommandManager.InvalidateRequerySuggested();
            });
        }

        /// <summary>
        /// A pending ExecuteReadCdom takes the reply and applies it itself; with no pending read,
        /// the reply is applied directly. The field is cleared before TrySetResult, so a second
        /// reply takes the direct path.
        /// </summary>
        private void OnCdomParameterReceived(object? sender, CdomParameter p)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var tcs = _cdomReadCompletionSource;
                if (tcs != null)
                {
                    _cdomReadCompletionSource = null;
                    tcs.TrySetResult(p);
                    return;
                }
                ApplyCdomParameter(p);
            });
        }

        /// <summary>
        /// Device values replace the page values, so the imported CDOM file name is cleared to show
        /// that they no longer come from a file.
        /// </summary>
        private void ApplyCdomParameter(CdomParameter p)
        {
            _cdomA = p.A;
            _cdomB = p.B;
            OnPropertyChanged(nameof(CdomAText));
            OnPropertyChanged(nameof(CdomBText));
            CdomFileNamesDisplay = "";
        }

        private void OnPhParameterReceived(object? sender, PhParameter p)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var tcs = _phReadCompletionSource;
                if (tcs != null)
                {
                    _phReadCompletionSource = null;
                    tcs.TrySetResult(p);
                    return;
                }
                ApplyPhParameter(p);
            });
        }

        /// <summary>
        /// Unlike the CDOM path, this leaves PhFitFileName and the fit grid as they were.
        /// </summary>
        private void ApplyPhParameter(PhParameter p)
        {
            _phA0 = p.A0;
            _phA1 = p.A1;
            OnPropertyChanged(nameof(PhA0Text));
            OnPropertyChanged(nameof(PhA1Text));
        }

        private void OnCalibrationReceived(object? sender, CalibrationParams cal)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var tcs = _readCompletionSource;
                if (tcs != null)
                {
                    _readCompletionSource = null;
                    tcs.TrySetResult(cal);
                    return;
                }
                ApplyCalibrationToUI(cal);
            });
        }

        /// <summary>
        /// A null array in the reply keeps the current one. A non-null array is assigned by
        /// reference, so later edits on the page write into that same array. The imported file name
        /// is then cleared, because the values now come from the device.
        /// </summary>
        private void ApplyCalibrationToUI(CalibrationParams cal)
        {
            if (cal.Tp != null) _calibrationParams.Tp = cal.Tp;
            if (cal.Dp != null) _calibrationParams.Dp = cal.Dp;
            if (cal.Cp != null) _calibrationParams.Cp = cal.Cp;
            RefreshAllCoefficientProperties();
            FileNamesDisplay = "";
        }

        /// <summary>
        /// Blocks device commands while disconnected or while another command holds IsBusy, so
        /// these buttons keep at most one request in flight.
        /// </summary>
        private bool CanExecuteCalibrationCommand(object? parameter)
        {
            return _serialService.IsConnected && !_isBusy;
        }

        /// <summary>
        /// The CDOM and pH writes also need the module flag set from live data, so they stay
        /// disabled until a data point has shown that channel.
        /// </summary>
        private bool CanExecuteCdomWriteCommand(object? parameter)
        {
            return _serialService.IsConnected && !_isBusy && _hasCdom;
        }

        private bool CanExecutePhWriteCommand(object? parameter)
        {
            return _serialService.IsConnected && !_isBusy && _hasPh;
        }

        #endregion

        #region CDOM 读取 / 清除 / 导入导出 / 最小二乘拟合

        /// <summary>
        /// Async void command handler: nothing awaits it, so it catches every failure itself. The
        /// sequence is to register the completion source, send the query, then wait at most 5000 ms
        /// for OnCdomParameterReceived.
        /// </summary>
        private async void ExecuteReadCdom(object? parameter)
        {
            try
            {
                IsBusy = true;
                SetStatus("Dev_CdomReading");

                // RunContinuationsAsynchronously stops TrySetResult, which is called inside
                // Dispatcher.Invoke, from running the rest of this method inline on that call. The
                // source is stored before sending, so a reply that arrives at once is not missed.
                var cdomTcs = new TaskCompletionSource<CdomParameter?>(TaskCreationOptions.RunContinuationsAsynchronously);
                _cdomReadCompletionSource = cdomTcs;
                var sent = await _serialService.ReadCdomParameterAsync();
                // A failed send is reported with the same timeout message as a missing reply.
                if (!sent)
                {
                    _cdomReadCompletionSource = null;
                    SetStatus("Dev_CdomReadTimeout");
                    LocalizedMessageBox.Show(Loc.T("Dev_CdomReadTimeout"), Loc.T("Tips"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Whichever task finishes first wins. If the delay wins, or the reply carried
                // null, the read counts as timed out. Reading Result is only reached once the
                // reply task has completed.
                var completed = await Task.WhenAny(cdomTcs.Task, Task.Delay(5000));
                if (completed != cdomTcs.Task || cdomTcs.Task.Result == null)
                {
                    _cdomReadCompletionSource = null;
                    SetStatus("Dev_CdomReadTimeout");
                    LocalizedMessageBox.Show(Loc.T("Dev_CdomReadTimeout"), Loc.T("Tips"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ApplyCdomParameter(cdomTcs.Task.Result!);
                SetStatus("Dev_CdomReadDone");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_CdomReadError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_CdomReadError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Clearing the source in finally also covers the timeout and error paths. A reply
                // that arrives after the five seconds then goes through ApplyCdomParameter as an
                // unsolicited update.
                _cdomReadCompletionSource = null;
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Clears only page state; the device keeps its coefficients. TryApplyCdomFitTemplateFile
        /// also calls this to empty the grid before filling it, which briefly sets the cleared
        /// status.
        /// </summary>
        private void ExecuteClearCdom(object? parameter)
        {
            _cdomA = 0;
            _cdomB = 0;
            OnPropertyChanged(nameof(CdomAText));
            OnPropertyChanged(nameof(CdomBText));
            CdomFileNamesDisplay = "";
            CdomFitN1Text = string.Empty;
            CdomFitY1Text = string.Empty;
            CdomFitN2Text = string.Empty;
            CdomFitY2Text = string.Empty;
            CdomFitN3Text = string.Empty;
            CdomFitY3Text = string.Empty;
            CdomFitN4Text = string.Empty;
            CdomFitY4Text = string.Empty;
            CdomFitN5Text = string.Empty;
            CdomFitY5Text = string.Empty;
            CdomFitFileName = string.Empty;
            SetStatus("Dev_CdomCleared");
        }

        /// <summary>对当前 5 点 N/Y 做一元线性最小二乘拟合（Y = A + B·N）。</summary>
        private void ExecuteFitCdom()
        {
            // All five rows are required. Any blank or unparsable N or Y aborts the fit with the
            // invalid status and leaves A and B unchanged.
            var points = new[]
            {
                (CdomFitN1Text, CdomFitY1Text),
                (CdomFitN2Text, CdomFitY2Text),
                (CdomFitN3Text, CdomFitY3Text),
                (CdomFitN4Text, CdomFitY4Text),
                (CdomFitN5Text, CdomFitY5Text)
            };
            var ns = new List<double>(points.Length);
            var ys = new List<double>(points.Length);
            foreach (var (nText, yText) in points)
            {
                if (!TryParseFitValue(nText, out var n) || !TryParseFitValue(yText, out var y))
                {
                    SetStatus("Dev_CdomFitInvalid");
                    return;
                }
                ns.Add(n);
                ys.Add(y);
            }

            // Centered sums: sxx and syy are n times the variances, and sxy is n times the
            // covariance. With N = 1..5 and Y = 3, 5, 7, 9, 11, the averages are 3 and 7, sxx =
            // 10, sxy = 20 and syy = 40.
            var avgX = ns.Average();
            var avgY = ys.Average();
            double sxx = 0, sxy = 0, syy = 0;
            for (var i = 0; i < ns.Count; i++)
            {
                var dx = ns[i] - avgX;
                var dy = ys[i] - avgY;
                sxx += dx * dx;
                sxy += dx * dy;
                syy += dy * dy;
            }
            // Equal N values would make the slope divide by zero, and equal Y values would make r
            // divide by zero, so either case rejects the fit.
            if (sxx <= 0 || syy <= 0)
            {
                SetStatus("Dev_CdomFitInvalid");
                return;
            }

            // Continuing the example: B = 20 / 10 = 2, A = 7 − 2 × 3 = 1 and r = 20 / √400 = 1, so
            // R² is reported as 1.0000000000.
            var slope = sxy / sxx;       // B
            var intercept = avgY - slope * avgX; // A
            var r = sxy / Math.Sqrt(sxx * syy);
            // Very large inputs can overflow the sums to infinity. That passes the positive checks
            // but gives a NaN or infinite slope, which is caught here.
            if (double.IsNaN(slope) || double.IsInfinity(slope))
            {
                SetStatus("Dev_CdomFitInvalid");
                return;
            }

            _cdomA = intercept;
            _cdomB = slope;
            OnPropertyChanged(nameof(CdomAText));
            OnPropertyChanged(nameof(CdomBText));
            // The status carries A, B and R² as invariant strings with 6, 6 and 10 decimals. They
            // are fixed text, so a later language change translates only the template around them.
            SetStatus("Dev_CdomFitDone",
                intercept.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
                slope.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
                (r * r).ToString("F10", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Stricter twin of ParseCoef: blank or unparsable text returns false instead of 0, so the
        /// fits and template readers can tell a missing value from a real zero. It is also applied
        /// to table cells, where label cells such as No. fail and are skipped.
        /// </summary>
        private static bool TryParseFitValue(string? s, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            return double.TryParse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Only .docx is offered. TryApplyCdomFitTemplateFile reports its own failures, so a false
        /// result just returns; on success, the imported status replaces the loaded status it set.
        /// </summary>
        private void ExecuteImportCdomFit()
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = $"{Loc.T("Dev_WordCertFilter")}|*.docx",
                    Title = Loc.T("Dev_CdomFitImportDialogTitle")
                };
                if (dialog.ShowDialog() != true) return;
                var file = dialog.FileName;
                if (!TryApplyCdomFitTemplateFile(file)) return;
                SetStatus("Dev_CdomFitImported", System.IO.Path.GetFileName(file));
            }
            catch (Exception ex)
            {
                SetStatus("Dev_CdomFitImportError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_CdomFitImportError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>将当前设备信息及 CDOM 拟合输入/结果导出为 .docx 模板。</summary>
        private void ExecuteExportCdomTemplate()
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = $"{Loc.T("Dev_WordCertFilter")}|*.docx",
                    Title = Loc.T("Dev_CdomFitTemplateDialogTitle"),
                    FileName = $"cdom_calibration_{DateTime.Now:yyyyMMdd_HHmmss}"
                };
                if (dialog.ShowDialog() != true) return;
                var path = dialog.FileName;
                // GetExtension is empty only when the chosen name has no suffix, so report becomes
                // report.docx while report.txt is kept as it is.
                if (string.IsNullOrEmpty(System.IO.Path.GetExtension(path))) path += ".docx";

                // The grid is passed as raw strings, so blanks stay blank in the sheet. A and B
                // are passed in FormatCoef form, which TryApplyCdomFitTemplateFile parses back
                // through NumberStyles.Float.
                var fitPoints = new (string N, string Y)[]
                {
                    (CdomFitN1Text, CdomFitY1Text),
                    (CdomFitN2Text, CdomFitY2Text),
                    (CdomFitN3Text, CdomFitY3Text),
                    (CdomFitN4Text, CdomFitY4Text),
                    (CdomFitN5Text, CdomFitY5Text)
                };
                // CurrentDevice is read with ?. here, so missing device data gives empty header
                // cells rather than an exception.
                WriteCdomFitTemplateDocx(path,
                    _serialService.CurrentDevice?.DeviceID,
                    _serialService.CurrentDevice?.FirmwareVersion,
                    _serialService.CurrentDevice?.DeviceTypeName,
                    Loc.Current,
                    fitPoints, CdomAText, CdomBText);
                SetStatus("Dev_CdomFitTemplateSaved", path);
            }
            catch (Exception ex)
            {
                SetStatus("Dev_CdomFitTemplateSaveError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_CdomFitTemplateSaveError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>从拟合输入模板 .docx 读取 N/Y 数据行与 A/B 系数。</summary>
        public void ApplyCdomFitTemplateFile(string file) { TryApplyCdomFitTemplateFile(file); }

        /// <summary>
        /// Public entry both for the import command and for callers that pass showError false to
        /// probe a file silently. Any exception, including a file that is not a valid zip, becomes
        /// a false return.
        /// </summary>
        public bool TryApplyCdomFitTemplateFile(string file, bool showError = true)
        {
            try
            {
                if (!Path.GetExtension(file).Equals(".docx", StringComparison.OrdinalIgnoreCase))
                {
                    if (showError) { ShowCdomFitTemplateInvalid(); }
                    return false;
                }

                // Every table in the document is scanned, not just the data table, and rows are
                // sorted by how many cells parse as numbers. In the generated sheet each header
                // cell joins its label and value into one string, so it parses as no number and
                // drops out.
                var rows = ReadDocxTableRows(file);
                var points = new List<(double N, double Y)>();
                foreach (var cells in rows)
                {
                    var numbers = new List<double>();
                    foreach (var c in cells)
                    {
                        if (TryParseFitValue(c, out var d)) numbers.Add(d);
                    }
                    // 两个数值为 N/Y；三个数值时首列为序号。
                    if (numbers.Count == 2) { points.Add((numbers[0], numbers[1])); }
                    else if (numbers.Count == 3) { points.Add((numbers[1], numbers[2])); }
                }
                // A row such as 1 | 0.5 | 12.3 gives the point (0.5, 12.3). The A and B result
                // rows hold one number each and are not points. At least two points are needed for
                // a line.
                if (points.Count < 2)
                {
                    if (showError) { ShowCdomFitTemplateInvalid(); }
                    return false;
                }

                // Clearing first means grid rows beyond the loaded points stay empty, and A and B
                // start at 0 unless the sheet provides them.
                ExecuteClearCdom(null);
                var setters = new Action<string, string>[]
                {
                    (n, y) => { CdomFitN1Text = n; CdomFitY1Text = y; },
                    (n, y) => { CdomFitN2Text = n; CdomFitY2Text = y; },
                    (n, y) => { CdomFitN3Text = n; CdomFitY3Text = y; },
                    (n, y) => { CdomFitN4Text = n; CdomFitY4Text = y; },
                    (n, y) => { CdomFitN5Text = n; CdomFitY5Text = y; }
                };
                // Points after the fifth are ignored. Values are rewritten with FormatFitValue, so
                // 1.50 becomes 1.5.
                for (var i = 0; i < 5 && i < points.Count; i++)
                {
                    setters[i](FormatFitValue(points[i].N), FormatFitValue(points[i].Y));
                }

                // Second pass for the result rows: a first cell equal to A or B, in either case,
                // with a number in the second cell sets that coefficient. Data rows start with a
                // row number, so they never match.
                foreach (var cells in rows)
                {
                    if (cells.Count < 2 || !TryParseFitValue(cells[1], out var v)) continue;
                    var label = cells[0].Trim();
                    if (label.Equals("A", StringComparison.OrdinalIgnoreCase)) { CdomAText = FormatCoef(v); }
                    else if (label.Equals("B", StringComparison.OrdinalIgnoreCase)) { CdomBText = FormatCoef(v); }
                }
                CdomFitFileName = Path.GetFileName(file);
                SetStatus("Dev_CdomFitTemplateLoaded");
                return true;
            }
            catch
            {
                if (showError) { ShowCdomFitTemplateInvalid(); }
                return false;
            }
        }

        private void ShowCdomFitTemplateInvalid()
        {
            SetStatus("Dev_CdomFitTemplateInvalid");
            LocalizedMessageBox.Show(Loc.T("Dev_CdomFitTemplateInvalid"), Loc.T("Tips"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #endregion

        #region CDOM 导入解析 / 导出（.json / .pdf）

        /// <summary>
        /// The file name is shown before parsing, so it stays visible even if parsing fails. JSON
        /// goes through ImportCdomFromJson. Every other extension, .docx included, is flattened to
        /// text and scanned for A= and B= patterns rather than read as a fit template.
        /// </summary>
        private void ExecuteImportCdom(object? parameter)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = $"{Loc.T("Dev_AllSupportedFilter")}|*.json;*.docx;*.pdf;*.txt|" +
                             $"{Loc.T("Dev_JsonCalibFilter")}|*.json|" +
                             $"{Loc.T("Dev_WordCertFilter")}|*.docx|" +
                             $"{Loc.T("Dev_PdfCertFilter")}|*.pdf",
                    Title = Loc.T("Dev_CdomImportDialogTitle")
                };
                if (dialog.ShowDialog() != true) return;
                var file = dialog.FileName;
                var ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                CdomFileNamesDisplay = "📄 " + System.IO.Path.GetFileName(file);
                if (ext == ".json")
                {
                    if (ImportCdomFromJson(ReadAllTextShared(file)))
                    {
                        SetStatus("Dev_CdomImported", System.IO.Path.GetFileName(file));
                    }
                    else
                    {
                        LocalizedMessageBox.Show(Loc.T("Dev_CdomFileParseFailed", System.IO.Path.GetFileName(file)), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    ApplyCdomCoefficientText(ExtractCertificateText(file));
                }
            }
            catch (Exception ex)
            {
                SetStatus("Dev_CdomImportError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_CdomImportError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>从 .json CDOM 参数对象填充 A / B。</summary>
        public bool ImportCdomFromJson(string json)
        {
            try
            {
                // A missing key keeps the current value. A value that cannot be cast to double
                // throws, and the method returns false; by then A may already have been set.
                var jo = JObject.Parse(json);
                if (jo["A"] != null) _cdomA = (double)jo["A"]!;
                if (jo["B"] != null) _cdomB = (double)jo["B"]!;
                OnPropertyChanged(nameof(CdomAText));
                OnPropertyChanged(nameof(CdomBText));
                return true;
            }
            catch { return false; }
        }

        /// <summary>从 .pdf / .docx / .txt 文本识别 CDOM 标定系数并填充 A / B。</summary>
        public string? ApplyCdomCoefficientText(string? text)
        {
            // Returns the summary shown in the status bar, or null when the text is blank or holds
            // no usable A or B.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Matches A or B not preceded by a letter, then =, then a decimal with an optional
            // exponent, ignoring case. So B = -1.5e-3 and a=2 match, but DATA=5 does not, because
            // its A follows a letter. When a letter appears several times, the last parsed value
            // wins.
            var ab = Regex.Matches(text, @"(?<![A-Za-z])([AB])\s*=\s*([+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)", RegexOptions.IgnoreCase);
            bool hasA = false, hasB = false;
            foreach (Match m in ab)
            {
                if (!double.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) continue;
                var key = m.Groups[1].Value.ToUpperInvariant();
                if (key == "A") { _cdomA = v; hasA = true; }
                else if (key == "B") { _cdomB = v; hasB = true; }
            }
            if (!hasA && !hasB)
            {
                SetStatus("Dev_CdomNoCoefficientsRecognized");
                return null;
            }
            OnPropertyChanged(nameof(CdomAText));
            OnPropertyChanged(nameof(CdomBText));
            var summary = new List<string>();
            if (hasA) summary.Add($"A= {FormatCoef(_cdomA)}");
            if (hasB) summary.Add($"B= {FormatCoef(_cdomB)}");
            var result = Loc.T("Dev_CdomRecognizedAndFilled", string.Join(Loc.T("Dev_ListSeparator"), summary));
            // Set as finished text with the key cleared, so a language change leaves this summary
            // as it is.
            _statusKey = null;
            StatusMessage = result;
            return result;
        }

        /// <summary>
        /// exportPdf is declared outside the try so the catch can choose the PDF or the JSON error
        /// message. The JSON form is an object with A and B, the same keys ImportCdomFromJson reads
        /// back.
        /// </summary>
        private void ExecuteExportCdom(object? parameter)
        {
            bool exportPdf = false;
            try
            {
                var chooser = new ExportFormatDialog { Owner = System.Windows.Application.Current.MainWindow };
                if (chooser.ShowDialog() != true) return;
                exportPdf = chooser.Choice == ExportFormatDialog.FormatChoice.Pdf;
                var filter = exportPdf ? Loc.T("Dev_PdfCertFilter") : Loc.T("Dev_JsonCalibFilter");
                var pattern = exportPdf ? "*.pdf" : "*.json";
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = $"{filter}|{pattern}",
                    Title = Loc.T("Dev_CdomExportDialogTitle"),
                    FileName = $"cdom_calibration_{DateTime.Now:yyyyMMdd_HHmmss}"
                };
                if (dialog.ShowDialog() != true) return;
                var file = dialog.FileName;
                if (string.IsNullOrEmpty(System.IO.Path.GetExtension(file))) file += exportPdf ? ".pdf" : ".json";

                if (exportPdf)
                {
                    var dev = _serialService.CurrentDevice;
                    // PDF export hands the raw doubles, the device id, the firmware version and
                    // the current language code to CertificatePdfExporter.
                    CertificatePdfExporter.ExportCdom(file, _cdomA, _cdomB,
                        dev.DeviceID, dev.FirmwareVersion, Loc.Current);
                    SetStatus("Dev_CdomExportedPdf", System.IO.Path.GetFileName(file));
                }
                else
                {
                    var payload = new { A = _cdomA, B = _cdomB };
                    var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
                    File.WriteAllText(file, json);
                    SetStatus("Dev_CdomExported", System.IO.Path.GetFileName(file));
                }
            }
            catch (Exception ex)
            {
                var key = exportPdf ? "Dev_CdomExportPdfError" : "Dev_CdomExportError";
                SetStatus(key, ex.Message);
                LocalizedMessageBox.Show(Loc.T(key, ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region CDOM 写入设备

        /// <summary>
        /// IsBusy is raised before the confirmation, so the device buttons stay disabled while the
        /// dialog is open, and No is the default answer. A cancel still passes through finally,
        /// which clears IsBusy.
        /// </summary>
        private async void ExecuteWriteCdom(object? parameter)
        {
            try
            {
                IsBusy = true;

                // 写入前二次确认。
                if (LocalizedMessageBox.Show(
                        Loc.T("Dev_CdomWriteConfirmBody"),
                        Loc.T("Dev_CdomWriteConfirmTitle"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    SetStatus("Dev_WriteCancelled");
                    return;
                }

                SetStatus("Dev_CdomWriting");
                // Sends whatever the page holds, whether it came from a device read, a fit, a file
                // or typing; only the bool result decides success.
                var ok = await _serialService.WriteCdomParameterAsync(_cdomA, _cdomB);
                if (ok)
                {
                    SetStatus("Dev_CdomWriteDone");
                    LocalizedMessageBox.Show(Loc.T("Dev_CdomWriteDone"), Loc.T("Tips"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetStatus("Dev_CdomWriteFailed");
                    LocalizedMessageBox.Show(Loc.T("Dev_CdomWriteFailed"), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                SetStatus("Dev_CdomWriteError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_CdomWriteError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        #endregion

        #region 温度/电导/深度系数 读取 / 写入 / 导入导出

        private async void ExecuteReadCalibration(object? parameter)
        {
            try
            {
                IsBusy = true;
                SetStatus("Dev_ReadingCalibration");

                // A missing or dash-only DeviceID stops the read before anything is sent, because
                // the read request is addressed by that id.
                var id = _serialService.CurrentDevice.DeviceID;
                if (string.IsNullOrEmpty(id) || id == "--------")
                {
                    SetStatus("Dev_DeviceIDEmptyForRead");
                    LocalizedMessageBox.Show(Loc.T("Dev_DeviceIDEmptyReadHint"), Loc.T("Tips"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A null result covers both a failed send and no reply within five seconds.
                var result = await SendReadAndAwaitAsync(id);
                if (result == null)
                {
                    SetStatus("Dev_ReadCalibrationTimeout");
                    LocalizedMessageBox.Show(Loc.T("Dev_ReadCalibrationTimeout"), Loc.T("Tips"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only this path sets _hasReadFromDevice. An unsolicited or late calibration reply
                // updates the page but leaves writing locked.
                ApplyCalibrationToUI(result);
                _hasReadFromDevice = true;
                SetStatus("Dev_ReadCalibrationDone");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_ReadCalibrationError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_ReadCalibrationError", ex.Message), Loc.T("Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>清除按钮：仅清空页面上的温度/电导/深度系数（不操作设备）。</summary>
        private void ExecuteClearCoefficients(object? parameter)
        {
            // Zeroes the three arrays in place and resets the read flag, so writing is blocked
            // until the device is read again. The Dtp values are not touched.
            for (int i = 0; i < 4; i++)
            {
                _calibrationParams.Tp[i] = 0;
                _calibrationParams.Cp[i] = 0;
                _calibrationParams.Dp[i] = 0;
            }
            OnPropertyChanged(nameof(TempCoef1)); OnPropertyChanged(nameof(TempCoef2));
            OnPropertyChanged(nameof(TempCoef3)); OnPropertyChanged(nameof(TempCoef4));
            OnPropertyChanged(nameof(CondCoef1)); OnPropertyChanged(nameof(CondCoef2));
            OnPropertyChanged(nameof(CondCoef3)); OnPropertyChanged(nameof(CondCoef4));
            OnPropertyChanged(nameof(DepthCoef1)); OnPropertyChanged(nameof(DepthCoef2));
            OnPropertyChanged(nameof(DepthCoef3)); OnPropertyChanged(nameof(DepthCoef4));
            OnPropertyChanged(nameof(TempCoef1Text)); OnPropertyChanged(nameof(TempCoef2Text));
            OnPropertyChanged(nameof(TempCoef3Text)); OnPropertyChanged(nameof(TempCoef4Text));
            OnPropertyChanged(nameof(CondCoef1Text)); OnPropertyChanged(nameof(CondCoef2Text));
            OnPropertyChanged(nameof(CondCoef3Text)); OnPropertyChanged(nameof(CondCoef4Text));
            OnPropertyChanged(nameof(DepthCoef1Text)); OnPropertyChanged(nameof(DepthCoef2Text));
            OnPropertyChanged(nameof(DepthCoef3Text)); OnPropertyChanged(nameof(DepthCoef4Text));
            _hasReadFromDevice = false;
            FileNamesDisplay = "";
            SetStatus("Dev_CoefficientsCleared");
        }

        /// <summary>写入系数：要求设备有有效 DeviceID，且至少完成过一次设备系数读取，写入前需用户确认。</summary>
        private async void ExecuteWriteCalibration(object? parameter)
        {
            try
            {
                IsBusy = true;
                SetStatus("Dev_WritingCalibration");

                // The checks run in a fixed order: a valid id, then a prior device read, then the
                // user's confirmation. Each failed check returns through finally without sending
                // anything.
                var id = _serialService.CurrentDevice.DeviceID;
                if (string.IsNullOrEmpty(id) || id == "--------")
                {
                    SetStatus("Dev_DeviceIDEmptyForRead");
                    LocalizedMessageBox.Show(
                        Loc.T("Dev_DeviceIDEmptyWriteHint"),
                        Loc.T("Tips"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // 未读取过设备系数时中止写入，避免覆盖设备现有系数。
                if (!_hasReadFromDevice)
                {
                    SetStatus("Dev_ReadBeforeWrite");
                    LocalizedMessageBox.Show(
                        Loc.T("Dev_ReadBeforeWriteHint"),
                        Loc.T("Tips"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // 二次确认：写入会覆盖设备中的温度/电导/深度系数。
                var confirm = LocalizedMessageBox.Show(
                    Loc.T("Dev_WriteConfirmBody"),
                    Loc.T("Dev_WriteConfirmTitle"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (confirm != MessageBoxResult.Yes)
                {
                    SetStatus("Dev_WriteCancelled");
                    return;
                }

                // The arrays go in Tp, Dp, Cp order, addressed by the same id that is used for
                // reading.
                var success = await _serialService.WriteCalibrationAsync(id, _calibrationParams.Tp,
                    _calibrationParams.Dp, _calibrationParams.Cp);

                if (success)
                {
                    SetStatus("Dev_WriteCalibrationDone");
                    LocalizedMessageBox.Show(Loc.T("Dev_WriteCalibrationDone"), Loc.T("Tips"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetStatus("Dev_WriteCalibrationFailed");
                    LocalizedMessageBox.Show(Loc.T("Dev_WriteCalibrationFailed"), Loc.T("Error"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                SetStatus("Dev_WriteCalibrationError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_WriteCalibrationError", ex.Message), Loc.T("Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>发送读取命令并等待设备返回系数；发送失败或 5 秒超时返回 null。</summary>
        private async Task<CalibrationParams?> SendReadAndAwaitAsync(string id)
        {
            // Registered before sending so that a fast reply is captured. If the send throws, the
            // field is cleared and the exception is rethrown to the catch in
            // ExecuteReadCalibration.
            var tcs = new TaskCompletionSource<CalibrationParams?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _readCompletionSource = tcs;
            bool sent;
            try { sent = await _serialService.ReadCalibrationAsync(id); }
            catch { _readCompletionSource = null; throw; }
            if (!sent)
            {
                _readCompletionSource = null;
                return null;
            }
            // On timeout the field is cleared here. On success, OnCalibrationReceived cleared it
            // before completing the task, so awaiting the finished task just returns the reply.
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(5000));
            if (completed != tcs.Task)
            {
                _readCompletionSource = null;
                return null;
            }
            return await tcs.Task;
        }

        /// <summary>
        /// Mirrors the CDOM import. JSON replaces the whole parameter object; any other file is
        /// flattened to text and scanned for TX, CX, PX and DX coefficients. A JSON syntax error
        /// propagates from ImportCalibrationFromJson to the catch here.
        /// </summary>
        private void ExecuteImportCalibration(object? parameter)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = $"{Loc.T("Dev_AllSupportedFilter")}|*.json;*.docx;*.pdf;*.txt|" +
                             $"{Loc.T("Dev_JsonCalibFilter")}|*.json|" +
                             $"{Loc.T("Dev_WordCertFilter")}|*.docx|" +
                             $"{Loc.T("Dev_PdfCertFilter")}|*.pdf",
                    Title = Loc.T("Dev_ImportDialogTitle")
                };
                if (dialog.ShowDialog() != true) return;
                var file = dialog.FileName;
                var ext = Path.GetExtension(file).ToLowerInvariant();
                FileNamesDisplay = "📄 " + Path.GetFileName(file);
                if (ext == ".json")
                {
                    if (ImportCalibrationFromJson(ReadAllTextShared(file)))
                    {
                        SetStatus("Dev_ImportedCalibration", Path.GetFileName(file));
                    }
                    else
                    {
                        LocalizedMessageBox.Show(Loc.T("Dev_CalibFileParseFailed", Path.GetFileName(file)), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    ApplyCoefficientText(ExtractCertificateText(file));
                }
            }
            catch (Exception ex)
            {
                SetStatus("Dev_ImportCalibrationError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_ImportCalibrationError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>提取证书文本：.docx 取正文（段落换行），.pdf 取关键字与各页文本，其余按文本读取。</summary>
        public static string ExtractCertificateText(string file)
        {
            // For .docx, a newline is inserted before each paragraph tag and then all tags are
            // removed, so each paragraph starts a new line of plain text. Entities such as &amp;
            // stay encoded in this path.
            if (Path.GetExtension(file).Equals(".docx", StringComparison.OrdinalIgnoreCase))
            {
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
                var entry = zip.Entries.FirstOrDefault(en => en.FullName == "word/document.xml");
                if (entry == null) return string.Empty;
                using var reader = new StreamReader(entry.Open());
                return Regex.Replace(Regex.Replace(reader.ReadToEnd(), @"<w:p\b", "\n<w:p"), "<[^>]+>", string.Empty);
            }
            // For PDF, the document keywords come first, then each page's text. An exception or an
            // empty result falls through to reading the file as text.
            if (Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var sb = new StringBuilder();
                    using (var doc = PdfDocument.Open(file))
                    {
                        if (!string.IsNullOrEmpty(doc.Information?.Keywords))
                        {
                            sb.AppendLine(doc.Information.Keywords);
                        }
                        foreach (var page in doc.GetPages())
                        {
                            sb.AppendLine(page.Text);
                        }
                    }
                    if (sb.Length > 0) return sb.ToString();
                }
                catch { }
            }
            // Fallback for .txt and other extensions, and for PDFs that yielded no text.
            return ReadAllTextShared(file);
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another program still has it open for
        /// writing. The encoding is UTF-8 unless a byte order mark says otherwise.
        /// </summary>
        public static string ReadAllTextShared(string filePath)
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs, Encoding.UTF8, true);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// JSON export serializes the whole parameter object, Dtp and lab included, in the shape
        /// ImportCalibrationFromJson reads. PDF export substitutes the localized Unknown for an
        /// empty type name.
        /// </summary>
        private void ExecuteExportCalibration(object? parameter)
        {
            bool exportPdf = false;
            try
            {
                var chooser = new ExportFormatDialog { Owner = System.Windows.Application.Current.MainWindow };
                if (chooser.ShowDialog() != true) return;
                exportPdf = chooser.Choice == ExportFormatDialog.FormatChoice.Pdf;
                var filter = exportPdf ? Loc.T("Dev_PdfCertFilter") : Loc.T("Dev_JsonCalibFilter");
                var pattern = exportPdf ? "*.pdf" : "*.json";
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = $"{filter}|{pattern}",
                    Title = Loc.T("Dev_ExportDialogTitle"),
                    FileName = $"calibration_{DateTime.Now:yyyyMMdd_HHmmss}"
                };
                if (dialog.ShowDialog() != true) return;
                var file = dialog.FileName;
                if (string.IsNullOrEmpty(Path.GetExtension(file))) file += exportPdf ? ".pdf" : ".json";

                if (exportPdf)
                {
                    var dev = _serialService.CurrentDevice;
                    var typeName = string.IsNullOrEmpty(dev.DeviceTypeName) ? Loc.T("Unknown") : dev.DeviceTypeName;
                    CertificatePdfExporter.Export(file, _calibrationParams, dev.DeviceID, dev.FirmwareVersion, typeName, Loc.Current);
                    SetStatus("Dev_ExportedPdf", Path.GetFileName(file));
                }
                else
                {
                    var json = JsonConvert.SerializeObject(_calibrationParams, Formatting.Indented);
                    File.WriteAllText(file, json);
                    SetStatus("Dev_ExportedCalibration", Path.GetFileName(file));
                }
            }
            catch (Exception ex)
            {
                var key = exportPdf ? "Dev_ExportPdfError" : "Dev_ExportCalibrationError";
                SetStatus(key, ex.Message);
                LocalizedMessageBox.Show(Loc.T(key, ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>从 .json 导入系数；设备不支持的传感器系数清零。</summary>
        public bool ImportCalibrationFromJson(string json)
        {
            // A syntax error throws to the caller; only a document that deserializes to null
            // returns false.
            var cal = JsonConvert.DeserializeObject<CalibrationParams>(json);
            if (cal == null) return false;
            var typeCode = _serialService.CurrentDevice.DeviceTypeCode;
            // Sensors the current device type lacks are reset to four zeros, so a file from a
            // device with more sensors does not bring their coefficients onto this one.
            if (!DeviceTypeCapabilities.HasTemperature(typeCode)) cal.Tp = new double[4];
            if (!DeviceTypeCapabilities.HasConductivity(typeCode)) cal.Cp = new double[4];
            if (!DeviceTypeCapabilities.HasPressure(typeCode)) cal.Dp = new double[4];
            // The setter notification covers only the CalibrationParams name, not the
            // per-coefficient properties, hence the explicit refresh.
            CalibrationParams = cal;
            RefreshAllCoefficientProperties();
            return true;
        }

        /// <summary>从证书文本识别 TX/CX/PX(DX) 0-3 系数，仅填充设备支持的传感器。</summary>
        public string? ApplyCoefficientText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // counts tallies distinct coefficients per sensor for the summary. seen makes a
            // repeated TX0 overwrite the value without being counted twice.
            var counts = new Dictionary<string, int>();
            var seen = new HashSet<string>();
            // Matches TX, CX, PX or DX, one digit 0 to 3, an equals sign and a number, not
            // preceded by a letter and ignoring case; cx2 = 3.1E-4 is an example.
            var matches = Regex.Matches(text, @"(?<![A-Za-z])(TX|CX|PX|DX)([0-3])\s*=\s*([+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)", RegexOptions.IgnoreCase);
            var typeCode = _serialService.CurrentDevice.DeviceTypeCode;
            var hasTemp = DeviceTypeCapabilities.HasTemperature(typeCode);
            var hasCond = DeviceTypeCapabilities.HasConductivity(typeCode);
            var hasPress = DeviceTypeCapabilities.HasPressure(typeCode);
            foreach (Match m in matches)
            {
                if (!double.TryParse(m.Groups[3].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) continue;
                // Coefficient numbers are stored reversed: X0 goes to index 3 and X3 to index 0.
                // So TX0 = 1.5e-3 sets Tp[3] = 0.0015.
                var index = 3 - int.Parse(m.Groups[2].Value);
                var key = m.Groups[1].Value.ToUpperInvariant();
                // DX is an alias of PX and also fills Dp.
                if (key == "DX") key = "PX";
                var supported = key switch
                {
                    "TX" => hasTemp,
                    "CX" => hasCond,
                    _ => hasPress
                };
                // Coefficients for sensors the device type lacks are skipped silently and do not
                // count towards the summary.
                if (!supported) continue;
                switch (key)
                {
                    case "TX": _calibrationParams.Tp[index] = v; break;
                    case "CX": _calibrationParams.Cp[index] = v; break;
                    case "PX": _calibrationParams.Dp[index] = v; break;
                }
                if (seen.Add($"{key}{index}"))
                {
                    counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
                }
            }
            // When nothing usable was found, the arrays are untouched and the no-coefficients
            // status is shown.
            if (counts.Count == 0)
            {
                SetStatus("Dev_NoCoefficientsRecognized");
                return null;
            }
            RefreshAllCoefficientProperties();
            var summary = new List<string>();
            // One phrase per sensor, in first-seen order, joined with the localized list
            // separator; four temperature and four conductivity matches give counts of 4 and 4.
            foreach (var kv in counts)
            {
                summary.Add(kv.Key switch
                {
                    "TX" => Loc.T("Dev_CoefCountTemp", kv.Value),
                    "CX" => Loc.T("Dev_CoefCountCond", kv.Value),
                    _ => Loc.T("Dev_CoefCountPressure", kv.Value)
                });
            }
            var result = Loc.T("Dev_RecognizedAndFilled", string.Join(Loc.T("Dev_ListSeparator"), summary));
            // This is set directly and not through SetStatus, and the key is cleared, so the
            // summary text is not rebuilt by OnLanguageChanged.
            _statusKey = null;
            StatusMessage = result;
            return result;
        }

        /// <summary>
        /// A declined confirmation returns with no status change. The button is shown only for
        /// pressure-capable types through PressureZeroVisibility, but the command itself checks
        /// only the connection and busy state.
        /// </summary>
        private async void ExecuteZeroPressure(object? parameter)
        {
            try
            {
                IsBusy = true;
                if (LocalizedMessageBox.Show(Loc.T("Dev_PressureZeroConfirmCalib"), Loc.T("SetPressureZero"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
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

        /// <summary>
        /// Raises every coefficient-derived name, both numeric and text, plus Dtp and the lab;
        /// LastCalibrationDate is not in the list. It is needed after any array write or object
        /// swap, because none of these properties track the arrays themselves.
        /// </summary>
        private void RefreshAllCoefficientProperties()
        {
            OnPropertyChanged(nameof(TempCoef1)); OnPropertyChanged(nameof(TempCoef2));
            OnPropertyChanged(nameof(TempCoef3)); OnPropertyChanged(nameof(TempCoef4));
            OnPropertyChanged(nameof(CondCoef1)); OnPropertyChanged(nameof(CondCoef2));
            OnPropertyChanged(nameof(CondCoef3)); OnPropertyChanged(nameof(CondCoef4));
            OnPropertyChanged(nameof(DepthCoef1)); OnPropertyChanged(nameof(DepthCoef2));
            OnPropertyChanged(nameof(DepthCoef3)); OnPropertyChanged(nameof(DepthCoef4));
            OnPropertyChanged(nameof(DtpEnable));
            OnPropertyChanged(nameof(DtpCoef1)); OnPropertyChanged(nameof(DtpCoef2));
            OnPropertyChanged(nameof(DtpCoef3)); OnPropertyChanged(nameof(DtpCoef4));
            OnPropertyChanged(nameof(CalibrationLab));
            OnPropertyChanged(nameof(TempCoef1Text)); OnPropertyChanged(nameof(TempCoef2Text));
            OnPropertyChanged(nameof(TempCoef3Text)); OnPropertyChanged(nameof(TempCoef4Text));
            OnPropertyChanged(nameof(CondCoef1Text)); OnPropertyChanged(nameof(CondCoef2Text));
            OnPropertyChanged(nameof(CondCoef3Text)); OnPropertyChanged(nameof(CondCoef4Text));
            OnPropertyChanged(nameof(DepthCoef1Text)); OnPropertyChanged(nameof(DepthCoef2Text));
            OnPropertyChanged(nameof(DepthCoef3Text)); OnPropertyChanged(nameof(DepthCoef4Text));
        }

        #endregion

        #region PH 系数读取 / 写入 / 清除 / 导入导出 / 最小二乘拟合

        /// <summary>
        /// Same flow as ExecuteReadCdom, using _phReadCompletionSource and OnPhParameterReceived,
        /// with the same 5000 ms limit and the same reset in finally.
        /// </summary>
        private async void ExecuteReadPh(object? parameter)
        {
            try
            {
                IsBusy = true;
                SetStatus("Dev_PhReading");

                var phTcs = new TaskCompletionSource<PhParameter?>(TaskCreationOptions.RunContinuationsAsynchronously);
                _phReadCompletionSource = phTcs;
                var sent = await _serialService.ReadPhParameterAsync();
                if (!sent)
                {
                    _phReadCompletionSource = null;
                    SetStatus("Dev_PhReadTimeout");
                    LocalizedMessageBox.Show(Loc.T("Dev_PhReadTimeout"), Loc.T("Tips"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var completed = await Task.WhenAny(phTcs.Task, Task.Delay(5000));
                if (completed != phTcs.Task || phTcs.Task.Result == null)
                {
                    _phReadCompletionSource = null;
                    SetStatus("Dev_PhReadTimeout");
                    LocalizedMessageBox.Show(Loc.T("Dev_PhReadTimeout"), Loc.T("Tips"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ApplyPhParameter(phTcs.Task.Result!);
                SetStatus("Dev_PhReadDone");
            }
            catch (Exception ex)
            {
                SetStatus("Dev_PhReadError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_PhReadError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _phReadCompletionSource = null;
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>写入 pH 参数 a₀ / a₁（写入前二次确认）。</summary>
        private async void ExecuteWritePh(object? parameter)
        {
            try
            {
                IsBusy = true;
                // No is the default answer. IsBusy is already set, so a cancel still passes
                // through finally to clear it.
                var confirm = LocalizedMessageBox.Show(Loc.T("Dev_PhWriteConfirmBody"), Loc.T("Dev_PhWriteConfirmTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (confirm != MessageBoxResult.Yes) { SetStatus("Dev_WriteCancelled"); return; }
                SetStatus("Dev_PhWriting");
                var ok = await _serialService.WritePhParameterAsync(_phA0, _phA1);
                if (ok)
                {
                    SetStatus("Dev_PhWriteDone");
                    LocalizedMessageBox.Show(Loc.T("Dev_PhWriteDone"), Loc.T("Tips"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetStatus("Dev_PhWriteFailed");
                    LocalizedMessageBox.Show(Loc.T("Dev_PhWriteFailed"), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                SetStatus("Dev_PhWriteError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_PhWriteError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>清除按钮：仅清空页面输入框内已识别系数（不操作设备）。</summary>
        private void ExecuteClearPh(object? parameter)
        {
            // TryApplyPhFitTemplateFile also calls this before it fills the grid.
            _phA0 = 0;
            _phA1 = 0;
            OnPropertyChanged(nameof(PhA0Text));
            OnPropertyChanged(nameof(PhA1Text));
            PhFitPh1Text = string.Empty;
            PhFitT1Text = string.Empty;
            PhFitN1Text = string.Empty;
            PhFitPh2Text = string.Empty;
            PhFitT2Text = string.Empty;
            PhFitN2Text = string.Empty;
            PhFitPh3Text = string.Empty;
            PhFitT3Text = string.Empty;
            PhFitN3Text = string.Empty;
            PhFitFileName = string.Empty;
            SetStatus("Dev_PhCleared");
        }

        /// <summary>对 3 组 pH/U/T 输入做温度补偿后的一元线性最小二乘拟合，得到 a₀ / a₁ 并输出 R²。</summary>
        private void ExecuteFitPh()
        {
            // All three rows are required. The tuple order here is pH, U, T, while the template
            // and its export use pH, T, U.
            var points = new[]
            {
                (PhFitPh1Text, PhFitN1Text, PhFitT1Text),
                (PhFitPh2Text, PhFitN2Text, PhFitT2Text),
                (PhFitPh3Text, PhFitN3Text, PhFitT3Text)
            };
            var xs = new List<double>(points.Length);
            var ys = new List<double>(points.Length);
            foreach (var (phText, nText, tText) in points)
            {
                if (!TryParseFitValue(phText, out var ph) || !TryParseFitValue(nText, out var n) || !TryParseFitValue(tText, out var t))
                {
                    SetStatus("Dev_PhFitInvalid");
                    return;
                }
                // 温度补偿：f(T) = A₀ + A₁·T + A₂·T²，x = (pH−7)/f(T)。
                var fT = PhTempA0 + PhTempA1 * t + PhTempA2 * t * t;
                // x is the distance of pH from 7, divided by f(T), and y is the voltage U, so the
                // fit U = a₀ + a₁·x matches the template formula U = a₁ × (pH − 7) + a₀. At 20 ℃,
                // pH 4 gives x = −3 / 0.99995 ≈ −3.0002.
                xs.Add((ph - 7.0) / fT);
                ys.Add(n);
            }

            var avgX = xs.Average();
            var avgY = ys.Average();
            double sxx = 0, sxy = 0, syy = 0;
            for (var i = 0; i < xs.Count; i++)
            {
                var dx = xs[i] - avgX;
                var dy = ys[i] - avgY;
                sxx += dx * dx;
                sxy += dx * dy;
                syy += dy * dy;
            }
            // Three equal x values, or three equal voltages, leave nothing to fit.
            if (sxx <= 0 || syy <= 0)
            {
                SetStatus("Dev_PhFitInvalid");
                return;
            }

            // For example, x = −3, 0, 3 with U = 177, 0, −177 gives sxy = −1062 and sxx = 18, so
            // a₁ = −59, and the check below rejects it.
            var a1 = sxy / sxx;
            var a0 = avgY - a1 * avgX;
            var r = sxy / Math.Sqrt(sxx * syy);
            // A slope of zero or below is rejected along with NaN and infinity.
            if (double.IsNaN(a1) || double.IsInfinity(a1) || a1 <= 0)
            {
                SetStatus("Dev_PhFitInvalid");
                return;
            }

            _phA0 = a0;
            _phA1 = a1;
            OnPropertyChanged(nameof(PhA0Text));
            OnPropertyChanged(nameof(PhA1Text));
            SetStatus("Dev_PhFitDone",
                a0.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
                a1.ToString("F6", System.Globalization.CultureInfo.InvariantCulture),
                (r * r).ToString("F10", System.Globalization.CultureInfo.InvariantCulture));
        }

        private void ExecuteImportPhFit()
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = $"{Loc.T("Dev_WordCertFilter")}|*.docx",
                    Title = Loc.T("Dev_PhFitImportDialogTitle")
                };
                if (dialog.ShowDialog() != true) return;
                var file = dialog.FileName;
                if (!TryApplyPhFitTemplateFile(file)) return;
                SetStatus("Dev_PhFitImported", System.IO.Path.GetFileName(file));
            }
            catch (Exception ex)
            {
                SetStatus("Dev_PhFitImportError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_PhFitImportError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>将当前设备信息及 pH 拟合输入/结果导出为 .docx 模板。</summary>
        private void ExecuteExportPhFitTemplate()
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = $"{Loc.T("Dev_WordCertFilter")}|*.docx",
                    Title = Loc.T("Dev_PhFitTemplateDialogTitle"),
                    FileName = $"pH_calibration_record_{DateTime.Now:yyyyMMdd_HHmmss}"
                };
                if (dialog.ShowDialog() != true) return;
                var path = dialog.FileName;
                if (string.IsNullOrEmpty(System.IO.Path.GetExtension(path))) path += ".docx";

                var dev = _serialService.CurrentDevice;
                // The tuples are built in pH, T, U order to match the template's columns. The grid
                // texts are passed raw, and a₀ and a₁ in FormatCoef form.
                var fitPoints = new[]
                {
                    (PhFitPh1Text, PhFitT1Text, PhFitN1Text),
                    (PhFitPh2Text, PhFitT2Text, PhFitN2Text),
                    (PhFitPh3Text, PhFitT3Text, PhFitN3Text)
                };
                WritePhFitTemplateDocx(path,
                    dev?.DeviceID, dev?.FirmwareVersion, dev?.DeviceTypeName, Loc.Current,
                    fitPoints, PhA0Text, PhA1Text);
                SetStatus("Dev_PhFitTemplateSaved", path);
            }
            catch (Exception ex)
            {
                SetStatus("Dev_PhFitTemplateSaveError", ex.Message);
                LocalizedMessageBox.Show(Loc.T("Dev_PhFitTemplateSaveError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 标定模板 .docx 生成

        /// <summary>生成 pH 标定记录 .docx：标题、设备信息表、公式区、pH/T/U 3 行输入表、a₀/a₁ 结果表，含页眉 Logo 与页脚。</summary>
        private static void WritePhFitTemplateDocx(string path, string? deviceId, string? firmwareVersion, string? deviceType, string language,
            (string Ph, string T, string N)[]? fitPoints = null, string? a0 = null, string? a1 = null)
        {
            // The language code picks Chinese, Russian or English strings. The title, brand line,
            // footer and document-number label have only Chinese and English forms, so Russian
            // gets the English ones.
            var isCn = string.Equals(language, "zh-CN", StringComparison.OrdinalIgnoreCase);
            var isRu = string.Equals(language, "ru-RU", StringComparison.OrdinalIgnoreCase);
            var font = isCn ? "Microsoft YaHei" : "Segoe UI";
            // Run properties with w:sz in half-points, so 36 is 18 pt. P wraps one run in a
            // paragraph with optional centering and a raw spacing element. Text passed to P is
            // inserted as it is, so callers escape user values with EscapeXml first.
            string Rpr(int halfPt, string color, bool bold = false) =>
                $"<w:rPr><w:rFonts w:ascii=\"{font}\" w:hAnsi=\"{font}\" w:eastAsia=\"Microsoft YaHei\"/>" +
                (bold ? "<w:b/>" : string.Empty) + $"<w:color w:val=\"{color}\"/><w:sz w:val=\"{halfPt}\"/></w:rPr>";
            string P(string text, int halfPt, string color, bool bold = false, bool center = false, string spacing = "") =>
                $"<w:p><w:pPr>{spacing}{(center ? "<w:jc w:val=\"center\"/>" : string.Empty)}</w:pPr><w:r>" +
                Rpr(halfPt, color, bold) + $"<w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";

            // One fixed-width table cell, in twips, with optional shading and one centered
            // paragraph per line. The header table uses two lines per cell: a small label over a
            // bold value.
            string Cell((string text, int halfPt, string color, bool bold)[] lines, int width, string? fill = null)
            {
                var sb = new StringBuilder();
                sb.Append("<w:tc><w:tcPr>");
                sb.Append($"<w:tcW w:w=\"{width}\" w:type=\"dxa\"/>");
                if (!string.IsNullOrEmpty(fill)) sb.Append($"<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"{fill}\"/>");
                sb.Append("<w:vAlign w:val=\"center\"/></w:tcPr>");
                foreach (var (text, halfPt, color, bold) in lines)
                {
                    sb.Append(P(text, halfPt, color, bold, center: true));
                }
                sb.Append("</w:tc>");
                return sb.ToString();
            }

            // Formula and note paragraphs at size 21 half-points, with a fixed spacing after each.
            static string Item(bool emphasis, string text, int after = 60)
            {
                var color = emphasis ? "176FC1" : "5B6B75";
                var rpr = "<w:rPr><w:rFonts w:ascii=\"Microsoft YaHei\" w:hAnsi=\"Microsoft YaHei\" w:eastAsia=\"Microsoft YaHei\"/>" +
                          (emphasis ? "<w:b/>" : string.Empty) +
                          $"<w:color w:val=\"{color}\"/><w:sz w:val=\"21\"/></w:rPr>";
                return $"<w:p><w:pPr><w:spacing w:before=\"0\" w:after=\"{after}\"/></w:pPr><w:r>{rpr}<w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";
            }

            // A complex field made of begin, instruction, separate, result and end runs. The
            // placeholder 1 is shown until the word processor updates PAGE or NUMPAGES.
            string Field(string instr, string placeholder)
            { return $"<w:r><w:fldChar w:fldCharType=\"begin\"/></w:r><w:r><w:instrText xml:space=\"preserve\"> {instr} </w:instrText></w:r><w:r><w:fldChar w:fldCharType=\"separate\"/></w:r><w:r>" + Rpr(20, "5B6B75") + $"<w:t>{placeholder}</w:t></w:r><w:r><w:fldChar w:fldCharType=\"end\"/></w:r>"; }

            // The same light border on all outer and inner edges; w:sz is in eighths of a point,
            // so 6 is 0.75 pt.
            static string TableBorders() => "<w:tblBorders><w:top w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:left w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:bottom w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:right w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:insideH w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:insideV w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/></w:tblBorders>";
            // An empty paragraph with an exact line height, used as a vertical spacer between
            // tables.
            static string Gap(int lineTwips) => "<w:p><w:pPr><w:spacing w:before=\"0\" w:after=\"0\" w:line=\"" + lineTwips + "\" w:lineRule=\"exact\"/></w:pPr></w:p>";

            var title = isCn ? "pH 标定记录表" : @"PH CALIBRATION RECORD";
            var brand = isCn ? "pH Calibration Record Sheet" : "Example Ocean Instruments Co., Ltd.";
            var labels = isCn ? new[] { "设备编号", "固件版本", "设备名称", "标定日期" }
                        : isRu ? new[] { "Номер прибора", "Версия ПО", "Наименование прибора", "Дата калибровки" }
                        : new[] { "Device ID", "Firmware", "Device Name", "Calibration Date" };
            var dataTitle = isCn ? "pH 标定数据" : isRu ? "Данные калибровки pH" : "pH Calibration Data";
            var formula = isCn ? "计算公式（校准、测量与温度补偿）：" : isRu ? "Формулы калибровки, измерения и температурной компенсации:" : "Formulas for calibration, measurement and temperature compensation:";
            var formula2 = isCn ? "T：测量温度(℃)\u3000\u3000U(mV)：传感器电压\u3000\u3000a₀ / a₁：线性回归系数" : isRu ? "T: температура измерения, ℃    U(мВ): напряжение датчика    a₀ / a₁: коэффициенты линейной регрессии" : "T: measuring temperature in ℃    U(mV): sensor voltage output    a₀ / a₁: linear regression coefficients";
            var fitHead = isCn ? new[] { "序号", "pH值", "T(℃)", "U(mV)" } : isRu ? new[] { "№", "pH", "T (℃)", "U (мВ)" } : new[] { "No.", "pH", "T (℃)", "U (mV)" };
            var resHead = isCn ? new[] { "系数", "数值" } : isRu ? new[] { "Коэффициент", "Значение" } : new[] { "Coefficient", "Value" };
            var tip = isCn ? "填写完成后，将本文件拖拽到“pH校准”卡片即可自动识别。"
                      : isRu ? "После заполнения перетащите этот файл на карточку «Калибровка pH»."
                      : "After filling in, drag this file onto the “pH Calibration” card to import it automatically.";
            var footer = isCn ? "示例海洋仪器有限公司 电话: 000-00000000 网址: www.instruments.example 电邮: info@instruments.example"
                         : @"Example Ocean Instruments Co., Ltd. +00 000 00000000 www.instruments.example info@instruments.example";
            var page = isCn ? "第 " : isRu ? "Стр. " : "Page ";
            var of = isCn ? " 页 共 " : isRu ? " из " : " of ";
            var pageEnd = isCn ? " 页" : string.Empty;
            var docNoLabel = isCn ? "资料编号 " : "Doc No. ";
            var today = DateTime.Now;
            // The footer document number is derived from the device id and today's date through
            // BuildRecordNo.
            var recordNo = BuildRecordNo(deviceId, today);

            var logoData = CertificatePdfExporter.GetLogoBytes();
            // The logo width is fixed in EMUs and the height follows the JPEG aspect ratio: a 200
            // × 100 logo gives cy = 811800 × 100 / 200 = 405900. If the size cannot be read, a
            // fixed height is used instead.
            var (jpegW, jpegH) = GetJpegSize(logoData);
            long cxL = 811800L; // 2.1cm
            long cyL = (jpegW > 0 && jpegH > 0) ? (long)(cxL * (double)jpegH / jpegW) : 288000L;

            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            // The r namespace is declared on the document for the header and footer references in
            // sectPr.
            sb.Append("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><w:body>");
            // 标题区
            sb.Append(P(title, 36, "000000", bold: true, center: true, spacing: "<w:spacing w:before=\"240\" w:after=\"60\"/>"));
            sb.Append(P(brand, 18, "5B6B75", center: true, spacing: "<w:spacing w:after=\"200\"/>"));
            var deviceName = isCn ? "自容式pH传感器" : isRu ? "Автономный pH-датчик" : "Self-contained pH Sensor";
            // The four header fields sit side by side in one row. Only the values are escaped; the
            // labels and the device name are fixed strings.
            var headerRows = new[] { (label: labels[0], value: deviceId ?? string.Empty), (label: labels[1], value: firmwareVersion ?? string.Empty), (label: labels[2], value: deviceName), (label: labels[3], value: today.ToString("yyyy-MM-dd")) };
            // A table width of 9752 twips equals the page text width, the A4 width of 11906 minus
            // 1077 on each side, and the grid splits it into 4 × 2438.
            sb.Append("<w:tbl><w:tblPr><w:tblW w:w=\"9752\" w:type=\"dxa\"/><w:jc w:val=\"center\"/>");
            sb.Append(TableBorders()).Append("<w:tblLayout w:type=\"fixed\"/></w:tblPr>");
            sb.Append("<w:tblGrid><w:gridCol w:w=\"2438\"/><w:gridCol w:w=\"2438\"/>");
            sb.Append("<w:gridCol w:w=\"2438\"/><w:gridCol w:w=\"2438\"/></w:tblGrid><w:tr>");
            foreach (var (label, value) in headerRows)
            {
                sb.Append(Cell(new[] { (label, 17, "5B6B75", false), (EscapeXml(value), 21, "000000", true) }, 2438, fill: "F4FBFF"));
            }
            sb.Append("</w:tr></w:tbl>");
            sb.Append(Gap(200));

            // 数据区 / 公式区
            sb.Append("<w:p><w:pPr><w:keepNext/><w:keepLines/><w:widowControl/><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"E7F7FE\"/><w:spacing w:before=\"0\" w:after=\"0\" w:line=\"460\" w:lineRule=\"exact\"/></w:pPr><w:r><w:rPr><w:rFonts w:ascii=\"Segoe UI\" w:hAnsi=\"Segoe UI\" w:eastAsia=\"Microsoft YaHei\"/><w:b/><w:i w:val=\"0\"/><w:color w:val=\"176FC1\"/><w:position w:val=\"3\"/><w:sz w:val=\"24\"/></w:rPr><w:t xml:space=\"preserve\">" + dataTitle + "</w:t></w:r></w:p>");
            sb.Append(Item(false, formula, 80));
            sb.Append(Item(false, "pH = f(T) × (U − a₀) / a₁(20℃) + 7", 60));
            sb.Append(Item(false, "U = a₁ × (pH − 7) + a₀", 60));
            sb.Append(Item(false, "a₁(20℃) = a₁(T) × f(T)", 60));
            sb.Append(Item(false, "f(T) = A₀ + A₁ × T + A₂ × T²", 60));
            sb.Append(Item(false, "A₀ = 1.0732　　A₁ = −3.9093×10⁻³　　A₂ = 1.2333×10⁻⁵", 60));
            sb.Append(Item(false, formula2, 0));
            sb.Append(Gap(140));
            // These column widths also sum to 9752: 1200 + 2850 + 2850 + 2852.
            var fitW = new[] { 1200, 2850, 2850, 2852 };
            sb.Append("<w:tbl><w:tblPr><w:tblW w:w=\"9752\" w:type=\"dxa\"/><w:jc w:val=\"center\"/>");
            sb.Append(TableBorders()).Append("<w:tblLayout w:type=\"fixed\"/></w:tblPr>");
            sb.Append("<w:tblGrid><w:gridCol w:w=\"1200\"/><w:gridCol w:w=\"2850\"/>");
            sb.Append("<w:gridCol w:w=\"2850\"/><w:gridCol w:w=\"2852\"/></w:tblGrid>");
            sb.Append("<w:tr>");
            for (var i = 0; i < 4; i++)
            {
                sb.Append(Cell(new[] { (fitHead[i], 18, "FFFFFF", true) }, fitW[i], fill: "176FC1"));
            }
            sb.Append("</w:tr>");
            // There are always three data rows. Missing fitPoints entries leave their cells empty
            // so the sheet can be filled in by hand. The columns are row number, pH, T and U,
            // which is why the reader drops the first of four numbers.
            for (var row = 1; row <= 3; row++)
            {
                sb.Append("<w:tr>");
                sb.Append(Cell(new[] { (row.ToString(), 19, "176FC1", true) }, fitW[0]));
                var pH = fitPoints != null && row <= fitPoints.Length ? EscapeXml(fitPoints[row - 1].Ph) : string.Empty;
                var T = fitPoints != null && row <= fitPoints.Length ? EscapeXml(fitPoints[row - 1].T) : string.Empty;
                var U = fitPoints != null && row <= fitPoints.Length ? EscapeXml(fitPoints[row - 1].N) : string.Empty;
                sb.Append(Cell(new[] { (pH, 19, "000000", false) }, fitW[1]));
                sb.Append(Cell(new[] { (T, 19, "000000", false) }, fitW[2]));
                sb.Append(Cell(new[] { (U, 19, "000000", false) }, fitW[3]));
                sb.Append("</w:tr>");
            }
            sb.Append("</w:tbl>");
            sb.Append(Gap(140));
            sb.Append("<w:tbl><w:tblPr><w:tblW w:w=\"9752\" w:type=\"dxa\"/><w:jc w:val=\"center\"/>");
            sb.Append(TableBorders()).Append("<w:tblLayout w:type=\"fixed\"/></w:tblPr>");
            sb.Append("<w:tblGrid><w:gridCol w:w=\"2438\"/><w:gridCol w:w=\"7314\"/></w:tblGrid>");
            sb.Append("<w:tr>");
            sb.Append(Cell(new[] { (resHead[0], 18, "FFFFFF", true) }, 2438, fill: "176FC1"));
            sb.Append(Cell(new[] { (resHead[1], 18, "FFFFFF", true) }, 7314, fill: "176FC1"));
            sb.Append("</w:tr>");
            // The a0 and a1 labels are what TryApplyPhFitTemplateFile looks for with StartsWith,
            // so renaming them here stops the import from finding the coefficients.
            foreach (var label in new[] { "a0", "a1" })
            {
                sb.Append("<w:tr>");
                sb.Append(Cell(new[] { (label, 19, "176FC1", true) }, 2438));
                var lv = label == "a0" ? EscapeXml(a0 ?? string.Empty) : EscapeXml(a1 ?? string.Empty);
                sb.Append(Cell(new[] { (lv, 19, "000000", false) }, 7314));
                sb.Append("</w:tr>");
            }
            sb.Append("</w:tbl>");
            sb.Append(P(tip, 17, "878B90", false, false, "<w:spacing w:before=\"160\"/>"));
            // rId1 and rId2 must match the ids in word/_rels/document.xml.rels, which is written
            // below. The page size and margins are in twips.
            sb.Append("<w:sectPr><w:headerReference w:type=\"default\" r:id=\"rId1\"/><w:footerReference w:type=\"default\" r:id=\"rId2\"/><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1587\" w:right=\"1077\" w:bottom=\"1134\" w:left=\"1077\" w:header=\"567\" w:footer=\"454\" w:gutter=\"0\"/></w:sectPr>");
            sb.Append("</w:body></w:document>");

            var headerXml = new StringBuilder();
            headerXml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            headerXml.Append("<w:hdr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">");
            headerXml.Append("<w:p><w:pPr><w:pBdr><w:bottom w:val=\"single\" w:sz=\"4\" w:space=\"4\" w:color=\"000000\"/></w:pBdr></w:pPr>");
            // The drawing refers to rId1 of the header's own relationship part, which is written
            // only when logo bytes exist. Without a logo, a blank run keeps the paragraph and its
            // bottom border.
            if (logoData != null)
            {
                headerXml.Append("<w:r><w:drawing><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\">");
                headerXml.Append($"<wp:extent cx=\"{cxL}\" cy=\"{cyL}\"/>");
                headerXml.Append("<wp:docPr id=\"1\" name=\"logo\"/>");
                headerXml.Append("<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">");
                headerXml.Append("<pic:pic><pic:nvPicPr><pic:cNvPr id=\"1\" name=\"logo.jpeg\"/><pic:cNvPicPr/></pic:nvPicPr>");
                headerXml.Append("<pic:blipFill><a:blip r:embed=\"rId1\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>");
                headerXml.Append("<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/>");
                headerXml.Append($"<a:ext cx=\"{cxL}\" cy=\"{cyL}\"/></a:xfrm>");
                headerXml.Append("<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic>");
                headerXml.Append("</a:graphicData></a:graphic></wp:inline></w:drawing></w:r>");
            }
            else headerXml.Append("<w:r><w:t xml:space=\"preserve\"> </w:t></w:r>");
            headerXml.Append("</w:p></w:hdr>");

            var footerXml = new StringBuilder();
            footerXml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            footerXml.Append("<w:ftr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">");
            footerXml.Append("<w:p><w:pPr><w:pBdr><w:top w:val=\"single\" w:sz=\"4\" w:space=\"4\" w:color=\"000000\"/></w:pBdr><w:spacing w:after=\"40\"/><w:jc w:val=\"center\"/></w:pPr><w:r>" + Rpr(20, "5B6B75") + "<w:t>" + EscapeXml(footer) + "</w:t></w:r></w:p>");
            footerXml.Append("<w:p><w:pPr><w:spacing w:after=\"40\"/><w:jc w:val=\"center\"/></w:pPr><w:r>" + Rpr(20, "5B6B75") + $"<w:t xml:space=\"preserve\">{page}</w:t></w:r>" + Field("PAGE", "1") + "<w:r>" + Rpr(20, "5B6B75") + $"<w:t xml:space=\"preserve\">{of}</w:t></w:r>" + Field("NUMPAGES", "1") + "<w:r>" + Rpr(20, "5B6B75") + $"<w:t xml:space=\"preserve\">{pageEnd}</w:t></w:r></w:p>");
            footerXml.Append("<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr><w:r>" + Rpr(12, "878B90") + "<w:t>" + docNoLabel + recordNo + "</w:t></w:r></w:p>");
            footerXml.Append("</w:ftr>");

            // The zip parts are written only after all the XML is built; FileMode.Create
            // overwrites an existing file.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Create);

            // Each entry's stream is disposed before the next CreateEntry, because an archive in
            // Create mode allows only one open entry at a time. UTF8Encoding(false) writes no byte
            // order mark.
            void Add(string name, string content)
            {
                using var s = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                s.Write(content);
            }
            void AddBin(string name, byte[] data)
            {
                using var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                s.Write(data, 0, data.Length);
            }

            // Content types: defaults for rels, xml and jpeg, and overrides for the document,
            // header and footer parts.
            Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/><Override PartName=\"/word/header1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.header+xml\"/><Override PartName=\"/word/footer1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.footer+xml\"/></Types>");
            Add("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            Add("word/_rels/document.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/header\" Target=\"header1.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/footer\" Target=\"footer1.xml\"/></Relationships>");
            Add("word/document.xml", sb.ToString());
            Add("word/header1.xml", headerXml.ToString());
            Add("word/footer1.xml", footerXml.ToString());
            if (logoData != null)
            {
                Add("word/_rels/header1.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/logo.jpeg\"/></Relationships>");
                AddBin("word/media/logo.jpeg", logoData);
            }
        }

        /// <summary>生成 CDOM 标定记录 .docx：标题、设备信息表、公式区、N/Y 5 行输入表、A/B 结果表，含页眉 Logo 与页脚。</summary>
        private static void WriteCdomFitTemplateDocx(string path, string? deviceId, string? firmwareVersion, string? deviceType, string language,
            (string N, string Y)[]? fitPoints = null, string? a = null, string? b = null)
        {
            // Same structure and helpers as the pH writer. It has five N/Y rows, A/B results, and
            // a banded single-cell box around the formula.
            var isCn = string.Equals(language, "zh-CN", StringComparison.OrdinalIgnoreCase);
            var isRu = string.Equals(language, "ru-RU", StringComparison.OrdinalIgnoreCase);
            var font = isCn ? "Microsoft YaHei" : "Segoe UI";

            string Cell((string text, int halfPt, string color, bool bold)[] lines, int width, string? fill = null)
            {
                var sb = new StringBuilder();
                sb.Append("<w:tc><w:tcPr>");
                sb.Append($"<w:tcW w:w=\"{width}\" w:type=\"dxa\"/>");
                if (!string.IsNullOrEmpty(fill)) sb.Append($"<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"{fill}\"/>");
                sb.Append("<w:vAlign w:val=\"center\"/></w:tcPr>");
                foreach (var (text, halfPt, color, bold) in lines)
                {
                    sb.Append(CP(text, halfPt, color, bold, center: true));
                }
                sb.Append("</w:tc>");
                return sb.ToString();
            }

            // Unlike the pH variant, emphasis here makes the Y = A + B × N line bold and blue, and
            // the size is 9 pt.
            string Item(bool emphasis, string text, int after = 60)
            {
                var color = emphasis ? "176FC1" : "5B6B75";
                return $"<w:p><w:pPr><w:spacing w:before=\"0\" w:after=\"{after}\"/></w:pPr><w:r>" + CPr(18, color, emphasis) + $"<w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";
            }

            string CPr(int halfPt, string color, bool bold = false) =>
                $"<w:rPr><w:rFonts w:ascii=\"{font}\" w:hAnsi=\"{font}\" w:eastAsia=\"Microsoft YaHei\"/>" +
                (bold ? "<w:b/>" : string.Empty) + $"<w:color w:val=\"{color}\"/><w:sz w:val=\"{halfPt}\"/></w:rPr>";
            string CP(string text, int halfPt, string color, bool bold = false, bool center = false, string spacing = "") =>
                $"<w:p><w:pPr>{spacing}{(center ? "<w:jc w:val=\"center\"/>" : string.Empty)}</w:pPr><w:r>" +
                CPr(halfPt, color, bold) + $"<w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";
            // In this variant the placeholder runs carry no run properties.
            static string Field(string instr, string placeholder) =>
                $"<w:r><w:fldChar w:fldCharType=\"begin\"/></w:r><w:r><w:instrText xml:space=\"preserve\"> {instr} </w:instrText></w:r><w:r><w:fldChar w:fldCharType=\"separate\"/></w:r><w:r><w:t>{placeholder}</w:t></w:r><w:r><w:fldChar w:fldCharType=\"end\"/></w:r>";

            static string TableBorders() => "<w:tblBorders><w:top w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:left w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:bottom w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:right w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:insideH w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:insideV w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/></w:tblBorders>";
            static string Gap(int lineTwips) => "<w:p><w:pPr><w:spacing w:before=\"0\" w:after=\"0\" w:line=\"" + lineTwips + "\" w:lineRule=\"exact\"/></w:pPr></w:p>";

            var cTitle = isCn ? "CDOM 标定记录表" : @"CDOM CALIBRATION RECORD";
            var cBrand = isCn ? "CDOM Calibration Record Sheet" : "Example Ocean Instruments Co., Ltd.";
            var cLabels = isCn ? new[] { "设备编号", "固件版本", "设备类型", "标定日期" }
                         : isRu ? new[] { "Номер прибора", "Версия ПО", "Тип прибора", "Дата калибровки" }
                         : new[] { "Device ID", "Firmware", "Device Type", "Calibration Date" };
            var cDataTitle = isCn ? "CDOM 标定数据" : isRu ? "Данные калибровки CDOM" : "CDOM Calibration Data";
            var cFormula = isCn ? "计算公式（线性回归）：" : isRu ? "Формула калибровки (линейная регрессия):" : "Calibration formula (linear regression):";
            var cFormula2 = isCn ? "N：仪器信号值\u3000\u3000Y：修正后测量值\u3000\u3000A / B：线性回归系数" : isRu ? "N: сигнал прибора    Y: скорректированное измерение    A / B: коэффициенты линейной регрессии" : "N: instrument signal    Y: corrected measurement    A / B: linear regression coefficients";
            var cFitHead = isCn ? new[] { "序号", "N", "Y" } : isRu ? new[] { "№", "N", "Y" } : new[] { "No.", "N", "Y" };
            var cResHead = isCn ? new[] { "系数", "数值" } : isRu ? new[] { "Коэффициент", "Значение" } : new[] { "Coefficient", "Value" };
            var cTip = isCn ? "填写完成后，将本文件拖拽到“CDOM校准”卡片即可自动识别。"
                       : isRu ? "После заполнения перетащите этот файл на карточку «Калибровка CDOM»."
                       : "After filling in, drag this file onto the “CDOM Calibration” card to import it automatically.";
            var cFooter = isCn ? "示例海洋仪器有限公司 电话: 000-00000000 网址: www.instruments.example 电邮: info@instruments.example"
                          : @"Example Ocean Instruments Co., Ltd. +00 000 00000000 www.instruments.example info@instruments.example";
            var cPage = isCn ? "第 " : isRu ? "Стр. " : "Page ";
            var cOf = isCn ? " 页 共 " : isRu ? " из " : " of ";
            var cPageEnd = isCn ? " 页" : string.Empty;
            var cDocNoLabel = isCn ? "资料编号 " : "Doc No. ";
            var cToday = DateTime.Now;
            var cRecordNo = BuildRecordNo(deviceId, cToday);

            var cLogo = CertificatePdfExporter.GetLogoBytes();
            var (cJpegW, cJpegH) = GetJpegSize(cLogo);
            long cCxL = 811800L;
            long cCyL = (cJpegW > 0 && cJpegH > 0) ? (long)(cCxL * (double)cJpegH / cJpegW) : 288000L;

            var csb = new StringBuilder();
            csb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            csb.Append("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><w:body>");
            // 标题区
            csb.Append(CP(cTitle, 36, "000000", bold: true, center: true, spacing: "<w:spacing w:before=\"240\" w:after=\"60\"/>"));
            csb.Append(CP(cBrand, 18, "5B6B75", center: true, spacing: "<w:spacing w:after=\"200\"/>"));
            // The type cell reuses the device's type name only when it mentions CTD, otherwise it
            // uses CTD, and then appends +CDOM. A type named mini CTD gives mini CTD+CDOM, and an
            // empty or null type gives CTD+CDOM.
            var cCtdType = deviceType?.Contains("CTD", StringComparison.OrdinalIgnoreCase) == true ? deviceType : "CTD";
            var cDeviceType = cCtdType + "+CDOM";
            var cHeaderRows = new[]
            {
                (label: cLabels[0], value: deviceId ?? string.Empty),
                (label: cLabels[1], value: firmwareVersion ?? string.Empty),
                (label: cLabels[2], value: cDeviceType),
                (label: cLabels[3], value: cToday.ToString("yyyy-MM-dd"))
            };
            csb.Append("<w:tbl><w:tblPr><w:tblW w:w=\"9752\" w:type=\"dxa\"/><w:jc w:val=\"center\"/>");
            csb.Append(TableBorders()).Append("<w:tblLayout w:type=\"fixed\"/></w:tblPr>");
            csb.Append("<w:tblGrid><w:gridCol w:w=\"2438\"/><w:gridCol w:w=\"2438\"/>");
            csb.Append("<w:gridCol w:w=\"2438\"/><w:gridCol w:w=\"2438\"/></w:tblGrid><w:tr>");
            foreach (var (label, value) in cHeaderRows)
            {
                csb.Append(Cell(new[] { (label, 17, "5B6B75", false), (EscapeXml(value), 21, "000000", true) }, 2438, fill: "F4FBFF"));
            }
            csb.Append("</w:tr></w:tbl>");
            csb.Append(Gap(200));
            // 数据区：标题栏 + 计算公式单元格
            csb.Append("<w:tbl><w:tblPr><w:tblW w:w=\"9752\" w:type=\"dxa\"/><w:jc w:val=\"center\"/><w:tblBorders><w:top w:val=\"none\"/><w:left w:val=\"none\"/><w:bottom w:val=\"none\"/><w:right w:val=\"none\"/><w:insideH w:val=\"none\"/><w:insideV w:val=\"none\"/></w:tblBorders><w:tblLayout w:type=\"fixed\"/></w:tblPr>");
            csb.Append($"<w:tblGrid><w:gridCol w:w=\"9752\"/></w:tblGrid>");
            csb.Append("<w:tr><w:trPr><w:trHeight w:val=\"420\" w:hRule=\"atLeast\"/></w:trPr>");
            csb.Append($"<w:tc><w:tcPr><w:tcW w:w=\"9752\" w:type=\"dxa\"/><w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"176FC1\"/><w:tcMar><w:left w:w=\"120\" w:type=\"dxa\"/><w:right w:w=\"120\" w:type=\"dxa\"/></w:tcMar><w:vAlign w:val=\"center\"/></w:tcPr>");
            csb.Append("<w:p><w:pPr><w:tabs><w:tab w:val=\"right\" w:pos=\"9512\"/></w:tabs><w:spacing w:before=\"0\" w:after=\"0\"/></w:pPr><w:r>" + CPr(22, "FFFFFF", bold: true) + $"<w:t xml:space=\"preserve\">{cDataTitle}</w:t></w:r><w:r><w:tab/></w:r><w:r>" + CPr(17, "E7F7FE") + $"<w:t xml:space=\"preserve\">CDOM CALIBRATION</w:t></w:r></w:p>");
            csb.Append("</w:tc></w:tr>");
            csb.Append($"<w:tr><w:tc><w:tcPr><w:tcW w:w=\"9752\" w:type=\"dxa\"/><w:tcBorders><w:top w:val=\"none\"/><w:left w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:bottom w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/><w:right w:val=\"single\" w:sz=\"6\" w:space=\"0\" w:color=\"BFE6FA\"/></w:tcBorders><w:tcMar><w:top w:w=\"100\" w:type=\"dxa\"/><w:left w:w=\"140\" w:type=\"dxa\"/><w:bottom w:w=\"80\" w:type=\"dxa\"/><w:right w:w=\"140\" w:type=\"dxa\"/></w:tcMar></w:tcPr>");
            csb.Append(Item(false, cFormula, 80));
            csb.Append(Item(true, "Y = A + B × N", 60));
            csb.Append(Item(false, cFormula2, 0));
            csb.Append("</w:tc></w:tr></w:tbl>");
            csb.Append(Gap(140));
            // 5 点表：N/Y
            var cFitW = new[] { 1200, 4276, 4276 };
            csb.Append("<w:tbl><w:tblPr><w:tblW w:w=\"9752\" w:type=\"dxa\"/><w:jc w:val=\"center\"/>");
            csb.Append(TableBorders()).Append("<w:tblLayout w:type=\"fixed\"/></w:tblPr>");
            csb.Append("<w:tblGrid><w:gridCol w:w=\"1200\"/><w:gridCol w:w=\"4276\"/>");
            csb.Append("<w:gridCol w:w=\"4276\"/></w:tblGrid>");
            csb.Append("<w:tr>");
            for (var i = 0; i < 3; i++)
            {
                csb.Append(Cell(new[] { (cFitHead[i], 17, "5B6B75", true) }, cFitW[i], fill: "F4FBFF"));
            }
            csb.Append("</w:tr>");
            // Five data rows with row number, N and Y. The row-number cell is why
            // TryApplyCdomFitTemplateFile drops the first of three numbers.
            for (var row = 1; row <= 5; row++)
            {
                csb.Append("<w:tr>");
                csb.Append(Cell(new[] { (row.ToString(), 21, "000000", false) }, cFitW[0]));
                var n = fitPoints != null && row <= fitPoints.Length ? EscapeXml(fitPoints[row - 1].N) : string.Empty;
                var y = fitPoints != null && row <= fitPoints.Length ? EscapeXml(fitPoints[row - 1].Y) : string.Empty;
                csb.Append(Cell(new[] { (n, 21, "000000", false) }, cFitW[1]));
                csb.Append(Cell(new[] { (y, 21, "000000", false) }, cFitW[2]));
                csb.Append("</w:tr>");
            }
            csb.Append("</w:tbl>");
            csb.Append(Gap(140));
            // 结果表：A / B
            csb.Append("<w:tbl><w:tblPr><w:tblW w:w=\"9752\" w:type=\"dxa\"/><w:jc w:val=\"center\"/>");
            csb.Append(TableBorders()).Append("<w:tblLayout w:type=\"fixed\"/></w:tblPr>");
            csb.Append("<w:tblGrid><w:gridCol w:w=\"2438\"/><w:gridCol w:w=\"7314\"/></w:tblGrid>");
            csb.Append("<w:tr>");
            csb.Append(Cell(new[] { (cResHead[0], 17, "5B6B75", true) }, 2438, fill: "F4FBFF"));
            csb.Append(Cell(new[] { (cResHead[1], 17, "5B6B75", true) }, 7314, fill: "F4FBFF"));
            csb.Append("</w:tr>");
            // TryApplyCdomFitTemplateFile matches these A and B labels exactly, ignoring case.
            foreach (var label in new[] { "A", "B" })
            {
                csb.Append("<w:tr>");
                csb.Append(Cell(new[] { (label, 21, "000000", false) }, 2438));
                var lv = label == "A" ? EscapeXml(a ?? string.Empty) : EscapeXml(b ?? string.Empty);
                csb.Append(Cell(new[] { (lv, 21, "000000", false) }, 7314));
                csb.Append("</w:tr>");
            }
            csb.Append("</w:tbl>");
            csb.Append(CP(cTip, 17, "878B90", false, false, "<w:spacing w:before=\"160\"/>"));
            csb.Append("<w:sectPr><w:headerReference w:type=\"default\" r:id=\"rId1\"/><w:footerReference w:type=\"default\" r:id=\"rId2\"/><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1587\" w:right=\"1077\" w:bottom=\"1134\" w:left=\"1077\" w:header=\"567\" w:footer=\"454\" w:gutter=\"0\"/></w:sectPr>");
            csb.Append("</w:body></w:document>");

            var chdrXml = new StringBuilder();
            chdrXml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            chdrXml.Append("<w:hdr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">");
            chdrXml.Append("<w:p><w:pPr><w:pBdr><w:bottom w:val=\"single\" w:sz=\"4\" w:space=\"4\" w:color=\"000000\"/></w:pBdr></w:pPr>");
            // Without a logo, the header paragraph holds only its border.
            if (cLogo != null)
            {
                chdrXml.Append("<w:r><w:drawing><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\">");
                chdrXml.Append($"<wp:extent cx=\"{cCxL}\" cy=\"{cCyL}\"/>");
                chdrXml.Append("<wp:docPr id=\"1\" name=\"logo\"/>");
                chdrXml.Append("<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">");
                chdrXml.Append("<pic:pic><pic:nvPicPr><pic:cNvPr id=\"1\" name=\"logo.jpeg\"/><pic:cNvPicPr/></pic:nvPicPr>");
                chdrXml.Append("<pic:blipFill><a:blip r:embed=\"rId1\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>");
                chdrXml.Append("<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/>");
                chdrXml.Append($"<a:ext cx=\"{cCxL}\" cy=\"{cCyL}\"/></a:xfrm>");
                chdrXml.Append("<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic>");
                chdrXml.Append("</a:graphicData></a:graphic></wp:inline></w:drawing></w:r>");
            }
            chdrXml.Append("</w:p></w:hdr>");

            var cftrXml = new StringBuilder();
            cftrXml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            cftrXml.Append("<w:ftr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
            cftrXml.Append(CP(cFooter, 17, "878B90", false, true, "<w:spacing w:after=\"40\"/>"));
            cftrXml.Append("<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr><w:r>" + CPr(17, "878B90") + "<w:t xml:space=\"preserve\">" + cPage + "</w:t></w:r>" + Field("PAGE", "1") + "<w:r>" + CPr(17, "878B90") + $"<w:t xml:space=\"preserve\">{cOf}</w:t></w:r>" + Field("NUMPAGES", "1") + "<w:r>" + CPr(17, "878B90") + $"<w:t xml:space=\"preserve\">{cPageEnd}</w:t></w:r></w:p>");
            cftrXml.Append(CP(cDocNoLabel + cRecordNo, 17, "878B90", false, true, "<w:spacing w:before=\"40\"/>"));
            cftrXml.Append("</w:ftr>");

            // This writer uses default compression and no explicit sharing mode; the parts and
            // relationships are the same as in the pH writer.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Create);

            void Add(string name, string content)
            {
                using var s = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                s.Write(content);
            }
            void AddBin(string name, byte[] data)
            {
                using var s = zip.CreateEntry(name).Open();
                s.Write(data, 0, data.Length);
            }

            Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/><Override PartName=\"/word/header1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.header+xml\"/><Override PartName=\"/word/footer1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.footer+xml\"/></Types>");
            Add("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            Add("word/_rels/document.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/header\" Target=\"header1.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/footer\" Target=\"footer1.xml\"/></Relationships>");
            Add("word/document.xml", csb.ToString());
            Add("word/header1.xml", chdrXml.ToString());
            Add("word/footer1.xml", cftrXml.ToString());
            if (cLogo != null)
            {
                Add("word/_rels/header1.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/logo.jpeg\"/></Relationships>");
                AddBin("word/media/logo.jpeg", cLogo);
            }
        }

        /// <summary>资料编号：日期 + 设备编号末 3 位数字（不足补零，无数字时为 001）。</summary>
        private static string BuildRecordNo(string? deviceId, DateTime date)
        {
            // Keeps only the id's digits: AB12345 gives 345, A7 gives 007, and an id with no
            // digits gives 001. The date part is formatted yyyyMMdd.
            var digits = new string((deviceId ?? string.Empty).Where(char.IsDigit).ToArray());
            var suffix = digits.Length >= 3 ? digits.Substring(digits.Length - 3)
                         : digits.Length > 0 ? digits.PadLeft(3, '0') : "001";
            return $"DW-CCD-CTD-{date:yyyyMMdd}-{suffix}";
        }

        private static string EscapeXml(string? text)
        {
            // & is replaced first, so the ampersands introduced for &lt; and &gt; are not escaped
            // again. Quotes are left as they are, since the writers place this text only in
            // element content.
            return (text ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>读取 JPEG 的 SOF 段得到宽高；无法识别时返回 (0, 0)。</summary>
        private static (int Width, int Height) GetJpegSize(byte[]? data)
        {
            // A JPEG starts with the SOI marker FF D8; anything else returns (0, 0).
            if (data == null || data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return (0, 0);
            var i = 2;
            // The loop bound keeps i + 8 inside the array, since that is the last byte a frame
            // header read needs.
            while (i + 9 < data.Length)
            {
                // Bytes that are not a marker prefix are skipped one at a time until an FF is
                // found.
                if (data[i] != 0xFF) { i++; continue; }
                var marker = data[i + 1];
                // Standalone markers carry no length field. SOI, TEM (01) and the restart markers
                // D0 to D7 are stepped over by two bytes.
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                // The big-endian segment length counts its own two bytes but not the marker, so
                // the next marker is at i + 2 + length.
                var length = (data[i + 2] << 8) | data[i + 3];
                if (length <= 0) break;
                // The SOF markers C0 to CF, except C4 (Huffman tables), C8 (reserved) and CC
                // (arithmetic conditioning), hold the frame header. After the length come the
                // precision at i+4, the height at i+5..6 and the width at i+7..8.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    var height = (data[i + 5] << 8) | data[i + 6];
                    return ((data[i + 7] << 8) | data[i + 8], height);
                }
                i += 2 + length;
            }
            return (0, 0);
        }

        #endregion

        #region pH 拟合模板导入 / 文档识别

        /// <summary>从 pH 标定 .docx 按表格填充 pH/T/U 三组输入与 a₀ / a₁。</summary>
        public void ApplyPhFitTemplateFile(string file) { TryApplyPhFitTemplateFile(file); }

        /// <summary>
        /// Same shape as the CDOM reader, but stricter: exactly three pH/T/U rows must be found, or
        /// nothing on the page changes.
        /// </summary>
        public bool TryApplyPhFitTemplateFile(string file, bool showError = true)
        {
            try
            {
                if (!Path.GetExtension(file).Equals(".docx", StringComparison.OrdinalIgnoreCase))
                {
                    if (showError) { ShowPhFitTemplateInvalid(); }
                    return false;
                }

                var rows = ReadDocxTableRows(file);
                var points = new List<(double Ph, double T, double N)>();
                foreach (var cells in rows)
                {
                    var numbers = new List<double>();
                    foreach (var c in cells)
                    {
                        if (TryParseFitValue(c, out var d)) numbers.Add(d);
                    }
                    // 三个数值为 pH/T/U；四个数值时首列为序号。
                    if (numbers.Count == 3)
                    {
                        points.Add((numbers[0], numbers[1], numbers[2]));
                    }
                    else if (numbers.Count == 4)
                    {
                        points.Add((numbers[1], numbers[2], numbers[3]));
                    }
                }
                // Rows with three numbers are read as pH, T, U, and rows with four drop the
                // leading row number. A table with any other count of such rows, for example four
                // filled data rows, is rejected.
                if (points.Count != 3)
                {
                    if (showError) { ShowPhFitTemplateInvalid(); }
                    return false;
                }

                // Clearing first resets a₀ and a₁ to 0, so they stay 0 unless result rows are
                // found.
                ExecuteClearPh(null);
                PhFitPh1Text = FormatFitValue(points[0].Ph);
                PhFitT1Text = FormatFitValue(points[0].T);
                PhFitN1Text = FormatFitValue(points[0].N);
                PhFitPh2Text = FormatFitValue(points[1].Ph);
                PhFitT2Text = FormatFitValue(points[1].T);
                PhFitN2Text = FormatFitValue(points[1].N);
                PhFitPh3Text = FormatFitValue(points[2].Ph);
                PhFitT3Text = FormatFitValue(points[2].T);
                PhFitN3Text = FormatFitValue(points[2].N);

                foreach (var cells in rows)
                {
                    if (cells.Count < 2 || !TryParseFitValue(cells[1], out var v)) continue;
                    var label = cells[0].Trim();
                    // StartsWith also accepts longer labels such as a0(20℃). The a0 test comes
                    // first, so a cell starting with a0 never reaches the a1 branch.
                    if (label.StartsWith("a0", StringComparison.OrdinalIgnoreCase)) PhA0Text = FormatCoef(v);
                    else if (label.StartsWith("a1", StringComparison.OrdinalIgnoreCase)) PhA1Text = FormatCoef(v);
                }

                PhFitFileName = Path.GetFileName(file);
                SetStatus("Dev_PhFitTemplateLoaded");
                return true;
            }
            catch
            {
                if (showError) { ShowPhFitTemplateInvalid(); }
                return false;
            }
        }

        private void ShowPhFitTemplateInvalid()
        {
            SetStatus("Dev_PhFitTemplateInvalid");
            LocalizedMessageBox.Show(Loc.T("Dev_PhFitTemplateInvalid"), Loc.T("Tips"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>以不带科学计数法的普通小数形式格式化拟合输入值。</summary>
        private static string FormatFitValue(double v)
        {
            // Up to twelve decimals, with no exponent and no trailing zeros: 0.00012 stays
            // 0.00012, 2.50 becomes 2.5, and 1e-13 becomes 0.
            return v.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>读取 .docx 正文全部文本；失败时返回空串。</summary>
        private static string ReadDocxText(string file)
        {
            // Joins the text of every w:t run with no separators and then decodes entities. The
            // result suits substring tests such as those below rather than value parsing.
            try
            {
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
                var entry = zip.Entries.FirstOrDefault(en => en.FullName == "word/document.xml");
                if (entry == null) return string.Empty;
                using var reader = new StreamReader(entry.Open());
                var xml = reader.ReadToEnd();
                var sb = new StringBuilder();
                foreach (Match m in Regex.Matches(xml, @"<w:t(?:\s[^>]*)?>(.*?)</w:t>", RegexOptions.Singleline))
                {
                    sb.Append(m.Groups[1].Value);
                }
                return WebUtility.HtmlDecode(sb.ToString());
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Recognizes the pH sheet by its formula line, or by the Chinese or English title that
        /// WritePhFitTemplateDocx writes; the English title test ignores case. An unreadable file
        /// yields empty text and false.
        /// </summary>
        public static bool IsPhCalibrationDoc(string file)
        {
            var t = ReadDocxText(file);
            return t.Contains("pH = f(T)") || t.Contains("pH 标定") || t.Contains("PH CALIBRATION", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any occurrence of CDOM qualifies; the CDOM sheet always has it in its title bar. An
        /// unreadable file yields empty text and false.
        /// </summary>
        public static bool IsCdomCalibrationDoc(string file)
        {
            return ReadDocxText(file).Contains("CDOM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>读取 .docx 中所有表格的行，每行为各单元格文本。</summary>
        private static List<List<string>> ReadDocxTableRows(string file)
        {
            // Returns one list of cell strings per table row, in document order across all tables.
            // A zip without word/document.xml gives an empty list, while a file that is not a zip
            // throws to the caller.
            var rows = new List<List<string>>();
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
            var entry = zip.Entries.FirstOrDefault(en => en.FullName == "word/document.xml");
            if (entry == null) return rows;
            using var reader = new StreamReader(entry.Open());
            var xml = reader.ReadToEnd();
            // The matches are non-greedy and use \b. <w:tbl\b does not start a match at <w:tblPr,
            // because l and P leave no word boundary; likewise <w:tr\b and <w:tc\b skip trPr and
            // tcPr.
            foreach (Match tblMatch in Regex.Matches(xml, @"<w:tbl\b.*?</w:tbl>", RegexOptions.Singleline))
            {
                foreach (Match rowMatch in Regex.Matches(tblMatch.Value, @"<w:tr\b.*?</w:tr>", RegexOptions.Singleline))
                {
                    var cells = new List<string>();
                    foreach (Match cellMatch in Regex.Matches(rowMatch.Value, @"<w:tc\b.*?</w:tc>", RegexOptions.Singleline))
                    {
                        var sb = new StringBuilder();
                        // The pattern accepts <w:t> and <w:t xml:space=...> but not <w:tab/> or
                        // <w:tbl>, so only text runs add to the cell. A cell's several paragraphs
                        // are joined with no separator.
                        foreach (Match tm in Regex.Matches(cellMatch.Value, @"<w:t(?:\s[^>]*)?>(.*?)</w:t>", RegexOptions.Singleline))
                        {
                            sb.Append(tm.Groups[1].Value);
                        }
                        // Entities are decoded per cell and the text is trimmed, so "&lt;" in a
                        // cell becomes "<".
                        cells.Add(WebUtility.HtmlDecode(sb.ToString()).Trim());
                    }
                    rows.Add(cells);
                }
            }
            return rows;
        }

        #endregion
    }
}
