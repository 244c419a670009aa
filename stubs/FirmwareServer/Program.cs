// Stand-in for the firmware update server: the console start.
namespace TELROTIA.Stubs
{
    /// <summary>Serves a folder of firmware files: <c>FirmwareServer &lt;folder&gt; [port]</c>.</summary>
    public static class Program
    {
        /// <summary>Starts the server and runs until the process is stopped.</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: FirmwareServer <folder of *.bin firmware files> [port]");
                return 2;
            }
            using var server = new FirmwareServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
            Console.WriteLine($"Firmware server at {server.ManifestUrl} (v2 manifest: {server.ManifestUrl}?schema=2)");
            Console.WriteLine($"Point the program at it: TELROTIA_FIRMWARE_URL={server.ManifestUrl}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
