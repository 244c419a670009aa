/*
 * Plain mutable snapshot of a connected instrument's identity, settings, clock string, storage,
 * battery and status flags; it raises no change notifications.
 */
using System;

namespace TELROTIA.Models
{
    public class DeviceInfo
    {
        public int DeviceTypeCode { get; set; }

        public bool IsConnected { get; set; }

        public int HeartbeatCount { get; set; }

        public DateTime LastUpdateTime { get; set; }

        /// <summary>
        /// Shows dashes and V0.0.0 until a device reports its own identity and version.
        /// </summary>
        public string DeviceID { get; set; } = "--------";

        public string FirmwareVersion { get; set; } = "V0.0.0";

        public int ModbusAddress { get; set; }

        public int SampleMode { get; set; }

        public int SampleHz { get; set; }

        public double StorageSpacePercent { get; set; }

        /// <summary>
        /// Five status bytes, all zero until filled.
        /// </summary>
        public byte[] ErrorFlags { get; set; } = new byte[5];

        public string WorkStartTime { get; set; } = string.Empty;

        public string WorkStopTime { get; set; } = string.Empty;

        public string RtcString { get; set; } = string.Empty;

        public string DeviceTypeName { get; set; } = string.Empty;

        public int Baudrate { get; set; } = 115200;

        public int BatteryLevel { get; set; }

        public int BatteryStatus { get; set; }
    }
}
