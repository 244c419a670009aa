using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace TELROTIA.Helpers
{
    /// <summary>
    /// Localized texts: one flat key -> text table per language, embedded from
    /// Resources/Strings/&lt;code&gt;.json. A key the current table lacks is returned as it is.
    /// </summary>
    public static class Loc
    {
        private static Dictionary<string, string> _table = Load("zh-CN");

        /// <summary>The current language code: "zh-CN" (default), "en-US" or "ru-RU".</summary>
        public static string Current { get; private set; } = "zh-CN";

        public static bool IsChinese => Current.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        public static bool IsRussian => Current.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
        /// <summary>Any language other than Chinese.</summary>
        public static bool IsWestern => !IsChinese;

        /// <summary>Raised after the table of a new language is in place.</summary>
        public static event Action? LanguageChanged;

        /// <summary>The current table, for copying into application resources.</summary>
        public static IReadOnlyDictionary<string, string> Strings => _table;

        public static void SetLanguage(string code)
        {
            _table = Load(code);
            Current = code;
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// The text of key in the current language, formatted with args through string.Format.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            if (!_table.TryGetValue(key, out var text))
                text = key;
            if (args == null || args.Length == 0)
                return text;
            try
            {
                return string.Format(CultureInfo.CurrentCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        private static Dictionary<string, string> Load(string code)
        {
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"TELROTIA.Resources.Strings.{code}.json");
            if (stream == null)
                return new Dictionary<string, string>();
            using var reader = new StreamReader(stream);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd())
                   ?? new Dictionary<string, string>();
        }
    }
}
