/*
 * Drives SerialService end to end against a CtdDevice on its own port. The tests cover connecting
 * and confirming by a GSD reply, and polling for data and device info. They also cover setters
 * read back through GBDR, calibration, CDOM and pH parameters, burst, zone and DW sampling, backup
 * preview with raw streaming, firmware upgrades with and without cancel, detection through
 * DeviceManager, and write timeouts. Each test gets a fresh service, device and temp folder, and
 * Dispose closes the service before the device. Replies arrive as events, so the tests subscribe
 * before sending and wait with a fixed limit.
 */
using System.Text;
using TELROTIA.Models;
using TELROTIA.Protocols;
using TELROTIA.Services;
using TELROTIA.Stubs;
using Xunit;

namespace TELROTIA.Tests
{
    /// <summary>
    /// The serial tests run alone: the device answers on its own clock, and the program's 50 ms wait
    /// before it listens to the bootloader must not be stretched past the device's reboot time by
    /// other tests holding the thread pool.
    /// </summary>
    [CollectionDefinition("Serial", DisableParallelization = true)]
    public class SerialCollection { }

    /// <summary>The device jobs through SerialService, against the stand-in instrument on its own line.</summary>
    [Collection("Serial")]
    public class SerialServiceTests : IDisposable
    {
        /// <summary>
        /// The limit for every awaited event, so a missing reply fails the test instead of hanging
        /// it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly CtdDevice _device = new(storedDays: 2);
        private readonly SerialService _serial = new(new BinaryFrameParser(), new JsonProtocolHandler());
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

        public void Dispose()
        {
            _serial.Dispose();
            _device.Dispose();
            _folder.Delete(true);
        }

        /// <summary>
        /// Connect leaves IsConnected false until ConfirmConnection is called, as the first test
        /// shows. This helper confirms at once, without waiting for a GSDR reply.
        /// </summary>
        private void Connect()
        {
            _device.Start();
            Assert.True(_serial.Connect(new SerialConfig { PortName = _device.PortName }, DeviceType.CTD));
            _serial.ConfirmConnection();
        }

        /// <summary>Subscribes, sends, and returns the first event raised after.</summary>
        private static async Task<T> Reply<T>(Action<EventHandler<T>> subscribe, Func<Task<bool>> send)
        {
            // RunContinuationsAsynchronously keeps the awaiting test off the thread that raised
            // the event. TrySetResult ignores every event after the first, although the handler
            // stays subscribed.
            var got = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((_, e) => got.TrySetResult(e));
            // Subscribing before the send means a fast reply cannot be missed.
            Assert.True(await send());
            return await got.Task.WaitAsync(Timeout);
        }

        private string TempFirmware(string version, int size)
        {
            string path = Path.Combine(_folder.FullName, $"CTD_V{version}.bin");
            // i * 7 wraps at 256 (i = 40 gives 280, stored as 24), so the image is not uniform.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
            return path;
        }

        [Fact]
        public async Task ConnectVerifiedByGsdThenPollingReportsTheDevice()
        {
            _device.Start();
            var states = new List<bool>();
            // The expected list true then false shows that Connect raises nothing,
            // ConfirmConnection raises true and Disconnect raises false.
            _serial.ConnectionStateChanged += (_, c) => states.Add(c);
            Assert.True(_serial.Connect(new SerialConfig { PortName = _device.PortName }, DeviceType.CTD));
            Assert.False(_serial.IsConnected);
            // Only a GSDR JSON frame counts as the verifying reply; the filter drops any other
            // frame type.
            await Reply<JsonFrameEventArgs>(h => _serial.JsonFrameReceived += (s, e) => { if (e.Type == "GSDR") h(s, e); },
                _serial.RequestSensorDataAsync);
            _serial.ConfirmConnection();

            var data = new TaskCompletionSource<CTDDataPoint>(TaskCreationOptions.RunContinuationsAsynchronously);
            var info = new TaskCompletionSource<DeviceInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            _serial.DataReceived += (_, d) => data.TrySetResult(d);
            _serial.DeviceInfoUpdated += (_, d) => info.TrySetResult(d);
            // A 100 ms polling interval must yield both a data point and a device info update
            // before the range checks run.
            _serial.StartPolling(100);
            var point = await data.Task.WaitAsync(Timeout);
            var device = await info.Task.WaitAsync(Timeout);

            Assert.True(_serial.IsConnected);
            Assert.InRange(point.Temperature, 10, 20);
            Assert.InRange(point.Salinity, 25, 45);
            Assert.InRange(point.SoundVelocity, 1450, 1550);
            // Order() sorts the keys, so the check does not depend on the order in which the extra
            // sensors arrive.
            Assert.Equal(new[] { "CDOM", "pH" }, point.ExtraSensors.Keys.Order());
            Assert.Equal(("CTD00001", "V1.2.1", 162), (device.DeviceID, device.FirmwareVersion, device.DeviceTypeCode));
            _serial.Disconnect();
            Assert.False(_serial.IsConnected);
            Assert.Equal(new[] { true, false }, states);
        }

