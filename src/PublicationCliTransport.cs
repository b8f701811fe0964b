/*
 * Sends authenticated JSON requests to a publishing server's CLI proxy on one fixed origin.
 * SendAsync validates the relative path and obtains or renews a bearer session through the
 * supplied exchange callback. It sends one request at a time under a semaphore that also guards
 * the cached session. A 401 discards the session and retries once, and a version reservation
 * retries once after a transient failure. Other errors become exceptions with user-facing text.
 * FileContent builds hash-checked upload bodies.
 */
using System;
using System.Net;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    public sealed class PublicationCliSession
    {
        public string Token { get; init; }
        public DateTimeOffset ExpiresAt { get; init; }
    }

    public sealed class PublicationCliTransport : IDisposable
    {
        readonly Uri origin;
        readonly HttpClient client;
        readonly Func<CancellationToken, Task<PublicationCliSession>> exchange;
        readonly Func<DateTimeOffset> clock;
        readonly Func<TimeSpan, CancellationToken, Task> delay;
        readonly TimeSpan requestTimeout;
        readonly TimeSpan uploadTimeout;
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The cached session is shared by all calls, and it is read and replaced only while the
        /// gate is held.
        /// </summary>
        PublicationCliSession session;

        public string Origin { get { return origin.GetLeftPart(UriPartial.Authority); } }

        public PublicationCliTransport(string baseUrl, Func<CancellationToken, Task<PublicationCliSession>> exchange,
            HttpMessageHandler handler = null, Func<DateTimeOffset> clock = null,
            Func<TimeSpan, CancellationToken, Task> delay = null, TimeSpan? requestTimeout = null,
            TimeSpan? uploadTimeout = null)
        {
            origin = new Uri(baseUrl, UriKind.Absolute);
            // The base URL must be a bare http or https origin with a root path, so a sub-path or
            // query string is rejected. This lets request URIs be built by plain concatenation
            // onto Origin.
            if ((origin.Scheme != "http" && origin.Scheme != "https") || origin.AbsolutePath != "/" ||
                origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0)
                throw new ArgumentException("Use an HTTP server origin for the sheet publisher.");
            this.exchange = exchange ?? throw new ArgumentNullException("exchange");
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
            this.delay = delay ?? ((duration, cancellation) => Task.Delay(duration, cancellation));
            this.requestTimeout = requestTimeout ?? TimeSpan.FromMinutes(3);
            this.uploadTimeout = uploadTimeout ?? ConfiguredUploadTimeout();
            if (this.requestTimeout <= TimeSpan.Zero || this.uploadTimeout <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("requestTimeout", "Publisher timeouts must be positive.");
            // Redirects are not followed. The client timeout is disabled because each attempt
            // applies its own deadline through a linked cancellation token.
            client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Reads the timeout in whole seconds. NumberStyles.None accepts digits only, so a sign,
        /// spaces or a value outside 60 to 7200 fall back to 30 minutes: 90 gives 90 seconds, while
        /// 30 gives 30 minutes.
        /// </summary>
        public static TimeSpan ConfiguredUploadTimeout()
        {
            if (!int.TryParse(Environment.GetEnvironmentVariable("BRARIVIA_PUBLISHER_UPLOAD_TIMEOUT_SECONDS"), NumberStyles.None, CultureInfo.InvariantCulture, out int seconds) ||
                seconds < 60 || seconds > 7200)
                return TimeSpan.FromMinutes(30);
            return TimeSpan.FromSeconds(seconds);
        }

        Uri RequestUri(string path)
        {
            // Absolute, scheme-bearing, parent-relative, backslash and fragment paths are rejected
            // before concatenation. The second check confirms that the parsed URI still has this
            // origin and the proxy prefix, so projects/5/x becomes Origin plus
            // /api/cli/proxy/projects/5/x.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith("/") || path.Contains(":") || path.Contains("..") ||
                path.Contains("\\") || path.Contains("#"))
                throw new ArgumentException("Expected a relative CLI API path.");
            var uri = new Uri(Origin + "/api/cli/proxy/" + path);
            if (uri.GetLeftPart(UriPartial.Authority) != Origin ||
                !uri.AbsolutePath.StartsWith("/api/cli/proxy/", StringComparison.Ordinal))
                throw new ArgumentException("The request must stay inside this server's CLI proxy.");
            return uri;
        }

        public async Task<JToken> SendAsync(string method, string path, Func<HttpContent> content, CancellationToken cancellation = default)
        {
            var uri = RequestUri(path);
            // Only these POST targets get the longer upload deadline; GETs to the same paths use
            // the request timeout.
            bool upload = method == "POST" &&
                (path == "sheet-publications/projects" ||
                 path.StartsWith("projects/") && path.Contains("/drawings/publications/") ||
                 path.EndsWith("/discipline-artifacts/" + PublicationContract.DraftingArtifactType + "/versions") ||
                 path.EndsWith("/discipline-artifacts/" + PublicationContract.DraftingArtifactType + "/versions/finalize"));
            TimeSpan retryTimeout = upload ? uploadTimeout : requestTimeout;
            // Only this exact POST is eligible for the single transient-failure retry below.
            bool versionReservation = method == "POST" && path ==
                "sheet-publications/projects/" + PublicationContract.DraftingArtifactType + "/versions";
            // The loop ends only by return or throw. Each continue releases the gate by hand first
            // and clears held, so that finally does not release it a second time.
            for (int attempt = 0; ; attempt++)
            {
                await gate.WaitAsync(cancellation).ConfigureAwait(false);
                bool held = true;
                try
                {
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                    {
                        timeout.CancelAfter(retryTimeout);
                        try
                        {
                            // Renews when there is no session or it expires within 30 seconds, so
                            // an expiry 20 seconds away triggers renewal. The sign-in gets its own
                            // request-timeout deadline, separate from the attempt deadline.
                            if (session == null || session.ExpiresAt <= clock().AddSeconds(30))
                            {
                                using (var exchangeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                                {
                                    exchangeTimeout.CancelAfter(requestTimeout);
                                    session = await exchange(exchangeTimeout.Token).ConfigureAwait(false);
                                }
                                if (session == null || string.IsNullOrEmpty(session.Token))
                                    throw new InvalidOperationException("BrariVia Drawing sign-in did not return a session.");
                            }
                            var request = new HttpRequestMessage(new HttpMethod(method), uri);
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
                            // The content is built by a factory so that each attempt gets a fresh
                            // body, because a stream that has already been sent cannot be
                            // replayed.
                            if (content != null) request.Content = content();
                            using (var response = await client.SendAsync(request, timeout.Token).ConfigureAwait(false))
                            {
                                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                // A 401 on the first attempt clears the session so the next
                                // attempt signs in again. A second 401 becomes an error, and
                                // because attempt is then 1, the reservation retry is no longer
                                // available.
                                if ((int)response.StatusCode == 401 && attempt == 0)
                                {
                                    session = null;
                                    held = false; gate.Release();
                                    continue;
                                }
                                if ((int)response.StatusCode == 412)
                                    throw new PublicationStateMismatchException();
                                if (!response.IsSuccessStatusCode)
                                {
                                    // Waits 1.5 seconds after a 502, 503, 504 or 429, only on the
                                    // first attempt. The gate is released during the wait so other
                                    // requests can proceed.
                                    if (versionReservation && attempt == 0 &&
                                        (response.StatusCode == HttpStatusCode.ServiceUnavailable ||
                                         response.StatusCode == HttpStatusCode.BadGateway ||
                                         response.StatusCode == HttpStatusCode.GatewayTimeout ||
                                         (int)response.StatusCode == 429))
                                    {
                                        held = false; gate.Release();
                                        await delay(TimeSpan.FromSeconds(1.5), timeout.Token).ConfigureAwait(false);
                                        continue;
                                    }
                                    throw new InvalidOperationException(ErrorMessage((int)response.StatusCode, body));
                                }
                                // An empty success body yields an empty JObject rather than null.
                                return string.IsNullOrWhiteSpace(body) ? new JObject() : JToken.Parse(body);
                            }
                        }
                        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                        {
                            // If the caller did not request cancellation, a deadline expired,
                            // either the attempt's or the sign-in's. The message reports the
                            // attempt deadline in seconds.
                            throw new PublicationUploadException("Stopped after the Drawing server did not respond in " +
                                (long)retryTimeout.TotalSeconds + " seconds. Retry the saved packet.");
                        }
                        catch (HttpRequestException error)
                        {
                            // Network failures on the first reservation attempt get the same
                            // single delayed retry.
                            if (versionReservation && attempt == 0)
                            {
                                held = false; gate.Release();
                                await delay(TimeSpan.FromSeconds(1.5), timeout.Token).ConfigureAwait(false);
                                continue;
                            }
                            throw new PublicationUploadException("The Drawing server stopped responding before it returned the publication status: " +
                                error.Message + ". If this packet was saved, reopen Drawing and retry it once.");
                        }
                    }
                }
                finally { if (held) gate.Release(); }
            }
        }

        public static HttpContent FileContent(string path, string expectedHash, string mediaType)
        {
            // Hashes the whole file and compares it case-insensitively with the expected hex
            // digest; a blank expected hash always fails. It then rewinds, so the upload sends the
            // bytes that were hashed.
            var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                string hash = Convert.ToHexString(SHA256.HashData(stream));
                if (string.IsNullOrWhiteSpace(expectedHash) || !hash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("A saved publication file changed. Restore the packet or capture a new publication.");
                stream.Position = 0;
                // The returned content owns the open stream. If anything fails before the return,
                // the stream is disposed in the catch below.
                var content = new StreamContent(stream);
                content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
                return content;
            }
            catch { stream.Dispose(); throw; }
        }

        /// <summary>
        /// Compacts a JSON error body to one line and caps it at 1200 characters. An empty or
        /// non-JSON body yields the sign-in or retry hint instead: a 500 with an HTML page gives
        /// "Drawing API 500. Sign in or retry the saved packet."
        /// </summary>
        public static string ErrorMessage(int status, string body)
        {
            string message = "";
            try { message = JToken.Parse(body).ToString(Formatting.None); }
            catch (JsonException) { }
            if (message.Length > 1200) message = message.Substring(0, 1200);
            return "Drawing API " + status.ToString(CultureInfo.InvariantCulture) + (message.Length > 0 ? ": " + message : ". Sign in or retry the saved packet.");
        }

        public void Dispose() { client.Dispose(); gate.Dispose(); }
    }

    public static class PublicationContract
    {
        public const string DraftingArtifactType = "drafting";
    }

    /// <summary>HTTP 412: the publication changed on the server since the packet read it.</summary>
    public sealed class PublicationStateMismatchException : Exception
    {
        public PublicationStateMismatchException() : base("The publication changed on the server. Refresh its status, then retry the saved packet.") { }
    }

    public sealed class PublicationUploadException : Exception
    {
        public PublicationUploadException(string message) : base(message) { }
    }
}
