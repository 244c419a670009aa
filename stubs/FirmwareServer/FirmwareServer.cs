// Stand-in for the firmware update server that OnlineFirmwareService reads its manifest from and
// downloads firmware from. Written from that caller; every answer is built from a folder of files.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace TELROTIA.Stubs
{
    /// <summary>
    /// The firmware update server, on 127.0.0.1. Each <c>*.bin</c> file in the folder whose name
    /// holds a version (from its first digit on: "PV1.2.3.bin" is 1.2.3) is a release: size, sha256
    /// and md5 from its bytes, date from its last write time (UTC), notes from the text files
    /// beside it ("PV1.2.3.txt" Chinese, "PV1.2.3.en.txt" English). The folder is read on every
    /// request.
    /// <list type="bullet">
    /// <item>GET /firmware/latest: v1 manifest {schema:1, updated, latest, history (newest first)}.</item>
    /// <item>GET /firmware/latest?schema=2: v2 manifest {code:200, data:latest} (code 404 without releases).</item>
    /// <item>GET /firmware/&lt;file&gt;: the file.</item>
    /// </list>
    /// </summary>
    public sealed class FirmwareServer : IDisposable
    {
        private readonly string _folder;
        private readonly HttpListener _listener = new();

        /// <summary>Starts serving <paramref name="folder"/>; port 0 takes a free loopback port.</summary>
        public FirmwareServer(string folder, int port = 0)
        {
            _folder = Path.GetFullPath(folder);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _ = ServeAsync();
        }

        /// <summary>The server's root address, ending in '/'.</summary>
        public string BaseUrl { get; }

        /// <summary>The v1 manifest address (append "?schema=2" for v2).</summary>
        public string ManifestUrl => BaseUrl + "firmware/latest";

        /// <summary>Stops the server.</summary>
        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; } // closed
                try
                {
                    Answer(ctx.Request, ctx.Response);
                    ctx.Response.Close();
                }
                catch (Exception) { ctx.Response.Abort(); } // the client went away
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url!.AbsolutePath;
            if (path == "/firmware/latest")
            {
                byte[] body = JsonSerializer.SerializeToUtf8Bytes(Manifest(request.QueryString["schema"] == "2"));
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body);
                return;
            }
            string name = path.StartsWith("/firmware/") ? Uri.UnescapeDataString(path["/firmware/".Length..]) : "";
            string file = Path.Combine(_folder, name);
            if (!name.EndsWith(".bin") || name != Path.GetFileName(name) || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            using var stream = File.OpenRead(file);
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = stream.Length;
            stream.CopyTo(response.OutputStream);
        }

        private object Manifest(bool v2)
        {
            var releases = Directory.GetFiles(_folder, "*.bin")
                .Select(f => (File: f, Text: VersionText(f)))
                .Select(r => (r.File, r.Text, Version: Version.TryParse(r.Text, out var v) ? v : null))
                .Where(r => r.Version != null)
                .OrderByDescending(r => r.Version)
                .Select(r => Entry(r.File, r.Text, v2))
                .ToList();
            if (v2)
                return new { code = releases.Count > 0 ? 200 : 404, data = releases.FirstOrDefault() };
            return new
            {
                schema = 1,
                updated = releases.Select(r => (string)r["date"]).DefaultIfEmpty().Max(),
                latest = releases.FirstOrDefault(),
                history = releases,
            };
        }

        private static string VersionText(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            int start = 0;
            while (start < name.Length && !char.IsDigit(name[start])) start++;
            return name[start..];
        }

        private Dictionary<string, object> Entry(string file, string version, bool v2)
        {
            byte[] data = File.ReadAllBytes(file);
            string name = Path.GetFileName(file);
            string stem = Path.GetFileNameWithoutExtension(file);
            var entry = new Dictionary<string, object>
            {
                ["version"] = version,
                ["size"] = data.LongLength,
                ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(data)),
                [v2 ? "release_date" : "date"] =
                    File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            };
            if (v2)
            {
                entry["file_name"] = stem;
                entry["url"] = BaseUrl + "firmware/" + Uri.EscapeDataString(name);
            }
            else
            {
                entry["file"] = name;
                entry["md5"] = Convert.ToHexStringLower(MD5.HashData(data));
            }
            foreach (var (suffix, key) in new[] { (".txt", "notes"), (".en.txt", "notes_en") })
            {
                string notes = Path.Combine(_folder, stem + suffix);
                if (File.Exists(notes))
                    entry[v2 ? "release_" + key : key] = File.ReadAllText(notes).Trim();
            }
            return entry;
        }
    }
}
