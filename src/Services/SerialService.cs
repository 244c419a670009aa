/*
 * Talks to an instrument over a serial port: it sends JSON commands and binary frames, and it
 * turns the replies into typed events. Bytes read in OnSerialDataReceived go raw to
 * RawDataReceived in backup mode; otherwise they go to BinaryFrameParser and, outside a firmware
 * session, to JsonProtocolHandler, whose callbacks fill the shared _currentDevice and raise
 * events. Connect only opens the port, and IsConnected (and with it polling) stays false until
 * ConfirmConnection is called after a device reply is checked. A firmware upgrade sends a reset,
 * switches to the bootloader baud rate and answers the device's block requests until the last
 * block or a failure ends the session, which restores the baud rate and polling. The port
 * reference is swapped under _lock, writes are serialized by _writeLock, and a port is closed on a
 * background task that the next Connect waits for.
 */
using TELROTIA.Helpers;
using TELROTIA.Models;
using TELROTIA.Protocols;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TELROTIA.Services
{
    /// <summary>
    /// 串口服务，负责设备通信（二进制协议 + JSON协议）
    /// </summary>
    public class SerialService : ISerialService, IDisposable
    {
        /// <summary>
        /// Current port, read and replaced under _lock and null while disconnected. Connect stores
        /// it here only after it has opened and its buffers have been cleared.
        /// </summary>
        private SerialPort? _serialPort;
        /// <summary>
        /// Background close of the previous port, started by Disconnect. WaitPendingClose waits on
        /// it for up to 5 seconds so that reopening the same port does not overlap the close.
        /// </summary>
        private Task? _pendingClose;

        /// <summary>
        /// Receives every received chunk except in backup mode; its FrameReceived event drives
        /// OnBinaryFrameReceived, and it also builds the outgoing binary frames.
        /// </summary>
        private readonly BinaryFrameParser _binaryParser;
        /// <summary>
        /// Gets the same chunks as the binary parser except during a firmware session, and builds
        /// every JSON command sent by the Request/Set/Get methods.
        /// </summary>
        private readonly JsonProtocolHandler _jsonHandler;
        /// <summary>
        /// One mutable instance, updated in place by heartbeat and basic-data replies and passed by
        /// reference to DeviceInfoUpdated handlers, so a handler that keeps it sees later updates.
        /// </summary>
        private readonly DeviceInfo _currentDevice = new();
        /// <summary>
        /// Replaced, not modified, by ParseSensorDataResponse on each sensor-data reply.
        /// </summary>
        private CTDDataPoint _lastData = new();
        /// <summary>
        /// Config from the last Connect call. Disconnect does not clear it, and ConfirmConnection
        /// uses its port name and baud rate in the log message.
        /// </summary>
        private SerialConfig _currentConfig = new();

        /// <summary>
        /// Created by StartPolling and disposed by StopPolling. PollingCallback checks _isPolling
        /// again, so a tick that fires during shutdown exits.
        /// </summary>
        private Timer? _pollingTimer;
        /// <summary>
        /// Counts only the ticks that got past the busy check and is reset to 0 by each
        /// StartPolling, so the first sensor request goes out on counted tick 5 and the first basic
        /// request on tick 10.
        /// </summary>
        private int _pollingCounter;
        private bool _isPolling;
        /// <summary>备份导出会话：串口数据绕过协议解析、原样转发给 RawDataReceived</summary>
        private bool _backupRawMode;
        /// <summary>轮询"发送 + 等应答"的互斥位（1=正在处理上一轮）</summary>
        private int _pollingBusy;
        /// <summary>
        /// Clamped to 100–10000 ms by StartPolling; EndFirmwareSession restarts polling with this
        /// value so the previous rate is kept.
        /// </summary>
        private int _pollingIntervalMs = 100;
        /// <summary>
        /// Stays MinValue until the first GBDR reply has been parsed.
        /// </summary>
        private DateTime _lastBasicDataTime = DateTime.MinValue;

        /// <summary>
        /// _lock guards swapping _serialPort, _pendingClose and the verified state. _writeLock only
        /// serializes Write calls so frames from concurrent senders do not interleave. SendBytes
        /// holds _lock just long enough to copy the port reference and then writes under _writeLock
        /// alone, so a slow write does not hold up Disconnect.
        /// </summary>
        private readonly object _lock = new();
        private readonly object _writeLock = new();
        /// <summary>
        /// Set by Connect and passed to the binary parser before the new port opens.
        /// </summary>
        private DeviceType _deviceType = DeviceType.Unknown;

        /// <summary>设备应答校验是否已通过</summary>
        private bool _verified;

        #region 固件升级

        /// <summary>固件升级单块大小（协议规定 512 字节）</summary>
        private const int FirmwareBlockSize = 512;
        /// <summary>Bootloader 阶段固定波特率</summary>
        private const int FirmwareBootBaudRate = 115200;

        /// <summary>
        /// Three-byte version of the firmware file, copied in by StartFirmwareUpgradeAsync. It is
        /// compared with the device version in a 02 01 request and sent back in the 05 01 start
        /// frame.
        /// </summary>
        private readonly byte[] _fwVersionBytes = new byte[3];
        /// <summary>
        /// True from the switch to the bootloader baud rate until EndFirmwareSession. While set,
        /// JSON parsing is skipped and 02 frames are acted on.
        /// </summary>
        private bool _fwSessionActive;
        /// <summary>
        /// Set only after the 05 01 start frame has been written; 02 02 block requests are ignored
        /// until then.
        /// </summary>
        private bool _fwTransferEnabled;
        /// <summary>
        /// Whether polling was running when the upgrade began, so that EndFirmwareSession restarts
        /// it.
        /// </summary>
        private bool _fwWasPolling;
        /// <summary>
        /// Baud rate before the switch to 115200. EndFirmwareSession restores it when it is
        /// positive and differs from the current rate.
        /// </summary>
        private int _fwSavedBaudRate;
        /// <summary>
        /// Whole firmware image held in memory; block N (1-based) is the bytes from (N-1)*512 up to
        /// N*512.
        /// </summary>
        private byte[]? _fwFileBytes;
        /// <summary>
        /// File length divided by 512, rounded up. For example, a 1300-byte file gives
        /// (1300+511)/512 = 3 blocks, and the last block carries 276 bytes.
        /// </summary>
        private int _fwTotalBlocks;

        /// <summary>PC→Boot 通信诊断日志（firmware_upgrade.log）</summary>
        private string? _fwLogPath;

        /// <summary>
        /// Appends a timestamped line to the upgrade log. It does nothing before the first upgrade
        /// sets _fwLogPath, and it swallows I/O errors so that logging cannot throw into the
        /// transfer path.
        /// </summary>
        private void FwLog(string message)
        {
            try
            {
                if (_fwLogPath == null) return;
                // Each call opens, appends to and closes the file, so there is one file open per
                // logged frame.
                File.AppendAllText(_fwLogPath, $"{DateTime.Now:HH:mm:ss.fff} {message}\r\n");
            }
            catch { }
        }

        #endregion

        #region 公共属性
        /// <summary>是否已连接：端口已打开且设备应答校验通过</summary>
        public bool IsConnected
        {
            // Needs both the verified flag and an open port. A port that opened with no device
            // answering reports false, and so does a verified port that has since closed.
            get
            {
                if (!_verified) return false;
                return _serialPort?.IsOpen ?? false;
            }
        }

        /// <summary>最近一次连接失败的原因</summary>
        public string? LastConnectError { get; private set; }

        /// <summary>获取当前串口配置</summary>
        public SerialConfig CurrentConfig => _currentConfig;

        /// <summary>获取当前设备信息</summary>
        public DeviceInfo CurrentDevice => _currentDevice;

        /// <summary>最近一次返回基本信息的时间</summary>
        public DateTime LastBasicDataTime => _lastBasicDataTime;

        /// <summary>获取最后的CTD数据</summary>
        public CTDDataPoint LastData => _lastData;

        /// <summary>轮询是否活动中</summary>
        public bool IsPolling => _isPolling;

        /// <summary>联机测试（短命连端口，不应广播连接事件）进行中标志</summary>
        public bool IsConnectionTesting { get; set; }
        #endregion

        #region 事件
        /// <summary>连接状态改变事件</summary>
        public event EventHandler<bool>? ConnectionStateChanged;

        /// <summary>收到CTD数据事件</summary>
        public event EventHandler<CTDDataPoint>? DataReceived;

        /// <summary>收到设备信息事件</summary>
        public event EventHandler<DeviceInfo>? DeviceInfoUpdated;

        /// <summary>收到RTC事件</summary>
        public event EventHandler<RtcInfo>? RtcReceived;

        /// <summary>收到标定参数事件</summary>
        public event EventHandler<CalibrationParams>? CalibrationReceived;

        /// <summary>Cdom 参数查询响应</summary>
        public event EventHandler<CdomParameter>? CdomParameterReceived;

        /// <summary>pH 参数查询响应</summary>
        public event EventHandler<PhParameter>? PhParameterReceived;

        /// <summary>收到存储空间信息事件</summary>
        public event EventHandler<StorageInfo>? StorageInfoReceived;

        /// <summary>收到采样配置事件</summary>
        public event EventHandler<SamplingConfig>? SamplingConfigReceived;

        /// <summary>收到二进制帧事件</summary>
        public event EventHandler<BinaryFrameEventArgs>? BinaryFrameReceived;

        /// <summary>收到原始数据事件（备份导出等原样转发）</summary>
        public event EventHandler<string>? RawDataReceived;

        /// <summary>收到 JSON 帧事件（命令协议）</summary>
        public event EventHandler<JsonFrameEventArgs>? JsonFrameReceived;

        /// <summary>发生错误事件</summary>
        public event EventHandler<string>? ErrorOccurred;

        /// <summary>通信日志（TX/RX 数据行 + 业务消息，UI 直接追加显示）</summary>
        public event EventHandler<LogMessageEventArgs>? LogMessage;

        /// <summary>收到备份统计事件（type, count）列表</summary>
        public event EventHandler<List<(string type, long count)>>? BackupPreviewReceived;

        /// <summary>手动触发样本命令应答</summary>
        public event EventHandler? PulseSampleTriggerReceived;

        /// <summary>另类采样模式配置应答</summary>
        public event EventHandler? OtherSampleModeReceived;

        /// <summary>另类采样模式查询响应</summary>
        public event EventHandler<OtherSampleModeConfig>? OtherSampleModeConfigReceived;

        /// <summary>意外样本电导率 DW 查询响应</summary>
        public event EventHandler<SurpriseSampleDWConfig>? SurpriseSampleDWConfigReceived;

        /// <summary>固件升级流程进度</summary>
        public event EventHandler<FirmwareUpgradeEventArgs>? FirmwareUpgradeProgress;
        #endregion

        #region 构造函数
        /// <summary>
        /// Wires both protocol handlers to this service for its whole lifetime. Disconnect only
        /// resets the parsers, so these subscriptions carry across Disconnect/Connect cycles.
        /// </summary>
        public SerialService(BinaryFrameParser binaryParser, JsonProtocolHandler jsonHandler)
        {
            _binaryParser = binaryParser;
            _jsonHandler = jsonHandler;

            _binaryParser.FrameReceived += OnBinaryFrameReceived;
            // Parser errors are forwarded as service errors and, during an upgrade, also written
            // to the upgrade log.
            _binaryParser.ErrorOccurred += (s, e) =>
            {
                if (_fwSessionActive) FwLog("[parser] " + e);
                ErrorOccurred?.Invoke(this, e);
            };

            _jsonHandler.JsonReceived += OnJsonReceived;
        }
        #endregion

        #region 串口操作
        /// <summary>
        /// 获取可用串口列表
        /// </summary>
        public string[] GetAvailablePorts()
        {
            // Any failure while listing ports yields an empty array instead of an exception.
            try
            {
                return SerialPort.GetPortNames();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// 打开串口。成功仅表示端口可用，连接状态需待设备应答校验通过
        /// （<see cref="ConfirmConnection"/>）后才建立，避免 CP2102 等桥接芯片
        /// 在无设备时虚拟端口也能打开造成"伪已连接"。
        /// </summary>
        /// <param name="config">串口配置</param>
        /// <param name="deviceType">设备类型</param>
        /// <returns>端口是否打开成功</returns>
        public bool Connect(SerialConfig config, DeviceType deviceType)
        {
            // 先在局部创建并完成全部配置，成功后才对外发布
            SerialPort? port = null;
            try
            {
                // Any current port is closed first and its background close is waited on, so the
                // same port name can be reopened without opening it while the old handle may still
                // be held.
                Disconnect();
                WaitPendingClose();

                _deviceType = deviceType;
                _currentConfig = config;
                // The parser is told the device type before any bytes arrive on the new port.
                _binaryParser.SetDeviceType(deviceType);

                // The read timeout is 5 s and the write timeout 500 ms, so a stalled write throws
                // TimeoutException in SendBytes after half a second. Both buffers are 1048576
                // bytes (1 MiB), DTR and RTS are asserted, and there is no handshake.
                port = new SerialPort(
                    config.PortName,
                    config.BaudRate,
                    config.Parity,
                    config.DataBits,
                    config.StopBits)
                {
                    ReadTimeout = 5000,
                    WriteTimeout = 500,
                    ReadBufferSize = 1048576,
                    WriteBufferSize = 1048576,
                    DtrEnable = true,
                    RtsEnable = true,
                    Handshake = Handshake.None
                };
                // The handler is attached before Open. The two discards right after Open drop
                // anything queued on the port before this session, so stale bytes do not reach the
                // parsers.
                port.DataReceived += OnSerialDataReceived;
                port.Open();
                port.DiscardInBuffer();
                port.DiscardOutBuffer();

                // With the port stored and _verified cleared under _lock, SendBytes can reach the
                // port, so the caller can send a verification request, while IsConnected still
                // reports false.
                lock (_lock)
                {
                    _serialPort = port;
                    _verified = false;
                    _currentDevice.IsConnected = false;
                }
                // The log says the port is open but not yet verified; ConnectionStateChanged is
                // not raised until ConfirmConnection.
                LastConnectError = null;
                LogMessage?.Invoke(this, LogMessageEventArgs.Localized("Svc_MsgPortOpenedVerifying", config.PortName, config.BaudRate));
                return true;
            }
            catch (Exception ex)
            {
                // On failure the local port is detached and disposed here, because it was never
                // stored in _serialPort and Disconnect would not find it.
                if (port != null)
                {
                    try { port.DataReceived -= OnSerialDataReceived; } catch { }
                    try { port.Dispose(); } catch { }
                }
                // The exception message stays in LastConnectError so the caller can show it after
                // Connect returns false.
                LastConnectError = ex.Message;
                ErrorOccurred?.Invoke(this, Loc.T("Svc_MsgPortOpenFailed", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 设备应答校验通过后确认连接（发布连接状态事件）
        /// </summary>
        public void ConfirmConnection()
        {
            // Does nothing if the port has closed meanwhile, so a late verification cannot mark a
            // dead port as connected.
            if (_serialPort == null || !_serialPort.IsOpen)
                return;

            // Only this method sets _verified to true; Connect and Disconnect clear it.
            _verified = true;
            _currentDevice.IsConnected = true;
            _currentDevice.LastUpdateTime = DateTime.Now;
            LogMessage?.Invoke(this, LogMessageEventArgs.Localized("Svc_MsgConnected", _currentConfig.PortName, _currentConfig.BaudRate));
            ConnectionStateChanged?.Invoke(this, true);
        }

        /// <summary>
        /// 关闭串口
        /// </summary>
        public void Disconnect()
        {
            // Polling is stopped first, so no new timer tick sends on the port being torn down.
            StopPolling();

            SerialPort? closing;
            bool wasVerified;
            // Under _lock the port reference is taken and cleared, and both parsers are reset so
            // partial frames from this port are not joined to the next port's bytes. All firmware
            // session state is also cleared, and the close is handed to a background task that
            // WaitPendingClose later waits on.
            lock (_lock)
            {
                closing = _serialPort;
                _serialPort = null;

                _binaryParser.Reset();
                _jsonHandler.Reset();

                _fwSessionActive = false;
                _fwTransferEnabled = false;
                _fwWasPolling = false;
                _fwFileBytes = null;
                _fwTotalBlocks = 0;

                wasVerified = _verified;
                _verified = false;
                _currentDevice.IsConnected = false;

                if (closing != null)
                {
                    var port = closing;
                    // The close runs off the calling thread because SerialPort.Close can block.
                    // The port is captured in a local because the field has already been set to
                    // null.
                    _pendingClose = Task.Run(() => ClosePortSafe(port));
                }
            }

            // Events are raised outside the lock and only if the connection had been confirmed.
            // Closing a port that was never verified, after a failed check or a short test,
            // therefore raises no disconnect event.
            if (wasVerified)
            {
                LogMessage?.Invoke(this, LogMessageEventArgs.Localized("Svc_MsgDisconnected"));
                ConnectionStateChanged?.Invoke(this, false);
            }
        }

        /// <summary>
        /// 安全关闭串口端口（在后台线程执行，避免阻塞）
        /// </summary>
        private void ClosePortSafe(SerialPort port)
        {
            // Each step has its own try, so a failure in one step, such as an already closed or
            // removed device, does not skip disposing the port.
            try
            {
                port.DataReceived -= OnSerialDataReceived;
            }
            catch { }

            try
            {
                if (port.IsOpen)
                    port.Close();
            }
            catch { }

            try
            {
                port.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// 等待之前的端口关闭完成，避免新端口与旧端口的竞争
        /// </summary>
        private void WaitPendingClose()
        {
            // Reads the task under _lock but waits outside it, so other threads can still take
            // _lock meanwhile. After 5 seconds the wait gives up and Connect goes on. The
            // completed task is not cleared, so later waits on it return at once.
            Task? pending;
            lock (_lock)
            {
                pending = _pendingClose;
            }

            if (pending == null)
                return;

            try
            {
                pending.Wait(TimeSpan.FromSeconds(5));
            }
            catch { }
        }

        /// <summary>
        /// 串口数据接收事件
        /// </summary>
        private void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on a SerialPort event thread and reads whatever is buffered at that moment in
            // one chunk. The chunks are not aligned to frame boundaries.
            try
            {
                // Reads from the port that raised the event, not from _serialPort, so an event
                // from a port that Disconnect has already detached still reads its own bytes.
                var port = (SerialPort)sender;
                int bytesToRead = port.BytesToRead;
                if (bytesToRead <= 0) return;

                byte[] buffer = new byte[bytesToRead];
                port.Read(buffer, 0, bytesToRead);

                // In backup mode the bytes are decoded with the port's Encoding (SerialPort
                // defaults to ASCII), and neither parser sees them, so parser state is left as it
                // was until the mode ends.
                if (_backupRawMode)
                {
                    // 备份模式：直接解码为原始文本上抛给备份保存器，绕过二进制/JSON 协议解析
                    string text = port.Encoding.GetString(buffer);
                    RawDataReceived?.Invoke(this, text);
                }
                else
                {
                    // 处理二进制帧
                    _binaryParser.ProcessBytes(buffer);

                    // 固件会话期间不处理 JSON
                    if (!_fwSessionActive)
                    {
                        _jsonHandler.ProcessBytes(buffer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every read exception is reported as an error. Only the removal-type exceptions
                // also call Disconnect, which runs here on the receive thread and hands the actual
                // close to a background task.
                ErrorOccurred?.Invoke(this, Loc.T("Svc_MsgSerialReadError", ex.Message));

                // 设备物理移除/端口丢失 → 视为掉线：主动断开更新状态
                if (IsDeviceRemovedException(ex))
                {
                    LogMessage?.Invoke(this, LogMessageEventArgs.Localized("Svc_MsgDeviceLost"));
                    Disconnect();
                }
            }
        }

        /// <summary>进入备份数据模式（串口数据不再走协议解析）</summary>
        public void StartBackupRawMode()
        {
            // Takes effect from the next received chunk; a chunk already being processed finishes
            // on its current path.
            _backupRawMode = true;
        }

        /// <summary>退出备份数据模式（恢复正常协议解析）</summary>
        public void StopBackupRawMode()
        {
            // After this, chunks go to the protocol parsers again, starting from whatever state
            // they had when backup mode began.
            _backupRawMode = false;
        }

        /// <summary>
        /// 判断异常是否表示设备被移除/串口丢失（掉线）
        /// </summary>
        private static bool IsDeviceRemovedException(Exception ex)
        {
            // IOException, UnauthorizedAccessException and InvalidOperationException (which
            // SerialPort throws when used after it closes) count as loss of the device. Any other
            // exception type is only reported.
            return ex is IOException
                || ex is UnauthorizedAccessException
                || ex is InvalidOperationException;
        }
        #endregion

        #region 数据处理
        /// <summary>
        /// 二进制帧接收事件
        /// </summary>
        private void OnBinaryFrameReceived(object? sender, BinaryFrameEventArgs e)
        {
            // Every decoded frame is first raised as BinaryFrameReceived, then its command byte
            // selects a handler. Commands other than 0x04, 0x07 and 0x02 get only the raw event.
            BinaryFrameReceived?.Invoke(this, e);

            switch (e.Cmd)
            {
                case 0x04:  // 心跳
                    HandleHeartbeatResponse(e.Content);
                    break;

                case 0x07:  // 备份
                    HandleBackupResponse(e.Content);
                    break;

                case 0x02:  // 固件升级应答（设备通告）
                    HandleBootResponse(e.Content);
                    break;
            }
        }

        /// <summary>
        /// Needs at least 11 content bytes. Byte 2 is the heartbeat count and bytes 3–5 form the
        /// version text (bytes 1, 2, 3 give "V1.2.3"). Bytes 6–10 are copied into ErrorFlags, which
        /// must already hold at least 5 bytes. Shorter content is dropped and no event is raised.
        /// </summary>
        private void HandleHeartbeatResponse(byte[] content)
        {
            if (content.Length >= 11)
            {
                _currentDevice.HeartbeatCount = content[2];
                _currentDevice.FirmwareVersion = $"V{content[3]}.{content[4]}.{content[5]}";

                Array.Copy(content, 6, _currentDevice.ErrorFlags, 0, 5);
                _currentDevice.LastUpdateTime = DateTime.Now;

                DeviceInfoUpdated?.Invoke(this, _currentDevice);
            }
        }

        private void HandleBackupResponse(byte[] content)
        {
        }

        /// <summary>
        /// 处理 02 Boot Dis 应答
        /// </summary>
        private void HandleBootResponse(byte[] content)
        {
            // content[1] is the sub-command, so content shorter than 2 bytes is dropped.
            if (content.Length < 2) return;

            // 非固件会话时收到的 02 帧不是应用协议的响应，静默忽略
            if (!_fwSessionActive || _fwFileBytes == null)
            {
                return;
            }

            byte sub = content[1];

            // 02 03：系统复位通告（err_flags 5字节 + ver 3字节）
            if (sub == 0x03 && content.Length == 11)
            {
                var errBuilder = new StringBuilder();
                // Bytes 2–6 become the error-flag text as space-separated hex (for example "00 01
                // 00 00 FF"), and bytes 7–9 are the device's version. This branch leaves the
                // session running; only the 02 01 and 02 02 branches end it.
                for (int i = 2; i <= 6; i++)
                {
                    if (errBuilder.Length > 0) errBuilder.Append(' ');
                    errBuilder.Append(content[i].ToString("X2"));
                }
                FwLog($"RX 02 03 复位通告: err={errBuilder} ver=V{content[7]}.{content[8]}.{content[9]}");
                FirmwareUpgradeProgress?.Invoke(this, new FirmwareUpgradeEventArgs(FirmwareUpgradeState.ResetNotice)
                {
                    DeviceErrorFlags = errBuilder.ToString(),
                    DeviceVersion = $"V{content[7]}.{content[8]}.{content[9]}",
                    TotalBlocks = _fwTotalBlocks
                });
                return;
            }

            // 02 01：升级请求（设备版本 + 请求序号）
            if (sub == 0x01 && content.Length == 19)
            {
                // Bytes 2–4 are the device version and byte 18 is the request number that is
                // echoed back in 05 01; bytes 5–17 are not read.
                string deviceVer = $"V{content[2]}.{content[3]}.{content[4]}";
                int reqNo = content[18];

                // The upgrade goes ahead only when the versions differ and the first byte matches
                // the file or is 0xFF. With file V2.1.0: a device at V2.1.0 gives AlreadyUpToDate,
                // V3.0.0 gives VersionIncompatible, and V2.0.5 or V255.0.0 is accepted.
                bool samePrgVer = content[2] == _fwVersionBytes[0]
                               && content[3] == _fwVersionBytes[1]
                               && content[4] == _fwVersionBytes[2];
                bool prgMajorMatch = content[2] == _fwVersionBytes[0] || content[2] == 0xFF;

                // 版本相同不升级；主版本不匹配（且非 0xFF）拒绝升级
                if (samePrgVer || !prgMajorMatch)
                {
                    FwLog($"RX 02 01 请求更新 #{reqNo}: 设备版本 {deviceVer}，{(samePrgVer ? "与文件版本相同，无需升级" : "主版本不匹配，拒绝升级")}");
                    // The session is ended before the event is raised, so handlers already see the
                    // baud rate and polling restored.
                    EndFirmwareSession();
                    FirmwareUpgradeProgress?.Invoke(this, new FirmwareUpgradeEventArgs(
                        samePrgVer ? FirmwareUpgradeState.AlreadyUpToDate : FirmwareUpgradeState.VersionIncompatible)
                    {
                        DeviceVersion = deviceVer,
                        RequestIndex = reqNo
                    });
                    return;
                }

                // 发送 05 01 启动更新（prg_ver 4字节 + 总块数 2字节 + req_no 1字节）
                byte[] startFrame = _binaryParser.BuildFrame(
                    0x05,
                    0x01,
                    new byte[]
                    {
                        _fwVersionBytes[0], _fwVersionBytes[1], _fwVersionBytes[2], 0x00,
                        (byte)(_fwTotalBlocks >> 8), (byte)(_fwTotalBlocks & 0xFF),
                        (byte)reqNo
                    });

                // The start payload is the three file version bytes, then 0x00, then the block
                // count big-endian in two bytes (3 blocks gives 00 03, so the count must fit in 16
                // bits), then the request number. The frame is echoed to the UI log.
                bool startSent = SendBytes(startFrame, logFrame: true);
                FwLog($"RX 02 01 请求更新 #{reqNo}: 设备版本 {deviceVer}，校验通过 → TX 05 01 {(startSent ? "ok" : "失败")}");
                // A failed send ends the session with a Failed event. Otherwise block requests are
                // enabled before UpdateAccepted is raised.
                if (!startSent)
                {
                    FailFirmwareSession(null);
                    return;
                }

                _fwTransferEnabled = true;
                FirmwareUpgradeProgress?.Invoke(this, new FirmwareUpgradeEventArgs(FirmwareUpgradeState.UpdateAccepted)
                {
                    DeviceVersion = deviceVer,
                    RequestIndex = reqNo,
                    TotalBlocks = _fwTotalBlocks
                });
                return;
            }

            // 02 02：请求数据（block_no 2字节 = 4 字节 content）
            if (sub == 0x02 && content.Length == 4)
            {
                // Block requests that arrive before a successful 05 01 are logged and ignored, not
                // treated as failures.
                if (!_fwTransferEnabled)
                {
                    FwLog("RX 02 02 但传输未启用，忽略");
                    return;
                }

                // The block number is big-endian and 1-based, so content 02 02 00 03 asks for
                // block 3. Numbers outside 1.._fwTotalBlocks, including 0, are logged and ignored.
                int blockNo = (content[2] << 8) | content[3];
                if (blockNo < 1 || blockNo > _fwTotalBlocks)
                {
                    FwLog($"RX 02 02 块号越界 {blockNo}（总块数 {_fwTotalBlocks}），忽略");
                    return;
                }

                // 发送数据块（512字节 payload）
                byte[] dataFrame = new byte[4 + FirmwareBlockSize + 1];
                // The payload is 05 02, the echoed block number (big-endian), 512 data bytes and a
                // trailing 0x22, which is 517 bytes in all. The one-argument BuildFrame overload
                // wraps this array as it is.
                dataFrame[0] = 0x05;
                dataFrame[1] = 0x02;
                dataFrame[2] = (byte)(blockNo >> 8);
                dataFrame[3] = (byte)(blockNo & 0xFF);

                // The last block is usually short. For a 1300-byte file, block 3 starts at offset
                // 1024 and copies 276 bytes, and the rest of its 512-byte area stays zero from the
                // new array.
                int offset = (blockNo - 1) * FirmwareBlockSize;
                int copyLen = Math.Min(FirmwareBlockSize, _fwFileBytes.Length - offset);
                Array.Copy(_fwFileBytes, offset, dataFrame, 4, copyLen);

                dataFrame[dataFrame.Length - 1] = 0x22;

                byte[] frame = _binaryParser.BuildFrame(dataFrame);
                // Block frames skip the UI log; the upgrade log records one line per block
                // instead.
                bool blkSent = SendBytes(frame, logFrame: false);
                FwLog($"RX 02 02 请求数据 {blockNo}/{_fwTotalBlocks} → TX 05 02 {(blkSent ? "ok" : "失败")}");
                if (!blkSent)
                {
                    FailFirmwareSession(null);
                    return;
                }

                // Sending the final block ends the session at once, without waiting for any
                // acknowledgement. Any later 02 frame is then dropped by the session check at the
                // top of this method.
                if (blockNo == _fwTotalBlocks)
                {
                    // The total is captured first because EndFirmwareSession sets _fwTotalBlocks
                    // to zero.
                    int total = _fwTotalBlocks;
                    FwLog("全部块发送完毕，传输完成");
                    EndFirmwareSession();
                    FirmwareUpgradeProgress?.Invoke(this, new FirmwareUpgradeEventArgs(FirmwareUpgradeState.TransferComplete)
                    {
                        CurrentBlock = blockNo,
                        TotalBlocks = total,
                        ProgressPercent = 100
                    });
                }
                else
                {
                    // Progress uses integer division, so with 3 blocks, block 1 gives 33 and block
                    // 2 gives 66; only the final block reports 100.
                    FirmwareUpgradeProgress?.Invoke(this, new FirmwareUpgradeEventArgs(FirmwareUpgradeState.BlockSent)
                    {
                        CurrentBlock = blockNo,
                        TotalBlocks = _fwTotalBlocks,
                        ProgressPercent = blockNo * 100 / _fwTotalBlocks
                    });
                }
                return;
            }

            // Any other sub-command or length is only logged, and the session stays active.
            FwLog($"RX 未识别的 02 帧: subCmd=0x{sub:X2} len={content.Length}");
        }

        /// <summary>结束固件升级会话并恢复轮询/波特率</summary>
        private void EndFirmwareSession()
        {
            // Clears the session flags first, so the receive path stops treating 02 frames as
            // upgrade traffic and JSON parsing resumes. It then restores the saved baud rate if
            // the port is still open and the rate differs, resets both parsers, and restarts
            // polling if it had been running.
            _fwSessionActive = false;
            _fwTransferEnabled = false;
            _fwFileBytes = null;
            _fwTotalBlocks = 0;

            lock (_lock)
            {
                // A failure to set the baud rate back is swallowed, leaving the port at whatever
                // rate it has.
                if (_serialPort != null && _serialPort.IsOpen && _fwSavedBaudRate > 0
                    && _serialPort.BaudRate != _fwSavedBaudRate)
                {
                    try { _serialPort.BaudRate = _fwSavedBaudRate; }
                    catch { }
                }
            }

            // Resetting both parsers drops any partial frame collected at the bootloader rate.
            _binaryParser.Reset();
            _jsonHandler.Reset();

            // _fwWasPolling is cleared before restarting, so a second call does not try to resume
            // polling again.
            if (_fwWasPolling)
            {
                _fwWasPolling = false;
                StartPolling(_pollingIntervalMs);
            }
        }

        /// <summary>
        /// Ends the session before raising Failed. Callers here pass null for send failures;
        /// SendBytes has already reported any exception text through ErrorOccurred.
        /// </summary>
        private void FailFirmwareSession(string? error)
        {
            EndFirmwareSession();
            FirmwareUpgradeProgress?.Invoke(this, new FirmwareUpgradeEventArgs(FirmwareUpgradeState.Failed)
            {
                ErrorMessage = error
            });
        }

        /// <summary>
        /// Each JSON frame is first raised as JsonFrameReceived, then logged unless it is one of
        /// the three poll replies, then routed by its Type string. Unrecognised types get only the
        /// raw event and the log line.
        /// </summary>
        private void OnJsonReceived(object? sender, JsonFrameEventArgs e)
        {
            JsonFrameReceived?.Invoke(this, e);

            string? type = e.Type;
            JObject? json = e.Json;

            // 高频轮询产生的 JSON 数据帧不进日志（UI 已有实时数据显示）
            if (type != "GSDR"
                && type != "GBDR"
                && type != "GetParameterR")
            {
                LogMessage?.Invoke(this,
                    LogMessageEventArgs.Plain("RX: " + json.ToString(Newtonsoft.Json.Formatting.None)));
            }

            switch (type)
            {
                case "GBDR":
                    ParseBasicDataResponse(json);
                    break;

                case "GSDR":
                    ParseSensorDataResponse(json);
                    break;

                case "GetParameterR":
                    ParseCalibrationResponse(json);
                    break;

                case "GetBackupStartPreR":
                    ParseBackupPreviewResponse(json);
                    break;

                case "PulseSampleTriggerR":
                    PulseSampleTriggerReceived?.Invoke(this, EventArgs.Empty);
                    break;

                case "SetOtherSampleModeR":
                    OtherSampleModeReceived?.Invoke(this, EventArgs.Empty);
                    break;

                // Each field goes through GetInt, so a missing or non-integer field becomes 0 and
                // a partial reply still produces a config.
                case "GetOtherSampleModeR":
                    OtherSampleModeConfigReceived?.Invoke(this, new OtherSampleModeConfig(
                        GetInt(json, "Mode"),
                        GetInt(json, "BurstPeriod"),
                        GetInt(json, "BurstDur"),
                        GetInt(json, "BurstHz"),
                        GetInt(json, "DStart1"),
                        GetInt(json, "DEnd1"),
                        GetInt(json, "D1Hz"),
                        GetInt(json, "DStart2"),
                        GetInt(json, "DEnd2"),
                        GetInt(json, "D2Hz"),
                        GetInt(json, "DStart3"),
                        GetInt(json, "DEnd3"),
                        GetInt(json, "D3Hz"),
                        GetInt(json, "DefaultHz")));
                    break;

                case "GetSurpriseSampleDWR":
                    // Speed is read as a double; the other three fields are ints, and any that are
                    // missing become 0.
                    SurpriseSampleDWConfigReceived?.Invoke(this, new SurpriseSampleDWConfig(
                        GetInt(json, "Enable"),
                        GetInt(json, "ChannelIndex"),
                        GetDouble(json, "Speed"),
                        GetInt(json, "Hz")));
                    break;

                case "GetCDOMParameterR":
                    // Both coefficients default to 0 when absent or unparseable, and the same
                    // holds for the pH pair below.
                    CdomParameterReceived?.Invoke(this, new CdomParameter(
                        GetDouble(json, "A"),
                        GetDouble(json, "B")));
                    break;

                case "GetpHParameterR":
                    PhParameterReceived?.Invoke(this, new PhParameter(
                        GetDouble(json, "a0"),
                        GetDouble(json, "a1")));
                    break;
            }
        }

        /// <summary>
        /// 解析备份统计响应（JSON 根对象每个属性即一种记录类型名 -> 记录条数）
        /// </summary>
        private void ParseBackupPreviewResponse(JObject json)
        {
            // Keeps the order of the properties. Integer values are taken directly; anything else
            // is parsed from its text, and values that do not parse count as 0. For example,
            // {"Type":…,"CTD":120,"Log":"7"} gives [("CTD",120),("Log",7)].
            var stats = new List<(string type, long count)>();
            foreach (var prop in json.Properties())
            {
                if (prop.Name == "Type") continue;
                long count = prop.Value?.Type == JTokenType.Integer
                    ? (long)prop.Value
                    : (long.TryParse(prop.Value?.ToString(), out var c) ? c : 0);
                stats.Add((prop.Name, count));
            }

            BackupPreviewReceived?.Invoke(this, stats);
        }

        /// <summary>
        /// 解析基本数据响应
        /// </summary>
        private void ParseBasicDataResponse(JObject json)
        {
            // ID and SV keep their old values when absent, and Kind, MA, BR, SM and SH change only
            // when present. WSA, WSP and RTC fall back to empty strings, and SSE, BL and BC to 0,
            // on every reply.
            _lastBasicDataTime = DateTime.Now;
            _currentDevice.DeviceID = json["ID"]?.ToString() ?? _currentDevice.DeviceID;
            _currentDevice.FirmwareVersion = json["SV"]?.ToString() ?? _currentDevice.FirmwareVersion;

            // Kind must parse as an integer and is then mapped to a localized name; for example,
            // 161 maps to the self-contained CTD label.
            if (json["Kind"] != null && int.TryParse(json["Kind"]?.ToString(), out int kind))
            {
                _currentDevice.DeviceTypeCode = kind;
                _currentDevice.DeviceTypeName = GetDeviceTypeName(kind);
            }

            if (json["MA"] != null)
                _currentDevice.ModbusAddress = GetInt(json, "MA");
            if (json["BR"] != null)
                _currentDevice.Baudrate = GetInt(json, "BR");
            if (json["SM"] != null)
                _currentDevice.SampleMode = GetInt(json, "SM");
            if (json["SH"] != null)
                _currentDevice.SampleHz = GetInt(json, "SH");

            _currentDevice.WorkStartTime = json["WSA"]?.ToString() ?? "";
            _currentDevice.WorkStopTime = json["WSP"]?.ToString() ?? "";
            _currentDevice.RtcString = json["RTC"]?.ToString() ?? "";
            // SSE is inverted into a percentage: SSE 35 gives 65, and a missing SSE gives 100.
            _currentDevice.StorageSpacePercent = 100 - GetDouble(json, "SSE");
            _currentDevice.BatteryLevel = GetInt(json, "BL");
            _currentDevice.BatteryStatus = GetInt(json, "BC");
            _currentDevice.LastUpdateTime = DateTime.Now;

            // Handlers are raised in this order: DeviceInfoUpdated, SamplingConfigReceived,
            // RtcReceived when an RTC string is present, then StorageInfoReceived.
            DeviceInfoUpdated?.Invoke(this, _currentDevice);

            // Built from _currentDevice after the update, so it carries mode, rate, address and
            // baud values kept from earlier replies when this reply lacked them; PressureZero is
            // set to 0 here.
            var samplingConfig = new SamplingConfig
            {
                SampleMode = _currentDevice.SampleMode,
                SampleHz = _currentDevice.SampleHz,
                ModbusAddr = _currentDevice.ModbusAddress,
                Baudrate = _currentDevice.Baudrate,
                WorkStartTime = _currentDevice.WorkStartTime,
                WorkStopTime = _currentDevice.WorkStopTime,
                PressureZero = 0
            };
            ParseWorkTimeIntoLegacyFields(samplingConfig, _currentDevice.WorkStartTime, _currentDevice.WorkStopTime);
            SamplingConfigReceived?.Invoke(this, samplingConfig);

            if (!string.IsNullOrEmpty(_currentDevice.RtcString))
            {
                var rtc = RtcInfo.FromString(_currentDevice.RtcString);
                RtcReceived?.Invoke(this, rtc);
            }

            var storageInfo = new StorageInfo
            {
                SpacePercent = _currentDevice.StorageSpacePercent
            };
            StorageInfoReceived?.Invoke(this, storageInfo);
        }

        /// <summary>
        /// 将 YYYYMMDDHH 格式工作时间解析到 SamplingConfig 的兼容字段
        /// </summary>
        private void ParseWorkTimeIntoLegacyFields(SamplingConfig config, string wsa, string wsp)
        {
            // Needs at least 8 characters. The hour is read only from 10 characters or more and is
            // 0 otherwise, and non-digit parts parse as 0. "1234567890" traces to 1234, 56, 78,
            // 90. A string shorter than 8 leaves that side's fields as they were.
            if (!string.IsNullOrEmpty(wsa) && wsa.Length >= 8)
            {
                int.TryParse(wsa.Substring(0, 4), out int y);
                int.TryParse(wsa.Length >= 6 ? wsa.Substring(4, 2) : "0", out int mo);
                int.TryParse(wsa.Length >= 8 ? wsa.Substring(6, 2) : "0", out int d);
                int.TryParse(wsa.Length >= 10 ? wsa.Substring(8, 2) : "0", out int h);
                config.WorkTimeBeginYear = y;
                config.WorkTimeBeginMonth = mo;
                config.WorkTimeBeginDate = d;
                config.WorkTimeBeginHour = h;
            }
            // The stop time follows the same rule and fills the WorkTimeEnd fields.
            if (!string.IsNullOrEmpty(wsp) && wsp.Length >= 8)
            {
                int.TryParse(wsp.Substring(0, 4), out int y);
                int.TryParse(wsp.Length >= 6 ? wsp.Substring(4, 2) : "0", out int mo);
                int.TryParse(wsp.Length >= 8 ? wsp.Substring(6, 2) : "0", out int d);
                int.TryParse(wsp.Length >= 10 ? wsp.Substring(8, 2) : "0", out int h);
                config.WorkTimeEndYear = y;
                config.WorkTimeEndMonth = mo;
                config.WorkTimeEndDate = d;
                config.WorkTimeEndHour = h;
            }
        }

        /// <summary>
        /// 解析采样数据响应
        /// </summary>
        private void ParseSensorDataResponse(JObject json)
        {
            // Timestamp is the PC's receive time, not a time sent by the device.
            var data = new CTDDataPoint
            {
                Timestamp = DateTime.Now
            };

            // Channels missing from the reply read as 0, the same as a real zero.
            data.Conductivity = GetDouble(json, "C");
            data.Temperature = GetDouble(json, "T");
            data.Depth = GetDouble(json, "D");
            data.Salinity = GetDouble(json, "S");
            data.Density = GetDouble(json, "Density");
            data.SoundVelocity = GetDouble(json, "SoundVelocity");

            // 收集非标准通道，统一以原始 JSON 键名存入 ExtraSensors
            foreach (var prop in json.Properties())
            {
                if (KnownSensorKeys.Contains(prop.Name)) continue;
                if (prop.Value.Type == JTokenType.Float || prop.Value.Type == JTokenType.Integer)
                {
                    if (double.TryParse(prop.Value.ToString(), out double extra))
                        data.ExtraSensors[prop.Name] = extra;
                }
            }

            // _lastData is replaced before DataReceived fires, so a handler that reads LastData
            // sees this point.
            _lastData = data;
            DataReceived?.Invoke(this, data);
        }

        /// <summary>
        /// 解析标定参数响应
        /// </summary>
        private void ParseCalibrationResponse(JObject json)
        {
            // Reads four coefficients each for Tp, Dp and Cp from keys Tp1–Tp4, Dp1–Dp4 and
            // Cp1–Cp4, with index 0 holding key 1; the arrays in CalibrationParams must have at
            // least four entries.
            var param = new CalibrationParams();
            param.Tp[0] = GetDouble(json, "Tp1");
            param.Tp[1] = GetDouble(json, "Tp2");
            param.Tp[2] = GetDouble(json, "Tp3");
            param.Tp[3] = GetDouble(json, "Tp4");
            param.Dp[0] = GetDouble(json, "Dp1");
            param.Dp[1] = GetDouble(json, "Dp2");
            param.Dp[2] = GetDouble(json, "Dp3");
            param.Dp[3] = GetDouble(json, "Dp4");
            param.Cp[0] = GetDouble(json, "Cp1");
            param.Cp[1] = GetDouble(json, "Cp2");
            param.Cp[2] = GetDouble(json, "Cp3");
            param.Cp[3] = GetDouble(json, "Cp4");

            CalibrationReceived?.Invoke(this, param);
        }

        /// <summary>
        /// A missing key and a value that fails to parse both return 0. A JSON null prints as empty
        /// text, fails the parse and also gives 0.
        /// </summary>
        private static double GetDouble(JObject json, string key)
        {
            var token = json[key];
            if (token == null) return 0;
            if (double.TryParse(token.ToString(), out double val)) return val;
            return 0;
        }

        /// <summary>
        /// Same rule for integers; a fractional value such as 2.5 fails int.TryParse and becomes 0.
        /// </summary>
        private static int GetInt(JObject json, string key)
        {
            var token = json[key];
            if (token == null) return 0;
            if (int.TryParse(token.ToString(), out int val)) return val;
            return 0;
        }

        /// <summary>
        /// Same rule for 64-bit integers.
        /// </summary>
        private static long GetLong(JObject json, string key)
        {
            var token = json[key];
            if (token == null) return 0;
            if (long.TryParse(token.ToString(), out long val)) return val;
            return 0;
        }

        /// <summary>
        /// For each instrument family, the code ending in 1 is the self-contained variant and the
        /// one ending in 2 the direct-read variant. Any other code gives the localized
        /// unknown-device text with the number filled in.
        /// </summary>
        private static string GetDeviceTypeName(int code)
        {
            return code switch
            {
                111 => Loc.T("Svc_TypeSelfContainedPressure"),
                112 => Loc.T("Svc_TypeDirectReadPressure"),
                121 => Loc.T("Svc_TypeSelfContainedTemperature"),
                122 => Loc.T("Svc_TypeDirectReadTemperature"),
                141 => Loc.T("Svc_TypeSelfContainedTempDepth"),
                142 => Loc.T("Svc_TypeDirectReadTempDepth"),
                151 => Loc.T("Svc_TypeSelfContainedTempSalt"),
                152 => Loc.T("Svc_TypeDirectReadTempSalt"),
                161 => Loc.T("Svc_TypeSelfContainedCTD"),
                162 => Loc.T("Svc_TypeDirectReadCTD"),
                171 => Loc.T("Svc_TypeSelfContainedMultiParam"),
                172 => Loc.T("Svc_TypeDirectReadMultiParam"),
                _ => Loc.T("Svc_UnknownDevice", code)
            };
        }

        /// <summary>
        /// Case-insensitive, so keys such as "c" or "density" also count as standard channels and
        /// are kept out of ExtraSensors.
        /// </summary>
        private static readonly HashSet<string> KnownSensorKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "Type", "C", "T", "D", "S", "Density", "SoundVelocity"
        };
        #endregion

        #region 发送命令
        /// <summary>
        /// Returns true only when Write accepted the whole buffer. A null or closed port returns
        /// false without an error event. A timeout clears the output buffer and reports it. A
        /// removal-type exception reports it and starts Disconnect on another task.
        /// </summary>
        private bool SendBytes(byte[] data, bool logFrame = true)
        {
            if (logFrame)
            {
                // The TX line decodes the bytes as UTF-8, so JSON commands read as text while
                // binary frames appear as raw characters.
                LogMessage?.Invoke(this, LogMessageEventArgs.Plain("TX: " + Encoding.UTF8.GetString(data)));
            }

            SerialPort? port;
            // The reference is copied under _lock and used outside it. If Disconnect runs
            // meanwhile, the IsOpen check or Write fails and the failure path handles it.
            lock (_lock) { port = _serialPort; }
            if (port == null) return false;

            string? writeError = null;
            bool deviceLost = false;

            try
            {
                lock (_writeLock)
                {
                    // 若端口已关闭，则直接返回失败
                    if (!port.IsOpen)
                        return false;

                    port.Write(data, 0, data.Length);
                    return true;
                }
            }
            catch (TimeoutException)
            {
                writeError = Loc.T("Svc_MsgWriteTimeout");
                // Discarding the output buffer drops whatever part of the frame is still queued,
                // so it is not sent later ahead of the next command.
                try { port.DiscardOutBuffer(); } catch { }
            }
            catch (Exception ex)
            {
                writeError = Loc.T("Svc_MsgSendFailed", ex.Message);

                if (IsDeviceRemovedException(ex))
                {
                    deviceLost = true;
                    LogMessage?.Invoke(this, LogMessageEventArgs.Localized("Svc_MsgDeviceLost"));
                }
            }

            if (writeError != null)
            {
                ErrorOccurred?.Invoke(this, writeError);
            }

            if (deviceLost)
            {
                // Disconnect is queued on a task rather than called here, so this method returns
                // without waiting for polling to stop and the port to be detached.
                _ = Task.Run(() => Disconnect());
            }

            return false;
        }

        /// <summary>
        /// 发送查询基本数据请求
        /// </summary>
        public Task<bool> RequestBasicDataAsync()
        {
            // Poll request: it is not echoed to the UI log, and OnJsonReceived keeps its reply out
            // of the RX log too.
            return Task.Run(() => SendBytes(_jsonHandler.GetBasicData(), logFrame: false));
        }

        /// <summary>
        /// 发送查询采样数据请求
        /// </summary>
        public Task<bool> RequestSensorDataAsync()
        {
            return Task.Run(() => SendBytes(_jsonHandler.GetSensorData(), logFrame: false));
        }

        /// <summary>
        /// 设置RTC时间
        /// </summary>
        public Task<bool> SetRTCAsync(string data)
        {
            // Like every send method here, the task's bool reports only whether the bytes were
            // written; any device reply comes back later through the receive path and its events.
            // Set commands such as this one appear in the UI log as TX lines, unlike the poll
            // requests.
            return Task.Run(() => SendBytes(_jsonHandler.SetRTC(data)));
        }

        /// <summary>
        /// 设置设备ID
        /// </summary>
        public Task<bool> SetIDAsync(string id)
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetID(id)));
        }

        /// <summary>
        /// 设置机型
        /// </summary>
        public Task<bool> SetKindAsync(int kind)
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetKind(kind)));
        }

        /// <summary>
        /// 设置串口波特率
        /// </summary>
        public Task<bool> SetSerialBaudrateAsync(int baudrate)
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetSerialBaudrate(baudrate)));
        }

        /// <summary>
        /// 设置采样模式和频率
        /// </summary>
        public Task<bool> SetSampleModeHzAsync(int mode, int hz)
        {
            // The cached mode and rate are updated once the command is written, without waiting
            // for the device to accept it; the next basic-data reply overwrites them with the
            // device's values.
            return Task.Run(() =>
            {
                bool result = SendBytes(_jsonHandler.SetSampleModeHz(mode, hz));
                if (result)
                {
                    _currentDevice.SampleMode = mode;
                    _currentDevice.SampleHz = hz;
                }
                return result;
            });
        }

        /// <summary>
        /// 设置Modbus地址
        /// </summary>
        public Task<bool> SetModbusAddressAsync(int address)
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetModbusAddress(address)));
        }

        /// <summary>
        /// 设置另类采样模式
        /// </summary>
        public Task<bool> SetOtherSampleModeAsync(int burstPeriod, int burstDur, int burstHz)
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetOtherSampleMode(burstPeriod, burstDur, burstHz)));
        }

        /// <summary>
        /// 设置分区段采样模式
        /// </summary>
        public Task<bool> SetZoneSampleModeAsync(
            int dStart1, int dEnd1, int d1Hz,
            int dStart2, int dEnd2, int d2Hz,
            int dStart3, int dEnd3, int d3Hz,
            int defaultHz)
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetZoneSampleMode(
                dStart1, dEnd1, d1Hz,
                dStart2, dEnd2, d2Hz,
                dStart3, dEnd3, d3Hz,
                defaultHz)));
        }

        /// <summary>
        /// 查询另类采样模式 + 分区段采样模式的当前配置
        /// </summary>
        public Task<bool> GetOtherSampleModeAsync()
        {
            // The reply comes back as GetOtherSampleModeR and is raised through
            // OtherSampleModeConfigReceived with all fourteen fields.
            return Task.Run(() => SendBytes(_jsonHandler.GetOtherSampleMode()));
        }

        /// <summary>
        /// 查询意外样本电导率 DW 采集通道的当前配置
        /// </summary>
        public Task<bool> GetSurpriseSampleDWAsync()
        {
            // The reply, GetSurpriseSampleDWR, is raised through SurpriseSampleDWConfigReceived.
            return Task.Run(() => SendBytes(_jsonHandler.GetSurpriseSampleDW()));
        }

        /// <summary>
        /// 设置意外样本电导率 DW 采集通道
        /// </summary>
        public Task<bool> SetSurpriseSampleDWAsync(int enable, int channelIndex, double speed, int hz)
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetSurpriseSampleDW(enable, channelIndex, speed, hz)));
        }

        /// <summary>
        /// 压力置零
        /// </summary>
        public Task<bool> SetPressureZeroAsync()
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetPressureZero()));
        }

        /// <summary>
        /// 设置工作时间
        /// </summary>
        public Task<bool> SetWorkTimeAsync(string start, string stop)
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetWorkTime(start, stop)));
        }

        /// <summary>
        /// 清空存储空间
        /// </summary>
        public Task<bool> ClearStorageSpaceAsync()
        {
            return Task.Run(() => SendBytes(_jsonHandler.ClearStorageSpace()));
        }

        /// <summary>
        /// 开始备份数据
        /// </summary>
        public Task<bool> GetBackupStartAsync(string start, string stop)
        {
            // This call does not switch to backup raw mode; StartBackupRawMode is called
            // separately.
            return Task.Run(() => SendBytes(_jsonHandler.GetBackupStart(start, stop)));
        }

        /// <summary>
        /// 查询备份记录统计
        /// </summary>
        public Task<bool> GetBackupStartPreAsync(string start, string stop)
        {
            // The GetBackupStartPreR reply becomes a list of (type, count) pairs through
            // ParseBackupPreviewResponse.
            return Task.Run(() => SendBytes(_jsonHandler.GetBackupStartPre(start, stop)));
        }

        /// <summary>
        /// 结束备份
        /// </summary>
        public Task<bool> GetBackupStopAsync()
        {
            return Task.Run(() => SendBytes(_jsonHandler.GetBackupStop()));
        }

        /// <summary>
        /// 通用 JSON 请求发送（用于来自协议层的请求）
        /// </summary>
        public Task<bool> SendJsonRequestAsync(string type, object? data = null)
        {
            // Type and data are passed to the JSON handler as they are.
            return Task.Run(() => SendBytes(_jsonHandler.BuildRequestBytes(type, data)));
        }

        /// <summary>
        /// 读取标定参数
        /// </summary>
        public Task<bool> ReadCalibrationAsync(string deviceId)
        {
            // The GetParameterR reply is parsed by ParseCalibrationResponse and kept out of the RX
            // log.
            return Task.Run(() => SendBytes(_jsonHandler.ReadParameter(deviceId)));
        }

        /// <summary>
        /// 写入标定参数
        /// </summary>
        public Task<bool> WriteCalibrationAsync(string deviceId, double[] tp, double[] dp, double[] cp)
        {
            // The three arrays are passed to the JSON handler as given; their lengths are not
            // checked here.
            return Task.Run(() => SendBytes(_jsonHandler.WriteParameter(deviceId, tp, dp, cp)));
        }

        /// <summary>
        /// 读取 Cdom 参数
        /// </summary>
        public Task<bool> ReadCdomParameterAsync()
        {
            return Task.Run(() => SendBytes(_jsonHandler.GetCDOMParameter()));
        }

        /// <summary>
        /// 写入 Cdom 参数
        /// </summary>
        public Task<bool> WriteCdomParameterAsync(double a, double b)
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetCDOMParameter(a, b)));
        }

        /// <summary>
        /// 读取 pH 参数
        /// </summary>
        public Task<bool> ReadPhParameterAsync()
        {
            return Task.Run(() => SendBytes(_jsonHandler.GetpHParameter()));
        }

        /// <summary>
        /// 写入 pH 参数
        /// </summary>
        public Task<bool> WritePhParameterAsync(double a0, double a1)
        {
            return Task.Run(() => SendBytes(_jsonHandler.SetpHParameter(a0, a1)));
        }

        /// <summary>
        /// 发送心跳请求
        /// </summary>
        public Task<bool> SendHeartbeatRequestAsync()
        {
            return Task.Run(() =>
            {
                // Binary command 04 with sub-command 01 and a one-byte 0x22 payload; the reply
                // arrives as a 0x04 frame for HandleHeartbeatResponse.
                var req = new byte[] { 0x22 };
                byte[] frame = _binaryParser.BuildFrame(0x04, 0x01, req);
                return SendBytes(frame);
            });
        }

        /// <summary>
        /// 发送系统复位命令
        /// </summary>
        public Task<bool> SendSystemResetAsync()
        {
            return Task.Run(() =>
            {
                // Same 05 03 frame with payload 11 22 33 that StartFirmwareUpgradeAsync sends, but
                // here the baud rate is not changed and no session starts, so HandleBootResponse
                // ignores any 02 reply.
                byte[] frame = _binaryParser.BuildFrame(0x05, 0x03, new byte[] { 0x11, 0x22, 0x33 });
                return SendBytes(frame);
            });
        }

        /// <summary>
        /// 启动固件升级
        /// 流程：保存波特率 → 停止轮询 → 发送 05 03 复位 → 切换到 Boot 固定波特率
        /// </summary>
        public Task<bool> StartFirmwareUpgradeAsync(string firmwarePath, byte[] versionBytes)
        {
            // Returns true once the port is at 115200 and the session is waiting for the device.
            // The transfer itself runs through HandleBootResponse and is reported by
            // FirmwareUpgradeProgress, not by this task.
            return Task.Run(async () =>
            {
                try
                {
                    // The version must be exactly three bytes and the file non-empty; otherwise
                    // the method returns false before any session state is set.
                    if (versionBytes == null || versionBytes.Length != 3)
                        return false;

                    var firmwareBytes = File.ReadAllBytes(firmwarePath);
                    if (firmwareBytes.Length == 0)
                        return false;

                    // 保存原始波特率（升级结束后恢复）
                    lock (_lock)
                    {
                        if (_serialPort == null || !_serialPort.IsOpen)
                            return false;
                        // Saved under _lock from the same open port that is reconfigured below.
                        _fwSavedBaudRate = _serialPort.BaudRate;
                    }

                    _fwFileBytes = firmwareBytes;
                    Array.Copy(versionBytes, _fwVersionBytes, 3);
                    // Rounds up to whole 512-byte blocks: 1024 bytes give 2 blocks, and 1025 give
                    // 3.
                    _fwTotalBlocks = (firmwareBytes.Length + FirmwareBlockSize - 1) / FirmwareBlockSize;
                    _fwTransferEnabled = false;

                    // 打开诊断日志（覆盖上次）
                    _fwLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware_upgrade.log");
                    try
                    {
                        File.WriteAllText(_fwLogPath,
                            $"=== 固件升级会话 {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\r\n" +
                            $"文件: {firmwarePath}\r\n大小: {firmwareBytes.Length} 字节, 总块数: {_fwTotalBlocks}, " +
                            $"版本: V{versionBytes[0]}.{versionBytes[1]}.{versionBytes[2]}, 原波特率: {_fwSavedBaudRate}\r\n");
                    }
                    catch { }

                    // 升级期间停止轮询
                    _fwWasPolling = _isPolling;
                    // Polling state is recorded before stopping so that EndFirmwareSession can
                    // resume it; with polling stopped, no poll commands go out while the baud rate
                    // changes.
                    StopPolling();

                    // 在当前波特率下先发送 05 03 复位命令
                    byte[] resetFrame = _binaryParser.BuildFrame(
                        0x05,
                        0x03,
                        new byte[] { 0x11, 0x22, 0x33 });

                    // The reset is sent at the application baud rate. If it cannot be written, the
                    // session state is cleared and the task returns false.
                    bool resetSent = SendBytes(resetFrame, logFrame: true);
                    FwLog("TX 05 03 11 22 33 请求复位 → " + (resetSent ? "ok" : "失败"));
                    if (!resetSent)
                    {
                        EndFirmwareSession();
                        return false;
                    }

                    // 等待该命令被发送出去，再切换到 Boot 固定波特率
                    await Task.Delay(50);

                    // After the 50 ms pause the port is checked again under _lock, because it may
                    // have been disconnected meanwhile. Setting BaudRate on an open SerialPort
                    // applies without reopening it.
                    lock (_lock)
                    {
                        if (_serialPort == null || !_serialPort.IsOpen)
                        {
                            FwLog("切换波特率前串口已关闭，中止");
                            EndFirmwareSession();
                            return false;
                        }
                        _serialPort.BaudRate = FirmwareBootBaudRate;
                    }

                    // Bytes buffered in the binary parser around the switch are dropped.
                    // _fwSessionActive is set only after this, so any 02 frame received earlier is
                    // ignored.
                    _binaryParser.Reset();

                    // 切换完成后启用 Bootloader 会话
                    _fwSessionActive = true;
                    FwLog($"已切换到 {FirmwareBootBaudRate}，等待设备 Bootloader 请求");

                    return true;
                }
                catch (Exception ex)
                {
                    // Exceptions, such as an unreadable firmware file, are reported, and any
                    // partly set session state is cleared.
                    ErrorOccurred?.Invoke(this, ex.Message);
                    EndFirmwareSession();
                    return false;
                }
            });
        }

        /// <summary>
        /// 取消固件升级（用户手动中止）
        /// </summary>
        public void CancelFirmwareUpgrade()
        {
            // Acts only while the bootloader session is active. It restores the baud rate and
            // polling but sends nothing to the device and raises no progress event.
            if (!_fwSessionActive) return;
            FwLog("用户取消升级");
            EndFirmwareSession();
        }
        #endregion

        #region 轮询
        /// <summary>
        /// 启动定时轮询
        /// </summary>
        /// <param name="intervalMs">轮询间隔（毫秒）</param>
        public void StartPolling(int intervalMs = 100)
        {
            // A call while polling is already running does nothing, so a new interval is ignored
            // until StopPolling. The interval is clamped (50 becomes 100 and 20000 becomes 10000),
            // and the first tick fires at once because the due time is 0.
            if (_isPolling) return;

            _isPolling = true;
            _pollingCounter = 0;
            _pollingIntervalMs = Math.Clamp(intervalMs, MinPollingIntervalMs, MaxPollingIntervalMs);

            _pollingTimer = new Timer(
                PollingCallback,
                null,
                0,
                _pollingIntervalMs);

            LogMessage?.Invoke(this, LogMessageEventArgs.Localized("Svc_MsgPollingStarted"));
        }

        /// <summary>
        /// 停止轮询
        /// </summary>
        public void StopPolling()
        {
            // The flag is cleared before disposing, so a tick that starts now returns early.
            // Timer.Dispose does not wait for callbacks that are already running.
            _isPolling = false;
            _pollingTimer?.Dispose();
            _pollingTimer = null;
        }

        /// <summary>
        /// Bounds for every polling interval: 100 ms to 10 s.
        /// </summary>
        private const int MinPollingIntervalMs = 100;
        private const int MaxPollingIntervalMs = 10000;

        /// <summary>
        /// 根据当前配置的采样频率计算合适的轮询间隔
        /// Mode=0（连续采样）：轮询间隔 = 1000 / SampleHz
        /// 其他模式：使用较长的默认间隔
        /// </summary>
        private void AdjustPollingInterval()
        {
            // Has no effect while polling is stopped or when SampleHz is not positive. In mode 0
            // the interval is 1000/SampleHz truncated and then clamped: 4 Hz gives 250 ms, and 16
            // Hz gives 62, raised to 100 ms. Any other mode uses 2000 ms.
            if (!_isPolling || _currentDevice.SampleHz <= 0)
                return;

            int newInterval;
            if (_currentDevice.SampleMode == 0)
            {
                // 连续采样：轮询频率应≥采样频率
                newInterval = (int)(1000.0 / _currentDevice.SampleHz);
            }
            else
            {
                // 间歇采样/其他模式：使用较长间隔
                newInterval = 2000;
            }

            newInterval = Math.Clamp(newInterval, MinPollingIntervalMs, MaxPollingIntervalMs);

            if (newInterval != _pollingIntervalMs)
            {
                _pollingIntervalMs = newInterval;
                // A due time of 0 means that a changed interval also triggers an immediate tick.
                _pollingTimer?.Change(0, newInterval);
                LogMessage?.Invoke(
                    this,
                    LogMessageEventArgs.Localized("Svc_MsgPollingIntervalAdjusted", newInterval, _currentDevice.SampleMode, _currentDevice.SampleHz));
            }
        }

        /// <summary>
        /// 轮询定时器回调
        /// 每10次轮询发送一次基本数据请求，与之错开5次发送一次采样数据请求
        /// </summary>
        private async void PollingCallback(object? state)
        {
            // The timer callback is async void, so every exception is caught inside it. A tick is
            // dropped while the previous one is still sending.
            if (!_isPolling || !IsConnected) return;

            // 上一轮"发送 + 等应答"尚未完成时跳过本次触发
            if (Interlocked.Exchange(ref _pollingBusy, 1) == 1) return;

            try
            {
                // Only ticks that got the busy flag are counted, so skipped ticks delay the
                // schedule rather than shifting it. Counts 5, 15, 25… send sensor requests, counts
                // 10, 20, 30… send basic requests, and the other eight do nothing. At the default
                // 100 ms each request goes out about once per second, 500 ms apart.
                int counter = Interlocked.Increment(ref _pollingCounter);

                // 每10次轮询发送一次基本数据请求
                if (counter % 10 == 0)
                {
                    // The await keeps _pollingBusy set until the write task finishes; it does not
                    // wait for the device's reply.
                    await RequestBasicDataAsync();
                }

                // 每10次轮询发送一次采样数据请求
                else if (counter % 10 == 5)
                {
                    await RequestSensorDataAsync();
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, Loc.T("Svc_MsgPollingError", ex.Message));
            }
            finally
            {
                // Released in finally, so an exception cannot leave later ticks blocked.
                Interlocked.Exchange(ref _pollingBusy, 0);
            }
        }

        /// <summary>
        /// 判断设备类型是否为直读型
        /// </summary>
        private static bool IsDirectReadCode(int code)
        {
            // True only for 112, 122, 142, 152 and 162.
            return code switch
            {
                112 or 122 or 142 or 152 or 162 => true, // 各直读类型
                _ => false
            };
        }
        #endregion

        public void Dispose()
        {
            // Disconnect closes the port on a background task, so Dispose returns before the port
            // is actually closed.
            Disconnect();
            GC.SuppressFinalize(this);
        }
    }
}
