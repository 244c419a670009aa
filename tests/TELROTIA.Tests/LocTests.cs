/*
 * These tests check the Loc string tables. Switching language changes T results, raises
 * LanguageChanged once and relabels bound channel labels. T fills in format arguments. The zh-CN,
 * en-US and ru-RU tables have identical keys and identical placeholders per key. Every test that
 * switches language sets zh-CN back in finally, because the first test reads its starting labels
 * as Chinese. The "Loc" collection stops these tests from running alongside other
 * language-changing tests.
 */
using System.Text.RegularExpressions;
using TELROTIA.Helpers;
using TELROTIA.Services;
using Xunit;

namespace TELROTIA.Tests
{
    [Collection("Loc")]
    public class LocTests
    {
        [Fact]
        public void SwitchingLanguageChangesTextAndRaisesLanguageChanged()
        {
            int raised = 0;
            void OnChanged() => raised++;
            // The label is read before switching languages, so it is the Chinese text; the test
            // expects zh-CN to be active at the start.
            var conductivity = ChannelSettingsService.Instance.AllAvailableChannels.First(c => c.Id == "conductivity");
            string chineseLabel = conductivity.Label;
            Loc.LanguageChanged += OnChanged;
            try
            {
                string chinese = Loc.T("StatusReady");
                Loc.SetLanguage("en-US");
                Assert.Equal(1, raised);
                Assert.Equal("en-US", Loc.Current);
                Assert.NotEqual(chinese, Loc.T("StatusReady"));
                // T returning its own key would mean en-US lacks the entry.
                Assert.NotEqual("StatusReady", Loc.T("StatusReady"));
                Assert.Equal(Loc.T("ColConductivity"), conductivity.Label);
                Assert.NotEqual(chineseLabel, conductivity.Label);
            }
            finally
            {
                Loc.LanguageChanged -= OnChanged;
                Loc.SetLanguage("zh-CN");
            }
            // Switching back to zh-CN must restore the label, so the label follows every switch,
            // not only the first.
            Assert.Equal(chineseLabel, conductivity.Label);
        }

        [Fact]
        public void MessageWithArgumentsIsFormatted()
        {
            string text = Loc.T("Svc_MsgConnected", "COM7", 115200);
            Assert.Contains("COM7", text);
            Assert.Contains("115200", text);
            // No brace left means every placeholder was replaced by an argument.
            Assert.DoesNotContain("{", text);
        }

        [Fact]
        public void TablesHaveSameKeysAndPlaceholders()
        {
            var tables = new Dictionary<string, IReadOnlyDictionary<string, string>>();
            try
            {
                foreach (var code in new[] { "zh-CN", "en-US", "ru-RU" })
                {
                    Loc.SetLanguage(code);
                    tables[code] = Loc.Strings;
                }
            }
            finally
            {
                Loc.SetLanguage("zh-CN");
            }

            var chinese = tables["zh-CN"];
            Assert.NotEmpty(chinese);
            foreach (var (code, table) in tables)
            {
                // Keys are compared as sorted lists, so a key missing or extra in any table fails
                // the test.
                Assert.Equal(chinese.Keys.OrderBy(k => k, StringComparer.Ordinal), table.Keys.OrderBy(k => k, StringComparer.Ordinal));
                foreach (var (key, text) in chinese)
                    Assert.True(Placeholders(text).SetEquals(Placeholders(table[key])), $"{code}: {key}");
            }
        }

        private static HashSet<string> Placeholders(string text)
            => Regex.Matches(text, @"\{\d+(?:[,:][^}]*)?\}").Select(m => m.Value).ToHashSet();
    }
}
