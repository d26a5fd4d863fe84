using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace IStateBar
{
    // Reconstructs the usage answer the app's own window already received, from its HTTP cache.
    //
    //   data_1      cache index. 256-byte records starting at byte 8192:
    //                 [32..35]   key length
    //                 [40..47]   header and body stream sizes
    //                 [56..63]   header and body stream addresses
    //                 [96..]     key
    //   f_NNNNNN    one response body per entry stored outside the block files
    //
    // The key is the request URL and the organization is inside it -- the endpoint is
    //   /api/organizations/{orgUuid}/usage
    // -- so which organization an entry belongs to is read off the record rather than assumed.
    internal static class DesktopCache
    {
        private const int BlockHeader = 8192;
        private const int EntryBlock = 256;
        // One figure is small; refuse anything that claims to be larger rather than reserving a
        // buffer a corrupted length field decided the size of.
        private const int MaxBody = 512 * 1024;
        // block sizes, indexed by address type - 1
        private static readonly int[] BlockSizes = { 36, 256, 1024, 4096 };

        // Both installs, because the Microsoft Store build redirects its own AppData writes to
        // %LOCALAPPDATA%\Packages\Claude_<id>\LocalCache\Roaming\Claude\Cache\Cache_Data.
        public static List<string> Directories()
        {
            List<string> found = new List<string>();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            try
            {
                string installs = Path.Combine(local, "Claude-Data");
                if (Directory.Exists(installs))
                    foreach (string dir in Directory.GetDirectories(installs))
                        found.Add(Path.Combine(dir, "Cache\\Cache_Data"));
            }
            catch { }
            found.Add(Path.Combine(roaming, "Claude\\Cache\\Cache_Data"));
            try
            {
                string packages = Path.Combine(local, "Packages");
                if (Directory.Exists(packages))
                    foreach (string p in Directory.GetDirectories(packages, "Claude_*"))
                        found.Add(Path.Combine(p, "LocalCache\\Roaming\\Claude\\Cache\\Cache_Data"));
            }
            catch { }
            // Candidates that were added unconditionally, such as the roaming path, are kept only
            // if a data_1 index exists there.
            return found.FindAll(delegate(string d) { return File.Exists(Path.Combine(d, "data_1")); });
        }

        public class Reading
        {
            public object Json;
            public DateTime CapturedAt;
            public string Organization;
        }

        // The most recent usage response any install has cached, or null.
        public static Reading Read()
        {
            Reading newest = null;
            foreach (string dir in Directories())
            {
                try
                {
                    Reading r = ReadDirectory(dir);
                    if (r != null && (newest == null || r.CapturedAt > newest.CapturedAt))
                        newest = r;
                }
                catch (Exception e) { Log.Write("desktop cache " + dir, e); }
            }
            return newest;
        }

        private static Reading ReadDirectory(string dir)
        {
            Dictionary<int, byte[]> files = new Dictionary<int, byte[]>();
            Func<int, byte[]> block = delegate(int n)
            {
                byte[] b;
                // Each data_N file is read whole once per directory and reused by every entry that
                // points into it.
                if (!files.TryGetValue(n, out b)) files[n] = b = ReadShared(Path.Combine(dir, "data_" + n), int.MaxValue);
                return b;
            };
            byte[] index = block(1);
            Reading best = null;
            // The first block is the header, not an entry; a trailing partial block is skipped.
            for (int off = BlockHeader; off + EntryBlock <= index.Length; off += EntryBlock)
            {
                // Only records whose key is a usage URL are read.
                string key = Key(index, off);
                // Non-usage keys are dropped here, before any stream is read.
                if (key == null || UsageOrganization(key) == null) continue;
                try
                {
                    Reading r = Entry(dir, index, off, key, block);
                    if (r != null && (best == null || r.CapturedAt > best.CapturedAt))
                        best = r;
                }
                catch (Exception e) { Log.Write("desktop cache entry", e); }
            }
            return best;
        }

        // The key, for anything that plausibly is one. The deeper validation -- the URL shape, the
        // response header, the body decoding -- stays with the callers.
        private static string Key(byte[] index, int off)
        {
            int length = BitConverter.ToInt32(index, off + 32);
            // The key starts at byte 96, may be at most 928 bytes long, and must end inside the
            // loaded index.
            if (length <= 0 || length > 1024 - 96 || off + 96 + length > index.Length) return null;
            if (index[off + 96] != '1' && index[off + 96] != 'h') return null;
            for (int c = 0; c < length; c++)
            {
                byte ch = index[off + 96 + c];
                // Only printable ASCII is accepted, so the ASCII conversion below never has to
                // replace a byte.
                if (ch < 32 || ch > 126) return null;
            }
            return Encoding.ASCII.GetString(index, off + 96, length);
        }

        // The organization uuid the key says this entry belongs to, or null when the key is some
        // other URL.
        public static string UsageOrganization(string key)
        {
            // The host only has to appear somewhere in the key, not at its start.
            if (key.IndexOf("https://claude.ai/", StringComparison.Ordinal) < 0) return null;
            const string stem = "/api/organizations/";
            int a = key.IndexOf(stem, StringComparison.Ordinal);
            if (a < 0) return null;
            string rest = key.Substring(a + stem.Length);
            int q = rest.IndexOfAny(new char[] { '?', '#' });
            if (q >= 0) rest = rest.Substring(0, q);
            string[] parts = rest.Split('/');
            // The path after the stem must be exactly "{org}/usage".
            // "…/organizations/abc/usage?x=1" gives "abc", while "…/abc/usage/extra" gives null.
            return parts.Length == 2 && parts[0].Length > 0 && parts[1] == "usage" ? parts[0] : null;
        }

        private static Reading Entry(string dir, byte[] index, int off, string key, Func<int, byte[]> block)
        {
            int headerSize = BitConverter.ToInt32(index, off + 40);
            int bodySize = BitConverter.ToInt32(index, off + 44);
            uint headerAddr = BitConverter.ToUInt32(index, off + 56);
            uint bodyAddr = BitConverter.ToUInt32(index, off + 60);
            // Both sizes are checked to be within 1..MaxBody before any buffer is allocated from
            // them.
            if (bodySize <= 0 || bodySize > MaxBody || headerSize <= 0 || headerSize > MaxBody) return null;

            byte[] hdr = Stream(dir, headerAddr, headerSize, block);
            byte[] body = Stream(dir, bodyAddr, bodySize, block);
            if (hdr == null || body == null) return null;

            string head = Encoding.ASCII.GetString(hdr);
            if (head.IndexOf(" 200", StringComparison.Ordinal) < 0) return null;
            string date = Header(head, "date");
            DateTime when;
            // The "r" format is RFC 1123. These styles yield a UTC value, which is converted to
            // local time below.
            if (date == null || !DateTime.TryParseExact(date.Trim(), "r", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when))
                return null;

            string json = Decode(body);
            if (json == null) return null;
            object parsed = Json.Parse(json);
            // An object with neither limit entry is not a usage response.
            if (Json.Obj(parsed, "five_hour") == null && Json.Obj(parsed, "seven_day") == null) return null;

            // CapturedAt comes from the server's Date header, so entries from different installs
            // compare on the same clock.
            return new Reading { Json = parsed, CapturedAt = when.ToLocalTime(), Organization = UsageOrganization(key) };
        }

        private static string Header(string headers, string name)
        {
            // Header lines are NUL-separated and names match case-insensitively. The value keeps
            // any leading space, which the caller trims.
            foreach (string line in headers.Split('\0'))
                if (line.Length > name.Length && line[name.Length] == ':' &&
                    string.Compare(line, 0, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    return line.Substring(name.Length + 1);
            return null;
        }

        private static string Decode(byte[] body)
        {
            // A zstd frame is recognised by its magic bytes, and its output is capped at MaxBody.
            if (body.Length >= 4 && body[0] == 0x28 && body[1] == 0xB5 && body[2] == 0x2F && body[3] == 0xFD)
                return Encoding.UTF8.GetString(Zstd.Decompress(body, 0, body.Length, MaxBody));
            if (body.Length >= 2 && body[0] == 0x1F && body[1] == 0x8B)
                using (GZipStream g = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
                using (StreamReader r = new StreamReader(g, Encoding.UTF8))
                    return r.ReadToEnd();
            // An uncompressed body is accepted only when it starts like a JSON object.
            if (body.Length > 0 && body[0] == '{') return Encoding.UTF8.GetString(body);
            return null;
        }

        private static byte[] Stream(string dir, uint addr, int size, Func<int, byte[]> block)
        {
            // An address without the top bit set is not in use.
            if ((addr & 0x80000000u) == 0) return null;
            // Bits 28-30 give the address type. Type 0 is an external file, type 1 the rankings
            // file, and types 2 to 4 select slot sizes 256, 1024 and 4096 through
            // BlockSizes[type - 1].
            int type = (int)((addr >> 28) & 0x7);

            if (type == 0)
            {
                // An external file: the body, by file name, no offset.
                string path = Path.Combine(dir, "f_" + (addr & 0x0FFFFFFF).ToString("x6"));
                // For example, address 0x80000012 has type 0 and maps to f_000012. The read stops
                // at the stream size even if the file is longer.
                return File.Exists(path) ? ReadShared(path, size) : null;
            }
            if (type < 2 || type > 4) return null;

            // Bits 16-23 name the data_N file, and the low 16 bits are the slot number within it.
            int n = (int)((addr >> 16) & 0xFF);
            int num = (int)(addr & 0xFFFF);
            byte[] b = block(n);
            // Records in block file n are fixed-size slots after the 8192-byte header. For
            // example, type 2 (256-byte slots) with num 3 gives 8192 + 3 * 256 = 8960.
            long at = BlockHeader + (long)num * BlockSizes[type - 1];
            // A stream that would run past the end of the loaded file yields null instead of a
            // partial copy.
            if (at + size > b.Length) return null;
            byte[] data = new byte[size];
            Array.Copy(b, at, data, 0, size);
            return data;
        }

        // Another process is writing this directory, so the file is opened with
        // FileShare.ReadWrite|Delete to keep that process working.
        private static byte[] ReadShared(string path, int max)
        {
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // No more than max bytes are reserved. If the file turns out shorter while it is
                // being written, the buffer is trimmed to what was read.
                int n = (int)Math.Min(s.Length, max);
                byte[] b = new byte[n];
                int at = 0;
                while (at < n)
                {
                    int r = s.Read(b, at, n - at);
                    if (r <= 0) break;
                    at += r;
                }
                if (at < n) Array.Resize(ref b, at);
                return b;
            }
        }
    }
}