        [Fact]
        public async Task SetCommandsChangeWhatTheNextGbdrReports()
        {
            Connect();
            // The six setters run one after another, and a single GBDR request afterwards must
            // reflect all of them.
            Assert.True(await _serial.SetIDAsync("CTD04711"));
            Assert.True(await _serial.SetKindAsync(161));
            Assert.True(await _serial.SetModbusAddressAsync(7));
            Assert.True(await _serial.SetSampleModeHzAsync(1, 4));
            Assert.True(await _serial.SetWorkTimeAsync("2030010108", "2030010218"));
            Assert.True(await _serial.SetRTCAsync("20300101120000"));
            var info = await Reply<DeviceInfo>(h => _serial.DeviceInfoUpdated += h, _serial.RequestBasicDataAsync);

            Assert.Equal(("CTD04711", 161, 7, 1, 4), (info.DeviceID, info.DeviceTypeCode, info.ModbusAddress, info.SampleMode, info.SampleHz));
            Assert.Equal(("2030010108", "2030010218"), (info.WorkStartTime, info.WorkStopTime));
            // Only the first twelve digits are compared, because the device clock keeps running
            // after it is set and the seconds may differ.
            Assert.StartsWith("203001011200", info.RtcString);
        }

        [Fact]
        public async Task CalibrationCdomAndPhParametersAreWrittenAndReadBack()
        {
            Connect();
            // Negative values, small exponents and zeros check that each coefficient survives the
            // round trip. Assert.Equal on double arrays requires exact equality.
            double[] tp = { 0.12, 1.001, -2.5e-4, 3e-6 }, dp = { -0.3, 0.998, 1e-5, 0 }, cp = { 0.05, 1.02, 0, -7e-7 };
            Assert.True(await _serial.WriteCalibrationAsync("CTD00001", tp, dp, cp));
            var cal = await Reply<CalibrationParams>(h => _serial.CalibrationReceived += h, () => _serial.ReadCalibrationAsync("CTD00001"));
            Assert.Equal(tp, cal.Tp);
            Assert.Equal(dp, cal.Dp);
            Assert.Equal(cp, cal.Cp);

            Assert.True(await _serial.WriteCdomParameterAsync(1.5, -0.25));
            Assert.Equal(new CdomParameter(1.5, -0.25), await Reply<CdomParameter>(h => _serial.CdomParameterReceived += h, _serial.ReadCdomParameterAsync));
            Assert.True(await _serial.WritePhParameterAsync(7.1, -0.0172));
            Assert.Equal(new PhParameter(7.1, -0.0172), await Reply<PhParameter>(h => _serial.PhParameterReceived += h, _serial.ReadPhParameterAsync));
        }

