/*
 * Builds a small HTTP disk cache in the desktop app's cache folder and checks two things: that
 * DesktopCache.Read picks the newest successful usage answer for the organisation in any body
 * encoding, and that Providers.FetchClaude prefers that capture over a failed or older API
 * reading. Encode packs each body. Build writes the index, header and body files together for the
 * given entries. Dispose deletes the whole folder, so each test starts from an empty cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace IStateBar.Tests {
    [Collection("app")]
    public class DesktopCacheTests : IDisposable {
        // Where the desktop app keeps its HTTP cache on this platform: ApplicationData.
        static readonly string CacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "Cache", "Cache_Data");
        /// <summary>
        /// The organisation id the reader reports ("org-7") is taken from this key, so changing the
        /// key changes the expected Organization.
        /// </summary>
        const string UsageKey = "1/0/https://claude.ai/api/organizations/org-7/usage";

        /// <summary>
        /// By default an entry is a 200 answer for UsageKey with a plain body; Date stays
        /// DateTime.MinValue unless a test sets it.
        /// </summary>
        class Entry { public string Key = UsageKey; public string Status = "200"; public DateTime Date; public string Body; public string Coding = "plain"; }

        public void Dispose() { if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, true); }

        static string Usage(double fiveHour) {
            // The five-hour share is joined in with the current culture's number format, which is
            // safe only for the whole numbers used here; the seven-day window has no reset time,
            // which FetchClaude later reports as a null ResetsAt.
            return "{\"five_hour\":{\"utilization\":" + fiveHour + ",\"resets_at\":\"2030-01-01T00:00:00+00:00\"},\"seven_day\":{\"utilization\":3,\"resets_at\":null}}";
        }

        static byte[] Encode(Entry e) {
            byte[] plain = Encoding.UTF8.GetBytes(e.Body);
            MemoryStream packed = new MemoryStream();
            // A plain body goes into its f_ file as raw UTF-8 bytes, uncompressed.
            if (e.Coding == "plain") return plain;
            // Any coding other than "gzip" is packed with zstd; GZipStream is told to leave packed
            // open so it can still be read after the compressor is disposed.
            Stream s = e.Coding == "gzip" ? (Stream)new GZipStream(packed, CompressionMode.Compress, true) : new ZstdSharp.CompressionStream(packed);
            s.Write(plain, 0, plain.Length);
            // Disposing the compressor writes its final block; reading packed before this would
            // give a cut-off stream.
            s.Dispose();
            return packed.ToArray();
        }

        // The index records in data_1, the response headers in 256-byte slots of data_2 and each
        // body in an external f_ file, as the reader expects them.
        static void Build(params Entry[] entries) {
            Directory.CreateDirectory(CacheDir);
            // The files start with 8192 bytes, followed by one 256-byte slot per entry; for
            // example, 3 entries give 8192 + 768 = 8960 bytes in each file.
            byte[] index = new byte[8192 + entries.Length * 256];
            byte[] heads = new byte[8192 + entries.Length * 256];
            for (int i = 0; i < entries.Length; i++) {
                Entry e = entries[i];
                // Status line and headers are NUL-separated and end with a double NUL; the date is
                // written in RFC 1123 form in UTC, so it carries whole seconds only.
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + e.Status + "\0date: " + e.Date.ToUniversalTime().ToString("r") + "\0content-type: application/json\0\0");
                byte[] body = Encode(e);
                byte[] key = Encoding.ASCII.GetBytes(e.Key);
                // Entry i uses the same offset in both files; for example, i = 2 gives 8192 + 512
                // = 8704.
                int off = 8192 + i * 256;
                Array.Copy(head, 0, heads, off, head.Length);
                // Body files are numbered from 1 in six lowercase hex digits, so entry 0 goes to
                // f_000001 and entry 15 goes to f_000010.
                File.WriteAllBytes(Path.Combine(CacheDir, "f_" + (i + 1).ToString("x6")), body);
                // Record fields are written with BitConverter in the machine's byte order: key
                // length at +32, header length at +40 and body length at +44.
                BitConverter.GetBytes(key.Length).CopyTo(index, off + 32);
                BitConverter.GetBytes(head.Length).CopyTo(index, off + 40);
                BitConverter.GetBytes(body.Length).CopyTo(index, off + 44);
                // The header address ORs a fixed high pattern, 2 shifted left 16 bits and the slot
                // index; for example, i = 1 gives 0xA0020001.
                BitConverter.GetBytes(0xA0000000u | (2u << 16) | (uint)i).CopyTo(index, off + 56);
                // The body address carries the same number as the f_ file name: i = 0 gives
                // 0x80000001, which matches f_000001.
                BitConverter.GetBytes(0x80000000u | (uint)(i + 1)).CopyTo(index, off + 60);
                // The key text starts at +96 in the record, with its length stored at +32; a key
                // longer than 160 bytes would run into the next slot.
                key.CopyTo(index, off + 96);
            }
            File.WriteAllBytes(Path.Combine(CacheDir, "data_1"), index);
            File.WriteAllBytes(Path.Combine(CacheDir, "data_2"), heads);
        }

        [Fact]
        public void NewestUsageAnswerWinsInEveryEncoding() {
            // A single timestamp is taken so the expected CapturedAt can be worked out from the
            // same instant the dates were built from.
            DateTime now = DateTime.Now;
            // Each pass makes a different encoding the newest; Build overwrites data_1, data_2 and
            // the same six f_ files each time.
            foreach (string newest in new[] { "plain", "gzip", "zstd" }) {
                List<Entry> entries = new List<Entry>();
                int n = 0;
                foreach (string coding in new[] { "plain", "gzip", "zstd" })
                    entries.Add(new Entry { Coding = coding, Body = Usage(10 + n++), Date = now.AddHours(coding == newest ? -1 : -3) });
                // Newer still, but another endpoint or not a 200: never a reading.
                entries.Add(new Entry { Key = "1/0/https://claude.ai/api/organizations/org-7/usage/extra", Body = Usage(90), Date = now });
                // This entry and the next are newer than every usage answer, so a reader that
                // sorted by date alone would pick one of them and report 90 or more.
                entries.Add(new Entry { Key = "1/0/https://claude.ai/api/bootstrap", Body = Usage(91), Date = now });
                entries.Add(new Entry { Status = "429", Body = Usage(92), Date = now });
                Build(entries.ToArray());

                DesktopCache.Reading r = DesktopCache.Read();
                Assert.NotNull(r);
                Assert.Equal("org-7", r.Organization);
                // The expected share is 10 plus the position of the newest encoding; for example,
                // gzip sits at index 1, so the reading must be 11.
                Assert.Equal(10 + Array.IndexOf(new[] { "plain", "gzip", "zstd" }, newest), Json.Num(Json.Obj(r.Json, "five_hour"), "utilization"));
                // Both times are compared in "r" form because the stored date header keeps only
                // whole seconds.
                Assert.Equal(now.AddHours(-1).ToString("r"), r.CapturedAt.ToString("r"));
            }
        }

        [Fact]
        public void CacheReplacesAFailedOrOlderApiReading() {
            // The capture is two minutes old, which is newer than the failed snapshot, since that
            // snapshot carries no fetch time.
            Build(new Entry { Coding = "zstd", Body = Usage(42), Date = DateTime.Now.AddMinutes(-2) });
            ProviderSnapshot failed = Providers.Initial("claude");
            failed.State = ProviderState.Error;
            ProviderSnapshot s = Providers.FetchClaude(failed, false);
            Assert.Equal(ProviderState.Ok, s.State);
            Assert.Equal(42, s.Short.UsedPercent);
            Assert.Equal("5H", s.Short.Key);
            Assert.Null(s.Long.ResetsAt);
            Assert.Equal("Claude 桌面版", s.Source);

            // An API reading newer than the capture stays.
            ProviderSnapshot fresh = Providers.Initial("claude");
            fresh.State = ProviderState.Ok;
            // A fetch time of now is later than the capture made at minus two minutes, so the API
            // numbers are kept even though the cache from the first half is still on disk.
            fresh.FetchedAt = DateTime.Now;
            fresh.Short = new LimitWindow { Key = "5H", UsedPercent = 7 };
            Assert.Equal(7, Providers.FetchClaude(fresh, false).Short.UsedPercent);
        }
    }
}
