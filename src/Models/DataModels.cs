/*
 * Plain data holders for instrument settings, clock, storage, measurement rows and transfer
 * sessions; of these, only SamplingConfig raises change notifications, through ObservableObject.
 * Its work window is stored as 14-digit yyyyMMddHHmmss strings and exposed again as nullable
 * DateTime properties. Those properties convert in both directions and keep the notifications for
 * both forms in step. DatasetFile ties the pieces together, bundling one calibration set, one
 * sampling configuration and a list of DataRecord rows with instrument metadata.
 */
using TELROTIA.Helpers;
using System;
using System.Collections.Generic;

namespace TELROTIA.Models
{
    /// <summary>
    /// Each channel has four coefficients, and the arrays are created with length 4. JSON parameter
    /// writes read indices 0 to 3 of Tp, Dp and Cp, so a shorter array assigned here would throw
    /// there.
    /// </summary>
    public class CalibrationParams
    {
        public double[] Cp { get; set; } = new double[4];
        public double[] Tp { get; set; } = new double[4];
        public double[] Dp { get; set; } = new double[4];
        public double[] Dtp { get; set; } = new double[4];

        public string CalibrationLab { get; set; } = string.Empty;
        public DateTime LastCalibrationDate { get; set; }
        public bool DtpEnable { get; set; }
    }

    public class SamplingConfig : ObservableObject
    {
        private int _sampleMode;
        private int _sampleHz;
        private int _modbusAddr;
        /// <summary>
        /// Starts at 115200 baud, the same default used by DeviceInfo and SerialConfig.
        /// </summary>
        private int _baudrate = 115200;
        private double _pressureZero;
        private string _workStartTime = string.Empty;
        private string _workStopTime = string.Empty;
        private int _sampleModeOld;
        private int _sleepTimeMinutes;
        private double _soundVelocity;
        private double _density;
        private int _workTimeBeginYear;
        private int _workTimeBeginMonth;
        private int _workTimeBeginDate;
        private int _workTimeBeginHour;
        private int _workTimeEndYear;
        private int _workTimeEndMonth;
        private int _workTimeEndDate;
        private int _workTimeEndHour;
        private int _surpriseNumber;
        private int _surpriseHz;
        private int _analogBoardType;
        private int _analogBoardPressureType;
        private int _couplingType;
        private int _couplingSize;

        public int SampleMode
        {
            get => _sampleMode;
            set => SetProperty(ref _sampleMode, value);
        }

        public int SampleHz
        {
            get => _sampleHz;
            set => SetProperty(ref _sampleHz, value);
        }

        public int ModbusAddr
        {
            get => _modbusAddr;
            set => SetProperty(ref _modbusAddr, value);
        }

        public int Baudrate
        {
            get => _baudrate;
            set => SetProperty(ref _baudrate, value);
        }

        public double PressureZero
        {
            get => _pressureZero;
            set => SetProperty(ref _pressureZero, value);
        }

        public string WorkStartTime
        {
            get => _workStartTime;
            // When SetProperty returns true, WorkStartDate is announced as well, because its
            // getter is computed from this string.
            set { if (SetProperty(ref _workStartTime, value)) OnPropertyChanged(nameof(WorkStartDate)); }
        }

        public string WorkStopTime
        {
            get => _workStopTime;
            // Same pairing as the start time, for WorkStopDate.
            set { if (SetProperty(ref _workStopTime, value)) OnPropertyChanged(nameof(WorkStopDate)); }
        }

        public DateTime? WorkStartDate
        {
            get => ParseDate(_workStartTime);
            // A null value is ignored, so the date form can never clear the stored string. A value
            // is written as 14 digits and goes through WorkStartTime only when it differs, which
            // raises both notifications once. An 8-character stored string read back as midnight
            // differs from its 14-digit form, so writing it back replaces the string.
            set { if (value.HasValue) { var s = value.Value.ToString("yyyyMMddHHmmss"); if (s != _workStartTime) WorkStartTime = s; } }
        }