        [Fact]
        public async Task OtherSampleModeAndSurpriseDwAreSetThenQueried()
        {
            Connect();
            // The expected config maps the arguments to burst period 600, duration 60 and rate 8,
            // and the mode becomes 12 in both the config query and GBDR.
            Assert.True(await _serial.SetOtherSampleModeAsync(600, 60, 8));
            var burst = await Reply<OtherSampleModeConfig>(h => _serial.OtherSampleModeConfigReceived += h, _serial.GetOtherSampleModeAsync);
            Assert.Equal((12, 600, 60, 8), (burst.Mode, burst.BurstPeriod, burst.BurstDur, burst.BurstHz));
            Assert.Equal(12, (await Reply<DeviceInfo>(h => _serial.DeviceInfoUpdated += h, _serial.RequestBasicDataAsync)).SampleMode);

            // Zone mode reports 11 but keeps the burst values stored earlier, which appear as the
            // three fields after the mode.
            Assert.True(await _serial.SetZoneSampleModeAsync(0, 10, 8, 10, 50, 4, 50, 200, 2, 1));
            Assert.Equal(new OtherSampleModeConfig(11, 600, 60, 8, 0, 10, 8, 10, 50, 4, 50, 200, 2, 1),
                await Reply<OtherSampleModeConfig>(h => _serial.OtherSampleModeConfigReceived += h, _serial.GetOtherSampleModeAsync));
            Assert.Equal(11, (await Reply<DeviceInfo>(h => _serial.DeviceInfoUpdated += h, _serial.RequestBasicDataAsync)).SampleMode);

            // A plain mode set through SetSampleModeHzAsync brings the reported other-mode back to
            // 0.
            Assert.True(await _serial.SetSampleModeHzAsync(0, 4));
            Assert.Equal(0, (await Reply<OtherSampleModeConfig>(h => _serial.OtherSampleModeConfigReceived += h, _serial.GetOtherSampleModeAsync)).Mode);

            Assert.True(await _serial.SetSurpriseSampleDWAsync(1, 2, 0.5, 16));
            Assert.Equal(new SurpriseSampleDWConfig(1, 2, 0.5, 16),
                await Reply<SurpriseSampleDWConfig>(h => _serial.SurpriseSampleDWConfigReceived += h, _serial.GetSurpriseSampleDWAsync));
        }

        [Fact]
        public async Task BackupPreviewsStreamsRawAndClearStorageEmptiesIt()
        {
            Connect();
            // The preview covers the last seven days up to today, both given as yyyyMMdd.
            string from = DateTime.Today.AddDays(-7).ToString("yyyyMMdd"), to = DateTime.Today.ToString("yyyyMMdd");
            var files = await Reply<List<(string type, long count)>>(h => _serial.BackupPreviewReceived += h,
                () => _serial.GetBackupStartPreAsync(from, to));
            Assert.Equal(2, files.Count);
            // The first entry's name starts with its eight-digit day and ends in .CSV; that day
            // bounds the raw transfer.
            string day = files[0].type[..8];
            Assert.Equal(day + ".CSV", files[0].type);

            var text = new StringBuilder();
            var all = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Text is gathered until its length reaches the count the preview gave for that file,
            // and the length must equal it exactly at the end.
            _serial.RawDataReceived += (_, s) =>
            {
                text.Append(s);
                if (text.Length >= files[0].count) all.TrySetResult();
            };
            // Raw mode is switched on before the start command and off only after the stop command
            // succeeds.
            _serial.StartBackupRawMode();
            Assert.True(await _serial.GetBackupStartAsync(day, day));
            await all.Task.WaitAsync(Timeout);
            Assert.True(await _serial.GetBackupStopAsync());
            _serial.StopBackupRawMode();

            var lines = text.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(files[0].count, text.Length);
            Assert.Equal("Time,Error,Battery(%),C(mS/cm),T(degC),D(dbar),S(PSU),SoundVelocity(m/s),Density(kg/m3)", lines[0]);
            // The header row is not part of the 48 rows counted.
            Assert.Equal(48, lines.Length - 1);
            // {{8}} in the interpolated string becomes {8}. Each row is therefore the day as
            // yyyy/MM/dd, a time, and eight numbers that may be negative or decimal.
            Assert.All(lines.Skip(1), l => Assert.Matches($@"^{day[..4]}/{day[4..6]}/{day[6..]} \d\d:\d\d:\d\d(,-?\d+(\.\d+)?){{8}}$", l));

            Assert.True(await _serial.ClearStorageSpaceAsync());
            // After clearing, the same preview range returns an empty list.
            Assert.Empty(await Reply<List<(string type, long count)>>(h => _serial.BackupPreviewReceived += h,
                () => _serial.GetBackupStartPreAsync(from, to)));
        }

