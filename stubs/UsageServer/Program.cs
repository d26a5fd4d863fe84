// A stand-in for the two usage services (api.anthropic.com/api/oauth/usage and
// chatgpt.com/backend-api/wham/usage), for running and testing the program on this machine,
// where the real ones cannot be reached. It is an HTTP proxy: the program is pointed at it with
// HTTPS_PROXY, sends CONNECT host:443, and this side ends the TLS itself with a certificate from
// its own CA, then answers from a data file. Nothing is canned: every answer is computed from
// the data file, which is re-read on each request so a test can change it while this runs.
//
// Start: dotnet UsageServer.dll --data <accounts.json> --dir <state folder> [--port N]
// Prints "listening 127.0.0.1:<port>" once on stdout, logs one line per request on stderr.
// <dir>/ca.pem and <dir>/ca.key hold the CA (made on first start, reused after); the client has
// to trust ca.pem (under Mono: cert-sync --user <dir>/ca.pem).
//
// Data file:
// {
//   "claude": [ { "token": "c-ok",                          // Bearer token of the account
//                 "limits": { "five_hour": 100, "seven_day": 1000 },   // a missing one is left out
//                 "use": [ { "at": "2026-12-15T10:00:00Z", "amount": 30 } ],
//                 "minInterval": 0,                         // s between answered requests, else 429
//                 "status": 0 } ],                          // non-zero: answer this status
//   "codex":  [ { "token": "x-ok", "account": "acct-1",     // account: ChatGPT-Account-Id wanted
//                 "plan": "plus",
//                 "limits": { "primary": 100, "secondary": 1000 },
//                 "primarySeconds": 18000, "secondarySeconds": 604800,    // the defaults
//                 "use": [ ... ], "minInterval": 0, "status": 0,
//                 "resetStyle": "at" } ]                    // "at": reset_at, "after": reset_after_seconds
// }
// A window's usage is 100 * (sum of amounts used within the last window length) / limit, one
// decimal, capped at 100; it resets at the earliest such use plus the window length.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace UsageServer {
    internal static class Program {
        const string ClaudeHost = "api.anthropic.com";
        const string ClaudePath = "/api/oauth/usage";
        const string CodexHost = "chatgpt.com";
        const string CodexPath = "/backend-api/wham/usage";

        static string dataPath;
        static X509Certificate2 ca;
        // Making an RSA key takes a moment, so each host's leaf is made once; Lazy keeps two
        // racing connections from making two.
        static readonly ConcurrentDictionary<string, Lazy<X509Certificate2>> leaves = new ConcurrentDictionary<string, Lazy<X509Certificate2>>();
        // Per account ("service token"), when it was last answered with 200, for minInterval.
        static readonly Dictionary<string, DateTime> lastAnswered = new Dictionary<string, DateTime>();
        static readonly object logLock = new object();
        // The default encoder writes "+" as \u002B; legal, but the real services send it plain.
        static readonly JsonSerializerOptions plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        sealed class Reply {
            public int Status;
            public string Body;
            public int RetryAfter;
        }

        static int Main(string[] args) {
            string dir = null;
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i += 2) {
                if (args[i] == "--data") dataPath = args[i + 1];
                else if (args[i] == "--dir") dir = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
            }
            if (dataPath == null || dir == null) {
                Console.Error.WriteLine("usage: UsageServer --data <accounts.json> --dir <state folder> [--port N]");
                return 2;
            }
            dataPath = Path.GetFullPath(dataPath);
            ca = LoadOrCreateCa(dir);

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // The one stdout line; a test reads the port from it, so it must not sit in a buffer.
            Console.Out.WriteLine("listening 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// One proxy connection: CONNECT, TLS as the asked host, then one request. The answer
        /// says Connection: close, so every poll of the client opens a fresh tunnel and no idle
        /// tunnel can go stale between polls.
        /// </summary>
        static async Task Serve(TcpClient client) {
            string host = "-";
            using (client) {
                try {
                    client.NoDelay = true;
                    NetworkStream net = client.GetStream();
                    string head = await ReadHead(net);
                    if (head == null) return;
                    string[] line = head.Split("\r\n")[0].Split(' ');
                    if (line.Length < 3 || line[0] != "CONNECT") {
                        // Only tunnels are served; plain proxied HTTP is not something the program sends.
                        await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                        Log("-", line.Length > 1 ? line[1] : "?", null, 405);
                        return;
                    }
                    host = line[1];
                    int colon = host.LastIndexOf(':');
                    if (colon > 0) host = host.Substring(0, colon);
                    host = host.ToLowerInvariant();
                    await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));

                    using (var tls = new SslStream(net))
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30))) {
                        var options = new SslServerAuthenticationOptions { ServerCertificate = Leaf(host) };
                        await tls.AuthenticateAsServerAsync(options, timeout.Token);
                        string request = await ReadHead(tls);
                        if (request == null) return;
                        await Write(tls, Answer(host, request));
                        await tls.ShutdownAsync();
                    }
                } catch (Exception e) {
                    lock (logLock) Console.Error.WriteLine(Stamp() + " " + host + " connection failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Reads up to the blank line one byte at a time, so no byte after the head (the TLS
        /// hello after CONNECT) is taken from the stream. Null when the peer closes first.
        /// </summary>
        static async Task<string> ReadHead(Stream s) {
            var bytes = new List<byte>();
            var one = new byte[1];
            while (true) {
                if (await s.ReadAsync(one, 0, 1) == 0) return null;
                bytes.Add(one[0]);
                int n = bytes.Count;
                if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                    return Encoding.Latin1.GetString(bytes.ToArray(), 0, n - 4);
                if (n > 65536) throw new InvalidDataException("request head too long");
            }
        }

        static async Task Write(Stream s, Reply reply) {
            byte[] body = Encoding.UTF8.GetBytes(reply.Body);
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(reply.Status).Append(' ').Append(Reason(reply.Status)).Append("\r\n");
            head.Append("Content-Type: application/json\r\n");
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            if (reply.RetryAfter > 0) head.Append("Retry-After: ").Append(reply.RetryAfter).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");
            await s.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));
            await s.WriteAsync(body);
            await s.FlushAsync();
        }

        static string Reason(int status) {
            switch (status) {
                case 200: return "OK";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 429: return "Too Many Requests";
                case 500: return "Internal Server Error";
                case 502: return "Bad Gateway";
                case 503: return "Service Unavailable";
                default: return "Status";
            }
        }

        static Reply Answer(string host, string head) {
            string[] lines = head.Split("\r\n");
            string[] first = lines[0].Split(' ');
            string method = first[0];
            string path = first.Length > 1 ? first[1] : "/";
            int query = path.IndexOf('?');
            if (query >= 0) path = path.Substring(0, query);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++) {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            string token = null;
            string auth;
            if (headers.TryGetValue("Authorization", out auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = auth.Substring(7).Trim();

            Reply reply = Compute(host, method, path, headers, token);
            Log(host, path, token, reply.Status);
            return reply;
        }

        static Reply Compute(string host, string method, string path, Dictionary<string, string> headers, string token) {
            string service = null;
            if (host == ClaudeHost && path == ClaudePath) service = "claude";
            else if (host == CodexHost && path == CodexPath) service = "codex";
            if (service == null) return Error(404, "not_found", "no such endpoint");
            if (method != "GET") return Error(405, "method_not_allowed", "only GET is served");

            JsonElement root;
            try {
                using (var doc = JsonDocument.Parse(File.ReadAllText(dataPath))) root = doc.RootElement.Clone();
            } catch (Exception e) {
                // A half-written data file lands here; the client sees a server error, as it
                // would from the real service on a bad day.
                return Error(500, "bad_data_file", e.Message);
            }

            JsonElement account = default;
            bool found = false;
            JsonElement list;
            if (token != null && root.ValueKind == JsonValueKind.Object && root.TryGetProperty(service, out list) && list.ValueKind == JsonValueKind.Array) {
                foreach (JsonElement a in list.EnumerateArray()) {
                    if (Str(a, "token") == token) { account = a; found = true; break; }
                }
            }
            if (!found) return Error(401, "authentication_error", "invalid bearer token");
            if (service == "codex") {
                // Missing on one side only, or different on both, is a mismatch.
                string want = Str(account, "account");
                string got;
                headers.TryGetValue("ChatGPT-Account-Id", out got);
                if ((want != null || got != null) && want != got) return Error(403, "permission_error", "account id does not match the token");
            }
            int status = (int)(Num(account, "status") ?? 0);
            if (status != 0) return Error(status, "stub_status", "status set in the data file");

            DateTime now = DateTime.UtcNow;
            string key = service + " " + token;
            double minInterval = Num(account, "minInterval") ?? 0;
            lock (lastAnswered) {
                DateTime last;
                if (minInterval > 0 && lastAnswered.TryGetValue(key, out last)) {
                    double left = minInterval - (now - last).TotalSeconds;
                    if (left > 0) {
                        var limited = Error(429, "rate_limit_error", "too many requests");
                        limited.RetryAfter = Math.Max(1, (int)Math.Ceiling(left));
                        return limited;
                    }
                }
            }

            JsonObject body;
            try {
                body = service == "claude" ? Claude(account, now) : Codex(account, now);
            } catch (Exception e) {
                return Error(500, "bad_data_file", e.Message);
            }
            lock (lastAnswered) lastAnswered[key] = now;
            return new Reply { Status = 200, Body = body.ToJsonString(plain) };
        }

        static JsonObject Claude(JsonElement account, DateTime now) {
            var body = new JsonObject();
            JsonElement limits = Prop(account, "limits");
            foreach (var (name, seconds) in new[] { ("five_hour", 5 * 3600.0), ("seven_day", 7 * 86400.0) }) {
                double? limit = Num(limits, name);
                if (limit == null || limit <= 0) continue;
                DateTime? reset;
                double used = Measure(account, now, seconds, limit.Value, out reset);
                body[name] = new JsonObject {
                    ["utilization"] = used,
                    ["resets_at"] = reset == null ? null : reset.Value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture) + "+00:00",
                };
            }
            return body;
        }

        static JsonObject Codex(JsonElement account, DateTime now) {
            var rate = new JsonObject();
            JsonElement limits = Prop(account, "limits");
            bool after = Str(account, "resetStyle") == "after";
            var slots = new[] {
                ("primary_window", "primary", Num(account, "primarySeconds") ?? 18000),
                ("secondary_window", "secondary", Num(account, "secondarySeconds") ?? 604800),
            };
            foreach (var (slot, name, seconds) in slots) {
                double? limit = Num(limits, name);
                if (limit == null || limit <= 0) continue;
                DateTime? reset;
                double used = Measure(account, now, seconds, limit.Value, out reset);
                var w = new JsonObject { ["used_percent"] = used, ["limit_window_seconds"] = (long)seconds };
                if (reset != null && after) w["reset_after_seconds"] = (long)Math.Ceiling((reset.Value - now).TotalSeconds);
                else if (reset != null) w["reset_at"] = new DateTimeOffset(reset.Value).ToUnixTimeSeconds();
                rate[slot] = w;
            }
            var body = new JsonObject();
            string plan = Str(account, "plan");
            if (plan != null) body["plan_type"] = plan;
            body["rate_limit"] = rate;
            return body;
        }

        /// <summary>
        /// Percent of limit used by the uses in (now - seconds, now]; uses dated later than now
        /// do not count yet. reset is the earliest counted use plus the window, or null.
        /// </summary>
        static double Measure(JsonElement account, DateTime now, double seconds, double limit, out DateTime? reset) {
            reset = null;
            double sum = 0;
            DateTime start = now.AddSeconds(-seconds);
            JsonElement uses = Prop(account, "use");
            if (uses.ValueKind != JsonValueKind.Array) return 0;
            foreach (JsonElement use in uses.EnumerateArray()) {
                DateTime at = DateTimeOffset.Parse(Str(use, "at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime;
                if (at <= start || at > now) continue;
                sum += Num(use, "amount") ?? 0;
                if (reset == null || at < reset.Value) reset = at;
            }
            if (reset != null) reset = reset.Value.AddSeconds(seconds);
            return Math.Min(100, Math.Round(100 * sum / limit, 1, MidpointRounding.AwayFromZero));
        }

        static Reply Error(int status, string type, string message) {
            var body = new JsonObject { ["error"] = new JsonObject { ["type"] = type, ["message"] = message } };
            return new Reply { Status = status, Body = body.ToJsonString(plain) };
        }

        static JsonElement Prop(JsonElement e, string name) {
            JsonElement v;
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out v) ? v : default;
        }

        static string Str(JsonElement e, string name) {
            JsonElement v = Prop(e, name);
            return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        static double? Num(JsonElement e, string name) {
            JsonElement v = Prop(e, name);
            return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : (double?)null;
        }

        static void Log(string host, string path, string token, int status) {
            string shown = token == null ? "-" : token.Length > 6 ? token.Substring(0, 6) + "..." : token;
            lock (logLock) Console.Error.WriteLine(Stamp() + " " + host + " " + path + " token=" + shown + " " + status);
        }

        static string Stamp() {
            return DateTime.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reuses the CA in dir so a client that trusted it once keeps trusting it across
        /// restarts; makes and saves a new one when either file is missing.
        /// </summary>
        static X509Certificate2 LoadOrCreateCa(string dir) {
            Directory.CreateDirectory(dir);
            string certPath = Path.Combine(dir, "ca.pem");
            string keyPath = Path.Combine(dir, "ca.key");
            if (File.Exists(certPath) && File.Exists(keyPath)) return X509Certificate2.CreateFromPemFile(certPath, keyPath);

            using (RSA key = RSA.Create(2048)) {
                var req = new CertificateRequest("CN=Usage Stand-in Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
                DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1);
                using (X509Certificate2 cert = req.CreateSelfSigned(from, from.AddYears(10))) {
                    File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem() + "\n");
                    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    File.WriteAllText(certPath, cert.ExportCertificatePem() + "\n");
                }
            }
            return X509Certificate2.CreateFromPemFile(certPath, keyPath);
        }

        static X509Certificate2 Leaf(string host) {
            return leaves.GetOrAdd(host, h => new Lazy<X509Certificate2>(() => MakeLeaf(h))).Value;
        }

        static X509Certificate2 MakeLeaf(string host) {
            using (RSA key = RSA.Create(2048)) {
                var req = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName(host);
                req.CertificateExtensions.Add(san.Build());
                req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
                req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
                DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1);
                DateTimeOffset to = from.AddYears(1);
                if (to > ca.NotAfter) to = ca.NotAfter;
                byte[] serial = RandomNumberGenerator.GetBytes(16);
                serial[0] &= 0x7f;
                // SslStream on Linux cannot use a key that lives only in memory, so the pair goes
                // through a PFX and back to get a key it accepts.
                using (X509Certificate2 signed = req.Create(ca, from, to, serial))
                using (X509Certificate2 paired = signed.CopyWithPrivateKey(key))
                    return X509CertificateLoader.LoadPkcs12(paired.Export(X509ContentType.Pkcs12), null);
            }
        }
    }
}
