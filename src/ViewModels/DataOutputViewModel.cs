/*
 * Keeps a numbered, size-capped table of formatted CTD readings for the data output grid and
 * decides which fixed columns it shows. AddDataPoint extends the dynamic sensor column list from
 * each reading, turns every value into display text and drops the oldest rows once the cap is
 * passed. Column visibility is recomputed from the shared active-channel list and the device kind
 * whenever either changes, and ExtraColumnVisibilityChanged is then raised. SetSource sets the
 * title, live flag, auto-scroll and row cap together for the chosen data source.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Services;

namespace TELROTIA.ViewModels;

/// <summary>
/// One grid row whose values are already display strings; ExtraValues lines up by position with
/// ExtraColumns as they stood when the row was added, so older rows may hold fewer entries.
/// </summary>
public class DataOutputRecord
{
    public int Index { get; set; }
    public string Time { get; set; } = string.Empty;
    public string Conductivity { get; set; } = string.Empty;
    public string Temperature { get; set; } = string.Empty;
    public string Pressure { get; set; } = string.Empty;
    public string Salinity { get; set; } = string.Empty;
    public string SoundVelocity { get; set; } = string.Empty;
    public string Density { get; set; } = string.Empty;
    /// <summary>按当前动态传感器列顺序对齐的额外传感器读数。</summary>
    public List<string> ExtraValues { get; set; } = new();
}

/// <summary>
/// 实时数据输出视图模型 - 管理实时数据记录列表和显示控制。
/// </summary>
public class DataOutputViewModel : ObservableObject
{
    /// <summary>
    /// Running row number: only Clear resets it, and trimming does not, so after 600 adds with a
    /// cap of 500 the first visible row shows Index 101.
    /// </summary>
    private int _recordCounter;
    /// <summary>
    /// Starts at the 500-row cap; SetSource raises it to int.MaxValue for external data so no rows
    /// are trimmed.
    /// </summary>
    private int _maxRecords = DefaultMaxRecords;
    private const int DefaultMaxRecords = 500;
    private bool _autoScroll = true;
    private bool _isLiveMode = true;
    private DataSourceKind _sourceKind;
    private readonly ChannelSettingsService _channelSettings = ChannelSettingsService.Instance;
    // 设备型别，决定数据输出表哪些列显示
    private int _deviceKind;

    public ObservableCollection<DataOutputRecord> Records { get; } = new();
    public ObservableCollection<string> ExtraColumns { get; } = new();

    /// <summary>外部数据栏固定列（压力=主深度）。</summary>
    private bool _isPressureVisible = true;
    private bool _isTemperatureVisible = true;
    private bool _isConductivityVisible = true;
    private bool _isSalinityVisible = true;
    private bool _isDensityVisible = true;
    private bool _isSoundVelocityVisible = true;

    public ICommand ClearCommand { get; }
    public ICommand ToggleAutoScrollCommand { get; }

    public DataOutputViewModel()
    {
        ClearCommand = new RelayCommand(_ => Clear());
        ToggleAutoScrollCommand = new RelayCommand(_ => AutoScroll = !AutoScroll);

        // 监听通道变化以更新列显示
        _channelSettings.ActiveChannels.CollectionChanged += (s, e) => SyncColumnVisibility();
        // First sync runs with the device kind still at its default of 0, until SetDeviceKind
        // supplies the real one.
        SyncColumnVisibility();

        // 切换语言时刷新「SourceTitle」：C#/自定义绑定不随语言变更自动翻，
        // 须显式通知才会用新语言重算标题（表格抬头刷新就靠这一条）
        Loc.LanguageChanged += () => OnPropertyChanged("SourceTitle");
    }

    /// <summary>
    /// 设置设备型别并刷新固定数据栏列显示（温盐列仅对有温盐的设备型号显示）。
    /// </summary>
    public void SetDeviceKind(int kind)
    {
        // Skips the resync, and its event, when the kind is unchanged.
        if (_deviceKind == kind) return;
        _deviceKind = kind;
        SyncColumnVisibility();
    }

    /// <summary>成组列显隐变更（动态传感器表头须跟随刷新）。</summary>
    public event Action? ExtraColumnVisibilityChanged;

    public bool IsPressureVisible
    {
        get => _isPressureVisible;
        set => SetProperty(ref _isPressureVisible, value);
    }
    public bool IsTemperatureVisible
    {
        get => _isTemperatureVisible;
        set => SetProperty(ref _isTemperatureVisible, value);
    }
    public bool IsConductivityVisible
    {
        get => _isConductivityVisible;
        set => SetProperty(ref _isConductivityVisible, value);
    }
    public bool IsSalinityVisible
    {
        get => _isSalinityVisible;
        set => SetProperty(ref _isSalinityVisible, value);
    }
    public bool IsDensityVisible
    {
        get => _isDensityVisible;
        set => SetProperty(ref _isDensityVisible, value);
    }
    public bool IsSoundVelocityVisible
    {
        get => _isSoundVelocityVisible;
        set => SetProperty(ref _isSoundVelocityVisible, value);
    }

    /// <summary>
    /// A fixed column shows only when its channel id is active and the device can measure it;
    /// density and sound velocity instead follow the combined temperature-and-salinity capability,
    /// so an active "density" channel stays hidden on a device without it. The event fires on every
    /// call, even when no flag changed.
    /// </summary>
    private void SyncColumnVisibility()
    {
        var active = _channelSettings.ActiveChannels.Select(c => c.Id).ToHashSet();
        // 各列同时取决于激活通道与设备基础能力；密度/声速随温盐能力显示
        bool ts = DeviceTypeCapabilities.HasTempAndSalinity(_deviceKind);
        IsPressureVisible = active.Contains("pressure") && DeviceTypeCapabilities.HasPressure(_deviceKind);     // 输出压力
        IsTemperatureVisible = active.Contains("temperature") && DeviceTypeCapabilities.HasTemperature(_deviceKind);
        IsConductivityVisible = active.Contains("conductivity") && DeviceTypeCapabilities.HasConductivity(_deviceKind);
        IsSalinityVisible = active.Contains("salinity") && DeviceTypeCapabilities.HasSalinity(_deviceKind);
        IsDensityVisible = active.Contains("density") && ts;
        IsSoundVelocityVisible = active.Contains("soundvelocity") && ts;
        ExtraColumnVisibilityChanged?.Invoke();
    }

    public bool AutoScroll
    {
        get => _autoScroll;
        set => SetProperty(ref _autoScroll, value);
    }

    public int MaxRecords
    {
        get => _maxRecords;
        set => SetProperty(ref _maxRecords, value);
    }

    public bool IsLiveMode
    {
        get => _isLiveMode;
        private set => SetProperty(ref _isLiveMode, value);
    }

    /// <summary>数据区标题：随数据来源（实时/模拟/外部）本地化，切换语言时由 Loc.LanguageChanged 通知刷新</summary>
    public string SourceTitle => _sourceKind switch
    {
        DataSourceKind.External => Loc.T("Plot_SourceExternal"),
        DataSourceKind.Simulation => Loc.T("Plot_SourceSimulation"),
        _ => Loc.T("RealTimeDataOutput"),
    };

    /// <summary>设置当前数据来源，同步标题文本与记录上限</summary>
    public void SetSource(DataSourceKind kind)
    {
        _sourceKind = kind;
        OnPropertyChanged(nameof(SourceTitle));
        IsLiveMode = kind == DataSourceKind.Live;
        // 外部数据是历史记录查看：默认手动滚动（关闭自动滚动），用户仍可自行打开
        AutoScroll = kind != DataSourceKind.External;
        // Lowering the cap here does not trim existing rows; the trim happens on the next
        // AddDataPoint.
        MaxRecords = kind == DataSourceKind.External ? int.MaxValue : DefaultMaxRecords;
    }

    /// <summary>添加一条数据记录（需在 UI 线程调用）。</summary>
    public void AddDataPoint(CTDDataPoint data)
    {
        // 同步动态传感器列（按 SDAT 传感器顺序）
        foreach (var key in data.ExtraSensors.Keys)
        {
            // New sensor keys are appended in the order first seen and stay until
            // ClearExtraColumns, so columns never reorder between rows.
            if (!ExtraColumns.Contains(key))
                ExtraColumns.Add(key);
        }

        _recordCounter++;
        // The Pressure column is filled from Depth; numbers use four decimals in the current
        // culture, e.g. 12.3 becomes "12.3000".
        var record = new DataOutputRecord
        {
            Index = _recordCounter,
            Time = data.Timestamp.ToString("yyyy/MM/dd HH:mm:ss.fff"),
            Pressure = data.Depth.ToString("F4"),
            Temperature = data.Temperature.ToString("F4"),
            Conductivity = data.Conductivity.ToString("F4"),
            Salinity = data.Salinity.ToString("F4"),
            Density = data.Density.ToString("F4"),
            SoundVelocity = data.SoundVelocity.ToString("F4"),
        };
        // A sensor missing from this reading gets an empty string, keeping each value at its
        // column's position.
        foreach (var key in ExtraColumns)
            record.ExtraValues.Add(data.ExtraSensors.TryGetValue(key, out var value)
                ? ExtraSensorUnits.FormatValue(key, value)
                : string.Empty);
        Records.Add(record);

        // Removes from the front one row at a time until the count is back at the cap.
        while (Records.Count > _maxRecords)
            Records.RemoveAt(0);
    }

    /// <summary>
    /// Restarts numbering at 1 for the next row, but keeps the dynamic columns; Cleared is raised
    /// after the rows are gone.
    /// </summary>
    public void Clear()
    {
        Records.Clear();
        _recordCounter = 0;
        Cleared?.Invoke();
    }

    public event Action? Cleared;

    /// <summary>清除所有动态传感器列。</summary>
    public void ClearExtraColumns()
    {
        // Avoids raising a collection reset when there are no columns.
        if (ExtraColumns.Count == 0) return;
        ExtraColumns.Clear();
    }
}

/// <summary>
/// 本地化文本绑定代理。
/// </summary>
public class LocalizedText : ObservableObject
{
    private string _text = string.Empty;
    public string Text { get => _text; set => SetProperty(ref _text, value); }
    /// <summary>
    /// Returns Text, so anything that displays this object through ToString shows the current
    /// string.
    /// </summary>
    public override string ToString() => Text;
}