        public DateTime? WorkStopDate
        {
            get => ParseDate(_workStopTime);
            // Mirrors WorkStartDate for the stop end of the window.
            set { if (value.HasValue) { var s = value.Value.ToString("yyyyMMddHHmmss"); if (s != _workStopTime) WorkStopTime = s; } }
        }

        /// <summary>
        /// Strings shorter than 8 characters give null. A full 14-digit stamp parses to its exact
        /// second. Otherwise the first 8 characters are tried as a date, so a date-only string or
        /// one with a malformed time part yields midnight of that day. Anything else gives null.
        /// </summary>
        private static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length < 8) return null;
            if (DateTime.TryParseExact(s, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out var dt)) return dt;
            if (DateTime.TryParseExact(s.Substring(0, 8), "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var d2)) return d2;
            return null;
        }

        public int SampleModeOld
        {
            get => _sampleModeOld;
            set => SetProperty(ref _sampleModeOld, value);
        }

        public int SleepTimeMinutes
        {
            get => _sleepTimeMinutes;
            set => SetProperty(ref _sleepTimeMinutes, value);
        }

        public double SoundVelocity
        {
            get => _soundVelocity;
            set => SetProperty(ref _soundVelocity, value);
        }

        public double Density
        {
            get => _density;
            set => SetProperty(ref _density, value);
        }

        public int WorkTimeBeginYear
        {
            get => _workTimeBeginYear;
            set => SetProperty(ref _workTimeBeginYear, value);
        }

        public int WorkTimeBeginMonth
        {
            get => _workTimeBeginMonth;
            set => SetProperty(ref _workTimeBeginMonth, value);
        }

        public int WorkTimeBeginDate
        {
            get => _workTimeBeginDate;
            set => SetProperty(ref _workTimeBeginDate, value);
        }

        public int WorkTimeBeginHour
        {
            get => _workTimeBeginHour;
            set => SetProperty(ref _workTimeBeginHour, value);
        }

        public int WorkTimeEndYear
        {
            get => _workTimeEndYear;
            set => SetProperty(ref _workTimeEndYear, value);
        }

        public int WorkTimeEndMonth
        {
            get => _workTimeEndMonth;
            set => SetProperty(ref _workTimeEndMonth, value);
        }

        public int WorkTimeEndDate
        {
            get => _workTimeEndDate;
            set => SetProperty(ref _workTimeEndDate, value);
        }

        public int WorkTimeEndHour
        {
            get => _workTimeEndHour;
            set => SetProperty(ref _workTimeEndHour, value);
        }

        public int SurpriseNumber
        {
            get => _surpriseNumber;
            set => SetProperty(ref _surpriseNumber, value);
        }

        public int SurpriseHz
        {
            get => _surpriseHz;
            set => SetProperty(ref _surpriseHz, value);
        }

        public int AnalogBoardType
        {
            get => _analogBoardType;
            set => SetProperty(ref _analogBoardType, value);
        }

        public int AnalogBoardPressureType
        {
            get => _analogBoardPressureType;
            set => SetProperty(ref _analogBoardPressureType, value);
        }

        public int CouplingType
        {
            get => _couplingType;
            set => SetProperty(ref _couplingType, value);
        }

        public int CouplingSize
        {
            get => _couplingSize;
            set => SetProperty(ref _couplingSize, value);
        }
    }

