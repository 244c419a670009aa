/*
 * Serial port settings, defaulting to COM1 at 115200 baud with 8 data bits, no parity and one stop
 * bit.
 */
using System.IO.Ports;

namespace TELROTIA.Models
{
    public class SerialConfig
    {
        public string PortName { get; set; } = "COM1";
        public int BaudRate { get; set; } = 115200;
        public int DataBits { get; set; } = 8;
        public Parity Parity { get; set; } = Parity.None;
        public StopBits StopBits { get; set; } = StopBits.One;
    }
}
