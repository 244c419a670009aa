/*
 * Drives the simulation page. The user picks a mode and sea region by list index and sets depth,
 * rate, time-scale and sampling values, and the Start and Stop commands run a SimulationService
 * that this class creates for itself. The parameters are copied into the service only when Start
 * runs. Each generated point is marshalled onto the UI thread and handed, in order, to an optional
 * callback, the plot, the properties panel and, if supplied, the data-output view model. Language
 * changes rebuild the description lists and replace the status text only while it still reads the
 * ready message.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Services;

namespace TELROTIA.ViewModels
{
    /// <summary>
    /// 模拟测试页 ViewModel
    /// </summary>
    public class SimulationViewModel : ObservableObject
    {
        private readonly SimulationService _simService;
        private readonly PlotViewModel _plotVM;
        private readonly PropertiesViewModel _propertiesVM;
        private readonly DataOutputViewModel _dataOutputVM;
        /// <summary>
        /// Invoked before every generated point, not once per run, inside the UI-thread call in
        /// OnDataGenerated.
        /// </summary>
        private readonly Action? _liveDataStarting;

        // 数据/状态源
        private bool _isSimulating;
        private string _statusMessage = Loc.T("StatusReady");
        /// <summary>
        /// Remembers the ready text in the current language, so OnLanguageChanged can tell whether
        /// the status still shows it.
        /// </summary>
        private string _readyText = Loc.T("StatusReady");
        private SimulationMode _selectedMode;
        private SimulationRegion _selectedRegion;

        // 描述集合
        public ObservableCollection<string> ModeDescriptions { get; } = new();
        public ObservableCollection<string> RegionDescriptions { get; } = new();

        private int _selectedModeIndex;
        public int SelectedModeIndex
        {
            get => _selectedModeIndex;
            set
            {
                // The index is cast straight to the enum, so each list position must equal the
                // numeric value of the mode it describes. ReloadDescriptions adds Profile, Mooring
                // and Surface in that order.
                if (SetProperty(ref _selectedModeIndex, value))
                    SelectedMode = (SimulationMode)value;
            }
        }

        private int _selectedRegionIndex;
        public int SelectedRegionIndex
        {
            get => _selectedRegionIndex;
            set
            {
                if (SetProperty(ref _selectedRegionIndex, value))
                    SelectedRegion = (SimulationRegion)value;
            }
        }

        // 模拟状态
        public bool IsSimulating
        {
            get => _isSimulating;
            set => SetProperty(ref _isSimulating, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        // 模拟模式
        public SimulationMode SelectedMode
        {
            get => _selectedMode;
            set => SetProperty(ref _selectedMode, value);
        }

        // 模拟海域
        public SimulationRegion SelectedRegion
        {
            get => _selectedRegion;
            set
            {
                // The region reaches the service as soon as it changes, even with no run active,
                // and ExecuteStart applies it again before starting.
                if (SetProperty(ref _selectedRegion, value))
                    _simService.SetRegion(value);
            }
        }

        // 参数
        private double _maxDepth = 2000;
        /// <summary>
        /// These parameters are only stored here. ExecuteStart copies them into the service, so
        /// edits made during a run take effect at the next start.
        /// </summary>
        public double MaxDepth
        {
            get => _maxDepth;
            set => SetProperty(ref _maxDepth, value);
        }

        private double _descentRate = 1.0;
        public double DescentRate
        {
            get => _descentRate;
            set => SetProperty(ref _descentRate, value);
        }

        private double _mooringDepth = 500;
        public double MooringDepth
        {
            get => _mooringDepth;
            set => SetProperty(ref _mooringDepth, value);
        }

        private int _timeScale = 60;
        public int TimeScale
        {
            get => _timeScale;
            set => SetProperty(ref _timeScale, value);
        }

        private int _sampleIntervalMs = 200;
        public int SampleIntervalMs
        {
            get => _sampleIntervalMs;
            set => SetProperty(ref _sampleIntervalMs, value);
        }

        // Commands
        public ICommand StartCommand { get; }
        public ICommand StopCommand { get; }

        /// <summary>
        /// Raised at the end of ExecuteStart, after the service has been started and the commands
        /// re-queried.
        /// </summary>
        public event Action? RequestTabSwitch;

        public SimulationViewModel(PlotViewModel plotVM, PropertiesViewModel propertiesVM, DataOutputViewModel? dataOutputVM = null, Action? liveDataStarting = null)
        {
            _plotVM = plotVM ?? throw new ArgumentNullException(nameof(plotVM));
            _propertiesVM = propertiesVM ?? throw new ArgumentNullException(nameof(propertiesVM));
            // The argument may be null; the null-forgiving operator only suppresses the warning,
            // and OnDataGenerated reaches it through ?.
            _dataOutputVM = dataOutputVM!;
            _liveDataStarting = liveDataStarting;
            // Created and kept by this view model; this class does not pass the instance to any
            // other object.
            _simService = new SimulationService();
            // 初始化索引（对应默认值 Profile=0, SouthChinaSea=0）
            _selectedModeIndex = 0;
            _selectedRegionIndex = 0;

            StartCommand = new RelayCommand(ExecuteStart, CanExecuteStart);
            StopCommand = new RelayCommand(ExecuteStop, CanExecuteStop);

            _simService.DataGenerated += OnDataGenerated;

            ReloadDescriptions();
            Loc.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// 重建随语言变化的描述集合（模式 / 海域）。
        /// </summary>
        private void ReloadDescriptions()
        {
            // Clearing and refilling in place keeps the same collection instances bound to the
            // view. Entry order must match the enum order used by the index setters.
            ModeDescriptions.Clear();
            ModeDescriptions.Add(Loc.T("Nav_SimModeProfileDesc"));
            ModeDescriptions.Add(Loc.T("Nav_SimModeMooringDesc"));
            ModeDescriptions.Add(Loc.T("Nav_SimModeSurfaceDesc"));

            RegionDescriptions.Clear();
            RegionDescriptions.Add(Loc.T("Nav_SimRegionSouthChinaSeaDesc"));
            RegionDescriptions.Add(Loc.T("Nav_SimRegionEastChinaSeaDesc"));
            RegionDescriptions.Add(Loc.T("Nav_SimRegionPacificDesc"));
            RegionDescriptions.Add(Loc.T("Nav_SimRegionArcticDesc"));
            RegionDescriptions.Add(Loc.T("Nav_SimRegionCustomDesc"));
        }

        private void OnLanguageChanged()
        {
            string newReady = Loc.T("StatusReady");
            // Example: if the status still shows the old ready text, it is replaced by the new
            // one. A started or stopped message stays in the language it was written in.
            if (_statusMessage == _readyText)
            {
                StatusMessage = newReady;
            }
            _readyText = newReady;
            ReloadDescriptions();
        }
        /// <summary>
        /// Both predicates read IsSimulating. The InvalidateRequerySuggested call after each change
        /// makes WPF re-query them, so the Start and Stop buttons swap their enabled states.
        /// </summary>
        private bool CanExecuteStart(object? parameter) => !IsSimulating;
        private bool CanExecuteStop(object? parameter) => IsSimulating;
        private void ExecuteStart(object? parameter)
        {
            // 启动前清除旧数据，确保不会在旧数据基础上绘制
            _plotVM.ClearPlot();

            // The plot is cleared and switched to the chosen mode before the service starts, so
            // the first generated point lands on an empty plot.
            _plotVM.IsRealTimeMode = true;
            _plotVM.SetObservationMode(_selectedMode);

            // 配置模拟器参数
            _simService.MaxDepth = _maxDepth;
            // All parameters and the region are assigned before the Start call for the chosen
            // mode.
            _simService.DescentRate = _descentRate;
            _simService.MooringDepth = _mooringDepth;
            _simService.TimeScale = _timeScale;
            _simService.SampleIntervalMs = _sampleIntervalMs;

            // 应用模拟海域
            _simService.SetRegion(_selectedRegion);

            switch (_selectedMode)
            {
                case SimulationMode.Profile:
                    _simService.StartProfile();
                    // Loc.T formats the status with the values the run was started with.
                    StatusMessage = Loc.T("Nav_SimProfileStarted", _maxDepth, _descentRate);
                    break;
                case SimulationMode.Mooring:
                    _simService.StartMooring();
                    StatusMessage = Loc.T("Nav_SimMooringStarted", _mooringDepth, TimeScale);
                    break;
                case SimulationMode.Surface:
                    _simService.StartSurface();
                    StatusMessage = Loc.T("Nav_SimSurfaceStarted", TimeScale);
                    break;
            }

            IsSimulating = true;
            CommandManager.InvalidateRequerySuggested();
            RequestTabSwitch?.Invoke();
        }
        private void ExecuteStop(object? parameter)
        {
            _simService.Stop();
            IsSimulating = false;
            StatusMessage = Loc.T("Nav_SimStopped");
            CommandManager.InvalidateRequerySuggested();
        }
        private void OnDataGenerated(object? sender, CTDDataPoint data)
        {
            // Dispatcher.Invoke blocks the generating thread until the UI has taken the point, and
            // if Application.Current is null the point is dropped. The order is callback, plot,
            // properties panel, then data output.
            System.Windows.Application.Current?.Dispatcher.Invoke(() => { _liveDataStarting?.Invoke(); _plotVM.AddDataPoint(data); _propertiesVM.UpdateLiveData(data); _dataOutputVM?.AddDataPoint(data); });
        }
    }
}
