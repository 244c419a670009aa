/*
 * Code-behind for a configuration page that filters what numeric text boxes accept and hides a
 * debug area behind a click sequence and a password. Typing and pasting are checked separately:
 * typed text is checked one input at a time, while pasted text is checked as a whole and cancelled
 * if it fails. Five header clicks, each within three seconds of the last, open a modal password
 * dialog built in code. On success the page turns on the main view model's debug flag and copies
 * the active device kind and ID into its own view model's debug fields.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELROTIA.Helpers;
using TELROTIA.ViewModels;

namespace TELROTIA.Views
{
    /// <summary>
    /// 设备配置页。
    /// </summary>
    public partial class DeviceConfigView : UserControl
    {
        // 配置页标题"设备配置"点击 5 次弹密码框（仅当调试区未打开时）
        private DateTime _lastConfigHeaderClick = DateTime.MinValue;
        /// <summary>
        /// Counts header clicks in the current run. It resets when a gap exceeds three seconds and
        /// after every fifth click.
        /// </summary>
        private int _configHeaderClickCount;

        public DeviceConfigView()
        {
            InitializeComponent();
        }

        // ===== 数值输入约束 =====
        private void IntOnlyBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects the input if any character is not a digit; an empty composition passes.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void IntOnlyBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string? t = e.DataObject.GetData(DataFormats.Text) as string;
                if (t != null && t.Length > 0 && t.All(char.IsDigit)) return;
            }
            // Cancelled when the clipboard holds no text, the text is empty, or any character is
            // not a digit.
            e.CancelCommand();
        }

        private void FloatOnlyBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // 仅允许数字和 .
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '.');
        }

        private void FloatOnlyBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string? t = e.DataObject.GetData(DataFormats.Text) as string;
                // Only the pasted string is checked, not the box's current text: 12.5 passes,
                // while 1.2.3 and 1,5 are cancelled.
                if (t != null && t.Length > 0
                    && t.All(c => char.IsDigit(c) || c == '.')
                    && t.Count(c => c == '.') <= 1)
                {
                    return;
                }
            }
            e.CancelCommand();
        }

        // ===== 配置页标题点击 5 次弹密码框，验证通过后展开"设备类型 + 设备 ID"调试区 =====
        private void ConfigHeader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var now = DateTime.Now;
            if ((now - _lastConfigHeaderClick).TotalSeconds > 3) _configHeaderClickCount = 0;
            _lastConfigHeaderClick = now;
            if (++_configHeaderClickCount < 5) return;
            // The counter resets before the checks below, so a failed or refused attempt needs
            // five fresh clicks.
            _configHeaderClickCount = 0;

            if (Window.GetWindow(this)?.DataContext is not MainViewModel owner) return;
            if (owner.PropertiesVM.ShowDeviceDebugInfo) return;
            if (!PromptAndVerifyPassword()) return;
            owner.PropertiesVM.ShowDeviceDebugInfo = true;

            // 把当前激活设备回灌到调试区
            if (DataContext is DeviceConfigViewModel dcVM)
            {
                dcVM.DebugDeviceKindIndex = DeviceConfigViewModel.FindKindIndex(owner.PropertiesVM.DeviceKind);
                dcVM.DebugDeviceIdInput   = owner.PropertiesVM.DeviceID ?? string.Empty;
            }
        }

        // ===== 密码框 =====
        // 调用方（配置页标题 5 击）已经确认调试区当前是隐藏的，
        // 这里直接弹一次密码框，验证通过后返回 true
        private bool PromptAndVerifyPassword()
        {
            // 使用纯 WPF 内联对话框。
            // 字符输入用 PasswordBox（掩码显示），按 OK 默认按钮触发，Cancel 取消。
            var win = new Window
            {
                Title = "TELROTIA",
                Width = 320,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = Loc.T("Dev_EnterAfterSalesPassword"),
                Margin = new Thickness(0, 0, 0, 8)
            });
            var pwBox = new PasswordBox { Height = 26 };
            panel.Children.Add(pwBox);

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var okBtn = new Button { Content = Loc.T("Ok"), Width = 72, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancelBtn = new Button { Content = Loc.T("Cancel"), Width = 72, IsCancel = true };
            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);
            panel.Children.Add(btnPanel);
            win.Content = panel;

            // Setting DialogResult to true closes the modal window and makes ShowDialog return
            // true; Escape or Cancel returns false.
            okBtn.Click += (_, __) => { win.DialogResult = true; };

            win.Loaded += (_, __) => pwBox.Focus();
            var owner = Window.GetWindow(this);
            // CenterOwner only takes effect when an owner is set.
            if (owner != null) win.Owner = owner;

            bool ok = win.ShowDialog() == true;
            if (!ok) return false;
            // Closing by Cancel returns false without a message; only a confirmed wrong entry
            // shows one.
            if (pwBox.Password != "<AFTER_SALES_PASSWORD>")
            {
                LocalizedMessageBox.Show(Loc.T("Dev_AfterSalesPasswordWrong"));
                return false;
            }
            return true;
        }
    }
}
