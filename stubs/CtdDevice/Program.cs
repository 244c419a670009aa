// Stand-in for the CTD instrument: the console start.
using System.Globalization;

namespace TELROTIA.Stubs
{
    /// <summary>
    /// Runs the instrument until Ctrl+C:
    /// <c>CtdDevice [--port COMx] [--days N] [--id ID] [--kind CODE] [--version X.Y.Z]</c>.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            if (args.Length % 2 != 0 || options.Keys.Except(new[] { "port", "days", "id", "kind", "version" }).Any())
            {
                Console.Error.WriteLine("usage: CtdDevice [--port COMx] [--days N] [--id ID] [--kind CODE] [--version X.Y.Z]");
                Console.Error.WriteLine("  on Linux a pseudo-terminal is made and --port is not used; elsewhere --port is needed");
                return 2;
            }

            using var device = new CtdDevice(
                options.GetValueOrDefault("port"),
                int.Parse(options.GetValueOrDefault("days", "0"), CultureInfo.InvariantCulture),
                options.GetValueOrDefault("id", "CTD00001"),
                int.Parse(options.GetValueOrDefault("kind", "162"), CultureInfo.InvariantCulture),
                options.GetValueOrDefault("version", "1.2.1"));
            device.Start();
            Console.WriteLine(OperatingSystem.IsLinux()
                ? $"CTD instrument on {device.PortName}: connect the program to {device.PortName} (LD_PRELOAD=ptyshim.so)"
                : $"CTD instrument on {device.PortName}: connect the program to the other end of its port pair");
            Console.WriteLine("Ctrl+C stops it.");

            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
            return 0;
        }
    }
}
