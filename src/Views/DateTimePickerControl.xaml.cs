/*
 * Keeps one DateTime dependency property in step with a formatted text box, a popup calendar, and
 * hour, minute and second boxes that take typing and the mouse wheel. Outside changes arrive
 * through OnSelectedDateTimeChanged into SyncAllFromValue, which rewrites every part. UI edits go
 * through ApplyValue, which writes the property and the three time boxes. The shared _updating
 * flag makes the echo of each write return at once instead of looping. OpenPopup and ClosePopup
 * attach and detach handlers on the hosting window, so an outside click or the window losing
 * activation closes the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TELROTIA.Views
{
    /// <summary>
    /// 复合时间选择器：文本框显示 + 弹出日历 + 时/分/秒输入框（支持滚轮）。
    ///
    /// 暴露 SelectedDateTime 依赖属性；
    /// 值变化时由本控件负责同步文本框、日历与时/分/秒 UI。
    /// </summary>
    public partial class DateTimePickerControl : UserControl
    {
        /// <summary>
        /// The default is DateTime.Now, taken once when the type is initialised rather than per
        /// instance. The property binds two-way by default, so edits made in the control flow back
        /// to a bound source.
        /// </summary>
        public static readonly DependencyProperty SelectedDateTimeProperty =
            DependencyProperty.Register(nameof(SelectedDateTime), typeof(DateTime), typeof(DateTimePickerControl),
                new FrameworkPropertyMetadata(
                    DateTime.Now,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedDateTimeChanged));

        public DateTime SelectedDateTime
        {
            get => (DateTime)GetValue(SelectedDateTimeProperty);
            set => SetValue(SelectedDateTimeProperty, value);
        }

        /// <summary>
        /// Set while either sync method writes. ApplyValue's write re-enters through
        /// OnSelectedDateTimeChanged, and SyncAllFromValue's calendar write raises
        /// Calendar_SelectedDatesChanged; both return on this flag.
        /// </summary>
        private bool _updating;

        /// <summary>The window whose handlers OpenPopup attached; at Unloaded the control can no longer find it.</summary>
        private Window? _popupWindow;

        public DateTimePickerControl()
        {
            InitializeComponent();

            Loaded += (s, e) => SyncAllFromValue();
            // popup 随控件卸载需一起关掉，避免出现在下层窗口中
            Unloaded += (s, e) => ClosePopup();
        }

        private static void OnSelectedDateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (DateTimePickerControl)d;
            ctrl.SyncAllFromValue();
        }

        private void SyncAllFromValue()
        {
            if (_updating) return;
            _updating = true;
            try
            {
                var dt = SelectedDateTime;
                PART_Display.Text = dt.ToString("yyyy-MM-dd HH:mm:ss");
                PART_Hour.Text = dt.Hour.ToString("D2");
                PART_Minute.Text = dt.Minute.ToString("D2");
                PART_Second.Text = dt.Second.ToString("D2");
                // Writing only when the date differs avoids raising SelectedDatesChanged when
                // nothing changed. DisplayDate is set every time so the calendar shows the month
                // that holds the value.
                if (PART_Calendar.SelectedDate != dt.Date)
                {
                    PART_Calendar.SelectedDate = dt.Date;
                }
                PART_Calendar.DisplayDate = dt.Date;
            }
            finally { _updating = false; }
        }

        private void ApplyValue(DateTime v)
        {
            if (_updating) return;
            _updating = true;
            try
            {
                // The calendar is left alone here: callers either came from the calendar itself or
                // changed only the time of day.
                SelectedDateTime = v;
                PART_Display.Text = v.ToString("yyyy-MM-dd HH:mm:ss");
                PART_Hour.Text = v.Hour.ToString("D2");
                PART_Minute.Text = v.Minute.ToString("D2");
                PART_Second.Text = v.Second.ToString("D2");
            }
            finally { _updating = false; }
        }

        // ===== popup 开关 =====
        private void OpenPopup()
        {
            if (PART_Popup.IsOpen) return;
            SyncAllFromValue();
            PART_Popup.IsOpen = true;
            var win = _popupWindow = Window.GetWindow(this);
            if (win != null)
            {
                win.PreviewMouseLeftButtonDown += Window_PreviewMouseDown;
                win.Deactivated += Window_Deactivated;
            }
        }

        private void ClosePopup()
        {
            if (!PART_Popup.IsOpen) return;
            PART_Popup.IsOpen = false;
            var win = _popupWindow;
            _popupWindow = null;
            if (win != null)
            {
                win.PreviewMouseLeftButtonDown -= Window_PreviewMouseDown;
                win.Deactivated -= Window_Deactivated;
            }
        }

        private void Window_Deactivated(object sender, EventArgs e) => ClosePopup();

        // “点外关闭”：忽略控件本身及 popup 内部的点击
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var hit = e.OriginalSource as DependencyObject;
            // A preview handler on the window sees clicks before any child does. Clicks on this
            // control itself are ignored here, which leaves opening and toggling to the control's
            // own handlers.
            if (IsInside(hit, this)) return;
            if (PART_Popup.Child != null && IsInside(hit, PART_Popup.Child)) return;
            ClosePopup();
        }

        private static bool IsInside(DependencyObject? node, DependencyObject root)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, root)) return true;
                node = VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
            }
            return false;
        }

        // ===== 事件 =====
        private void Display_Click(object sender, MouseButtonEventArgs e)
        {
            OpenPopup();
            e.Handled = true;
        }

        private void Toggle_Click(object sender, RoutedEventArgs e)
        {
            if (PART_Popup.IsOpen) ClosePopup();
            else OpenPopup();
        }

        private void Calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updating) return;
            if (PART_Calendar.SelectedDate is DateTime d)
            {
                var cur = SelectedDateTime;
                // Keeps the time of day: picking another day while the value reads 14:30:00 gives
                // that day at 14:30:00.
                ApplyValue(d.Date + cur.TimeOfDay);
            }
        }

        private void Hour_Wheel(object sender, MouseWheelEventArgs e)
        {
            WheelStep(e, part: 0);
        }

        private void Minute_Wheel(object sender, MouseWheelEventArgs e)
        {
            WheelStep(e, part: 1);
        }

        private void Second_Wheel(object sender, MouseWheelEventArgs e)
        {
            WheelStep(e, part: 2);
        }

        private void WheelStep(MouseWheelEventArgs e, int part)
        {
            var cur = SelectedDateTime;
            // Only the sign of Delta counts, so each wheel event moves one unit however far the
            // wheel turned.
            int step = e.Delta > 0 ? 1 : -1;
            int h = cur.Hour, m = cur.Minute, s = cur.Second;
            switch (part)
            {
                case 0: h = Wrap(h + step, 24); break;
                case 1: m = Wrap(m + step, 60); break;
                case 2: s = Wrap(s + step, 60); break;
            }
            // Wrapping never carries: minute 59 plus one gives minute 0 with the hour kept, and
            // hour 23 plus one stays on the same day. Milliseconds are dropped.
            ApplyValue(new DateTime(cur.Year, cur.Month, cur.Day, h, m, s));
            e.Handled = true;
        }

        private static int Wrap(int value, int max)
        {
            // Handles only one step past either end: -1 becomes max - 1 and max becomes 0, which
            // is all WheelStep can produce.
            if (value < 0) return max - 1;
            if (value >= max) return 0;
            return value;
        }

        private void TimeBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_updating) return;
            var cur = SelectedDateTime;
            // Each box is read on its own. A box that does not parse keeps the current field, so
            // clearing the minute box leaves the minute as it was.
            int h = Clamp(PART_Hour.Text, cur.Hour, 23);
            int m = Clamp(PART_Minute.Text, cur.Minute, 59);
            int s = Clamp(PART_Second.Text, cur.Second, 59);
            ApplyValue(new DateTime(cur.Year, cur.Month, cur.Day, h, m, s));
        }

        private static int Clamp(string text, int fallback, int max)
        {
            if (!int.TryParse(text, out int v)) return fallback;
            // Out-of-range numbers are pinned, not rejected: 75 in the minute box gives 59, and -3
            // gives 0.
            if (v < 0) return 0;
            if (v > max) return max;
            return v;
        }
    }
}
