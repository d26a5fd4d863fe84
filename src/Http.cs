/*
 * Performs one blocking GET and returns the response body as a string, with the HTTP status and
 * any numeric Retry-After value passed back through out parameters. A non-2xx answer does not
 * throw: its body is read like a success, so callers branch on the status code. Only transport
 * failures that carry no response escape as WebException. When a proxy environment variable holds
 * a usable URI, it replaces the request's default proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace IStateBar {
    internal static class Http {
        public const string UserAgent = "iStateBar-AI-Windows/0.1";

        public static string Get(string url, IDictionary<string, string> headers, out int status, out double retryAfter) {
            status = 0;
            retryAfter = 0;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // Timeout bounds GetResponse and ReadWriteTimeout bounds reading the body, both in
            // milliseconds, so each step can block for up to 15 seconds.
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.Accept = "application/json";
            request.UserAgent = UserAgent;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            var proxy = EnvironmentProxy();
            if (proxy != null) request.Proxy = proxy;
            // Caller headers are applied last through the indexer, so a key already present is
            // overwritten rather than duplicated.
            foreach (var h in headers) request.Headers[h.Key] = h.Value;

            HttpWebResponse response;
            try {
                response = (HttpWebResponse)request.GetResponse();
            } catch (WebException e) {
                var err = e.Response as HttpWebResponse;
                // A non-2xx answer raises WebException but still carries an
                // HTTP status; report that instead of a transport error.
                if (err == null) throw;
                using (err) {
                    status = (int)err.StatusCode;
                    string ra = err.Headers["Retry-After"];
                    double d;
                    // Only the delta-seconds form is accepted, so "120" gives 120; an HTTP-date
                    // value fails to parse and leaves retryAfter at 0.
                    if (ra != null && double.TryParse(ra.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) retryAfter = d;
                    return Read(err);
                }
            }
            using (response) {
                status = (int)response.StatusCode;
                return Read(response);
            }
        }

        static string Read(HttpWebResponse resp) {
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        // .NET Framework ignores HTTP(S)_PROXY, but terminal sessions routinely export it.
        static IWebProxy EnvironmentProxy() {
            // Variables are tried in this order, so HTTPS beats ALL and ALL beats HTTP. The first
            // non-empty value that parses to a non-SOCKS URI wins.
            string[] vars = { "HTTPS_PROXY", "https_proxy", "ALL_PROXY", "all_proxy", "HTTP_PROXY", "http_proxy" };
            foreach (var name in vars) {
                var raw = Environment.GetEnvironmentVariable(name);
                if (string.IsNullOrEmpty(raw)) continue;
                try {
                    if (!raw.Contains("://")) raw = "http://" + raw;
                    var uri = new Uri(raw);
                    // SOCKS schemes are passed over and the next variable is tried.
                    if (uri.Scheme.StartsWith("socks", StringComparison.OrdinalIgnoreCase)) continue;
                    return new WebProxy(uri);
                } catch { continue; }
            }
            return null;
        }
    }
}
