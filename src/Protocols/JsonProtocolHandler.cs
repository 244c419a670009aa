/*
 * Frames incoming serial bytes into JSON objects and builds outgoing JSON commands. Bytes go one
 * at a time into a 4096-character buffer. A frame opens at a '{' and brace depth is tracked until
 * it returns to zero. The text is then parsed and raised through JsonReceived, synchronously on
 * the caller's thread. Bytes outside a frame are dropped, and a bad byte, an overflow or a parse
 * failure discards the frame. Outgoing requests are compact UTF-8 objects whose Type field names
 * the command, with arguments under Data or as top-level keys.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace TELROTIA.Protocols
{
    public class JsonProtocolHandler
    {
        private const int BUFFER_SIZE = 4096;
        /// <summary>
        /// The buffer, count, start flag and depth persist between calls, so one frame may span
        /// many reads.
        /// </summary>
        private readonly char[] _rxBuffer = new char[BUFFER_SIZE];
        private int _rxCount;
        private bool _rxStartFlag;
        private int _braceDepth;

        public event EventHandler<JsonFrameEventArgs>? JsonReceived;

        /// <summary>
        /// Discards any partial frame; the next '{' then starts afresh.
        /// </summary>
        public void Reset()
        {
            _rxCount = 0;
            _rxStartFlag = false;
            _braceDepth = 0;
            Array.Clear(_rxBuffer, 0, _rxBuffer.Length);
        }

        public void ProcessByte(byte b)
        {
            // Each byte becomes one character, so only single-byte ASCII text is collected.
            char ch = (char)b;

            if (ch == '{')
            {
                // The first '{' opens a frame at depth 1.
                if (!_rxStartFlag)
                {
                    _rxStartFlag = true;
                    _rxCount = 0;
                    _braceDepth = 1;
                    _rxBuffer[_rxCount++] = ch;
                }
                else
                {
                    // A nested '{' deepens the count. If the buffer is full, the character is
                    // dropped but depth keeps counting, so the frame still ends at the matching
                    // brace.
                    _braceDepth++;
                    if (_rxCount < BUFFER_SIZE)
                    {
                        _rxBuffer[_rxCount++] = ch;
                    }
                }
            }
            else if (ch == '}' && _rxStartFlag)
            {
                if (_rxCount < BUFFER_SIZE)
                {
                    _rxBuffer[_rxCount++] = ch;
                }
                // The frame completes when depth returns to 0; for example, {"A":{"B":1}} goes 1,
                // 2, 1, 0 and is parsed at its last brace.
                _braceDepth--;
                if (_braceDepth == 0)
                {
                    string jsonStr = new string(_rxBuffer, 0, _rxCount);
                    ProcessJsonString(jsonStr);
                    // Cleared after the handler runs, which leaves the same idle state as a Reset
                    // inside ProcessJsonString.
                    _rxStartFlag = false;
                    _rxCount = 0;
                }
            }
            else if (_rxStartFlag)
            {
                // Tab, LF and CR are allowed; any other control byte, or a byte above 126,
                // abandons the frame, so UTF-8 multi-byte characters inside a frame abort it too.
                if (b != (byte)'\t' && b != (byte)'\n' && b != (byte)'\r' && (b < 32 || b > 126))
                {
                    Reset();
                }
                else
                {
                    if (_rxCount < BUFFER_SIZE)
                    {
                        _rxBuffer[_rxCount++] = ch;
                    }
                    else
                    {
                        // Overflow on an ordinary character abandons the whole frame, whereas
                        // overflowing braces are only dropped.
                        Reset();
                    }
                }
            }
        }

        /// <summary>
        /// offset plus length must lie within data; otherwise indexing throws partway, after the
        /// earlier bytes were already processed.
        /// </summary>
        public void ProcessBytes(byte[] data, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                ProcessByte(data[offset + i]);
            }
        }

        public void ProcessBytes(byte[] data)
        {
            ProcessBytes(data, 0, data.Length);
        }

        /// <summary>
        /// The general catch also traps exceptions thrown by JsonReceived subscribers, so a
        /// throwing handler resets the framer instead of reaching the byte feeder.
        /// </summary>
        private void ProcessJsonString(string jsonStr)
        {
            try
            {
                JObject jObj = JObject.Parse(jsonStr);
                JsonReceived?.Invoke(this, new JsonFrameEventArgs(jObj));
            }
            catch (JsonException)
            {
                Reset();
            }
            catch (Exception)
            {
                Reset();
            }
        }

        /// <summary>
        /// Produces {"Type":type}, adding a Data member serialised from data when one is given,
        /// with no whitespace; for example, GetBasicData sends {"Type":"GBD"}.
        /// </summary>
        public string BuildRequest(string type, object? data = null)
        {
            var json = new JObject
            {
                ["Type"] = type
            };
            if (data != null)
            {
                json["Data"] = JToken.FromObject(data);
            }
            return json.ToString(Formatting.None);
        }

        /// <summary>
        /// Each dictionary entry becomes a top-level key beside Type, and an entry named Type would
        /// overwrite it; for example, SetModbusAddress(5) gives
        /// {"Type":"SetModbusAddress","Data":5}.
        /// </summary>
        public string BuildRequest(string type, Dictionary<string, object> properties)
        {
            var json = new JObject
            {
                ["Type"] = type
            };
            foreach (var kvp in properties)
            {
                json[kvp.Key] = JToken.FromObject(kvp.Value);
            }
            return json.ToString(Formatting.None);
        }

        public byte[] BuildRequestBytes(string type, object? data = null)
        {
            string jsonStr = BuildRequest(type, data);
            return System.Text.Encoding.UTF8.GetBytes(jsonStr);
        }

        public byte[] BuildRequestBytes(string type, Dictionary<string, object> properties)
        {
            string jsonStr = BuildRequest(type, properties);
            return System.Text.Encoding.UTF8.GetBytes(jsonStr);
        }

        public byte[] GetBasicData() => BuildRequestBytes("GBD");
        public byte[] GetSensorData() => BuildRequestBytes("GSD");

        public byte[] SetID(string id) => BuildRequestBytes("SetID", new Dictionary<string, object> { ["Data"] = id });
        public byte[] SetKind(int kind) => BuildRequestBytes("SetKind", new Dictionary<string, object> { ["Data"] = kind });

        public byte[] SetModbusAddress(int address) => BuildRequestBytes("SetModbusAddress", new Dictionary<string, object> { ["Data"] = address });
        public byte[] SetSerialBaudrate(int baudrate) => BuildRequestBytes("SetSerialBaudrate", new Dictionary<string, object> { ["Data"] = baudrate });

        public byte[] SetSampleModeHz(int mode, int hz) => BuildRequestBytes("SetSampleModeHz",
            new Dictionary<string, object> { ["Mode"] = mode, ["Hz"] = hz });

        /// <summary>
        /// Mode is fixed at 12 here and 11 in SetZoneSampleMode; both send the SetOtherSampleMode
        /// type, so only Mode and the other keys differ between the two frames.
        /// </summary>
        public byte[] SetOtherSampleMode(int burstPeriod, int burstDur, int burstHz) => BuildRequestBytes("SetOtherSampleMode",
            new Dictionary<string, object> { ["Mode"] = 12, ["BurstPeriod"] = burstPeriod, ["BurstDur"] = burstDur, ["BurstHz"] = burstHz });

        public byte[] SetZoneSampleMode(int dStart1, int dEnd1, int d1Hz, int dStart2, int dEnd2, int d2Hz, int dStart3, int dEnd3, int d3Hz, int defaultHz) => BuildRequestBytes("SetOtherSampleMode",
            new Dictionary<string, object>
            {
                ["Mode"] = 11, ["DStart1"] = dStart1, ["DEnd1"] = dEnd1, ["D1Hz"] = d1Hz,
                ["DStart2"] = dStart2, ["DEnd2"] = dEnd2, ["D2Hz"] = d2Hz,
                ["DStart3"] = dStart3, ["DEnd3"] = dEnd3, ["D3Hz"] = d3Hz,
                ["DefaultHz"] = defaultHz
            });
        public byte[] GetOtherSampleMode() => BuildRequestBytes("GetOtherSampleMode");

        public byte[] SetPressureZero() => BuildRequestBytes("SetPressureZero",
            new Dictionary<string, object> { ["Data"] = 22 });

        public byte[] GetCDOMParameter() => BuildRequestBytes("GetCDOMParameter");
        public byte[] SetCDOMParameter(double a, double b) => BuildRequestBytes("SetCDOMParameter",
            new Dictionary<string, object> { ["A"] = a, ["B"] = b });

        public byte[] GetpHParameter() => BuildRequestBytes("GetpHParameter");

        public byte[] SetpHParameter(double a0, double a1) => BuildRequestBytes("SetpHParameter",
            new Dictionary<string, object> { ["a0"] = a0, ["a1"] = a1 });

        public byte[] GetSurpriseSampleDW() => BuildRequestBytes("GetSurpriseSampleDW");
        public byte[] SetSurpriseSampleDW(int enable, int channelIndex, double speed, int hz) => BuildRequestBytes("SetSurpriseSampleDW",
            new Dictionary<string, object> { ["Enable"] = enable, ["ChannelIndex"] = channelIndex, ["Speed"] = speed, ["Hz"] = hz });

        public byte[] GetBackupStartPre(string start, string stop) => BuildRequestBytes("GetBackupStartPre",
            new Dictionary<string, object> { ["Start"] = start, ["Stop"] = stop });

        public byte[] SetWorkTime(string start, string stop) => BuildRequestBytes("SetWorkTime",
            new Dictionary<string, object> { ["Start"] = start, ["Stop"] = stop });

        public byte[] SetRTC(string data) => BuildRequestBytes("SetRTC",
            new Dictionary<string, object> { ["Data"] = data });

        public byte[] ClearStorageSpace() => BuildRequestBytes("SetClearStorageSpace",
            new Dictionary<string, object> { ["Data"] = 22 });

        public byte[] GetBackupStart(string start, string stop) => BuildRequestBytes("GetBackupStart",
            new Dictionary<string, object> { ["Start"] = start, ["Stop"] = stop });
        public byte[] GetBackupStop() => BuildRequestBytes("GetBackupStop",
            new Dictionary<string, object> { ["Data"] = 22 });

        public byte[] ReadParameter(string id) => BuildRequestBytes("GetParameter",
            new Dictionary<string, object> { ["ID"] = id });

        /// <summary>
        /// tp, dp and cp must each hold at least four elements; indices 0 to 3 map to keys ending
        /// in 1 to 4.
        /// </summary>
        public byte[] WriteParameter(string id, double[] tp, double[] dp, double[] cp) => BuildRequestBytes("SetParameter",
            new Dictionary<string, object>
            {
                ["ID"] = id,
                ["Tp1"] = tp[0], ["Tp2"] = tp[1], ["Tp3"] = tp[2], ["Tp4"] = tp[3],
                ["Dp1"] = dp[0], ["Dp2"] = dp[1], ["Dp3"] = dp[2], ["Dp4"] = dp[3],
                ["Cp1"] = cp[0], ["Cp2"] = cp[1], ["Cp3"] = cp[2], ["Cp4"] = cp[3]
            });
    }

    public class JsonFrameEventArgs : EventArgs
    {
        public JObject Json { get; }

        /// <summary>
        /// A missing Type field yields an empty string, not null.
        /// </summary>
        public string Type => Json["Type"]?.ToString() ?? string.Empty;

        public JsonFrameEventArgs(JObject json)
        {
            Json = json;
        }

        /// <summary>
        /// Returns default(T) both when the key is absent and when conversion fails, so a result of
        /// 0 or null cannot tell a missing field from a real value.
        /// </summary>
        public T? GetValue<T>(string key)
        {
            var token = Json[key];
            if (token == null)
                return default;

            try
            {
                return token.ToObject<T>();
            }
            catch
            {
                return default;
            }
        }
    }
}
