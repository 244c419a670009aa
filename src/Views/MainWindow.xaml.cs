/*
 * Code-behind for the main shell window. It maximizes on load and keeps the title bar's dark mode
 * in step with ThemeService. It also keeps the theme button text, the language combo and the left
 * column width in step with Loc. It moves one shared PlotViewControl between the "datascroll" tab
 * host and a fullscreen overlay when PlotVM asks, and it lets the user reorder tabs by dragging
 * them with the left button. Two flags stop programmatic selection changes from being handled as
 * user actions.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using TELROTIA.Helpers;
using TELROTIA.Services;
using TELROTIA.ViewModels;

namespace TELROTIA.Views;

public partial class MainWindow : Window
{
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;

    private GridLength _savedLeftWidth;
    /// <summary>
    /// The tab under the pointer at left-button press; null means no drag is pending.
    /// </summary>
    private TabItem? _draggedTab;
    private Point _dragStartPoint;
    /// <summary>
    /// True while a tab is removed and re-inserted, so the SelectionChanged events that move raises
    /// are ignored.
    /// </summary>
    private bool _isReordering;
    /// <summary>
    /// True while SyncLanguageCombo sets the selection, so LanguageCombo_SelectionChanged does not
    /// treat it as a user choice.
    /// </summary>
    private bool _syncingLanguageCombo;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
        KeyDown += MainWindow_KeyDown;
        ThemeService.ThemeChanged += ApplyTitleBarTheme;
    }

    private void ApplyTitleBarTheme()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        var value = ThemeService.IsDark ? 1 : 0;
        // A nonzero HRESULT for attribute 20 triggers a retry with attribute 19, which older
        // Windows 10 builds use for the same setting.
        if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref value, sizeof(int));
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Maximized;
        ApplyTitleBarTheme();
        UpdateThemeToggleText();
        SyncLanguageCombo();
        Loc.LanguageChanged += OnLanguageChanged;
        // The static language event is detached on close, so Loc stops calling into a closed
        // window.
        Closed += (_, _) => Loc.LanguageChanged -= OnLanguageChanged;

        if (DataContext is MainViewModel vm)
        {
            // Dispatcher.Invoke runs these handlers on the UI thread, whichever thread raises the
            // view model events.
            vm.PlotVM.ToggleFullscreenRequested += () =>
                Dispatcher.Invoke(() => ToggleFullscreen(vm));
            vm.TabNavigationRequested += tabId =>
                Dispatcher.Invoke(() => SelectTabById(tabId));
        }
    }

    private void OnLanguageChanged()
    {
        UpdateThemeToggleText();
        SyncLanguageCombo();
        // Chinese gets 100, Russian 130 and every other language 120. Chinese is checked first.
        var leftW = Loc.IsChinese ? 100 : Loc.IsRussian ? 130 : 120;
        LeftColumn.Width = new GridLength(leftW);
    }

    private void ThemeToggleBtn_Click(object sender, RoutedEventArgs e)
    {
        ThemeService.Toggle();
        // ThemeChanged only restyles the title bar, so the button text is refreshed here directly.
        UpdateThemeToggleText();
    }

    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLanguageCombo)
            return;

        // Items without a string Tag, or a Tag equal to Loc.Current, are ignored, so reselecting
        // the active language does nothing.
        if (LanguageCombo.SelectedItem is not ComboBoxItem item
            || item.Tag is not string code
            || code == Loc.Current)
        {
            return;
        }

        Loc.SetLanguage(code);
    }

    private void UpdateThemeToggleText()
    {
        ThemeToggleBtn.Content = ThemeService.IsDark ? Loc.T("SwitchToLight") : Loc.T("SwitchToDark");
    }

    private void ManualBtn_Click(object sender, RoutedEventArgs e)
    {
        // Western languages use the English manual and the others the Chinese-named one. Under
        // Russian, the translated manual replaces it only if that file exists in Manual under the
        // application's base directory.
        var fileName = Loc.IsWestern ? "TELROTIA_UserManual.pdf" : "TELROTIA_使用手册.pdf";
        // 优先排查已翻译的俄语手册（如果文件存在）
        if (Loc.IsRussian)
        {
            var ruPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Manual", "TELROTIA_UserManual_ru-RU.pdf");
            if (System.IO.File.Exists(ruPath))
                fileName = "TELROTIA_UserManual_ru-RU.pdf";
        }
        var pdf = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Manual", fileName);
        // A missing file shows an information box. Any failure to start the shell's default PDF
        // handler shows a warning with the exception message.
        try
        {
            if (!System.IO.File.Exists(pdf))
            {
                LocalizedMessageBox.Show(Loc.T("Shell_ManualMissing"), Loc.T("Shell_ManualTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Process.Start(new ProcessStartInfo(pdf) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(Loc.T("Shell_ManualOpenError", ex.Message), Loc.T("Shell_ManualTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>将顶部语言下拉框同步到当前 Loc.Current。</summary>
    private void SyncLanguageCombo()
    {
        // The flag is reset in finally, so an exception cannot leave the combo ignoring user
        // choices. If no Tag matches, the previous selection stays.
        _syncingLanguageCombo = true;
        try
        {
            foreach (var raw in LanguageCombo.Items)
            {
                if (raw is not ComboBoxItem item)
                    continue;
                if (item.Tag is string tag && tag == Loc.Current)
                {
                    LanguageCombo.SelectedItem = item;
                    break;
                }
            }
        }
        finally
        {
            _syncingLanguageCombo = false;
        }
    }

    /// <summary>按 Tag 选中指定 Tab（如 "backup"），用于跨模块跳跃导航。</summary>
    private void SelectTabById(string tabId)
    {
        // IDs are matched against string Tags, and an unknown ID leaves the selection unchanged.
        var target = MainTabControl.Items.OfType<TabItem>()
            .FirstOrDefault(t => t.Tag as string == tabId);
        if (target is not null)
            MainTabControl.SelectedItem = target;
    }

    private void MainWindow_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is MainViewModel vm && vm.PlotVM.IsFullscreen)
            {
                vm.PlotVM.ToggleFullscreen();
                e.Handled = true;
            }
        }
    }

    private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside tabs, so only events raised by
        // MainTabControl itself are handled.
        if (e.Source != MainTabControl)
            return;
        // Removing and re-inserting a tab changes the selection briefly. Those changes must not
        // move the plot or activate pages.
        if (_isReordering)
            return;

        HostPlotViewInSelectedTab();

        // 切换到「数据备份」Tab 时通知该页面已激活
        if (MainTabControl.SelectedItem is TabItem selected && selected.Tag as string == "backup")
        {
            if (DataContext is MainViewModel vm)
                vm.BackupVM.OnPageActivated();
        }
    }

    private static TabItem? FindAncestorTabItem(DependencyObject? d)
    {
        // Walks up the visual tree to the nearest TabItem and returns null when no TabItem is an
        // ancestor.
        while (d is not null && d is not TabItem)
            d = VisualTreeHelper.GetParent(d);
        return d as TabItem;
    }

    /// <summary>按住鼠标左键拖拽 TabItem 调整顺序（纯代码实现）。</summary>
    private void MainTabControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _draggedTab = FindAncestorTabItem(e.OriginalSource as DependencyObject);
        _dragStartPoint = e.GetPosition(MainTabControl);
    }

    private void MainTabControl_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedTab is null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var pos = e.GetPosition(MainTabControl);
        // A 4-pixel dead zone on each axis keeps plain clicks from reordering. A move of 3,3 does
        // nothing, while 5 pixels in X goes on.
        if (Math.Abs(pos.X - _dragStartPoint.X) < 4 && Math.Abs(pos.Y - _dragStartPoint.Y) < 4)
            return;

        // Each move over another tab moves the dragged tab to that tab's index at once. With tabs
        // A B C D, dragging A onto C gives oldIdx 0 and newIdx 2, and the order becomes B C A D.
        var hit = MainTabControl.InputHitTest(pos) as DependencyObject;
        var target = FindAncestorTabItem(hit);
        if (target is null || target == _draggedTab)
            return;

        var oldIdx = MainTabControl.Items.IndexOf(_draggedTab);
        var newIdx = MainTabControl.Items.IndexOf(target);
        if (oldIdx < 0 || newIdx < 0)
            return;

        _isReordering = true;
        try
        {
            // Removing the selected tab changes the selection, so its state is captured first and
            // the tab is reselected after insertion.
            var wasSelected = _draggedTab.IsSelected;
            var moved = _draggedTab;
            MainTabControl.Items.RemoveAt(oldIdx);
            MainTabControl.Items.Insert(newIdx, moved);
            if (wasSelected)
                MainTabControl.SelectedItem = moved;
        }
        finally
        {
            _isReordering = false;
        }
    }

    private void MainTabControl_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var released = _draggedTab;
        _draggedTab = null;

        // 拖拽结束后，若当前仍停在「数据查询」Tab，保证表视图
        if (released?.IsSelected == true && released.Tag as string == "datascroll")
        {
            if (DataContext is MainViewModel vm && vm.PlotVM.CurrentDisplayView != PlotDisplayView.DataTable)
                vm.PlotVM.CurrentDisplayView = PlotDisplayView.DataTable;
        }
    }

    private void MainTabControl_MouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving with the button up cancels a pending drag. Leaving while it is pressed keeps the
        // drag, so it resumes when the pointer returns.
        if (e.LeftButton != MouseButtonState.Pressed)
            _draggedTab = null;
    }

    private void HostPlotViewInSelectedTab()
    {
        if (DataContext is not MainViewModel vm)
            return;

        // 全屏时不强制将 PlotView 挪回 Tab
        if (vm.PlotVM.IsFullscreen)
            return;

        if (MainTabControl.SelectedItem is not TabItem tab
            || tab.Tag as string != "datascroll")
        {
            return;
        }

        // Showing the data tab always resets the display to the data table.
        vm.PlotVM.CurrentDisplayView = PlotDisplayView.DataTable;
        // The control is detached from its current Grid first because a WPF element can have only
        // one parent, and Add would otherwise throw.
        if (PlotViewControl.Parent != DataScrollTabHost)
        {
            (PlotViewControl.Parent as Grid)?.Children.Remove(PlotViewControl);
            DataScrollTabHost.Children.Add(PlotViewControl);
        }
    }

    private void ToggleFullscreen(MainViewModel vm)
    {
        // When PlotVM reports fullscreen, the control moves into the overlay host. Otherwise it
        // goes back to the data tab.
        if (vm.PlotVM.IsFullscreen)
        {
            _savedLeftWidth = LeftColumn.Width;
            (PlotViewControl.Parent as Grid)?.Children.Remove(PlotViewControl);
            FullscreenPlotHost.Children.Add(PlotViewControl);
            FullscreenOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            FullscreenPlotHost.Children.Remove(PlotViewControl);
            FullscreenOverlay.Visibility = Visibility.Collapsed;

            // Selecting the data tab and hosting the plot both switch the view to the data table.
            // The view in use before leaving fullscreen is therefore saved and restored
            // afterwards.
            var previousView = vm.PlotVM.CurrentDisplayView;
            SelectTabById("datascroll");
            HostPlotViewInSelectedTab();
            vm.PlotVM.CurrentDisplayView = previousView;
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(Loc.T("Shell_OpenLinkError", ex.Message), Loc.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The event is marked handled whether or not the link opened.
        e.Handled = true;
    }
}
