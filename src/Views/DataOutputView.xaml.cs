/*
 * Keeps the grid of live records in step with its DataOutputViewModel and with the current
 * language. When the DataContext changes, it moves its subscriptions from the old view model to
 * the new one and drops the old extra-channel columns. It then builds one column per extra channel
 * name, each bound by position into a record's ExtraValues. An extra column is visible only while
 * ChannelSettingsService lists the matching "extra:" channel as active. Fixed headers are
 * rewritten from resource keys on load and after each language change, and new records scroll the
 * grid to the end when AutoScroll is on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Services;
using TELROTIA.ViewModels;

namespace TELROTIA.Views;

/// <summary>实时数据输出展示页。列头随语言刷新,额外通道列按激活通道显示。</summary>
public partial class DataOutputView : UserControl
{
    /// <summary>
    /// Keyed by channel name with ordinal comparison, so a name never gets a second column and
    /// visibility can be set per name.
    /// </summary>
    private readonly Dictionary<string, DataGridTextColumn> _extraColumnMap = new(StringComparer.Ordinal);

    /// <summary>
    /// Keys map to the grid's leading columns by position, so reordering those columns in XAML
    /// would mislabel their headers.
    /// </summary>
    private static readonly string[] HeaderResourceKeys =
    {
        "ColIndex", "ColTime", "ColConductivity", "ColTemperature",
        "ColPressure", "ColSalinity", "ColSoundVelocity", "ColDensity"
    };

    public DataOutputView()
    {
        InitializeComponent();
        DataContextChanged += DataOutputView_DataContextChanged;
        // The language subscription follows Loaded and Unloaded, so the static event only refers
        // to this view while it is loaded. Headers are refreshed on each load because the language
        // may have changed while the view was unloaded.
        Loaded += (_, _) =>
        {
            Loc.LanguageChanged += OnLanguageChanged;
            ApplyExtraColumnVisibility();
            RefreshHeaders();
        };
        Unloaded += (_, _) =>
        {
            Loc.LanguageChanged -= OnLanguageChanged;
        };
    }

    private void OnExtraColumnVisibilityChanged()
    {
        ApplyExtraColumnVisibility();
    }

    private void ApplyExtraColumnVisibility()
    {
        // 额外通道列仅在对应 "extra:<名称>" 通道激活时可见
        var active = ChannelSettingsService.Instance.ActiveChannels
            .Select(c => c.Id).ToHashSet();
        foreach (var (name, column) in _extraColumnMap)
            column.Visibility = active.Contains("extra:" + name)
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnLanguageChanged()
    {
        Dispatcher.BeginInvoke(RefreshHeaders, System.Windows.Threading.DispatcherPriority.Background);
    }

    // 按位重写固定列的 Header
    private void RefreshHeaders()
    {
        // Min stops at whichever runs out first, so a grid with fewer columns than keys is never
        // indexed past its end.
        int count = Math.Min(HeaderResourceKeys.Length, OutputGrid.Columns.Count);
        for (int i = 0; i < count; i++)
            OutputGrid.Columns[i].Header = Loc.T(HeaderResourceKeys[i]);
    }

    private void DataOutputView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is DataOutputViewModel old)
        {
            old.Records.CollectionChanged -= OnRecordsChanged;
            old.ExtraColumns.CollectionChanged -= OnExtraColumnsChanged;
            old.ExtraColumnVisibilityChanged -= OnExtraColumnVisibilityChanged;
            // Its extra columns go too, so the new view model's channels get their own columns.
            OnExtraColumnsChanged(old.ExtraColumns, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
        // Channels already in the list get columns that use their list position as the ExtraValues
        // index.
        if (e.NewValue is DataOutputViewModel vm)
        {
            vm.Records.CollectionChanged += OnRecordsChanged;

            vm.ExtraColumns.CollectionChanged += OnExtraColumnsChanged;

            vm.ExtraColumnVisibilityChanged += OnExtraColumnVisibilityChanged;

            // 已存在的额外通道补充列
            for (int i = 0; i < vm.ExtraColumns.Count; i++)
                AddExtraColumn(vm.ExtraColumns[i], i);
            ApplyExtraColumnVisibility();
        }
    }

    private void OnExtraColumnsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
        {
            if (e.NewItems is null) return;
            // Each added name binds to its own list position: two names added at index 3 bind to
            // ExtraValues[3] and ExtraValues[4]. Actions other than Add and Reset leave the
            // columns unchanged.
            int startIndex = e.NewStartingIndex;
            foreach (var item in e.NewItems)
            {
                if (item is string name)
                    AddExtraColumn(name, startIndex);
                startIndex++;
            }
        }
        else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            // Clear: 移除所有额外通道列（从后往前移除避免索引偏移）
            for (int i = OutputGrid.Columns.Count - 1; i >= 0; i--)
            {
                // Extra columns are recognised by a binding path that starts with "ExtraValues[",
                // so the fixed columns survive a reset.
                if (OutputGrid.Columns[i] is DataGridTextColumn dtc && dtc.Binding is Binding b && b.Path?.Path?.StartsWith("ExtraValues[") == true)
                    OutputGrid.Columns.RemoveAt(i);
            }
            _extraColumnMap.Clear();
        }
    }

    private void AddExtraColumn(string name, int index)
    {
        // A name that is already mapped keeps its first column and that column's binding index.
        if (_extraColumnMap.ContainsKey(name)) return;

        var column = new DataGridTextColumn
        {
            Header = ExtraSensorUnits.DisplayName(name),
            Binding = new Binding($"ExtraValues[{index}]"),
            Width = 100,
            ElementStyle = (Style)Resources["CellCenterStyle"],
        };
        _extraColumnMap[name] = column;
        OutputGrid.Columns.Add(column);
        ApplyExtraColumnVisibility();
    }

    private void OnRecordsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (DataContext is not DataOutputViewModel vm || !vm.AutoScroll) return;
        // Scrolling is queued at Background priority so it runs after the current collection
        // update has been handled.
        Dispatcher.BeginInvoke(() =>
        {
            if (OutputGrid.Items.Count > 0)
                GetScrollViewer(OutputGrid)?.ScrollToEnd();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Returns the first ScrollViewer found in a depth-first search, checking each child before
    /// descending into it, or null when none exists.
    /// </summary>
    private static ScrollViewer? GetScrollViewer(DependencyObject depObj)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
        {
            var child = VisualTreeHelper.GetChild(depObj, i);
            if (child is ScrollViewer sv) return sv;
            var result = GetScrollViewer(child);
            if (result is not null) return result;
        }
        return null;
    }
}