        [Theory]
        [InlineData("1.3.1", "ResetNotice UpdateAccepted BlockSent BlockSent BlockSent TransferComplete")]
        [InlineData("1.2.1", "ResetNotice AlreadyUpToDate")]
        [InlineData("2.0.0", "ResetNotice VersionIncompatible")]
        public async Task FirmwareUpgradeFromFile(string version, string states)
        {
            Connect();
            var seen = new List<FirmwareUpgradeState>();
            var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _serial.FirmwareUpgradeProgress += (_, e) =>
            {
                seen.Add(e.State);
                // Any state other than the three in-progress ones ends the wait, whether the
                // upgrade succeeded or was refused.
                if (e.State is not (FirmwareUpgradeState.ResetNotice or FirmwareUpgradeState.UpdateAccepted or FirmwareUpgradeState.BlockSent))
                    ended.TrySetResult();
            };
            Assert.True(await _serial.StartFirmwareUpgradeAsync(TempFirmware(version, 3 * 512 + 100),
                version.Split('.').Select(byte.Parse).ToArray()));
            await ended.Task.WaitAsync(Timeout);
            Assert.Equal(states, string.Join(" ", seen));

            if (seen[^1] == FirmwareUpgradeState.TransferComplete)
            {
                // After a completed transfer, a heartbeat must report the new version with a V
                // prefix.
                var info = await Reply<DeviceInfo>(h => _serial.DeviceInfoUpdated += h, _serial.SendHeartbeatRequestAsync);
                Assert.Equal("V" + version, info.FirmwareVersion);
            }
        }

        [Fact]
        public async Task CancelMidTransferRestoresPolling()
        {
            Connect();
            _serial.StartPolling(100);
            var seen = new List<FirmwareUpgradeState>();
            var data = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _serial.FirmwareUpgradeProgress += (_, e) =>
            {
                seen.Add(e.State);
                // Cancelling from the handler at the first BlockSent of a 40-block image stops the
                // transfer long before its end.
                if (e.State == FirmwareUpgradeState.BlockSent)
                    _serial.CancelFirmwareUpgrade();
            };
            _serial.DataReceived += (_, _) =>
            {
                // Only data that arrives after a block was sent counts, so this proves polling
                // resumed after the cancel.
                if (seen.Contains(FirmwareUpgradeState.BlockSent)) data.TrySetResult();
            };
            Assert.True(await _serial.StartFirmwareUpgradeAsync(TempFirmware("1.3.1", 40 * 512), new byte[] { 1, 3, 1 }));
            // A longer wait than Timeout leaves room for the cancel to finish before polling data
            // comes back.
            await data.Task.WaitAsync(TimeSpan.FromSeconds(15));

            Assert.True(_serial.IsPolling);
            Assert.Equal("ResetNotice UpdateAccepted BlockSent", string.Join(" ", seen));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task DetectFindsTheDeviceByHeartbeatAndEndsDisconnected(bool answering)
        {
            // Without Start nothing answers on the port, so detection must fail and give no info.
            if (answering)
                _device.Start();
            var manager = new DeviceManager(_serial);
            Assert.Equal(answering, manager.TryDetectDevice(_device.PortName, 115200, out _, out var info));
            Assert.Equal(answering, info != null);
            // Detection ends disconnected either way, so a later request returns false.
            Assert.False(await _serial.RequestSensorDataAsync());
        }

        [Fact]
        public async Task WriteTimeoutIsReportedWithText()
        {
            var errors = new List<string>();
            _serial.ErrorOccurred += (_, e) => errors.Add(e);
            // The device is never started, so a one-megabyte request cannot be written before the
            // timeout. The call must return false and raise exactly one error with text.
            Assert.True(_serial.Connect(new SerialConfig { PortName = _device.PortName }, DeviceType.CTD));
            Assert.False(await _serial.SendJsonRequestAsync("Fill", new string('x', 1 << 20)));
            Assert.NotEmpty(Assert.Single(errors));
        }
    }
}
