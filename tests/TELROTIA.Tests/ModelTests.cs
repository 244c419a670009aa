/*
 * Checks model helpers: which readings each device kind code reports, how RtcInfo turns digit
 * strings into a DateTime, and how SamplingConfig keeps its work-time strings and nullable dates
 * in step and raises change notifications for both.
 */
using TELROTIA.Models;
using Xunit;

namespace TELROTIA.Tests
{
    public class ModelTests
    {
        [Theory]
        [InlineData(DeviceKindCodes.CTD, true, true, false, false, false)]
        [InlineData(DeviceKindCodes.CTDO, true, true, true, true, true)]
        [InlineData(DeviceKindCodes.CDOM_V1, false, true, false, false, false)]
        [InlineData((DeviceKindCodes)171, true, true, true, true, true)]
        public void CapabilitiesFollowTheKind(DeviceKindCodes kind, bool temperature, bool pressure,
            bool conductivity, bool salinity, bool extra)
        {
            // The capability helpers take the int code, so the enum value is cast before each
            // call.
            int code = (int)kind;
            Assert.Equal(temperature, DeviceTypeCapabilities.HasTemperature(code));
            Assert.Equal(pressure, DeviceTypeCapabilities.HasPressure(code));
            Assert.Equal(conductivity, DeviceTypeCapabilities.HasConductivity(code));
            Assert.Equal(salinity, DeviceTypeCapabilities.HasSalinity(code));
            Assert.Equal(extra, DeviceTypeCapabilities.SupportsExtraSensors(code));
        }

        [Fact]
        public void RtcStringParsesAndImpossibleDatesFallBack()
        {
            // Fourteen digits are read as year, month, day, hour, minute and second. A string that
            // is too short, or one whose month is 13, gives DateTime.MinValue rather than an
            // exception.
            Assert.Equal(new DateTime(2026, 12, 15, 8, 30, 5), RtcInfo.FromString("20261215083005").ToDateTime());
            Assert.Equal(DateTime.MinValue, RtcInfo.FromString("2026121508").ToDateTime());
            Assert.Equal(DateTime.MinValue, RtcInfo.FromString("20261345083005").ToDateTime());
        }

        [Fact]
        public void WorkTimeDatesParseWithDayFallbackAndWriteFourteenDigits()
        {
            // The stop string has only ten digits and its hour field is 99, so WorkStopDate keeps
            // just the day part, at midnight.
            var config = new SamplingConfig { WorkStartTime = "20261215083005", WorkStopTime = "2026121699" };
            Assert.Equal(new DateTime(2026, 12, 15, 8, 30, 5), config.WorkStartDate);
            Assert.Equal(new DateTime(2026, 12, 16), config.WorkStopDate);

            // Setting a date rewrites its string, and setting a string re-reads its date. Each
            // change raises the string's name before the date's name. Setting WorkStopDate to null
            // adds no entry and leaves WorkStopTime as it was.
            var changed = new List<string?>();
            config.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            config.WorkStopDate = new DateTime(2027, 1, 2, 3, 4, 5);
            config.WorkStopDate = null;
            // Four digits are too few to parse, so WorkStartDate becomes null.
            config.WorkStartTime = "2026";

            Assert.Equal("20270102030405", config.WorkStopTime);
            Assert.Null(config.WorkStartDate);
            Assert.Equal(new[] { "WorkStopTime", "WorkStopDate", "WorkStartTime", "WorkStartDate" }, changed);
        }
    }
}