    public class RtcInfo
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Date { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
        public int Error { get; set; }

        /// <summary>
        /// Out-of-range fields, such as the zero month of a default instance, make the DateTime
        /// constructor throw; that case returns DateTime.MinValue instead of propagating.
        /// </summary>
        public DateTime ToDateTime()
        {
            try
            {
                return new DateTime(Year, Month, Date, Hour, Minute, Second);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Reads fixed positions: 4 year digits, then 2 digits each for month, day, hour, minute
        /// and second; characters past the 14th are ignored. Input under 14 characters returns an
        /// instance with every number field 0. A field whose digits fail to parse stays 0 while the
        /// others are still filled.
        /// </summary>
        public static RtcInfo FromString(string rtcStr)
        {
            // RtcString keeps the raw input on every path, including the early return.
            var info = new RtcInfo { RtcString = rtcStr };
            if (string.IsNullOrEmpty(rtcStr) || rtcStr.Length < 14)
                return info;

            if (int.TryParse(rtcStr.Substring(0, 4), out var year))
                info.Year = year;
            if (rtcStr.Length >= 6 && int.TryParse(rtcStr.Substring(4, 2), out var month))
                info.Month = month;
            if (rtcStr.Length >= 8 && int.TryParse(rtcStr.Substring(6, 2), out var day))
                info.Date = day;
            if (rtcStr.Length >= 10 && int.TryParse(rtcStr.Substring(8, 2), out var hour))
                info.Hour = hour;
            if (rtcStr.Length >= 12 && int.TryParse(rtcStr.Substring(10, 2), out var minute))
                info.Minute = minute;
            if (rtcStr.Length >= 14 && int.TryParse(rtcStr.Substring(12, 2), out var second))
                info.Second = second;

            return info;
        }

        public string RtcString { get; set; } = string.Empty;
    }

    public class StorageInfo
    {
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public long UsedBytes => TotalBytes - FreeBytes;
        /// <summary>
        /// Gives the percentage of capacity in use; for example, 200 total and 50 free give 150
        /// used and 75.0. A zero or negative total returns 0 instead of dividing. SpacePercent is
        /// set separately and is not derived from these byte counts.
        /// </summary>
        public double UsedPercent => TotalBytes > 0 ? (double)UsedBytes / TotalBytes * 100 : 0;
        public double SpacePercent { get; set; }
    }

    /// <summary>
    /// One measurement row with fixed quantities in the units noted beside them, plus any
    /// additional named channels in ExtraSensors.
    /// </summary>
    public class DataRecord
    {
        public DateTime Timestamp { get; set; }
        public double Temperature { get; set; }    // ℃
        public double Conductivity { get; set; }   // mS/cm
        public double Pressure { get; set; }       // dbar
        public double Salinity { get; set; }       // PSU
        public double Depth { get; set; }          // m
        public double SoundVelocity { get; set; }  // m/s
        public double Density { get; set; }        // kg/m³
        public int SampleIndex { get; set; }
        public Dictionary<string, double> ExtraSensors { get; set; } = new Dictionary<string, double>();
    }

    /// <summary>
    /// Progress state for a block-wise backup transfer; these are plain properties, so whatever
    /// drives the transfer must update CurrentBlock, TotalBlocks and IsInProgress itself.
    /// </summary>
    public class BackupSession
    {
        public string FileName { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public long TotalFileSize { get; set; }
        public int TotalFileCount { get; set; }
        public int CurrentBlock { get; set; }
        public int TotalBlocks { get; set; }
        public bool IsInProgress { get; set; }
        public DateTime StartTime { get; set; }
        public string BackupDirectory { get; set; } = string.Empty;
    }

    /// <summary>
    /// Progress state for a block-wise firmware transfer, with the installed and incoming version
    /// strings kept side by side.
    /// </summary>
    public class FirmwareUpgradeSession
    {
        public string FirmwareFilePath { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public int TotalBlocks { get; set; }
        public int CurrentBlock { get; set; }
        public bool IsInProgress { get; set; }
        public string CurrentVersion { get; set; } = string.Empty;
        public string NewVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// Collects everything for one dataset: identity, deployment span, calibration, sampling
    /// configuration and records. Every reference property starts non-null, so a new instance can
    /// be filled without null checks.
    /// </summary>
    public class DatasetFile
    {
        public string FilePath { get; set; } = string.Empty;
        public string InstrumentID { get; set; } = string.Empty;
        public int DeviceType { get; set; }
        public DateTime DownloadTime { get; set; }
        public DateTime DeploymentStart { get; set; }
        public DateTime DeploymentEnd { get; set; }
        public int RecordCount { get; set; }
        public string FirmwareVersion { get; set; } = string.Empty;
        public CalibrationParams Calibration { get; set; } = new CalibrationParams();
        public SamplingConfig SamplingConfig { get; set; } = new SamplingConfig();
        public List<DataRecord> Records { get; set; } = new List<DataRecord>();
    }
}
