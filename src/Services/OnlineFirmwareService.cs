/*
 * Retrieves a firmware release description over HTTP and downloads the matching binary into a
 * cache folder under the application base, checking its size and hash. GetManifestAsync walks the
 * endpoint list and turns the first usable JSON reply into a FirmwareManifest through
 * ParseManifest and ParseEntry. These map both the v2 code/data wrapper and the v1 schema onto the
 * same entry type. DownloadAsync then resolves the entry's URL, ideally against the manifest's
 * SourceEndpoint, streams the body to a .part file, checks it with VerifyFileAsync and renames it
 * into place. All traffic shares one static client, and CompareVersion lets callers decide whether
 * an entry is newer than what they have.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TELROTIA.Services
{
    /// <summary>One release entry (latest or history).</summary>
    public class FirmwareManifestEntry
    {
        // v2 fields (origin server)
        public string Version { get; set; } = "";
        public string Url     { get; set; } = "";   // direct download URL
        public long   Size    { get; set; }
        public string Sha256  { get; set; } = "";
        public string? Date   { get; set; }
        public string? ReleaseDate { get; set; }
        public string? Notes  { get; set; }
        /// <summary>
        /// ReleaseNotes and ReleaseNotesEn are the localized notes chosen by GetEffectiveNotes;
        /// Notes is used only when ReleaseNotes is null.
        /// </summary>
        public string? ReleaseNotes   { get; set; }
        public string? ReleaseNotesEn { get; set; }

        // v1 fields
        public string File { get; set; } = "";
        public string Md5  { get; set; } = "";
        /// <summary>Release date, falling back to "date" when no release date is given</summary>
        public string? EffectiveDate => ReleaseDate ?? Date;

        /// <summary>Release notes as plain text, English when requested and available.</summary>
        public string? GetEffectiveNotes(bool isEnglish)
        {
            // English is used only when requested and ReleaseNotesEn has non-whitespace text;
            // otherwise ReleaseNotes, then Notes, so English callers still get notes rather than
            // nothing.
            string? notes = isEnglish && !string.IsNullOrWhiteSpace(ReleaseNotesEn)
                ? ReleaseNotesEn
                : ReleaseNotes ?? Notes;
            return StripHtml(notes);
        }

        // Unified accessors
        public string EffectiveUrl => string.IsNullOrEmpty(Url) ? File : Url;

        private static string? StripHtml(string? html)
        {
            if (string.IsNullOrWhiteSpace(html)) return null;

            // Tags are dropped without leaving a space, then six entities are decoded and runs of
            // whitespace collapsed; for example "<p>A&amp;B</p>\n <b>x</b>" becomes "A&B x".
            string text = Regex.Replace(html, "<[^>]+>", "");
            text = text.Replace("&nbsp;", " ")
                       .Replace("&amp;", "&")
                       .Replace("&lt;", "<")
                       .Replace("&gt;", ">")
                       .Replace("&quot;", "\"")
                       .Replace("&#39;", "'");
            text = Regex.Replace(text, "\\s+", " ").Trim();
            // Notes that held only markup or whitespace come back as null, not as an empty string.
            return text.Length != 0 ? text : null;
        }
    }

    /// <summary>
    /// Holds both manifest schemas in one shape; for v2, History is always empty and only Latest is
    /// filled.
    /// </summary>
    public class FirmwareManifest
    {
        public int                       Schema  { get; set; }
        public string?                   Updated { get; set; }
        /// <summary>
        /// Can be null for a v1 manifest without a usable latest object; ParseManifest never
        /// returns a v2 manifest without it.
        /// </summary>
        public FirmwareManifestEntry?    Latest  { get; set; }
        /// <summary>
        /// Set by GetManifestAsync to the endpoint that produced the manifest; pass it to
        /// DownloadAsync as baseManifestUrl so that relative file URLs resolve against that same
        /// server.
        /// </summary>
        public string?                   SourceEndpoint { get; set; }
        public List<FirmwareManifestEntry> History { get; set; } = new();
    }

    /// <summary>
    /// Fetches the remote firmware manifest and downloads firmware files into the
    /// local FirmwareCache directory. Sources (tried in order):
    ///   1. origin server (/firmware/latest)
    ///   2. mirror server (/firmware/latest)
    /// Both v2 and v1 manifest schemas are accepted.
    /// On any network error the caller should fall back to the embedded resource.
    /// </summary>
    public class OnlineFirmwareService
    {
        /// <summary>Endpoints tried in order; first success wins.</summary>
        public static readonly string[] ManifestEndpoints =
        {
            "https://www.firmware-origin.example/firmware/latest",   // origin
            "https://mirror.firmware-origin.example/firmware/latest", // mirror
        };

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling        = JsonCommentHandling.Skip,
            AllowTrailingCommas        = true,
        };

        // One HttpClient, one fixed User-Agent header. Setting headers per
        // request would throw InvalidOperationException (header already added).
        private static readonly HttpClient _http = CreateClient();

        private static HttpClient CreateClient()
        {
            // The 8-second timeout applies to every manifest and download request sent through the
            // shared client.
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "TELROTIA-FirmwareClient/2.0");
            return c;
        }

        /// <summary>
        /// Recomputed on each access; DownloadAsync creates the folder before writing, so other
        /// code reading it must not assume it exists.
        /// </summary>
        public static string CacheDir => Path.Combine(AppContext.BaseDirectory, "FirmwareCache");

        // ------------------------------------------------------------------
        // Manifest fetch
        // ------------------------------------------------------------------
        public async System.Threading.Tasks.Task<FirmwareManifest?> GetManifestAsync(
            System.Threading.CancellationToken ct = default)
        {
            // Endpoints are tried strictly in array order, and the first one that answers with a
            // success status and parses to a manifest ends the loop.
            foreach (var endpoint in ManifestEndpoints)
            {
                try
                {
                    // ResponseHeadersRead lets the JSON parser read the body as a stream instead
                    // of buffering it first.
                    using var resp = await _http.GetAsync(endpoint,
                        HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!resp.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    await using var stream = await resp.Content.ReadAsStreamAsync();
                    using var doc = await JsonDocument.ParseAsync(stream, default, ct);
                    // A reply that is valid JSON but matches neither schema yields null and also
                    // falls through to the next endpoint.
                    var manifest = ParseManifest(doc.RootElement);
                    if (manifest != null)
                    {
                        manifest.SourceEndpoint = endpoint;   // tag for download URL resolution
                        return manifest;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Try next endpoint
                }
            }
            // Reached when every endpoint failed; cancellation is excluded by the catch filter
            // above and reaches the caller instead.
            return null;
        }

        /// <summary>
        /// Detects the schema by shape: a numeric "code" property means v2 and is checked first, so
        /// a document carrying both code and schema is read as v2; otherwise a numeric "schema"
        /// selects v1.
        /// </summary>
        private static FirmwareManifest? ParseManifest(JsonElement root)
        {
            // ---- v2: { "code":200, "data":{ version, file_name, ... } }
            if (root.TryGetProperty("code", out var code) &&
                code.ValueKind == JsonValueKind.Number)
            {
                // Any positive code is accepted, and zero or a negative value rejects the reply;
                // GetInt32 throws on a non-integer number, which GetManifestAsync treats as a
                // failed endpoint.
                if (code.GetInt32() <= 0) return null;

                if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                    return null;

                // v2 carries a single entry under data, which becomes Latest.
                var entry = ParseEntry(data);
                if (entry == null) return null;

                return new FirmwareManifest
                {
                    Schema  = 2,
                    Latest  = entry,
                    History = new List<FirmwareManifestEntry>(),
                };
            }

            // ---- v1: { "schema":1, "latest":{...}, "history":[...] }
            if (root.TryGetProperty("schema", out var schemaEl) &&
                schemaEl.ValueKind == JsonValueKind.Number)
            {
                int schema = schemaEl.GetInt32();
                // Only schema 1 is understood; any other number rejects the document.
                if (schema != 1) return null;

                var manifest = new FirmwareManifest { Schema = 1 };
                if (root.TryGetProperty("updated", out var u) && u.ValueKind == JsonValueKind.String)
                    manifest.Updated = u.GetString();

                // A missing or non-object latest leaves Latest null rather than rejecting the
                // whole manifest.
                if (root.TryGetProperty("latest", out var latest) && latest.ValueKind == JsonValueKind.Object)
                    manifest.Latest = ParseEntry(latest);

                if (root.TryGetProperty("history", out var hist) && hist.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in hist.EnumerateArray())
                    {
                        // History items that are not objects are skipped; the rest keep their
                        // array order.
                        var e = ParseEntry(item);
                        if (e != null) manifest.History.Add(e);
                    }
                }

                return manifest;
            }
            // JSON with neither a numeric code nor a numeric schema is not treated as a manifest.
            return null;
        }

        private static FirmwareManifestEntry? ParseEntry(JsonElement el)
        {
            // Properties are matched by exact snake_case or camelCase name, so the order of the
            // checks below decides which key wins when several are present.
            if (el.ValueKind != JsonValueKind.Object) return null;

            var e = new FirmwareManifestEntry();

            // version: strip leading 'v' or 'V', keep the digits
            if (el.TryGetProperty("version", out var ver) && ver.ValueKind == JsonValueKind.String)
            {
                string vs = ver.GetString() ?? "";
                int i = 0;
                while (i < vs.Length && !char.IsDigit(vs[i])) i++;
                // Everything before the first digit is dropped, so "v1.2.3" becomes "1.2.3"; a
                // string with no digit at all, such as "beta", is kept, trimmed.
                e.Version = i < vs.Length ? vs.Substring(i) : vs.Trim();
            }

            if (el.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String)
                e.Url = url.GetString() ?? "";

            if (el.TryGetProperty("file", out var fil) && fil.ValueKind == JsonValueKind.String)
                e.File = fil.GetString() ?? "";

            // v2 uses file_name (no .bin); make sure .bin is appended for downloads
            if (el.TryGetProperty("file_name", out var fn) && fn.ValueKind == JsonValueKind.String)
            {
                var fnStr = fn.GetString();
                if (!string.IsNullOrEmpty(fnStr))
                {
                    e.File = fnStr.Trim();
                    // file_name replaces any file value read above; "PV1.2" becomes "PV1.2.bin",
                    // while "fw.BIN" is kept because the check ignores case.
                    if (!e.File.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                        e.File += ".bin";
                }
            }

            // If no file name was given, derive it from the url
            if (string.IsNullOrEmpty(e.File) && !string.IsNullOrEmpty(e.Url))
            {
                // Extract filename from the URL path
                int slash = e.Url.LastIndexOf('/');
                if (slash >= 0 && slash < e.Url.Length - 1)
                    e.File = e.Url.Substring(slash + 1);
            }

            if (el.TryGetProperty("sha256", out var sha) && sha.ValueKind == JsonValueKind.String)
                e.Sha256 = sha.GetString() ?? "";

            if (el.TryGetProperty("md5", out var md5) && md5.ValueKind == JsonValueKind.String)
                e.Md5 = md5.GetString() ?? "";

            // size may be a JSON number or a numeric string; an unparsable string leaves Size at
            // 0, which turns off the length check in VerifyFileAsync.
            if (el.TryGetProperty("size", out var sz))
            {
                if (sz.ValueKind == JsonValueKind.Number)
                    e.Size = sz.GetInt64();
                else if (sz.ValueKind == JsonValueKind.String && long.TryParse(sz.GetString(), out var szl))
                    e.Size = szl;
            }

            if (el.TryGetProperty("date", out var d) && d.ValueKind == JsonValueKind.String)
                e.Date = d.GetString();

            // v2 API uses release_date (not date) — accept both
            if (el.TryGetProperty("release_date", out var rd) && rd.ValueKind == JsonValueKind.String)
                e.ReleaseDate = rd.GetString();

            // Fallback: camelCase
            if (el.TryGetProperty("releaseDate", out var releaseDateCamel) && releaseDateCamel.ValueKind == JsonValueKind.String)
                e.ReleaseDate = releaseDateCamel.GetString();

            if (el.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.String)
                e.Notes = n.GetString();

            // API v2: release_notes is Chinese, release_notes_en is English
            if (el.TryGetProperty("release_notes", out var rn) && rn.ValueKind == JsonValueKind.String)
                e.ReleaseNotes = rn.GetString();

            // Checked after release_notes, so releaseNotes wins when both keys exist; releaseDate
            // likewise wins over release_date above.
            if (el.TryGetProperty("releaseNotes", out var releaseNotesCamel) && releaseNotesCamel.ValueKind == JsonValueKind.String)
                e.ReleaseNotes = releaseNotesCamel.GetString();

            if (el.TryGetProperty("release_notes_en", out var rne) && rne.ValueKind == JsonValueKind.String)
                e.ReleaseNotesEn = rne.GetString();

            if (el.TryGetProperty("releaseNotesEn", out var releaseNotesEnCamel) && releaseNotesEnCamel.ValueKind == JsonValueKind.String)
                e.ReleaseNotesEn = releaseNotesEnCamel.GetString();

            // notes_en is read last and so overrides both release_notes_en and releaseNotesEn.
            if (el.TryGetProperty("notes_en", out var notesEn) && notesEn.ValueKind == JsonValueKind.String)
                e.ReleaseNotesEn = notesEn.GetString();

            // An object with none of the known keys still yields an entry with empty strings, not
            // null.
            return e;
        }

        // ------------------------------------------------------------------
        // Download & verify
        // ------------------------------------------------------------------
        /// <summary>
        /// Downloads the firmware binary.  Verifies using SHA256 when present,
        /// otherwise falls back to MD5.
        /// Returns the local cached path on success.
        /// </summary>
        public async System.Threading.Tasks.Task<string> DownloadAsync(
            FirmwareManifestEntry entry,
            IProgress<double>? progress,
            string? baseManifestUrl = null,
            System.Threading.CancellationToken ct = default)
        {
            Directory.CreateDirectory(CacheDir);

            // When baseManifestUrl is null, a relative file is resolved against the first entry of
            // ManifestEndpoints.
            string url = ResolveDownloadUrl(entry, baseManifestUrl);
            // The request is sent before the cache check because the local file name may come from
            // the response's Content-Disposition header.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            // A non-success status throws HttpRequestException here, before any file is touched.
            resp.EnsureSuccessStatusCode();

            // Resolve the real filename from the download response, in this order:
            //   1. Content-Disposition: filename*=utf-8''…   (RFC 5987, percent-encoded, non-ASCII safe)
            //   2. Content-Disposition: filename="…"         (legacy ASCII filenames)
            //   3. entry.File                                (manifest-declared name)
            //   4. PV<version>.bin                           (last-ditch fallback)
            // This is what makes a single manifest entry able to serve different
            // names per request without the manifest or client caring.
            string? dispositionName = resp.Content?.Headers?.ContentDisposition?.FileNameStar
                                   ?? resp.Content?.Headers?.ContentDisposition?.FileName;
            if (!string.IsNullOrEmpty(dispositionName))
            {
                // Strip surrounding quotes if the value carries them (some servers do).
                dispositionName = dispositionName.Trim().Trim('"');
            }
            // SanitizeFileName runs on whichever name wins, so "a/b.bin" becomes "a_b.bin"; with
            // no header name and no File, Version "1.2.3" gives "PV1.2.3.bin".
            string fileName = SanitizeFileName(
                !string.IsNullOrEmpty(dispositionName) ? dispositionName
                : !string.IsNullOrEmpty(entry.File) ? entry.File : $"PV{entry.Version}.bin");
            string localPath = Path.Combine(CacheDir, fileName);

            // If already cached and checksum matches, skip download
            if (File.Exists(localPath) && await VerifyFileAsync(localPath, entry, ct))
            {
                // A cached file that passes VerifyFileAsync is returned without reading the body;
                // the response is still disposed by its using declaration.
                progress?.Report(100);
                return localPath;
            }

            await using var src  = await resp.Content.ReadAsStreamAsync();
            // The body goes to a .part file first so an incomplete or corrupt download never sits
            // under the final name; File.Create truncates any .part left by an earlier interrupted
            // run.
            string partPath      = localPath + ".part";
            await using (var tmp = File.Create(partPath))
            {
                // The manifest's size takes precedence over Content-Length; when both are missing,
                // total stays 0 and no intermediate progress is reported.
                long total = entry.Size > 0 ? entry.Size
                           : resp.Content.Headers.ContentLength ?? 0;
                long read  = 0;
                var  buffer = new byte[81920];
                int  n;
                while ((n = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await tmp.WriteAsync(buffer.AsMemory(0, n), ct);
                    read += n;
                    // Progress is capped at 99.9 until verification and the rename succeed; for
                    // example, 500 of 1000 bytes reports 50.
                    if (progress != null && total > 0)
                        progress.Report(Math.Min(99.9, read * 100.0 / total));
                }
                await tmp.FlushAsync(ct);
            }

            // ---- Checksum verification ----
            if (!await VerifyFileAsync(partPath, entry, ct))
            {
                // Delete errors are ignored so that the checksum exception below is the one the
                // caller sees.
                try { File.Delete(partPath); } catch { }
                // The message names the check that applied; "size-only" means neither hash was
                // given, so the failure was a length mismatch or a read error.
                string alg = !string.IsNullOrEmpty(entry.Sha256) ? "SHA256"
                           : !string.IsNullOrEmpty(entry.Md5)    ? "MD5" : "size-only";
                throw new InvalidOperationException($"Firmware {alg} checksum mismatch");
            }

            // overwrite: true replaces a file already at localPath that failed verification above.
            File.Move(partPath, localPath, overwrite: true);
            progress?.Report(100);
            return localPath;
        }

        private static string ResolveDownloadUrl(FirmwareManifestEntry entry, string? baseManifestUrl)
        {
            // Absolute URL in manifest (download_url from API)
            if (Uri.TryCreate(entry.Url, UriKind.Absolute, out var abs))
                return abs.ToString();
            if (Uri.TryCreate(entry.File, UriKind.Absolute, out var absFile))
                return absFile.ToString();

            // Relative path (the url with its folders, else the file name) — resolve against manifest URL
            string relativeUrl = entry.EffectiveUrl;
            // Throws when neither Url nor File is set.
            if (string.IsNullOrEmpty(relativeUrl))
                throw new InvalidOperationException("Firmware entry has no download URL");

            return new Uri(new Uri(baseManifestUrl ?? ManifestEndpoints[0]), relativeUrl).ToString();
        }
        /// <summary>
        /// Public so callers can check an existing file against an entry; the length check runs
        /// first and is skipped when Size is 0 or less, then SHA256 is used if present, otherwise
        /// MD5, otherwise the file passes.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> VerifyFileAsync(
            string path, FirmwareManifestEntry entry, System.Threading.CancellationToken ct = default)
        {
            try
            {
                // Cancellation is rethrown below, while any other failure, such as a missing or
                // locked file, is reported as false instead of being thrown.
                var fi = new FileInfo(path);
                if (entry.Size > 0 && fi.Length != entry.Size) return false;

                // Prefer SHA256
                if (!string.IsNullOrWhiteSpace(entry.Sha256))
                {
                    await using var f = File.OpenRead(path);
                    using var sha = SHA256.Create();
                    var hash = await sha.ComputeHashAsync(f, ct);
                    // Convert.ToHexString yields uppercase hex, so the case-insensitive comparison
                    // also accepts lowercase hashes, and whitespace around the manifest value is
                    // trimmed.
                    return Convert.ToHexString(hash).Equals(
                        entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
                }

                // Fall back to MD5
                if (!string.IsNullOrWhiteSpace(entry.Md5))
                {
                    await using var f = File.OpenRead(path);
                    using var md5 = MD5.Create();
                    var hash = await md5.ComputeHashAsync(f, ct);
                    return Convert.ToHexString(hash).Equals(
                        entry.Md5.Trim(), StringComparison.OrdinalIgnoreCase);
                }

                return true; // No checksum provided — trust size only
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
        }

        /// <summary>
        /// Replaces each character found in Path.GetInvalidFileNameChars with '_'; that set depends
        /// on the operating system but always includes '/'.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            var sb  = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Version comparison helper
        // ------------------------------------------------------------------
        /// <summary>Returns positive if a > b, negative if a &lt; b, 0 if equal (semantic versioning).</summary>
        public static int CompareVersion(string a, string b)
        {
            var pa = ParseVersion(a);
            var pb = ParseVersion(b);
            for (int i = 0; i < 3; i++)
            {
                if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
            }
            return 0;
        }

        private static int[] ParseVersion(string v)
        {
            var parts = new int[3];
            // Null or blank input parses as 0.0.0.
            if (string.IsNullOrWhiteSpace(v)) return parts;
            // Strip leading 'V' or 'v'
            string s = v.Trim();
            int start = 0;
            while (start < s.Length && !char.IsDigit(s[start])) start++;
            var segments = s.Substring(start).Split('.');
            for (int i = 0; i < 3 && i < segments.Length; i++)
                int.TryParse(segments[i], out parts[i]);
            return parts;
        }
    }
}
