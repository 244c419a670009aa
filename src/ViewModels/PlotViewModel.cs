/*
 * Drives an OxyPlot chart of CTD samples in three layouts: a depth profile with one horizontal
 * axis per parameter against a shared inverted pressure axis, a time series with a date axis and
 * stacked value axes, and a temperature–salinity diagram. Live samples enter through AddDataPoint,
 * which keeps a bounded history, updates the readout properties, registers unseen extra sensor
 * names, then smooths each value and appends it to the matching series. A change of layout, theme,
 * language or the extra-sensor set rebuilds the whole model and replays the stored history through
 * the same append path. Channel settings and device capabilities decide which series and axes
 * show, and a highlighted channel thickens its own line and dims the others. Zooming the pressure
 * axis (profile) or the time axis (time series) refits the other visible axes to the points inside
 * the zoomed window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Services;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace TELROTIA.ViewModels
{
    /// <summary>
    /// Derives from ObservableObject. Its SetProperty returns a bool that several setters here
    /// test, so they run follow-up work such as rebuilds or refreshes only when it reports a
    /// change.
    /// </summary>
    public class PlotViewModel : ObservableObject
    {
        #region 属性

        /// <summary>
        /// The current chart model. InitializePlotModel replaces it as a whole on every rebuild,
        /// and an existing model is never converted to another layout.
        /// </summary>
        private PlotModel _plotModel;
        /// <summary>
        /// The same cap is used in two places: for the history in AddDataPoint and, in real-time
        /// mode, for each series' point count.
        /// </summary>
        private double _displaySize = 500;
        /// <summary>
        /// LoadDataset clears this so that a replayed dataset keeps every point. No method of this
        /// class sets it back to true.
        /// </summary>
        private bool _isRealTimeMode = true;
        /// <summary>
        /// Registered extra sensor names with their palette colours, in first-seen order. The index
        /// sets the palette colour, the profile axis tier (3 + index) and the time-series side and
        /// tier.
        /// </summary>
        private readonly List<(string Name, OxyColor Color)> _extraSensors = new();
        /// <summary>
        /// Extra series, keyed by sensor name. CreateSeries empties and refills this map on every
        /// model rebuild.
        /// </summary>
        private readonly Dictionary<string, LineSeries> _extraSeriesMap = new();
        /// <summary>
        /// Extra axes, keyed by sensor name. Only the profile and time-series axis setups refill
        /// this map.
        /// </summary>
        private readonly Dictionary<string, OxyPlot.Axes.Axis> _extraAxisMap = new();
        private PlotDisplayMode _displayMode = PlotDisplayMode.Profile;
        private bool _isFullscreen;
        private bool _isChannelEditorOpen;
        /// <summary>
        /// CreateSeries reassigns the six parameter series only outside T-S mode, and _tsSeries
        /// only inside it. The fields that are not reassigned keep referring to objects from an
        /// earlier model.
        /// </summary>
        private LineSeries _temperatureSeries;
        private LineSeries _conductivitySeries;
        private LineSeries _salinitySeries;
        private LineSeries _densitySeries;
        private LineSeries _soundVelocitySeries;
        private LineSeries _pressureSeries;
        private LineSeries _tsSeries;
        /// <summary>
        /// Device type code handed to DeviceTypeCapabilities. It starts at 0 and changes only
        /// through SetDeviceKind.
        /// </summary>
        private int _deviceKind;
        /// <summary>
        /// SetupProfileAxes and SetupTimeSeriesAxes reassign these axis references. SetupTSAxes
        /// leaves them unchanged.
        /// </summary>
        private OxyPlot.Axes.Axis _tempAxis;
        private OxyPlot.Axes.Axis _condAxis;
        private OxyPlot.Axes.Axis _saltAxis;
        private OxyPlot.Axes.Axis _densityAxis;
        private OxyPlot.Axes.Axis _svAxis;
        private OxyPlot.Axes.Axis _pressureAxis;
        private OxyPlot.Axes.Axis _pressureXAxis;

        // 颜色定义
        private readonly OxyColor _tempColor = OxyColors.Red;
        /// <summary>
        /// Base series colours. UpdateSeriesStyle writes them back on every visibility pass, so a
        /// dimmed series returns to full colour once the highlight is cleared. The preset axis text
        /// colours are set separately in the axis setups.
        /// </summary>
        private readonly OxyColor _condColor = OxyColors.Blue;
        private readonly OxyColor _saltColor = OxyColors.Purple;
        private readonly OxyColor _densityColor = OxyColors.DarkOrange;
        private readonly OxyColor _svColor = OxyColors.Green;
        private readonly OxyColor _pressureColor = OxyColors.Teal;
        private readonly OxyColor _tsColor = OxyColors.DarkCyan;

        // 线条样式常量
        // 业内规约：无强制归一曲线，所有参数物理原始值绘制，绝不能有遮盖

        /// <summary>图表内背景：浅色主题白底，深色主题用深灰近黑底</summary>
        private static OxyColor ThemePlotBg =>
            ThemeService.IsDark ? OxyColor.FromRgb(23, 32, 44) : OxyColors.White;

        /// <summary>图表内文字 / 轴线色：浅色主题黑字，深色主题浅灰字</summary>
        private static OxyColor ThemeText =>
            ThemeService.IsDark ? OxyColor.FromRgb(232, 232, 232) : OxyColors.Black;

        /// <summary>主网格色：浅色主题浅灰，深色主题深灰</summary>
        private static OxyColor ThemeGrid =>
            ThemeService.IsDark ? OxyColor.FromRgb(63, 63, 70) : OxyColors.LightGray;
        /// <summary>
        /// Stroke widths picked by UpdateSeriesStyle. The default applies when nothing is
        /// highlighted, the thick width to the highlighted series, and the thin width to every
        /// other series while a highlight is active.
        /// </summary>
        private const double DefaultStroke = 1.5;
        private const double HighlightedStroke = 3.5;
        private const double DimmedStroke = 0.5;

        // ---- 高频采样平滑 ----
        // 在采样环把已确认的点写进绘图序列之前先滤波；chip 旁的当前值读数不受影响，
        // 仍是原始真值。
        /// <summary>平稳段最小平滑系数（点与上一采样相近时）：趋势被充分吸收</summary>
        private const double SmoothAlphaSlow = 0.08;
        /// <summary>阶跃段最大平滑系数（点明显偏离 = 真实阶跃）：免遮盖原则</summary>
        private const double SmoothAlphaFast = 0.7;
        // ---- 仪表读数（设备卡片区） ----
        private double _currentTemperature;
        private double _currentConductivity;
        private double _currentSalinity;
        private double _currentDensity;
        private double _currentSoundVelocity;
        private double _currentPressure;

        /// <summary>
        /// Sample history that RebuildPlot replays. AddDataPoint holds it to DisplaySize entries by
        /// dropping the oldest, LoadDataset appends without trimming, and ClearPlot empties it.
        /// </summary>
        private readonly ObservableCollection<CTDDataPoint> _allDataPoints = new();
        /// <summary>
        /// Shared channel settings. Its ActiveChannels decide which series and axes show, and extra
        /// sensors are added to it as dynamic channels whose ids carry the "extra:" prefix.
        /// </summary>
        private readonly ChannelSettingsService _channelSettings = ChannelSettingsService.Instance;
        /// <summary>
        /// Per-key smoothing state as (running mean, running deviation). Keys are short tags such
        /// as "T", "S", "Den" or "X:" plus a sensor name. Rebuild and clear empty the dictionary,
        /// so each curve restarts from its first raw value.
        /// </summary>
        private readonly Dictionary<string, (double Mean, double Dev)> _smoothState = new();
        private bool _isTemperatureVisible = true;
        private bool _isConductivityVisible = true;
        private bool _isSalinityVisible = true;
        private bool _isDensityVisible = true;
        private bool _isSoundVelocityVisible = true;
        private bool _isPressureVisible = true;
        private bool _isProfileTabVisible = true;
        private bool _isTsTabVisible = true;
        /// <summary>
        /// Id of the highlighted channel, or null when none is highlighted. It holds either a
        /// preset id or "extra:" plus a sensor name.
        /// </summary>
        private string _highlightedChannelId;
        private bool _isPlotFullscreen;
        private PlotDisplayView _currentDisplayView = PlotDisplayView.ProfileChart;
        /// <summary>
        /// Tick count recorded when a channel was last highlighted. SetHighlightedChannel compares
        /// against it to ignore a repeat of the same id within 300 ms.
        /// </summary>
        private long _lastHighlightSetTicks;
        #region 缩放联动（折线表格）

        /// <summary>是否已排队一次依赖轴联动</summary>
        private bool _zoomLinkScheduled;
        /// <summary>主控轴：承载用户缩放的压力轴(折线表格)/时间轴(时序图)</summary>
        private OxyPlot.Axes.Axis _zoomMaster;
        /// <summary>主控轴是否已处于缩放状态(由 AxisChanged 判定,区分框选/平移与 Reset)</summary>
        private bool _masterZoomed;

        #endregion
        #endregion

        #region 构造函数

        // 公共属性
        public ObservableCollection<TimeValuePoint> TemperatureData { get; } = new();
        public ObservableCollection<TimeValuePoint> ConductivityData { get; } = new();
        public ObservableCollection<TimeValuePoint> SalinityData { get; } = new();
        public ObservableCollection<TimeValuePoint> DensityData { get; } = new();
        /// <summary>
        /// One item per registered extra sensor. Each item carries its live value, its visibility
        /// checkbox state and its highlight state.
        /// </summary>
        public ObservableCollection<ExtraChannelItem> ExtraChannels { get; } = new();
        /// <summary>
        /// Colours handed to extra sensors in registration order. There are six entries, so the
        /// seventh sensor wraps back to the first colour.
        /// </summary>
        private static readonly OxyColor[] ExtraPalette = new[]
        {
            OxyColor.FromRgb(0, 172, 193),   // 青
            OxyColor.FromRgb(216, 27, 96),   // 玫红
            OxyColor.FromRgb(94, 53, 177),   // 靛紫
            OxyColor.FromRgb(192, 202, 51),  // 黄绿
            OxyColor.FromRgb(251, 140, 0),   // 橙
            OxyColor.FromRgb(109, 76, 65),   // 褐
        };
        /// <summary>
        /// Commands are created first. Channel visibility is then derived before any model exists,
        /// so the UpdateSeriesVisibility inside SyncChannelVisibility finds only null series and
        /// does nothing. The model is built afterwards, and the closing axis and series passes
        /// style it. The theme and language handlers rebuild on Application.Current's dispatcher
        /// and are skipped when no application object exists.
        /// </summary>
        public PlotViewModel()
        {
            ToggleChannelCommand = new RelayCommand(ExecuteToggleChannel);
            OpenChannelEditorCommand = new RelayCommand(_ => IsChannelEditorOpen = !IsChannelEditorOpen);
            AddChannelCommand = new RelayCommand(ExecuteAddChannel);
            RemoveChannelCommand = new RelayCommand(ExecuteRemoveChannel);
            ResetChannelsCommand = new RelayCommand(ExecuteResetChannels);
            SwitchDisplayViewCommand = new RelayCommand(ExecuteSwitchDisplayView);
            TogglePlotFullscreenCommand = new RelayCommand(_ => ToggleFullscreen());
            ClearPlotCommand = new RelayCommand(_ => ClearPlot());
            SyncChannelVisibility();
            // 浅/深主题切换 → 重建绘图模型，让图表背景 / 文字 / 网格随主题重绘
            ThemeService.ThemeChanged += () =>
                System.Windows.Application.Current?.Dispatcher.Invoke(RebuildPlot);
            // 中/英 语言切换 → 同样重建，轴标题/系列名/坐标名随 Loc 重绘
            Loc.LanguageChanged += () =>
                System.Windows.Application.Current?.Dispatcher.Invoke(RebuildPlot);
            InitializePlotModel();
            UpdateAxisVisibility();
            UpdateSeriesVisibility();
        }

        /// <summary>
        /// 按当前激活通道与设备能力同步各参数可见性，以及剖面 / T-S 标签的可见性。
        /// </summary>
        private void SyncChannelVisibility()
        {
            var activeIds = _channelSettings.ActiveChannels.Select(c => c.Id).ToHashSet();

            bool hasTemp = DeviceTypeCapabilities.HasTemperature(_deviceKind);
            bool hasCond = DeviceTypeCapabilities.HasConductivity(_deviceKind);
            bool hasSalt = DeviceTypeCapabilities.HasSalinity(_deviceKind);
            bool hasPressure = DeviceTypeCapabilities.HasPressure(_deviceKind);
            bool hasTempSalt = DeviceTypeCapabilities.HasTempAndSalinity(_deviceKind);
            // A channel shows only when it is active in the settings and the device reports the
            // capability. Density and sound velocity both depend on HasTempAndSalinity rather than
            // on a capability of their own.
            IsTemperatureVisible = activeIds.Contains("temperature") && hasTemp;
            IsConductivityVisible = activeIds.Contains("conductivity") && hasCond;
            IsSalinityVisible = activeIds.Contains("salinity") && hasSalt;
            IsDensityVisible = activeIds.Contains("density") && hasTempSalt;
            IsSoundVelocityVisible = activeIds.Contains("soundvelocity") && hasTempSalt;
            IsPressureVisible = activeIds.Contains("pressure") && hasPressure;

            // The profile layout plots against pressure, so its tab follows pressure visibility.
            // The T-S tab needs both temperature and salinity shown.
            IsProfileTabVisible = IsPressureVisible;
            IsTsTabVisible = IsTemperatureVisible && IsSalinityVisible && hasTempSalt;

            // 选中的标签被隐藏时回退到数据表
            if ((!IsProfileTabVisible && CurrentDisplayView == PlotDisplayView.ProfileChart) ||
                (!IsTsTabVisible && CurrentDisplayView == PlotDisplayView.TSDiagram))
            {
                // DataTable has no case in the CurrentDisplayView setter. This fallback therefore
                // changes the view without rebuilding the plot model.
                CurrentDisplayView = PlotDisplayView.DataTable;
            }

            // This runs after every flag is set, so series styling sees the final state. It does
            // not touch axis visibility; callers such as ExecuteAddChannel refresh the axes
            // themselves.
            UpdateSeriesVisibility();
        }

        /// <summary>
        /// 根据观测模式选择图表显示模式（剖面 / 时序）。
        /// </summary>
        public void SetObservationMode(SimulationMode mode)
        {
            // Mooring and Surface both map to the time-series layout, and any other value falls
            // back to the profile layout. The DisplayMode setter rebuilds only when the resulting
            // layout differs from the current one.
            DisplayMode = mode switch
            {
                SimulationMode.Profile    => PlotDisplayMode.Profile,
                SimulationMode.Mooring    => PlotDisplayMode.TimeSeries,
                SimulationMode.Surface    => PlotDisplayMode.TimeSeries,
                _                          => PlotDisplayMode.Profile
            };
        }

        #endregion

        #region 图表初始化

        /// <summary>
        /// Builds a new model for the current layout and assigns it to PlotModel. Afterwards the
        /// series and axis fields, the extra maps and the zoom master all point into the new model.
        /// Until the first assignment, AddDataPointInternal returns without plotting.
        /// </summary>
        private void InitializePlotModel()
        {
            var model = new PlotModel
            {
                Background = ThemePlotBg,
                TextColor = ThemeText,
                PlotAreaBackground = ThemePlotBg,
                Padding = new OxyThickness(10, 10, 10, 10)
            };

            // 根据显示模式设置坐标轴
            switch (_displayMode)
            {
                case PlotDisplayMode.Profile:
                    SetupProfileAxes(model);
                    break;
                case PlotDisplayMode.TimeSeries:
                    SetupTimeSeriesAxes(model);
                    break;
                // The default branch serves the T-S layout.
                default:
                    SetupTSAxes(model);
                    break;
            }

            // Series are created after the axes because they bind to them by key strings such as
            // "TempAxis" and "YAxis".
            CreateSeries(model);

            // Assigning through the property raises a change notification, so the bound view picks
            // up the new model.
            PlotModel = model;
        }

        /// <summary>
        /// Profile layout: one left pressure axis shared by all series, plus one horizontal axis
        /// per parameter. Bottom tiers are conductivity 0, salinity 1 and density 2, then extras
        /// from tier 3. The top holds temperature at tier 0 and sound velocity at tier 1. Parameter
        /// axes start hidden with zoom and pan off, so user zoom reaches only the pressure axis,
        /// and UpdateAxisVisibility decides which parameter axes appear.
        /// </summary>
        private void SetupProfileAxes(PlotModel model)
        {
            model.Title = Loc.T("Plot_ProfileChartTitle");
            model.Subtitle = Loc.T("Plot_ProfileChartSubtitle");

            // 深度轴（Y轴）
            model.Axes.Add(_pressureAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = Loc.T("ColPressure"),
                Key         = "YAxis",
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = ThemeGrid,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                // StartPosition/EndPosition=1/0 → 深度自上而下增大，所有参数共享同一深度轴
                StartPosition = 1,
                EndPosition = 0,
                TickStyle = TickStyle.Outside
            });

            // ---- 每个参数各持独立 X 轴，上下两侧分层排列，互不遮盖 ----
            model.Axes.Add(_condAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = Loc.T("ColConductivity"),
                Key         = "CondAxis",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.Blue,
                TitleColor = OxyColors.Blue,
                PositionTier = 0,
                AxisTitleDistance = 2,
                TickStyle = TickStyle.Outside,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });
            // Among the parameter axes, only temperature draws gridlines, in a faint red (alpha 40
            // of 255).
            model.Axes.Add(_tempAxis = new LinearAxis
            {
                Position = AxisPosition.Top,
                Title = Loc.T("ColTemperature"),
                Key         = "TempAxis",
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = OxyColor.FromAColor(40, OxyColors.Red),
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.Red,
                TitleColor = OxyColors.Red,
                PositionTier = 0,
                AxisTitleDistance = 2,
                TickStyle = TickStyle.Outside,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });
            model.Axes.Add(_saltAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = Loc.T("ColSalinity"),
                Key         = "SaltAxis",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.Purple,
                TitleColor = OxyColors.Purple,
                PositionTier = 1,
                AxisTitleDistance = 2,
                TickStyle = TickStyle.Outside,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });
            model.Axes.Add(_svAxis = new LinearAxis
            {
                Position = AxisPosition.Top,
                Title = Loc.T("ColSoundVelocity"),
                Key         = "SVAxis",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.Green,
                TitleColor = OxyColors.Green,
                PositionTier = 1,
                AxisTitleDistance = 2,
                TickStyle = TickStyle.Outside,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });
            model.Axes.Add(_densityAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = Loc.T("ColDensity"),
                Key         = "DensityAxis",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.DarkOrange,
                TitleColor = OxyColors.DarkOrange,
                PositionTier = 2,
                AxisTitleDistance = 2,
                TickStyle = TickStyle.Outside,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });

            // #2025 每个已知其他参数一条独立轴；标度随自身数值自动，互不影响
            _extraAxisMap.Clear();
            // Each extra sensor gets its own bottom axis one tier below the previous one, so the
            // sensor at index 1 sits on tier 4. Integer-valued sensors get an "F0" label format;
            // null keeps OxyPlot's default formatting.
            for (int i = 0; i < _extraSensors.Count; i++)
            {
                var (name, color) = _extraSensors[i];
                model.Axes.Add(_extraAxisMap[name] = new LinearAxis
                {
                    Position = AxisPosition.Bottom,
                    Title = ExtraSensorUnits.DisplayName(name),
                    Key = ExtraAxisKey(name),
                    StringFormat = ExtraSensorUnits.IsIntegerValue(name) ? "F0" : null,
                    MajorGridlineStyle = LineStyle.None,
                    MinorGridlineStyle = LineStyle.None,
                    FontSize = 12,
                    TitleFontSize = 12,
                    TextColor = color,
                    TitleColor = color,
                    PositionTier = 3 + i,
                    AxisTitleDistance = 2,
                    TickStyle = TickStyle.Outside,
                    IsZoomEnabled = false,
                    IsPanEnabled = false,
                    IsAxisVisible = false
                });
            }

            // 深度轴上下各留 2% 余白，其余参数轴不留白
            foreach (var axis in model.Axes)
            {
                // Vertical (pressure) axes get 2% padding at both ends and horizontal parameter
                // axes get none. RescaleDependentAxes adds its own 2% margin when it sets explicit
                // limits on the parameter axes.
                if (axis.Position == AxisPosition.Left || axis.Position == AxisPosition.Right)
                {
                    axis.MinimumPadding = 0.02;
                    axis.MaximumPadding = 0.02;
                }
                else
                {
                    axis.MinimumPadding = 0;
                    axis.MaximumPadding = 0;
                }
            }

            // In this layout the pressure axis is the zoom master, and dependent axes follow its
            // visible range.
            HookZoomLink(_pressureAxis);
        }

        /// <summary>
        /// Time-series layout: a bottom date axis shared by all series, plus one vertical axis per
        /// parameter on alternating sides. Left tiers hold conductivity 0, pressure 1 and sound
        /// velocity 2; right tiers hold temperature 0, salinity 1 and density 2. Every value axis
        /// starts hidden with zoom and pan off, leaving the date axis as the zoomable one.
        /// </summary>
        private void SetupTimeSeriesAxes(PlotModel model)
        {
            model.Title = Loc.T("Plot_TimeSeriesChartTitle");
            model.Subtitle = null;

            // 时间轴（X轴）
            var timeAxis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                Title = Loc.T("ColTime"),
                Key = "XAxis",
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = ThemeGrid,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                StringFormat = "HH:mm:ss",
                MinimumPadding = 0,
                MaximumPadding = 0
            };
            model.Axes.Add(timeAxis);
            // The date axis is hooked as soon as it is added, since it is the zoom master in this
            // layout.
            HookZoomLink(timeAxis);

            // 数值轴（Y轴）
            // ---- 时序图的每轴独立Y轴，左右交替 ----
            model.Axes.Add(_condAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = Loc.T("ColConductivity"),
                Key         = "CondAxis",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.Blue,
                TitleColor = OxyColors.Blue,
                PositionTier = 0,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });
            model.Axes.Add(_tempAxis = new LinearAxis
            {
                Position = AxisPosition.Right,
                Title = Loc.T("ColTemperature"),
                Key         = "TempAxis",
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = OxyColor.FromAColor(40, OxyColors.Red),
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.Red,
                TitleColor = OxyColors.Red,
                PositionTier = 0,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });
            // Here pressure is an ordinary value axis with its own key, so the pressure series
            // plots against time and is rescaled like the other parameters.
            model.Axes.Add(_pressureAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = Loc.T("ColPressure"),
                Key = "PressureAxis",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.DarkCyan,
                TitleColor = OxyColors.DarkCyan,
                PositionTier = 1,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });

            model.Axes.Add(_saltAxis = new LinearAxis
            {
                Position = AxisPosition.Right,
                Title = Loc.T("ColSalinity"),
                Key         = "SaltAxis",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.Purple,
                TitleColor = OxyColors.Purple,
                PositionTier = 1,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });
            model.Axes.Add(_svAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = Loc.T("ColSoundVelocity"),
                Key         = "SVAxis",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.Green,
                TitleColor = OxyColors.Green,
                PositionTier = 2,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });
            model.Axes.Add(_densityAxis = new LinearAxis
            {
                Position = AxisPosition.Right,
                Title = Loc.T("ColDensity"),
                Key         = "DensityAxis",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.DarkOrange,
                TitleColor = OxyColors.DarkOrange,
                PositionTier = 2,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            });

            // #2025 每个已知其他参数一条独立轴，左右交替；标度随自身数值自动，互不影响
            _extraAxisMap.Clear();
            // Extras alternate sides starting on the left, two per tier from tier 3. Index 0 goes
            // to the left at tier 3, index 1 to the right at tier 3, and index 2 to the left at
            // tier 4.
            for (int i = 0; i < _extraSensors.Count; i++)
            {
                var (name, color) = _extraSensors[i];
                model.Axes.Add(_extraAxisMap[name] = new LinearAxis
                {
                    Position = (i % 2 == 0) ? AxisPosition.Left : AxisPosition.Right,
                    Title = ExtraSensorUnits.DisplayName(name),
                    Key = ExtraAxisKey(name),
                    MajorGridlineStyle = LineStyle.None,
                    MinorGridlineStyle = LineStyle.None,
                    FontSize = 12,
                    TitleFontSize = 12,
                    TextColor = color,
                    TitleColor = color,
                    PositionTier = 3 + i / 2,
                    IsZoomEnabled = false,
                    IsPanEnabled = false,
                    IsAxisVisible = false
                });
            }

            // 时间轴不留白，其余数值轴上下各留 2% 余白
            foreach (var axis in model.Axes)
            {
                // Every axis except the date axis gets 2% padding. The date axis keeps the zero
                // padding from its initializer.
                if (axis.Key != "XAxis")
                {
                    axis.MinimumPadding = 0.02;
                    axis.MaximumPadding = 0.02;
                }
            }
        }

        /// <summary>
        /// T-S layout: salinity on the bottom axis and temperature on the left. Both axes are
        /// visible from the start and keep OxyPlot's default zoom and pan. Clearing the zoom master
        /// stops AddDataPoint, RebuildPlot and LoadDataset from running dependent-axis rescales.
        /// </summary>
        private void SetupTSAxes(PlotModel model)
        {
            model.Title = Loc.T("TSDiagram");
            model.Subtitle = Loc.T("Plot_TsChartSubtitle");
            _zoomMaster = null; // TS 图无主控轴

            // 盐度轴（X轴）
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = Loc.T("ColSalinity"),
                Key = "TSXAxis",
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = ThemeGrid,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.Purple,
                TitleColor = OxyColors.Purple
            });

            // 温度轴（Y轴）
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = Loc.T("ColTemperature"),
                Key = "TSYAxis",
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = ThemeGrid,
                MinorGridlineStyle = LineStyle.None,
                FontSize = 12,
                TitleFontSize = 12,
                TextColor = OxyColors.Red,
                TitleColor = OxyColors.Red
            });

            // TS 图: 盐温轴(X/Y) 留白配置
            foreach (var axis in model.Axes)
            {
                // Salinity gets no padding, while temperature gets 8% at both ends.
                if (axis.Position == AxisPosition.Bottom || axis.Position == AxisPosition.Top)
                {
                    axis.MinimumPadding = 0;
                    axis.MaximumPadding = 0;
                }
                else
                {
                    axis.MinimumPadding = 0.08;
                    axis.MaximumPadding = 0.08;
                }
            }
        }

        /// <summary>
        /// In T-S mode this creates a single marker line on the TSXAxis/TSYAxis pair. Otherwise
        /// each parameter gets a spline line whose axis keys depend on the layout. In profile, X is
        /// the parameter's own axis and Y is pressure ("YAxis"). In time series, X is the date axis
        /// and Y is the parameter's own axis.
        /// </summary>
        private void CreateSeries(PlotModel model)
        {
            _extraSeriesMap.Clear();

            if (_displayMode == PlotDisplayMode.TSDiagram)
            {
                _tsSeries = new LineSeries
                {
                    Title = Loc.T("TSPlot"),
                    Color = _tsColor,
                    StrokeThickness = DefaultStroke,
                    XAxisKey = "TSXAxis",
                    YAxisKey = "TSYAxis",
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 2.5,
                    MarkerFill = _tsColor,
                    TrackerFormatString = Loc.T("Plot_TsTracker"),
                };
                model.Series.Add(_tsSeries);
            }
            else
            {
                bool isProfile = _displayMode == PlotDisplayMode.Profile;
                string tempTracker = isProfile ? Loc.T("Plot_TempTrackerProfile") : Loc.T("Plot_TempTrackerTime");
                string condTracker = isProfile ? Loc.T("Plot_CondTrackerProfile") : Loc.T("Plot_CondTrackerTime");
                string saltTracker = isProfile ? Loc.T("Plot_SaltTrackerProfile") : Loc.T("Plot_SaltTrackerTime");
                string densityTracker = isProfile ? Loc.T("Plot_DensityTrackerProfile") : Loc.T("Plot_DensityTrackerTime");
                string svTracker = isProfile ? Loc.T("Plot_SvTrackerProfile") : Loc.T("Plot_SvTrackerTime");
                // The profile pressure tracker is left empty, and UpdateSeriesVisibility keeps the
                // pressure series hidden outside the time-series layout.
                string pressureTracker = isProfile ? "" : Loc.T("Plot_PressureTrackerTime");

                _temperatureSeries = new LineSeries
                {
                    Title = Loc.T("Temperature"),
                    Color = _tempColor,
                    StrokeThickness = DefaultStroke,
                    XAxisKey = isProfile ? "TempAxis" : "XAxis",
                    YAxisKey = isProfile ? "YAxis" : "TempAxis",
                    TrackerFormatString = tempTracker,
                    InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline
                };

                _conductivitySeries = new LineSeries
                {
                    Title = Loc.T("Conductivity"),
                    Color = _condColor,
                    StrokeThickness = DefaultStroke,
                    XAxisKey = isProfile ? "CondAxis" : "XAxis",
                    YAxisKey = isProfile ? "YAxis" : "CondAxis",
                    TrackerFormatString = condTracker,
                    InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline
                };

                _salinitySeries = new LineSeries
                {
                    Title = Loc.T("Salinity"),
                    Color = _saltColor,
                    StrokeThickness = DefaultStroke,
                    XAxisKey = isProfile ? "SaltAxis" : "XAxis",
                    YAxisKey = isProfile ? "YAxis" : "SaltAxis",
                    TrackerFormatString = saltTracker,
                    InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline
                };

                _densitySeries = new LineSeries
                {
                    Title = Loc.T("Density"),
                    Color = _densityColor,
                    StrokeThickness = DefaultStroke,
                    XAxisKey = isProfile ? "DensityAxis" : "XAxis",
                    YAxisKey = isProfile ? "YAxis" : "DensityAxis",
                    TrackerFormatString = densityTracker,
                    InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline
                };

                _soundVelocitySeries = new LineSeries
                {
                    Title = Loc.T("SoundVelocity"),
                    Color = _svColor,
                    StrokeThickness = DefaultStroke,
                    XAxisKey = isProfile ? "SVAxis" : "XAxis",
                    YAxisKey = isProfile ? "YAxis" : "SVAxis",
                    TrackerFormatString = svTracker,
                    InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline
                };

                // In the profile layout the pressure series binds to the temperature and pressure
                // axes. It stays hidden there, and AddDataPointInternal adds no profile points to
                // it.
                _pressureSeries = new LineSeries
                {
                    Title = Loc.T("Pressure"),
                    Color = _pressureColor,
                    StrokeThickness = DefaultStroke,
                    XAxisKey = isProfile ? "TempAxis" : "XAxis",
                    YAxisKey = isProfile ? "YAxis" : "PressureAxis",
                    TrackerFormatString = pressureTracker,
                    InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline
                };

                // 添加系列到图表（顺序决定图例与渲染堆叠顺序）
                model.Series.Add(_conductivitySeries);
                model.Series.Add(_temperatureSeries);
                model.Series.Add(_pressureSeries);
                model.Series.Add(_salinitySeries);
                model.Series.Add(_soundVelocitySeries);
                model.Series.Add(_densitySeries);

                // #2025 每个未知参数一条标准折线（格式同默认 CTD 参数）
                foreach (var (name, color) in _extraSensors)
                {
                    // Extra series take the raw sensor name as their title and get no tracker
                    // format. Their axis key comes from ExtraAxisKey, which matches the axes built
                    // in the setup methods.
                    var s = new LineSeries
                    {
                        Title = name,
                        Color = color,
                        StrokeThickness = DefaultStroke,
                        XAxisKey = isProfile ? ExtraAxisKey(name) : "XAxis",
                        YAxisKey = isProfile ? "YAxis" : ExtraAxisKey(name),
                        InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline
                    };
                    // Stored by name so that appending, visibility styling and rescaling can all
                    // find each registered sensor's series.
                    _extraSeriesMap[name] = s;
                    model.Series.Add(s);
                }
            }
        }
        #endregion

        #region 数据更新

        /// <summary>
        /// 每个未知参数各有自己的坐标轴。
        /// 加 "ExtraAxis_" 前缀保证唯一，绝不与 "YAxis"/"TempAxis"/"XAxis" 等冲突。
        /// </summary>
        private static string ExtraAxisKey(string name) => "ExtraAxis_" + name;

        /// <summary>
        /// 把样条曲线在相邻控制点之间的过冲纳入 [min, max] 范围，
        /// 避免轴范围只按控制点计算时曲线的极值被裁掉。
        /// </summary>
        private static void ExtendRangeBySpline(
            IList<DataPoint> points, bool useY,
            ref double min, ref double max)
        {
            int n = points.Count;
            if (n < 3) return; // 点数不足 3 个时不计算过冲
            const int steps = 8;
            // For each neighbouring pair, samples the uniform Catmull-Rom cubic at t = 1/8 … 7/8.
            // The clamped indices repeat the first and last points, so the end segments still have
            // four control points. Example with Y values 0, 10, 10, 0: for the middle segment at t
            // = 0.5 the sum is 0.5 × (20 + 5 − 2.5 + 0) = 11.25, so max rises from 10 to 11.25.
            // Callers pass useY as the parameter direction of the layout.
            for (int i = 0; i < n - 1; i++)
            {
                var p0 = points[Math.Max(i - 1, 0)];
                var p1 = points[i];
                var p2 = points[i + 1];
                var p3 = points[Math.Min(i + 2, n - 1)];
                for (int j = 1; j < steps; j++)
                {
                    double t = (double)j / steps, t2 = t * t, t3 = t2 * t;
                    double v = useY
                        ? 0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * t
                            + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2
                            + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3)
                        : 0.5 * (2 * p1.X + (-p0.X + p2.X) * t
                            + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2
                            + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3);
                    if (v < min) min = v;
                    if (v > max) max = v;
                }
            }
        }

        /// <summary>
        /// Recreates the model and replays the stored history in order, so rebuilt curves match
        /// what a live feed produces. Replay goes through AddDataPointInternal rather than
        /// AddDataPoint. Readouts are therefore untouched and no new extra sensors are registered;
        /// a sensor must already be in _extraSensors for its series to exist.
        /// </summary>
        private void RebuildPlot()
        {
            InitializePlotModel();
            _smoothState.Clear(); // 平滑状态与图表一同重建，避免首帧跨图平滑
            foreach (var dataPoint in _allDataPoints)
            {
                AddDataPointInternal(dataPoint);
            }
            // Visibility is reapplied after the replay because the new axes start hidden and the
            // new series start in the default style.
            UpdateAxisVisibility();
            UpdateSeriesVisibility();
            // Reset/Rebuild 不产生 AxisChanged，补一次依赖轴联动
            if (_zoomMaster != null) RescaleDependentAxes(_zoomMaster);
            PlotModel?.InvalidatePlot(true);
        }

        /// <summary>
        /// Entry point for each live sample. The history loses at most one of its oldest entries
        /// per call. If DisplaySize drops from 500 to 200, the history shrinks by one per sample
        /// rather than all at once.
        /// </summary>
        public void AddDataPoint(CTDDataPoint data)
        {
            _allDataPoints.Add(data);

            if (_allDataPoints.Count > _displaySize)
            {
                _allDataPoints.RemoveAt(0);
            }

            // 始终写入仪表读数，不受图表显示开关影响
            CurrentPressure = data.Depth;
            CurrentTemperature = data.Temperature;
            CurrentConductivity = data.Conductivity;
            CurrentSalinity = data.Salinity;
            CurrentDensity = data.Density;
            CurrentSoundVelocity = data.SoundVelocity;

            // 当前设备的顶层测量通道 (#2026) —— 仪表读数，每帧都同步，
            // 不依赖曲线系列是否已按参数名注册。
            foreach (var ch in ExtraChannels)
            {
                // Updates readouts only for sensors already registered. A name seen for the first
                // time gets its starting value from RegisterExtraSensors below.
                if (data.ExtraSensors.TryGetValue(ch.Name, out double v))
                    ch.CurrentValue = v;
            }

            // #2025 首次见到的未知参数 → 动态加一条新的可选参数线并重绘
            if (RegisterExtraSensors(data))
            {
                // The rebuild replays the whole history, which already contains this sample, so
                // returning here avoids plotting it twice.
                RebuildPlot();
                return;
            }

            AddDataPointInternal(data);

            // Rescaling after every sample keeps the parameter axes fitted to the data. When the
            // master is zoomed, the fit covers only the zoomed window.
            if (_zoomMaster != null) RescaleDependentAxes(_zoomMaster);
            PlotModel?.InvalidatePlot(true);
        }

        /// <summary>
        /// #2025 扫描数据帧里的其他通用参数，为首次出现的名字登记一个
        /// "extra:名" 通道（带独立颜色）并加进图表的可选参数列表。
        /// 返回 true 表示有新参数，调用方应重绘图表以创建新系列。
        /// </summary>
        private bool RegisterExtraSensors(CTDDataPoint data)
        {
            bool added = false;
            foreach (var key in data.ExtraSensors.Keys)
            {
                // 未知参数曲线(_extraSensors)按名字去重：同名参数只登记一条曲线
                if (_extraSensors.Any(x => x.Name == key)) continue;

                // The colour comes from the count before adding, so the first extra sensor gets
                // palette entry 0 and the seventh wraps back to it. The hex string is built from
                // the RGB bytes for the channel lists. Order is 100 plus the count after adding,
                // giving 101, 102, … in registration order.
                var color = ExtraPalette[_extraSensors.Count % ExtraPalette.Length];
                string hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                _extraSensors.Add((key, color));
                ExtraChannels.Add(new ExtraChannelItem
                {
                    Name = key,
                    ColorHex = hex,
                    CurrentValue = data.ExtraSensors[key]
                });
                _channelSettings.AddDynamicChannel(new ChannelDef
                {
                    Id = "extra:" + key,
                    Label = key,
                    Unit = ExtraSensorUnits.GetUnit(key),
                    ColorHex = hex,
                    Order = 100 + _extraSensors.Count
                });
                added = true;
            }
            if (added)
            {
                // Bindings of the pass-through channel collections are notified once per call, not
                // once per new name.
                OnPropertyChanged(nameof(AvailableChannels));
                OnPropertyChanged(nameof(ActiveChannels));
            }
            return added;
        }

        /// <summary>
        /// 新数据集开始前清空动态通道与未知参数注册表，
        /// 避免上一批数据的 #2025 未知参数曲线残留。
        /// </summary>
        public void ClearExtraSensors()
        {
            // Returns early when nothing is registered, so a dataset without extras causes no
            // rebuild. Otherwise the dynamic channels are removed from the shared settings by
            // their "extra:" ids before the local lists are cleared. The rebuild then drops the
            // extra axes and series. Stored samples stay in the history, and their extra values
            // are simply not plotted.
            if (_extraSensors.Count == 0 && ExtraChannels.Count == 0) return;
            foreach (var key in _extraSensors.Select(x => x.Name))
                _channelSettings.RemoveDynamicChannel("extra:" + key);
            _extraSensors.Clear();
            ExtraChannels.Clear();
            OnPropertyChanged(nameof(AvailableChannels));
            OnPropertyChanged(nameof(ActiveChannels));
            RebuildPlot();
        }

        /// <summary>
        /// Appends one sample to the series of the current layout, advancing each Smooth key once
        /// per sample. The same tags, such as "T", are used in every layout. RebuildPlot and
        /// ClearPlot reset the state, so switching layouts carries no smoothing across.
        /// </summary>
        private void AddDataPointInternal(CTDDataPoint data)
        {
            if (PlotModel == null) return;

            if (_displayMode == PlotDisplayMode.TSDiagram)
            {
                // T-S 图：盐度为 X，温度为 Y
                _tsSeries?.Points.Add(new DataPoint(Smooth("S", data.Salinity), Smooth("T", data.Temperature)));
            }
            else if (_displayMode == PlotDisplayMode.Profile)
            {
                // 先滤波后写点:平稳段曲线趋近平滑,参数真实阶跃则快速跟随,
                // 图表不遮盖数值;chip 旁的当前值读数仍是原始真值。
                double d = data.Depth;
                // Depth goes onto the shared pressure axis raw; only the parameter values are
                // smoothed. In this layout the pressure series receives no points.
                _temperatureSeries?.Points.Add(new DataPoint(Smooth("T", data.Temperature), d));
                _conductivitySeries?.Points.Add(new DataPoint(Smooth("C", data.Conductivity), d));
                _salinitySeries?.Points.Add(new DataPoint(Smooth("S", data.Salinity), d));
                _densitySeries?.Points.Add(new DataPoint(Smooth("Den", data.Density), d));
                _soundVelocitySeries?.Points.Add(new DataPoint(Smooth("SV", data.SoundVelocity), d));
                // 未知参数同样先平滑再写入各自系列
                foreach (var (name, _) in _extraSensors)
                {
                    // A sample without a value for an extra sensor adds no point to that series.
                    // Extra series can therefore hold fewer points than the standard ones.
                    if (_extraSeriesMap.TryGetValue(name, out var s) &&
                        data.ExtraSensors.TryGetValue(name, out double v))
                        s.Points.Add(new DataPoint(Smooth("X:" + name, v), d));
                }
            }
            else
            {
                // 时序图横轴为日期坐标轴(DateTimeAxis)
                double x = OxyPlot.Axes.DateTimeAxis.ToDouble(data.Timestamp);
                // In the time-series layout pressure is smoothed like the other values, under key
                // "P".
                _temperatureSeries?.Points.Add(new DataPoint(x, Smooth("T", data.Temperature)));
                _conductivitySeries?.Points.Add(new DataPoint(x, Smooth("C", data.Conductivity)));
                _salinitySeries?.Points.Add(new DataPoint(x, Smooth("S", data.Salinity)));
                _pressureSeries?.Points.Add(new DataPoint(x, Smooth("P", data.Depth)));
                _densitySeries?.Points.Add(new DataPoint(x, Smooth("Den", data.Density)));
                _soundVelocitySeries?.Points.Add(new DataPoint(x, Smooth("SV", data.SoundVelocity)));
                foreach (var (name, _) in _extraSensors)
                {
                    if (_extraSeriesMap.TryGetValue(name, out var s) &&
                        data.ExtraSensors.TryGetValue(name, out double v))
                        s.Points.Add(new DataPoint(x, Smooth("X:" + name, v)));
                }
            }

            // 实时模式下限制数据点数量
            if (IsRealTimeMode)
            {
                // Trims each line series to its newest DisplaySize points. With 500 allowed and
                // 501 held, RemoveRange(0, 1) drops the oldest. Outside real-time mode, such as
                // after LoadDataset, series keep every point.
                foreach (var series in PlotModel.Series)
                {
                    if (series is LineSeries ls && ls.Points.Count > _displaySize)
                    {
                        ls.Points.RemoveRange(0, (int)(ls.Points.Count - _displaySize));
                    }
                }
            }
        }

        /// <summary>
        /// Empties the history, the smoothing state and every series' point list. The model, its
        /// axes and the registered extra sensors are kept. Clearing the axis limits and resetting
        /// the master makes the next samples start on auto-ranged, unzoomed axes. PlotCleared fires
        /// last, after the redraw is requested.
        /// </summary>
        public void ClearPlot()
        {
            _allDataPoints.Clear();
            _smoothState.Clear(); // 新一段采样：平滑带与结果重新开始
            _temperatureSeries?.Points.Clear();
            _conductivitySeries?.Points.Clear();
            _salinitySeries?.Points.Clear();
            _densitySeries?.Points.Clear();
            _soundVelocitySeries?.Points.Clear();
            _pressureSeries?.Points.Clear();
            _tsSeries?.Points.Clear();
            foreach (var s in _extraSeriesMap.Values)
            {
                s.Points.Clear();
            }
            TemperatureData.Clear();
            ConductivityData.Clear();
            SalinityData.Clear();
            DensityData.Clear();
            HighlightedChannelId = null;
            UpdateAxisVisibility();
            UpdateSeriesVisibility();
            ClearDependentAxisLocks();
            _zoomMaster?.Reset();
            _masterZoomed = false;
            PlotModel?.InvalidatePlot(true);
            PlotCleared?.Invoke();
        }

        /// <summary>
        /// Returns a new list, so callers can modify it without touching the plot history.
        /// </summary>
        public List<CTDDataPoint> GetAllDataPoints()
        {
            return _allDataPoints.ToList();
        }

        /// <summary>
        /// #67 — 加载历史数据集到图表（回放时调用）。
        /// 会先清空已有的曲线和数据集合，再把目标数据集逐帧灌进去。
        /// 历史回放的 Depth 列可能填了 0（与 CTDCommandService 的写入约定一致），
        /// 此时退回使用 Pressure，保证图表的深度轴显示不退化。
        /// </summary>
        public void LoadDataset(DatasetFile dataset)
        {
            // A null or empty dataset returns before ClearPlot, leaving the current plot as it is.
            // Real-time mode is switched off so series are not trimmed to DisplaySize. Records are
            // appended to the history here without the trim AddDataPoint applies, and readout
            // properties are not updated.
            if (dataset == null || dataset.Records.Count == 0) return;

            ClearPlot();
            IsRealTimeMode = false;

            foreach (var record in dataset.Records)
            {
                // Pressure is used whenever it is positive, otherwise Depth. A record with
                // Pressure 0 and Depth 12.3 plots at 12.3; one with Pressure 15 plots at 15
                // whatever its Depth.
                var data = new CTDDataPoint
                {
                    Timestamp = record.Timestamp,
                    Temperature = record.Temperature,
                    Conductivity = record.Conductivity,
                    Salinity = record.Salinity,
                    Depth = record.Pressure > 0 ? record.Pressure : record.Depth,
                    Density = record.Density,
                    SoundVelocity = record.SoundVelocity,
                    ExtraSensors = record.ExtraSensors
                };

                // The sample joins the history before registration. A rebuild triggered by a new
                // name therefore replays this record along with all earlier ones.
                _allDataPoints.Add(data);
                // #2025 历史/回放数据里的未知参数 → 先登记成可选参数线再追加，保证图表不丢参数
                if (RegisterExtraSensors(data))
                    RebuildPlot();
                else
                    AddDataPointInternal(data);
            }

            // After the load, the master axis is reset to its full range and the dependent axes
            // are fitted once to all points.
            if (_zoomMaster != null)
            {
                _zoomMaster.Reset();
                _masterZoomed = false;
                RescaleDependentAxes(_zoomMaster);
            }

            PlotModel?.InvalidatePlot(true);
        }

        /// <summary>
        /// 每个参数各通过自身的可见性属性控制系列显隐
        /// </summary>
        private void UpdateSeriesVisibility()
        {
            // Applies visibility and highlight styling to every series, then requests a redraw
            // without a data update (InvalidatePlot(false)). Null series, such as those before the
            // first model exists, are skipped inside UpdateSeriesStyle.
            UpdateSeriesStyle(_temperatureSeries, _tempColor, "temperature", _isTemperatureVisible);
            UpdateSeriesStyle(_conductivitySeries, _condColor, "conductivity", _isConductivityVisible);
            UpdateSeriesStyle(_salinitySeries, _saltColor, "salinity", _isSalinityVisible);
            UpdateSeriesStyle(_densitySeries, _densityColor, "density", _isDensityVisible);
            UpdateSeriesStyle(_soundVelocitySeries, _svColor, "soundvelocity", _isSoundVelocityVisible);

            // 压力曲线仅在时序模式下按设备配置显示
            bool pressVisible = _displayMode == PlotDisplayMode.TimeSeries && _isPressureVisible;
            UpdateSeriesStyle(_pressureSeries, _pressureColor, "pressure", pressVisible);

            // TS 折线在 TSDiagram 模式下是唯一的曲线，无需控制可见性
            UpdateSeriesStyle(_tsSeries, _tsColor, "ts", true);

            // #2025 未知参数系列: 当前激活才显示、按高亮状态染亮
            var activeIds = _channelSettings.ActiveChannels.Select(c => c.Id).ToHashSet();
            // An extra series shows only while its "extra:" channel is active, independent of
            // device capabilities.
            foreach (var (name, color) in _extraSensors)
            {
                if (_extraSeriesMap.TryGetValue(name, out var s))
                    UpdateSeriesStyle(s, color, "extra:" + name,
                        activeIds.Contains("extra:" + name));
            }

            // 设备顶层测量通道复选框的视觉开/关，直接由当前激活通道集合决定 (#2026)
            foreach (var ch in ExtraChannels)
            {
                ch.IsVisible = activeIds.Contains("extra:" + ch.Name);
            }

            PlotModel?.InvalidatePlot(false);
        }

        /// <summary>
        /// The highlighted channel draws 3.5 wide in full colour. While a highlight is active,
        /// every other visible series drops to 0.5 with alpha 80 of 255. With no highlight, all
        /// series return to 1.5 in their base colour. For example, highlighting "salinity" thickens
        /// that line and fades temperature, conductivity and the rest. Hidden series return early
        /// and keep their last stroke until shown again.
        /// </summary>
        private void UpdateSeriesStyle(LineSeries series, OxyColor baseColor, string channelId, bool isVisible)
        {
            if (series == null) return;

            series.IsVisible = isVisible;
            if (!isVisible)
                return;

            if (_highlightedChannelId == channelId)
            {
                series.StrokeThickness = HighlightedStroke;
                series.Color = baseColor;
            }
            else if (_highlightedChannelId != null)
            {
                series.StrokeThickness = DimmedStroke;
                series.Color = OxyColor.FromAColor(80, baseColor);
            }
            else
            {
                series.StrokeThickness = DefaultStroke;
                series.Color = baseColor;
            }
        }
        #endregion

        #region 事件处理

        /// <summary>
        /// 跳转到指定记录
        /// </summary>
        /// <param name="index">记录索引</param>
        /// <param name="records">数据记录列表</param>
        public void GoToRecord(int index, IList<DataRecord> records)
        {
            PlotModel?.InvalidatePlot(true);
        }

        /// <summary>
        /// Keeps IsFullscreen and IsPlotFullscreen equal, then raises ToggleFullscreenRequested.
        /// </summary>
        public void ToggleFullscreen()
        {
            IsFullscreen = !IsFullscreen;
            IsPlotFullscreen = IsFullscreen;
            ToggleFullscreenRequested?.Invoke();
        }

        /// <summary>
        /// Toggles the highlight, not visibility. A bare extra sensor name becomes its "extra:" id
        /// so it matches the ids used by styling and axis checks. Preset ids pass through
        /// unchanged.
        /// </summary>
        private void ExecuteToggleChannel(object parameter)
        {
            if (parameter is string channelId)
            {
                // 未知参数名映射为 "extra:" 前缀的通道 ID
                if (_extraSensors.Any(x => x.Name == channelId)) channelId = "extra:" + channelId;
                SetHighlightedChannel(channelId);
            }
        }

        /// <summary>
        /// A different id is highlighted at once and the time is recorded. The same id again clears
        /// the highlight, unless it arrives within 300 ms of the highlight being set. A highlight
        /// set at 0 ms ignores a repeat at 150 ms and is cleared by one at 800 ms. Axes are
        /// refreshed too, because a highlight hides every other parameter axis.
        /// </summary>
        private void SetHighlightedChannel(string channelId)
        {
            if (_highlightedChannelId == channelId)
            {
                // 300ms 内重复设置同一 ID 视为同一次操作，忽略
                if (Environment.TickCount64 - _lastHighlightSetTicks < 300)
                    return;
                HighlightedChannelId = null; // 二次点击还原
            }
            else
            {
                HighlightedChannelId = channelId;
                _lastHighlightSetTicks = Environment.TickCount64;
            }

            UpdateAxisVisibility();
            UpdateSeriesVisibility();
        }

        /// <summary>
        /// 根据当前可见性属性和通道高亮状态更新每个参数坐标轴。
        /// </summary>
        private void UpdateAxisVisibility()
        {
            // Each parameter axis goes through IsChannelAxisVisible, so while a channel is
            // highlighted only its own axis stays visible.
            SetAxisVisibility(_tempAxis, IsChannelAxisVisible("temperature"));
            SetAxisVisibility(_condAxis, IsChannelAxisVisible("conductivity"));
            SetAxisVisibility(_saltAxis, IsChannelAxisVisible("salinity"));
            SetAxisVisibility(_densityAxis, IsChannelAxisVisible("density"));
            SetAxisVisibility(_svAxis, IsChannelAxisVisible("soundvelocity"));
            // 剖面模式下压力轴是深度轴，始终可见；时序模式下按压力通道显示
            SetAxisVisibility(_pressureAxis, _displayMode == PlotDisplayMode.Profile || IsChannelAxisVisible("pressure"));

            foreach (var (name, _) in _extraSensors)
            {
                if (_extraAxisMap.TryGetValue(name, out var ax))
                    SetAxisVisibility(ax, IsChannelAxisVisible("extra:" + name));
            }
        }

        /// <summary>
        /// 设置坐标轴可见性。隐藏后重新显示时清除 Minimum/Maximum，
        /// 避免沿用上一次的显式范围。
        /// </summary>
        private static void SetAxisVisibility(OxyPlot.Axes.Axis axis, bool visible)
        {
            // Limits are cleared only on a change from hidden to visible. An axis that stays
            // visible keeps any limits RescaleDependentAxes set. NaN hands the range back to
            // OxyPlot's auto-scaling until the next rescale.
            if (axis == null) return;
            if (visible && !axis.IsAxisVisible)
            {
                axis.Minimum = double.NaN;
                axis.Maximum = double.NaN;
            }
            axis.IsAxisVisible = visible;
        }

        #region 缩放联动（折线表格）

        /// <summary>
        /// 把主控轴(剖面图压力轴 / 时序图时间轴)的 AxisChanged / TransformChanged 接入依赖轴联动。
        /// </summary>
        private void HookZoomLink(OxyPlot.Axes.Axis masterAxis)
        {
            // Records the master and attaches both handlers to that axis object; each rebuild
            // hooks its newly created master. Zoom and Pan set the zoomed flag, Reset clears it,
            // and other change types leave it as is. Every AxisChanged schedules a rescale, while
            // TransformChanged does so only while zoomed.
            if (masterAxis == null) return;
            _zoomMaster = masterAxis;
            _masterZoomed = false;

            // 轴边界改变（框选缩放 / 拖动 Pan / Reset）→ 更新依赖轴
            masterAxis.AxisChanged += (s, e) =>
            {
                switch (e.ChangeType)
                {
                    case OxyPlot.Axes.AxisChangeTypes.Zoom:
                    case OxyPlot.Axes.AxisChangeTypes.Pan:
                        _masterZoomed = true;
                        break;
                    case OxyPlot.Axes.AxisChangeTypes.Reset:
                        _masterZoomed = false;
                        break;
                }
                ScheduleDependentRescale(masterAxis);
            };

            // 缩放状态下主控轴变换改变时继续联动
            masterAxis.TransformChanged += (s, e) =>
            {
                if (!_masterZoomed) return;
                ScheduleDependentRescale(masterAxis);
            };
        }

        /// <summary>
        /// 以后台优先级延后执行依赖轴联动，等主控轴实际范围更新后再读取；
        /// 已排队时不重复排队。
        /// </summary>
        private void ScheduleDependentRescale(OxyPlot.Axes.Axis masterAxis)
        {
            // The flag merges a burst of axis events into one queued rescale. While one is
            // pending, further calls return, and the flag is cleared just before the rescale runs.
            // Background priority runs after pending layout and rendering, so ActualMinimum and
            // ActualMaximum already reflect the new range.
            if (_zoomLinkScheduled) return;
            _zoomLinkScheduled = true;
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(() =>
                {
                    _zoomLinkScheduled = false;
                    RescaleDependentAxes(masterAxis);
                }));
        }

        /// <summary>
        /// 返回各参数的 (系列, 坐标轴) 对，供依赖轴联动使用。
        /// </summary>
        private (LineSeries, OxyPlot.Axes.Axis)[] DependentAxisPairs()
        {
            // The pressure pair is included in both layouts. In profile its axis is the master and
            // is skipped by reference; in time series it is rescaled like any parameter. An extra
            // sensor missing from either map yields a null entry, which callers skip.
            var pairs = new List<(LineSeries, OxyPlot.Axes.Axis)>
            {
                (_conductivitySeries, _condAxis),
                (_temperatureSeries, _tempAxis),
                (_pressureSeries, _pressureAxis),
                (_salinitySeries, _saltAxis),
                (_soundVelocitySeries, _svAxis),
                (_densitySeries, _densityAxis)
            };
            // #2025 未知参数各自独立轴，同样跟随主控轴联动
            foreach (var (name, _) in _extraSensors)
            {
                _extraSeriesMap.TryGetValue(name, out var s);
                _extraAxisMap.TryGetValue(name, out var a);
                pairs.Add((s, a));
            }
            return pairs.ToArray();
        }

        /// <summary>清除依赖轴（主控轴除外）的显式 Minimum/Maximum，恢复自动范围。</summary>
        private void ClearDependentAxisLocks()
        {
            // Hidden axes are cleared too, unlike in RescaleDependentAxes, which skips them.
            foreach (var (_, axis) in DependentAxisPairs())
            {
                if (axis != null && !ReferenceEquals(axis, _zoomMaster))
                {
                    axis.Minimum = double.NaN;
                    axis.Maximum = double.NaN;
                }
            }
        }

        /// <summary>
        /// 依赖坐标轴联动：
        ///   1. 主控轴已缩放 → 只取主控轴可视范围内的点计算各参数轴范围；
        ///   2. 主控轴本身跳过；
        ///   3. 主控轴未缩放 → 取全部点计算范围。
        /// 范围包含样条过冲并上下各留 2%，取值恒定时上下各扩 1。
        /// </summary>
        private void RescaleDependentAxes(OxyPlot.Axes.Axis masterAxis)
        {
            // The zoomed flag and the master range are read once, so every axis in this pass uses
            // the same window. In profile, a point's Y is the master coordinate (pressure) and its
            // X is the value. In time series the roles are reversed.
            bool isProfile = _displayMode == PlotDisplayMode.Profile;
            var pairs = DependentAxisPairs();
            bool masterZoomed = _masterZoomed;
            double xmin = masterZoomed ? masterAxis.ActualMinimum : double.NaN;
            double xmax = masterZoomed ? masterAxis.ActualMaximum : double.NaN;

            // 主控轴缩放状态下可视范围尚无效 → 不处理
            if (masterZoomed && (double.IsNaN(xmin) || double.IsNaN(xmax) || xmax <= xmin))
                return;

            foreach (var (series, axis) in pairs)
            {
                // Skips hidden axes, the master itself and pairs with nulls. A hidden axis gets
                // fresh limits when it reappears, through SetAxisVisibility and the next rescale.
                if (series == null || axis == null || !axis.IsAxisVisible || ReferenceEquals(axis, _zoomMaster)) continue;

                double minv = double.MaxValue, maxv = double.MinValue;
                bool any = false;
                var visiblePts = new List<DataPoint>();
                foreach (var dp in series.Points)
                {
                    double masterCoord = isProfile ? dp.Y : dp.X; // 主控轴方向的坐标
                    double paramValue = isProfile ? dp.X : dp.Y; // 参数轴方向的坐标
                    if (masterZoomed)
                    {
                        // 只保留主控轴可视范围内的点
                        if (!double.IsNaN(xmin) && masterCoord < xmin) continue;
                        if (!double.IsNaN(xmax) && masterCoord > xmax) continue;
                    }
                    if (paramValue < minv) minv = paramValue;
                    if (paramValue > maxv) maxv = paramValue;
                    visiblePts.Add(dp);
                    any = true;
                }
                // Example: pressure zoomed to 10–20, with temperature 14.0 at 12 and 16.0 at 18
                // plus points outside the window. Only those two points count, and two points are
                // too few for the spline pass. The 2% pad is 0.04, so the axis becomes
                // 13.96–16.04. Visible values that are all 15.0 give 14–16. If no point falls in
                // the window, the axis keeps its previous limits.
                if (any)
                {
                    // 样条曲线可能超出控制点范围
                    ExtendRangeBySpline(visiblePts, !isProfile, ref minv, ref maxv);
                    double minActual, maxActual;
                    if (maxv - minv < 1e-12)
                    {
                        // 取值恒定时上下各扩 1
                        minActual = minv - 1.0;
                        maxActual = maxv + 1.0;
                    }
                    else
                    {
                        // 上下各留 2% 余白
                        double pad = (maxv - minv) * 0.02;
                        minActual = minv - pad;
                        maxActual = maxv + pad;
                    }
                    // 范围有变化时才写回
                    if (axis.Minimum != minActual || axis.Maximum != maxActual)
                    {
                        axis.Minimum = minActual;
                        axis.Maximum = maxActual;
                    }
                }
            }
        }

        #endregion
        /// <summary>
        /// 某参数坐标轴是否可见：
        /// 通道本身已激活，且没有高亮通道或高亮的正是该通道。
        /// </summary>
        private bool IsChannelAxisVisible(string channelId)
        {
            // Preset ids read the visibility flags, "extra:" ids check the shared active channel
            // list, and any other id, including null, counts as inactive. An active channel stays
            // visible only when nothing is highlighted or it is the highlighted one. For example,
            // with "salinity" highlighted, the temperature axis reports false.
            bool active = channelId switch
            {
                "temperature" => _isTemperatureVisible,
                "conductivity" => _isConductivityVisible,
                "salinity" => _isSalinityVisible,
                "density" => _isDensityVisible,
                "soundvelocity" => _isSoundVelocityVisible,
                "pressure" => _isPressureVisible,
                // #2025 未知参数通道随是否被激活而开关自身那块轴
                _ when channelId != null && channelId.StartsWith("extra:", StringComparison.Ordinal)
                    => _channelSettings.ActiveChannels.Any(c => c.Id == channelId),
                _ => false
            };
            if (!active) return false;
            return string.IsNullOrEmpty(_highlightedChannelId) || _highlightedChannelId == channelId;
        }

        private void ExecuteAddChannel(object parameter)
        {
            // Acts only on a ChannelDef parameter. The ActiveChannels notification refreshes
            // bindings, and SyncChannelVisibility re-derives the flags and restyles series. The
            // axis pass follows because the sync does not touch axes.
            if (parameter is ChannelDef def)
            {
                _channelSettings.AddChannel(def);
                OnPropertyChanged(nameof(ActiveChannels));
                SyncChannelVisibility();
                UpdateAxisVisibility();
                PlotModel?.InvalidatePlot(false);
            }
        }

        private void ExecuteRemoveChannel(object parameter)
        {
            if (parameter is string channelId)
            {
                // After visibility is re-derived, the axis of a removed preset channel is also
                // hidden directly. Pressure and "extra:" ids have no entry in the switch and rely
                // on UpdateAxisVisibility alone.
                _channelSettings.RemoveChannel(channelId);
                OnPropertyChanged(nameof(ActiveChannels));
                SyncChannelVisibility();
                UpdateAxisVisibility();

                OxyPlot.Axes.Axis axisToClear = channelId switch
                {
                    "temperature" => _tempAxis,
                    "conductivity" => _condAxis,
                    "salinity" => _saltAxis,
                    "density" => _densityAxis,
                    "soundvelocity" => _svAxis,
                    _ => null
                };
                if (axisToClear != null)
                {
                    axisToClear.IsAxisVisible = false;
                    PlotModel?.InvalidatePlot(false);
                }
            }
        }

        private void ExecuteResetChannels(object parameter)
        {
            // Restores the service's default channel set, then re-derives visibility, series
            // styling and axes in the same order as adding or removing a channel.
            _channelSettings.ResetToDefault();
            OnPropertyChanged(nameof(ActiveChannels));
            SyncChannelVisibility();
            UpdateAxisVisibility();
            PlotModel?.InvalidatePlot(false);
        }

        private void ExecuteSwitchDisplayView(object parameter)
        {
            // The string must parse as a PlotDisplayView name, with case-sensitive matching;
            // anything else is ignored. Enum.TryParse also accepts numeric strings, which map by
            // underlying value.
            if (parameter is string viewName && Enum.TryParse<PlotDisplayView>(viewName, out var view))
            {
                CurrentDisplayView = view;
            }
        }
        #endregion

        #region 平滑工具

        /// <summary>
        /// 自适应指数平滑:
        ///   · 平稳段 → 平滑系数趋近 SmoothAlphaSlow,曲线被充分平滑;
        ///   · 真实阶跃 → 偏离度剧增,系数快速趋近 SmoothAlphaFast,跟随而不遮盖;
        ///   · 偏离度按该序列历史偏离度归一化,不受具体数值尺度影响。
        /// </summary>
        private double Smooth(string key, double value)
        {
            // The first value for a key is stored as the mean with deviation 0 and returned
            // unchanged. Each later value moves the stored deviation 5% toward its current
            // deviation. The ratio dev/(3×dev0) then maps through 1 − e^(−ratio) to an alpha
            // between 0.08 and 0.7. Example: mean 10 with stored deviation 0.1 and value 10.1
            // gives ratio 0.33, alpha ≈ 0.26 and a result near 10.03. Value 12 instead gives
            // deviation 0.195, ratio ≈ 3.42, alpha ≈ 0.68 and a result near 11.36.
            if (!_smoothState.TryGetValue(key, out var st))
            {
                _smoothState[key] = (value, 0);
                return value;
            }
            double dev = Math.Abs(value - st.Mean);
            // While the stored deviation is still 0, the current deviation is taken whole. The
            // second sample therefore gets ratio 1/3 and alpha ≈ 0.26 whatever its size. A second
            // sample equal to the first gives ratio 0 and alpha 0.08, and the 1e-12 floor keeps
            // that division finite.
            double dev0 = st.Dev <= 0 ? dev : st.Dev + 0.05 * (dev - st.Dev);
            // 归一化偏离度：越大说明越可能是真实阶跃
            double ratio = dev / Math.Max(3.0 * dev0, 1e-12);
            double alpha = SmoothAlphaSlow + (SmoothAlphaFast - SmoothAlphaSlow) * (1.0 - Math.Exp(-ratio));
            double mean = st.Mean + alpha * (value - st.Mean);
            _smoothState[key] = (mean, dev0);
            return mean;
        }
        #endregion

        #region 属性

        public OxyPlot.PlotModel PlotModel { get => _plotModel; set => SetProperty(ref _plotModel, value); }

        /// <summary>
        /// Changing this rebuilds nothing; the new cap applies as samples arrive. Series are
        /// trimmed on the next real-time append, and the history by one entry per sample.
        /// </summary>
        public double DisplaySize { get => _displaySize; set => SetProperty(ref _displaySize, value); }

        /// <summary>
        /// Writes the same field as IsTemperatureVisible and raises the change under that name,
        /// then restyles series without refreshing axes. The other Show* properties below follow
        /// the same pattern.
        /// </summary>
        public bool ShowTemperature
        {
            get => _isTemperatureVisible;
            set { if (SetProperty(ref _isTemperatureVisible, value, nameof(IsTemperatureVisible))) UpdateSeriesVisibility(); }
        }

        public bool ShowConductivity
        {
            get => _isConductivityVisible;
            set { if (SetProperty(ref _isConductivityVisible, value, nameof(IsConductivityVisible))) UpdateSeriesVisibility(); }
        }

        public bool ShowSalinity
        {
            get => _isSalinityVisible;
            set { if (SetProperty(ref _isSalinityVisible, value, nameof(IsSalinityVisible))) UpdateSeriesVisibility(); }
        }

        public bool ShowDensity
        {
            get => _isDensityVisible;
            set { if (SetProperty(ref _isDensityVisible, value, nameof(IsDensityVisible))) UpdateSeriesVisibility(); }
        }

        public bool ShowSoundVelocity
        {
            get => _isSoundVelocityVisible;
            set { if (SetProperty(ref _isSoundVelocityVisible, value, nameof(IsSoundVelocityVisible))) UpdateSeriesVisibility(); }
        }

        /// <summary>是否实时模式（限制图表数据点数量）</summary>
        public bool IsRealTimeMode { get => _isRealTimeMode; set => SetProperty(ref _isRealTimeMode, value); }

        /// <summary>
        /// 当前图表显示模式：编辑此属性会触发整个图表的重建（InitializePlotModel+CreateSeries）
        /// </summary>
        public PlotDisplayMode DisplayMode
        {
            get => _displayMode;
            set
            {
                // Only a real change rebuilds; assigning the current mode does nothing.
                if (SetProperty(ref _displayMode, value))
                {
                    RebuildPlot();
                }
            }
        }

        public bool IsFullscreen { get => _isFullscreen; set => SetProperty(ref _isFullscreen, value); }

        public bool IsPlotFullscreen { get => _isPlotFullscreen; set => SetProperty(ref _isPlotFullscreen, value); }

        public bool IsChannelEditorOpen { get => _isChannelEditorOpen; set => SetProperty(ref _isChannelEditorOpen, value); }

        /// <summary>
        /// Both collections belong to the shared settings service. The properties pass them
        /// through, so this class raises their change notifications itself after altering the
        /// service.
        /// </summary>
        public ObservableCollection<ChannelDef> ActiveChannels => _channelSettings.ActiveChannels;

        public ObservableCollection<ChannelDef> AvailableChannels => _channelSettings.AllAvailableChannels;

        /// <summary>
        /// 设备类型变更时调用，按新设备能力同步通道可见性。
        /// </summary>
        public void SetDeviceKind(int kind)
        {
            // Repeating the current kind is ignored. A new kind re-derives visibility, which can
            // fall back to the data table when the current chart tab becomes unavailable.
            if (_deviceKind == kind) return;
            _deviceKind = kind;
            SyncChannelVisibility();
        }

        /// <summary>当前显示温度（设备卡片区实值读数）</summary>
        public double CurrentTemperature { get => _currentTemperature; set => SetProperty(ref _currentTemperature, value); }

        /// <summary>当前显示电导率</summary>
        public double CurrentConductivity { get => _currentConductivity; set => SetProperty(ref _currentConductivity, value); }

        /// <summary>当前显示盐度</summary>
        public double CurrentSalinity { get => _currentSalinity; set => SetProperty(ref _currentSalinity, value); }

        /// <summary>当前显示密度</summary>
        public double CurrentDensity { get => _currentDensity; set => SetProperty(ref _currentDensity, value); }

        /// <summary>当前显示声速</summary>
        public double CurrentSoundVelocity { get => _currentSoundVelocity; set => SetProperty(ref _currentSoundVelocity, value); }

        /// <summary>当前显示压力（深度近似）</summary>
        public double CurrentPressure { get => _currentPressure; set => SetProperty(ref _currentPressure, value); }

        /// <summary>设备是否带测量该参数通道（决定图表与开关是否可见）</summary>
        public bool IsTemperatureVisible { get => _isTemperatureVisible; set => SetProperty(ref _isTemperatureVisible, value); }
        /// <summary>
        /// These setters only store and notify. SyncChannelVisibility sets all of them first and
        /// then restyles series once.
        /// </summary>
        public bool IsConductivityVisible { get => _isConductivityVisible; set => SetProperty(ref _isConductivityVisible, value); }
        public bool IsSalinityVisible { get => _isSalinityVisible; set => SetProperty(ref _isSalinityVisible, value); }
        public bool IsDensityVisible { get => _isDensityVisible; set => SetProperty(ref _isDensityVisible, value); }
        public bool IsSoundVelocityVisible { get => _isSoundVelocityVisible; set => SetProperty(ref _isSoundVelocityVisible, value); }
        public bool IsPressureVisible { get => _isPressureVisible; set => SetProperty(ref _isPressureVisible, value); }
        public bool IsProfileTabVisible { get => _isProfileTabVisible; set => SetProperty(ref _isProfileTabVisible, value); }
        public bool IsTsTabVisible { get => _isTsTabVisible; set => SetProperty(ref _isTsTabVisible, value); }

        /// <summary>
        /// 当前高亮通道 id：预置 id（"temperature"/"salinity"/…）或 #2025
        /// 未知参数 id（"extra:" 加参数名）。改值时同步未知参数通道的高亮状态。
        /// </summary>
        public string HighlightedChannelId
        {
            // Only the extra channel items are refreshed here. Preset series highlighting is
            // applied by UpdateSeriesVisibility, which callers such as SetHighlightedChannel and
            // ClearPlot run after changing this.
            get => _highlightedChannelId;
            set
            {
                if (SetProperty(ref _highlightedChannelId, value))
                {
                    RefreshExtraChannelHighlight();
                }
            }
        }

        /// <summary>#2026 同步每个设备顶层测量通道的高亮状态</summary>
        private void RefreshExtraChannelHighlight()
        {
            // An item counts as highlighted when the id equals "extra:" plus its name, matching
            // the ids ExecuteToggleChannel produces.
            foreach (var ch in ExtraChannels)
                ch.IsHighlighted = _highlightedChannelId == ("extra:" + ch.Name);
        }

        /// <summary>
        /// Created once in the constructor. ToggleChannel takes a channel id or extra sensor name,
        /// AddChannel takes a ChannelDef, RemoveChannel takes a channel id string, and
        /// SwitchDisplayView takes a view name.
        /// </summary>
        public System.Windows.Input.ICommand ToggleChannelCommand { get; }
        public System.Windows.Input.ICommand OpenChannelEditorCommand { get; }
        public System.Windows.Input.ICommand AddChannelCommand { get; }
        public System.Windows.Input.ICommand RemoveChannelCommand { get; }
        public System.Windows.Input.ICommand ResetChannelsCommand { get; }

        public System.Windows.Input.ICommand SwitchDisplayViewCommand { get; }
        public System.Windows.Input.ICommand TogglePlotFullscreenCommand { get; }
        public System.Windows.Input.ICommand ClearPlotCommand { get; }

        public PlotDisplayView CurrentDisplayView
        {
            // Chart views select the matching layout, which rebuilds the model when it differs
            // from the current one. Other views, such as DataTable, change only this value. The
            // T-S case clears the highlight before switching, so the rebuilt model starts
            // unhighlighted.
            get => _currentDisplayView;
            set
            {
                if (SetProperty(ref _currentDisplayView, value))
                {
                    switch (value)
                    {
                        case PlotDisplayView.ProfileChart:
                            DisplayMode = PlotDisplayMode.Profile;
                            break;
                        case PlotDisplayView.TimeSeriesChart:
                            DisplayMode = PlotDisplayMode.TimeSeries;
                            break;
                        case PlotDisplayView.TSDiagram:
                            HighlightedChannelId = null;
                            DisplayMode = PlotDisplayMode.TSDiagram;
                            break;
                    }
                    // 通知外部视图发生变更，用于同步 UI 侧的单选状态
                    OnPropertyChanged(nameof(DisplayViewIndex));
                }
            }
        }

        #endregion

        #region 事件

        /// <summary>CurrentDisplayView 的整数形式（兼容旧绑定）</summary>
        public int DisplayViewIndex
        {
            // Maps through the enum's underlying integer values in both directions.
            get => (int)_currentDisplayView;
            set => CurrentDisplayView = (PlotDisplayView)value;
        }

        /// <summary>
        /// ToggleFullscreen raises ToggleFullscreenRequested, and ClearPlot raises PlotCleared as
        /// its last step. Both are invoked null-conditionally, so having no subscriber is fine.
        /// </summary>
        public event Action ToggleFullscreenRequested;
        public event Action PlotCleared;

        #endregion
    }
}
