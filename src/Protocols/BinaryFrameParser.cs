using System;
using System.Collections.Generic;
using TELROTIA.Helpers;
using TELROTIA.Services;

namespace TELROTIA.Protocols
{
    /// <summary>
    /// Binary frames of the device protocol, carried on the same line as the JSON commands.
    /// <code>
    /// offset  size  field
    /// 0       1     0xAA  sync
    /// 1       1     0x55  sync
    /// 2       2     N, the body length, big-endian (2..1024)
    /// 4       N     body: cmd, sub, payload...
    /// 4+N     2     CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF) over the length and body
    ///               bytes, big-endian
    /// 6+N     1     0xA5  end
    /// </code>
    /// The sync and end bytes are not printable ASCII, so the JSON assembler reading the same
    /// stream drops a frame it sees, even one whose body or CRC holds a '{'. Bytes outside a frame
    /// (JSON text, noise) are skipped; a frame whose CRC does not match is reported through
    /// ErrorOccurred and the search resumes one byte after its first sync byte. A frame without
    /// its end byte counts as failing its CRC.
    /// </summary>
    public class BinaryFrameParser
    {
        private const byte Sync1 = 0xAA;
        private const byte Sync2 = 0x55;
        private const byte End = 0xA5;
        private const int HeaderSize = 4;
        private const int CrcSize = 2;
        private const int TrailerSize = CrcSize + 1;
        private const int MinBodyLength = 2;
        private const int MaxBodyLength = 1024;

        private readonly List<byte> _buffer = new();
        private readonly object _lock = new();
        /// <summary>The protocol family of the device on the line; the framing is the same for all.</summary>
        private DeviceType _deviceType = DeviceType.Unknown;

        /// <summary>Raised in stream order, on the thread that called ProcessBytes.</summary>
        public event EventHandler<BinaryFrameEventArgs>? FrameReceived;

        /// <summary>Raised with a description when a frame fails its checksum.</summary>
        public event EventHandler<string>? ErrorOccurred;

        public void SetDeviceType(DeviceType deviceType)
        {
            _deviceType = deviceType;
        }

        /// <summary>Drops any partly received frame.</summary>
        public void Reset()
        {
            lock (_lock)
            {
                _buffer.Clear();
            }
        }

        /// <summary>Feeds received bytes; they may hold part of a frame, or several frames.</summary>
        public void ProcessBytes(byte[] data)
        {
            lock (_lock)
            {
                _buffer.AddRange(data);
                while (TryTakeFrame(out var body))
                {
                    if (body != null)
                        FrameReceived?.Invoke(this, new BinaryFrameEventArgs(body));
                }
            }
        }

        /// <summary>
        /// Takes the next frame off the buffer. Returns false when more bytes are needed; body is
        /// null when bytes were only skipped.
        /// </summary>
        private bool TryTakeFrame(out byte[]? body)
        {
            body = null;
            int start = 0;
            while (start < _buffer.Count && !(_buffer[start] == Sync1
                   && (start + 1 == _buffer.Count || _buffer[start + 1] == Sync2)))
                start++;
            if (start > 0)
            {
                _buffer.RemoveRange(0, start);
                return true;
            }
            if (_buffer.Count < HeaderSize)
                return false;

            int length = (_buffer[2] << 8) | _buffer[3];
            if (length < MinBodyLength || length > MaxBodyLength)
            {
                _buffer.RemoveAt(0);
                return true;
            }
            if (_buffer.Count < HeaderSize + length + TrailerSize)
                return false;

            var frame = _buffer.GetRange(0, HeaderSize + length + TrailerSize).ToArray();
            ushort expected = (ushort)((frame[HeaderSize + length] << 8) | frame[HeaderSize + length + 1]);
            if (Crc16(frame, 2, length + 2) != expected || frame[^1] != End)
            {
                _buffer.RemoveAt(0);
                ErrorOccurred?.Invoke(this, Loc.T("Svc_MsgFrameChecksumError", frame[HeaderSize], length));
                return true;
            }

            _buffer.RemoveRange(0, frame.Length);
            body = new byte[length];
            Array.Copy(frame, HeaderSize, body, 0, length);
            return true;
        }

        /// <summary>Frames a body of the form [cmd, sub, payload...].</summary>
        public byte[] BuildFrame(byte[] body)
        {
            if (body.Length < MinBodyLength || body.Length > MaxBodyLength)
                throw new ArgumentException("Body length out of range", nameof(body));

            var frame = new byte[HeaderSize + body.Length + TrailerSize];
            frame[0] = Sync1;
            frame[1] = Sync2;
            frame[2] = (byte)(body.Length >> 8);
            frame[3] = (byte)(body.Length & 0xFF);
            Array.Copy(body, 0, frame, HeaderSize, body.Length);
            ushort crc = Crc16(frame, 2, body.Length + 2);
            frame[HeaderSize + body.Length] = (byte)(crc >> 8);
            frame[HeaderSize + body.Length + 1] = (byte)(crc & 0xFF);
            frame[^1] = End;
            return frame;
        }

        /// <summary>Frames [cmd, sub, payload...].</summary>
        public byte[] BuildFrame(byte cmd, byte sub, byte[] payload)
        {
            var body = new byte[2 + payload.Length];
            body[0] = cmd;
            body[1] = sub;
            Array.Copy(payload, 0, body, 2, payload.Length);
            return BuildFrame(body);
        }

        private static ushort Crc16(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }

    /// <summary>One received frame body.</summary>
    public class BinaryFrameEventArgs : EventArgs
    {
        /// <summary>The whole body without framing: Content[0] is Cmd, Content[1] the sub command.</summary>
        public byte[] Content { get; }

        public byte Cmd => Content[0];

        public BinaryFrameEventArgs(byte[] content)
        {
            Content = content;
        }
    }
}
