// Stand-in for the instrument's end of the serial cable: a pseudo-terminal on Linux, a COM port
// elsewhere.
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace TELROTIA.Stubs
{
    /// <summary>The instrument's end of the serial line.</summary>
    public abstract class SerialLine : IDisposable
    {
        /// <summary>The port name the program connects to.</summary>
        public abstract string PortName { get; }

        /// <summary>Reads what has arrived, waiting at most timeoutMs; 0 when nothing came.</summary>
        public abstract int Read(byte[] buffer, int timeoutMs);

        /// <summary>Writes all of data.</summary>
        public abstract void Write(byte[] data);

        public abstract void Dispose();

        /// <summary>A pseudo-terminal on Linux; elsewhere the COM port comPort.</summary>
        public static SerialLine Open(string? comPort)
        {
            if (OperatingSystem.IsLinux())
                return new PtyLine();
            return new ComLine(comPort ?? throw new ArgumentException("A COM port name is needed here", nameof(comPort)));
        }
    }

    /// <summary>
    /// A pseudo-terminal: the instrument holds the master, the program opens the slave
    /// (/dev/pts/N). The instrument also keeps the slave open, so the line keeps its raw settings
    /// and stays readable while the program has it closed.
    /// </summary>
    internal sealed class PtyLine : SerialLine
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, POLLIN = 1, EINTR = 4;
        private readonly int _master;
        private readonly int _slave;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, nuint count, int timeoutMs);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);

        public PtyLine()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException($"No pseudo-terminal (errno {Marshal.GetLastPInvokeError()})");
            PortName = Marshal.PtrToStringAnsi(ptsname(_master))!;
            _slave = open(PortName, O_RDWR | O_NOCTTY);
            // Raw both ways: CR, XON/XOFF, ^C and DEL pass as they are, and nothing is echoed.
            var termios = new byte[256];
            if (_slave < 0 || tcgetattr(_slave, termios) != 0)
                throw new IOException($"Cannot open {PortName} (errno {Marshal.GetLastPInvokeError()})");
            cfmakeraw(termios);
            tcsetattr(_slave, TCSANOW, termios);
        }

        public override string PortName { get; }

        public override int Read(byte[] buffer, int timeoutMs)
        {
            var fd = new PollFd { Fd = _master, Events = POLLIN };
            if (poll(ref fd, 1, timeoutMs) <= 0 || (fd.Revents & POLLIN) == 0)
                return 0;
            return (int)Math.Max(0, read(_master, buffer, buffer.Length));
        }

        public override void Write(byte[] data)
        {
            int done = 0;
            while (done < data.Length)
            {
                var rest = done == 0 ? data : data[done..];
                nint n = write(_master, rest, rest.Length);
                if (n < 0 && Marshal.GetLastPInvokeError() != EINTR)
                    throw new IOException($"Write to {PortName} failed (errno {Marshal.GetLastPInvokeError()})");
                done += (int)Math.Max(0, n);
            }
        }

        public override void Dispose()
        {
            close(_slave);
            close(_master);
        }
    }

    /// <summary>A COM port (one end of a virtual null-modem pair, or a real cable).</summary>
    internal sealed class ComLine : SerialLine
    {
        private readonly SerialPort _port;

        public ComLine(string portName)
        {
            _port = new SerialPort(portName, 115200) { Handshake = Handshake.None };
            _port.Open();
        }

        public override string PortName => _port.PortName;

        public override int Read(byte[] buffer, int timeoutMs)
        {
            _port.ReadTimeout = Math.Max(1, timeoutMs);
            try
            {
                return _port.Read(buffer, 0, buffer.Length);
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        public override void Write(byte[] data) => _port.Write(data, 0, data.Length);

        public override void Dispose() => _port.Dispose();
    }
}
