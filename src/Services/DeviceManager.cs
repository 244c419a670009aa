/*
 * Detects which protocol a device on a serial port answers to, and also maps device type codes to
 * display names and supplies default data folders. Detection connects through the shared serial
 * service as CTD and then as Logger. Each attempt sends a heartbeat request and waits for a
 * device-info update or a binary frame, then disconnects. A lock keeps detections on one instance
 * from overlapping on the shared connection and its events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Protocols;

namespace TELROTIA.Services
{
    /// <summary>Device auto-detection and directory management.</summary>
    public class DeviceManager : IDeviceManager
    {
        private readonly ISerialService _serialService;
        /// <summary>
        /// Values are localization keys, not display text; they go through Loc.T on each lookup, so
        /// names follow the language active at call time.
        /// </summary>
        private readonly Dictionary<int, string> _deviceTypeNameKeys;
        /// <summary>
        /// Timeout for each protocol attempt, so a device that answers neither protocol costs about
        /// four seconds plus connect time.
        /// </summary>
        private const int DetectionTimeoutMs = 2000;
        private readonly object _detectionLock = new();

        public DeviceManager(ISerialService serialService)
        {
            _serialService = serialService ?? throw new ArgumentNullException(nameof(serialService));
            _deviceTypeNameKeys = new Dictionary<int, string>
            {
                { 111, "Svc_TypeSelfContainedPressure" },
                { 112, "Svc_TypeDirectReadPressure" },
                { 121, "Svc_TypeSelfContainedTemperature" },
                { 122, "Svc_TypeDirectReadTemperature" },
                { 141, "Svc_TypeSelfContainedTempDepth" },
                { 142, "Svc_TypeDirectReadTempDepth" },
                { 151, "Svc_TypeSelfContainedTempSalt" },
                { 152, "Svc_TypeDirectReadTempSalt" },
                { 161, "Svc_TypeSelfContainedCTD" },
                { 162, "Svc_TypeDirectReadCTD" },
                { 171, "Svc_TypeSelfContainedMultiParam" },
                { 172, "Svc_TypeDirectReadMultiParam" }
            };
        }

        public bool TryDetectDevice(string portName, int baudrate, out DeviceType deviceType, out DeviceInfo? deviceInfo)
        {
            // Out values must be assigned on every path, so a false result still reports CTD;
            // callers must check the return value, not deviceType.
            deviceType = DeviceType.CTD;
            deviceInfo = null;

            if (string.IsNullOrWhiteSpace(portName))
                return false;

            if (baudrate <= 0)
                return false;

            // Both attempts reuse the one serial service, its connection and its event
            // subscriptions, so a second concurrent detection would see the first one's replies.
            lock (_detectionLock)
            {
                var config = new SerialConfig { PortName = portName, BaudRate = baudrate };

                // Step 1: try the CTD protocol first.
                if (TryDetectWithProtocol(config, DeviceType.CTD, out var ctdInfo))
                {
                    deviceType = DeviceType.CTD;
                    deviceInfo = ctdInfo;
                    return true;
                }

                // Step 2: if CTD detection fails, probe again as Logger.
                if (TryDetectWithProtocol(config, DeviceType.Logger, out var loggerInfo))
                {
                    deviceType = DeviceType.Logger;
                    deviceInfo = loggerInfo;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as either reply event fires within the timeout. Info can still be
        /// null on success when only a binary frame arrived and the service has no current device.
        /// </summary>
        private bool TryDetectWithProtocol(SerialConfig config, DeviceType protocolType, out DeviceInfo? info)
        {
            info = null;

            try
            {
                if (!_serialService.Connect(config, protocolType))
                    return false;

                // Set by either handler; the handlers may run on whatever thread the serial
                // service raises events on.
                using var waitHandle = new ManualResetEventSlim(false);
                DeviceInfo? receivedInfo = null;

                EventHandler<DeviceInfo> deviceInfoHandler = (sender, e) =>
                {
                    receivedInfo = e;
                    waitHandle.Set();
                };

                // A binary frame counts as a reply even though it carries no device info; info
                // then falls back to CurrentDevice below.
                EventHandler<BinaryFrameEventArgs> binaryFrameHandler = (sender, e) =>
                {
                    waitHandle.Set();
                };

                // Handlers are attached before the heartbeat is sent so a fast reply is not raised
                // with nobody listening.
                _serialService.DeviceInfoUpdated += deviceInfoHandler;
                _serialService.BinaryFrameReceived += binaryFrameHandler;

                try
                {
                    // The task is not awaited, so a failed send shows up only as a timeout in the
                    // wait below.
                    _ = _serialService.SendHeartbeatRequestAsync();

                    if (waitHandle.Wait(TimeSpan.FromMilliseconds(DetectionTimeoutMs)))
                    {
                        // Device info from the event is preferred; CurrentDevice covers the
                        // binary-frame case.
                        info = receivedInfo ?? _serialService.CurrentDevice;
                        // Fills the name only when it is missing, writing into the same object the
                        // service handed out.
                        if (info != null && string.IsNullOrEmpty(info.DeviceTypeName))
                            info.DeviceTypeName = GetDeviceTypeName(info.DeviceTypeCode);
                        return true;
                    }

                    return false;
                }
                finally
                {
                    // Detached before the wait handle is disposed, so later events cannot signal a
                    // disposed handle.
                    _serialService.DeviceInfoUpdated -= deviceInfoHandler;
                    _serialService.BinaryFrameReceived -= binaryFrameHandler;
                }
            }
            catch (Exception)
            {
                // Any failure in connecting, sending or waiting is treated as no device on this
                // protocol.
                return false;
            }
            finally
            {
                try
                {
                    // Runs after success too, leaving the port closed; callers must connect again
                    // to use the detected device.
                    _serialService.Disconnect();
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }
        }

        /// <summary>
        /// Table codes return localized names, codes only in DeviceKindCodes return the raw enum
        /// name, and anything else returns Loc.T("Unknown"). For example, 161 gives
        /// Loc.T("Svc_TypeSelfContainedCTD").
        /// </summary>
        public string GetDeviceTypeName(int deviceTypeCode)
        {
            if (_deviceTypeNameKeys.TryGetValue(deviceTypeCode, out var key))
                return Loc.T(key);

            if (Enum.IsDefined(typeof(DeviceKindCodes), deviceTypeCode))
                return Enum.GetName(typeof(DeviceKindCodes), deviceTypeCode) ?? Loc.T("Unknown");

            return Loc.T("Unknown");
        }

        /// <summary>
        /// Builds a new dictionary on each call with names localized now; codes known only to
        /// DeviceKindCodes are not included.
        /// </summary>
        public Dictionary<int, string> GetAllDeviceTypes()
        {
            var result = new Dictionary<int, string>();
            foreach (var kvp in _deviceTypeNameKeys)
                result[kvp.Key] = Loc.T(kvp.Value);
            return result;
        }

        public string GetDefaultBackupDirectory()
        {
            // Resolves to <MyDocuments>/TELROTIA/Backup, using the platform's path separator.
            var backupDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "TELROTIA", "Backup");

            // The path is returned even if creation failed, so callers can still get a folder that
            // does not exist.
            EnsureDirectoryExists(backupDir);
            return backupDir;
        }

        public string GetDefaultDatasetsDirectory()
        {
            var datasetsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "TELROTIA", "Datasets");

            EnsureDirectoryExists(datasetsDir);
            return datasetsDir;
        }

        /// <summary>
        /// CreateDirectory also makes missing parent folders. Only IO and access errors are
        /// swallowed; other exceptions, such as an invalid path, reach the caller.
        /// </summary>
        private static void EnsureDirectoryExists(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (IOException)
            {
                // Ignore - directory may already exist
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore - cannot create directory
            }
        }
    }
}
