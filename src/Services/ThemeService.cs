/*
 * Switches the WPF application between light and dark palettes by recolouring brushes in
 * Application.Current.Resources, and remembers the choice in a text file. ApplySavedTheme reads
 * that file and applies the theme without writing; Toggle flips IsDark, applies, then saves. Apply
 * walks the chosen colour table, touches only keys already present in the resources, and raises
 * ThemeChanged once all of them are updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace TELROTIA.Services
{
    /// <summary>亮色 / 深色主题切换：按键名更新应用程序资源中的画刷颜色</summary>
    public static class ThemeService
    {
        /// <summary>
        /// Set only by Apply, so it reflects the palette last applied.
        /// </summary>
        public static bool IsDark { get; private set; }

        /// <summary>
        /// Raised once per Apply, after every brush is updated, on the calling thread.
        /// </summary>
        public static event Action? ThemeChanged;

        /// <summary>由 RGB 分量构造颜色</summary>
        private static Color C(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

        /// <summary>启动时应用已保存的主题（无保存时亮色）</summary>
        public static void ApplySavedTheme() => Apply(LoadPreference());

        /// <summary>
        /// Apply runs first so IsDark already holds the new value when saved; a failed save is
        /// swallowed, so the theme still changes for the session.
        /// </summary>
        public static void Toggle()
        {
            Apply(!IsDark);
            SavePreference(IsDark);
        }

        /// <summary>已冻结的画刷替换为新对象，未冻结的直接改色；
        /// 非 SolidColorBrush 的资源同样替换为新画刷</summary>
        private static void Apply(bool dark)
        {
            IsDark = dark;
            var map = dark ? Dark : Light;
            // Needs a running WPF Application; Application.Current is null otherwise.
            var res = Application.Current.Resources;
            foreach (var kv in map)
            {
                // Keys absent from the resources are skipped rather than added, so a table may
                // list keys no dictionary defines.
                if (!res.Contains(kv.Key)) continue;
                if (res[kv.Key] is SolidColorBrush b)
                {
                    // Frozen brushes cannot be modified, so they are replaced, which reaches only
                    // DynamicResource references; an unfrozen brush is recoloured in place,
                    // updating every element holding that object, including StaticResource users.
                    if (b.IsFrozen) res[kv.Key] = new SolidColorBrush(kv.Value);
                    else b.Color = kv.Value;
                }
                else
                {
                    // Any other resource type under a table key is replaced by a solid brush.
                    res[kv.Key] = new SolidColorBrush(kv.Value);
                }
            }
            ThemeChanged?.Invoke();
        }

        /// <summary>
        /// theme.txt in a TELROTIA folder under the user's local application data.
        /// </summary>
        private static string PrefPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELROTIA", "theme.txt");

        /// <summary>
        /// True only when the file exists and its trimmed text equals "Dark" ignoring case;
        /// anything else, including a read error, gives the light theme.
        /// </summary>
        private static bool LoadPreference()
        {
            try { return File.Exists(PrefPath) && string.Equals(File.ReadAllText(PrefPath).Trim(), "Dark", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private static void SavePreference(bool dark)
        {
            try
            {
                // Creates the TELROTIA folder on first save; any I/O error is ignored.
                Directory.CreateDirectory(Path.GetDirectoryName(PrefPath)!);
                File.WriteAllText(PrefPath, dark ? "Dark" : "Light");
            }
            catch { }
        }

        /// <summary>
        /// Keyed by object so string keys and SystemColors resource keys share one table; a key
        /// present in only one table keeps its last colour when switching to the other.
        /// </summary>
        private static readonly Dictionary<object, Color> Light = new()
        {
            ["PrimaryBrush"] = C(0x19, 0x76, 0xD2),
            ["PrimaryDarkBrush"] = C(0x15, 0x65, 0xC0),
            ["PrimaryLightBrush"] = C(0xE3, 0xF2, 0xFD),
            ["AccentBrush"] = C(0x19, 0x76, 0xD2),
            ["BackgroundBrush"] = C(0xF4, 0xF6, 0xF8),
            ["SurfaceBrush"] = C(0xFF, 0xFF, 0xFF),
            ["PanelBackgroundBrush"] = C(0xFF, 0xFF, 0xFF),
            ["BorderBrush"] = C(0xDE, 0xE2, 0xE6),
            ["CardBorderBrush"] = C(0xDE, 0xE2, 0xE6),
            ["SeparatorBrush"] = C(0xEA, 0xED, 0xF0),
            ["InputBackgroundBrush"] = C(0xFF, 0xFF, 0xFF),
            ["AlternatingRowBrush"] = C(0xF8, 0xF9, 0xFA),
            ["PlotBackgroundBrush"] = C(0xFF, 0xFF, 0xFF),
            ["TextPrimaryBrush"] = C(0x21, 0x21, 0x21),
            ["TextSecondaryBrush"] = C(0x61, 0x61, 0x61),
            ["TextMutedBrush"] = C(0x9E, 0x9E, 0x9E),
            ["SuccessBrush"] = C(0x2E, 0x7D, 0x32),
            ["WarningBrush"] = C(0xF5, 0x7C, 0x00),
            ["DangerBrush"] = C(0xC6, 0x28, 0x28),
            ["InfoBrush"] = C(0x19, 0x76, 0xD2),
            ["ButtonFaceBrush"] = C(0xFF, 0xFF, 0xFF),
            ["ButtonBorderBrush"] = C(0xDE, 0xE2, 0xE6),
            ["ButtonHoverBrush"] = C(0xE3, 0xF2, 0xFD),
            ["ButtonPressedBrush"] = C(0xBB, 0xDE, 0xFB),
            ["ButtonDisabledBrush"] = C(0xF5, 0xF5, 0xF5),
            ["ButtonDisabledBorderBrush"] = C(0xE0, 0xE0, 0xE0),
            ["TextDisabledBrush"] = C(0xBD, 0xBD, 0xBD),
            ["TabBackgroundBrush"] = C(0xEA, 0xED, 0xF0),
            ["TabBorderBrush"] = C(0xDE, 0xE2, 0xE6),
            ["TabSelectedBrush"] = C(0xFF, 0xFF, 0xFF),
            ["TabHoverBrush"] = C(0xF0, 0xF4, 0xF8),
            ["StatusBarBorderBrush"] = C(0xDE, 0xE2, 0xE6),
            ["WarningBackgroundBrush"] = C(0xFF, 0xF3, 0xCD),
            ["WarningBorderBrush"] = C(0xFF, 0xE0, 0x8A),
            ["WarningTextBrush"] = C(0x85, 0x64, 0x04),
            ["SuccessBackgroundBrush"] = C(0xE8, 0xF5, 0xE9),
            // 系统画刷键
            [SystemColors.WindowBrushKey] = C(0xFF, 0xFF, 0xFF),
            [SystemColors.WindowTextBrushKey] = C(0x21, 0x21, 0x21),
            [SystemColors.ControlBrushKey] = C(0xF4, 0xF6, 0xF8),
            [SystemColors.ControlTextBrushKey] = C(0x21, 0x21, 0x21),
            [SystemColors.MenuBrushKey] = C(0xFF, 0xFF, 0xFF),
            [SystemColors.MenuTextBrushKey] = C(0x21, 0x21, 0x21),
            [SystemColors.MenuHighlightBrushKey] = C(0x19, 0x76, 0xD2),
            [SystemColors.HighlightBrushKey] = C(0x19, 0x76, 0xD2),
            [SystemColors.HighlightTextBrushKey] = C(0xFF, 0xFF, 0xFF),
            [SystemColors.GrayTextBrushKey] = C(0x9E, 0x9E, 0x9E),
            [SystemColors.ControlLightBrushKey] = C(0xEA, 0xED, 0xF0),
            [SystemColors.ControlDarkBrushKey] = C(0xDE, 0xE2, 0xE6),
            [SystemColors.ScrollBarBrushKey] = C(0xC8, 0xCD, 0xD2),
            [SystemColors.InfoBrushKey] = C(0xFF, 0xFF, 0xE1),
            [SystemColors.InfoTextBrushKey] = C(0x21, 0x21, 0x21),
            [SystemColors.InactiveSelectionHighlightBrushKey] = C(0xE8, 0xEA, 0xED)
        };

        /// <summary>
        /// Must hold the same keys as Light for a toggle to recolour every brush both ways.
        /// </summary>
        private static readonly Dictionary<object, Color> Dark = new()
        {
            ["PrimaryBrush"] = C(0x42, 0xA5, 0xF5),
            ["PrimaryDarkBrush"] = C(0x1E, 0x88, 0xE5),
            ["PrimaryLightBrush"] = C(0x1A, 0x3A, 0x5C),
            ["AccentBrush"] = C(0x42, 0xA5, 0xF5),
            ["BackgroundBrush"] = C(0x17, 0x20, 0x2C),
            ["SurfaceBrush"] = C(0x23, 0x2F, 0x3F),
            ["PanelBackgroundBrush"] = C(0x23, 0x2F, 0x3F),
            ["BorderBrush"] = C(0x37, 0x47, 0x5A),
            ["CardBorderBrush"] = C(0x37, 0x47, 0x5A),
            ["SeparatorBrush"] = C(0x2E, 0x3D, 0x50),
            ["InputBackgroundBrush"] = C(0x1E, 0x2A, 0x3A),
            ["AlternatingRowBrush"] = C(0x1E, 0x2A, 0x3A),
            ["PlotBackgroundBrush"] = C(0x1E, 0x2A, 0x3A),
            ["TextPrimaryBrush"] = C(0xEC, 0xEF, 0xF1),
            ["TextSecondaryBrush"] = C(0x90, 0xA4, 0xAE),
            ["TextMutedBrush"] = C(0x78, 0x90, 0x9C),
            ["SuccessBrush"] = C(0x66, 0xBB, 0x6A),
            ["WarningBrush"] = C(0xFF, 0xA7, 0x26),
            ["DangerBrush"] = C(0xEF, 0x53, 0x50),
            ["InfoBrush"] = C(0x42, 0xA5, 0xF5),
            ["ButtonFaceBrush"] = C(0x2E, 0x3D, 0x50),
            ["ButtonBorderBrush"] = C(0x37, 0x47, 0x5A),
            ["ButtonHoverBrush"] = C(0x1A, 0x3A, 0x5C),
            ["ButtonPressedBrush"] = C(0x15, 0x30, 0x4D),
            ["ButtonDisabledBrush"] = C(0x26, 0x33, 0x44),
            ["ButtonDisabledBorderBrush"] = C(0x33, 0x42, 0x55),
            ["TextDisabledBrush"] = C(0x54, 0x6E, 0x7A),
            ["TabBackgroundBrush"] = C(0x1E, 0x2A, 0x3A),
            ["TabBorderBrush"] = C(0x37, 0x47, 0x5A),
            ["TabSelectedBrush"] = C(0x23, 0x2F, 0x3F),
            ["TabHoverBrush"] = C(0x2A, 0x3A, 0x4E),
            ["StatusBarBorderBrush"] = C(0x37, 0x47, 0x5A),
            ["WarningBackgroundBrush"] = C(0x4A, 0x3F, 0x16),
            ["WarningBorderBrush"] = C(0x8A, 0x73, 0x2E),
            ["WarningTextBrush"] = C(0xF0, 0xD9, 0x8A),
            ["SuccessBackgroundBrush"] = C(0x1C, 0x38, 0x23),
            // 系统画刷键
            [SystemColors.WindowBrushKey] = C(0x23, 0x2F, 0x3F),
            [SystemColors.WindowTextBrushKey] = C(0xEC, 0xEF, 0xF1),
            [SystemColors.ControlBrushKey] = C(0x23, 0x2F, 0x3F),
            [SystemColors.ControlTextBrushKey] = C(0xEC, 0xEF, 0xF1),
            [SystemColors.MenuBrushKey] = C(0x2E, 0x3D, 0x50),
            [SystemColors.MenuTextBrushKey] = C(0xEC, 0xEF, 0xF1),
            [SystemColors.MenuHighlightBrushKey] = C(0x1A, 0x3A, 0x5C),
            [SystemColors.HighlightBrushKey] = C(0x42, 0xA5, 0xF5),
            [SystemColors.HighlightTextBrushKey] = C(0xFF, 0xFF, 0xFF),
            [SystemColors.GrayTextBrushKey] = C(0x78, 0x90, 0x9C),
            [SystemColors.ControlLightBrushKey] = C(0x37, 0x47, 0x5A),
            [SystemColors.ControlDarkBrushKey] = C(0x4A, 0x5E, 0x75),
            [SystemColors.ScrollBarBrushKey] = C(0x37, 0x47, 0x5A),
            [SystemColors.InfoBrushKey] = C(0x2E, 0x3D, 0x50),
            [SystemColors.InfoTextBrushKey] = C(0xEC, 0xEF, 0xF1),
            [SystemColors.InactiveSelectionHighlightBrushKey] = C(0x2A, 0x3A, 0x4E)
        };
    }
}
