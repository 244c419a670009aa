/*
 * Tests the single shared ChannelSettingsService and three view models. The channel tests check
 * the six presets, adding a channel twice, and dynamic channels joining and leaving both
 * collections, while a reset keeps the same collection objects. The DataOutputViewModel tests
 * cover the 500-row cap, external data lifting it, extra sensor columns, and column visibility
 * from the device kind and the active channels. The PropertiesViewModel test covers the
 * placeholder shown for the device clock.
 */
using TELROTIA.Models;
using TELROTIA.Protocols;
using TELROTIA.Services;
using TELROTIA.ViewModels;
using Xunit;

namespace TELROTIA.Tests
{
    /// <summary>
    /// ChannelSettingsService is one instance for the whole program, so everything that changes it
    /// runs in this collection, and each test leaves it at its defaults.
    /// </summary>
    [CollectionDefinition("Channels", DisableParallelization = true)]
    public class ChannelsCollection
    {
    }

    [Collection("Channels")]
    public class ChannelSettingsServiceTests : IDisposable
    {
        /// <summary>
        /// The preset ids in their expected default order.
        /// </summary>
        private static readonly string[] Presets =
            { "conductivity", "temperature", "pressure", "salinity", "soundvelocity", "density" };

        private readonly ChannelSettingsService _channels = ChannelSettingsService.Instance;

        public void Dispose()
        {
            // Removing the dynamic channel before the reset is needed, since a reset keeps dynamic
            // channels active.
            _channels.RemoveDynamicChannel("extra:CDOM");
            _channels.ResetToDefault();
        }

        private string[] ActiveIds() => _channels.ActiveChannels.Select(c => c.Id).ToArray();

        [Fact]
        public void PresetsAreAllActiveAndAChannelIsAddedOnce()
        {
            Assert.Equal(Presets, ActiveIds());
            Assert.All(_channels.ActiveChannels, c => Assert.NotEmpty(c.Unit));

            // Index 1 is temperature in the preset order. Removing it and then adding the same
            // instance twice must leave exactly one entry.
            var temperature = _channels.ActiveChannels[1];
            _channels.RemoveChannel("temperature");
            _channels.AddChannel(temperature);
            _channels.AddChannel(temperature);

            Assert.Single(ActiveIds(), "temperature");
        }

        [Fact]
        public void DynamicChannelsEnterAndLeaveBothCollectionsAndResetKeepsTheInstances()
        {
            // References taken before any change; ResetToDefault must refill these same
            // collections rather than replace them.
            var active = _channels.ActiveChannels;
            var available = _channels.AllAvailableChannels;

            _channels.AddDynamicChannel(new ChannelDef { Id = "extra:CDOM", Label = "CDOM", Order = 101 });
            _channels.RemoveChannel("salinity");
            Assert.Contains("extra:CDOM", ActiveIds());
            Assert.Contains(available, c => c.Id == "extra:CDOM");

            _channels.ResetToDefault();
            Assert.Same(active, _channels.ActiveChannels);
            Assert.Same(available, _channels.AllAvailableChannels);
            // The reset restores salinity and keeps the dynamic channel, which now follows the
            // presets.
            Assert.Equal(Presets.Append("extra:CDOM"), ActiveIds());

            _channels.RemoveDynamicChannel("extra:CDOM");
            Assert.DoesNotContain("extra:CDOM", ActiveIds());
            Assert.DoesNotContain(available, c => c.Id == "extra:CDOM");
        }
    }

    [Collection("Channels")]
    public class DataOutputViewModelTests
    {
        private static CTDDataPoint Point(double t, params (string Name, double Value)[] extra) => new()
        {
            Temperature = t,
            ExtraSensors = extra.ToDictionary(e => e.Name, e => e.Value)
        };

        [Fact]
        public void RowsAreCappedUntilExternalDataLiftsTheCap()
        {
            var vm = new DataOutputViewModel();
            // With 510 points and a cap of 500, the oldest ten are dropped, so the first kept
            // record has Index 11 and indexes count from 1.
            for (int i = 0; i < 510; i++) vm.AddDataPoint(Point(i));

            Assert.Equal(500, vm.Records.Count);
            Assert.Equal(11, vm.Records[0].Index);

            // Once the source is External the cap no longer applies, so ten more rows make 510,
            // and both auto-scroll and live mode turn off.
            vm.SetSource(DataSourceKind.External);
            for (int i = 0; i < 10; i++) vm.AddDataPoint(Point(i));
            Assert.Equal(510, vm.Records.Count);
            Assert.False(vm.AutoScroll);
            Assert.False(vm.IsLiveMode);
        }

        [Fact]
        public void ExtraColumnsFollowFirstAppearanceWithEmptyCellsForMissingValues()
        {
            var vm = new DataOutputViewModel();
            // Extra columns follow first appearance. The second point has no pH, so its first
            // extra cell is empty while its CDOM cell is filled.
            vm.AddDataPoint(Point(1, ("pH", 8.1)));
            vm.AddDataPoint(Point(2, ("CDOM", 3.5)));

            Assert.Equal(new[] { "pH", "CDOM" }, vm.ExtraColumns);
            Assert.Equal(string.Empty, vm.Records[1].ExtraValues[0]);
            Assert.NotEmpty(vm.Records[1].ExtraValues[1]);
        }

        [Fact]
        public void ColumnsFollowTheDeviceKindAndTheActiveChannels()
        {
            var vm = new DataOutputViewModel();
            vm.SetDeviceKind((int)DeviceKindCodes.CT);
            Assert.True(vm.IsTemperatureVisible);
            Assert.False(vm.IsSalinityVisible);
            Assert.False(vm.IsDensityVisible);

            // For CTDO salinity shows, but density hides once its channel is removed, so
            // visibility depends on both the kind and the active channels. The finally restores
            // the shared defaults.
            vm.SetDeviceKind((int)DeviceKindCodes.CTDO);
            ChannelSettingsService.Instance.RemoveChannel("density");
            try
            {
                Assert.True(vm.IsSalinityVisible);
                Assert.False(vm.IsDensityVisible);
            }
            finally
            {
                ChannelSettingsService.Instance.ResetToDefault();
            }
        }
    }

    public class PropertiesViewModelTests
    {
        [Theory]
        [InlineData("20261215083005", "2026-12-15 08:30:05")]
        [InlineData("20261345083005", "--:--:--")]
        [InlineData("19991215083005", "--:--:--")]
        public void DeviceClockShowsThePlaceholderForAnImpossibleDate(string rtc, string shown)
        {
            // A SerialService is built only because the constructor needs one; the test reads just
            // RtcTimeString.
            var vm = new PropertiesViewModel(new SerialService(new BinaryFrameParser(), new JsonProtocolHandler()))
            {
                RtcInfo = RtcInfo.FromString(rtc)
            };
            Assert.Equal(shown, vm.RtcTimeString);
        }
    }
}
