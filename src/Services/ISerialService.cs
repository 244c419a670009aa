using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TELROTIA.Models;
using TELROTIA.Protocols;

namespace TELROTIA.Services
{
    /// <summary>
    /// The device link the view models and DeviceManager work through; SerialService implements it.
    /// </summary>
    public interface ISerialService
    {
        bool IsConnected { get; }
        SerialConfig CurrentConfig { get; }
        DeviceInfo CurrentDevice { get; }
        DateTime LastBasicDataTime { get; }
        bool IsPolling { get; }
        bool IsConnectionTesting { get; set; }

        event EventHandler<bool>? ConnectionStateChanged;
        event EventHandler<CTDDataPoint>? DataReceived;
        event EventHandler<DeviceInfo>? DeviceInfoUpdated;
        event EventHandler<RtcInfo>? RtcReceived;
        event EventHandler<CalibrationParams>? CalibrationReceived;
        event EventHandler<CdomParameter>? CdomParameterReceived;
        event EventHandler<PhParameter>? PhParameterReceived;
        event EventHandler<StorageInfo>? StorageInfoReceived;
        event EventHandler<SamplingConfig>? SamplingConfigReceived;
        event EventHandler<BinaryFrameEventArgs>? BinaryFrameReceived;
        event EventHandler<string>? RawDataReceived;
        event EventHandler<JsonFrameEventArgs>? JsonFrameReceived;
        event EventHandler<string>? ErrorOccurred;
        event EventHandler<LogMessageEventArgs>? LogMessage;
        event EventHandler<List<(string type, long count)>>? BackupPreviewReceived;
        event EventHandler? PulseSampleTriggerReceived;
        event EventHandler<OtherSampleModeConfig>? OtherSampleModeConfigReceived;
        event EventHandler<SurpriseSampleDWConfig>? SurpriseSampleDWConfigReceived;
        event EventHandler<FirmwareUpgradeEventArgs>? FirmwareUpgradeProgress;

        bool Connect(SerialConfig config, DeviceType deviceType);
        void ConfirmConnection();
        void Disconnect();
        void StartPolling(int intervalMs = 100);
        void StopPolling();
        void StartBackupRawMode();
        void StopBackupRawMode();

        Task<bool> RequestBasicDataAsync();
        Task<bool> RequestSensorDataAsync();
        Task<bool> SetRTCAsync(string data);
        Task<bool> SetIDAsync(string id);
        Task<bool> SetKindAsync(int kind);
        Task<bool> SetSerialBaudrateAsync(int baudrate);
        Task<bool> SetSampleModeHzAsync(int mode, int hz);
        Task<bool> SetModbusAddressAsync(int address);
        Task<bool> SetOtherSampleModeAsync(int burstPeriod, int burstDur, int burstHz);
        Task<bool> SetZoneSampleModeAsync(
            int dStart1, int dEnd1, int d1Hz,
            int dStart2, int dEnd2, int d2Hz,
            int dStart3, int dEnd3, int d3Hz,
            int defaultHz);
        Task<bool> GetOtherSampleModeAsync();
        Task<bool> GetSurpriseSampleDWAsync();
        Task<bool> SetSurpriseSampleDWAsync(int enable, int channelIndex, double speed, int hz);
        Task<bool> SetPressureZeroAsync();
        Task<bool> SetWorkTimeAsync(string start, string stop);
        Task<bool> ClearStorageSpaceAsync();
        Task<bool> GetBackupStartAsync(string start, string stop);
        Task<bool> GetBackupStartPreAsync(string start, string stop);
        Task<bool> GetBackupStopAsync();
        Task<bool> SendJsonRequestAsync(string type, object? data = null);
        Task<bool> ReadCalibrationAsync(string deviceId);
        Task<bool> WriteCalibrationAsync(string deviceId, double[] tp, double[] dp, double[] cp);
        Task<bool> ReadCdomParameterAsync();
        Task<bool> WriteCdomParameterAsync(double a, double b);
        Task<bool> ReadPhParameterAsync();
        Task<bool> WritePhParameterAsync(double a0, double a1);
        Task<bool> SendHeartbeatRequestAsync();
        Task<bool> StartFirmwareUpgradeAsync(string firmwarePath, byte[] versionBytes);
        void CancelFirmwareUpgrade();
    }
}
