/*
 * Manages one signed-in add-in session per server origin: it checks the origin, signs in with a
 * username and password, saves the returned tokens through a pluggable store, refreshes the access
 * token when needed, and retries an authorized request once after the server rejects its token.
 * Every step that reads and then replaces or clears the saved session holds a semaphore shared by
 * all clients with the same store key and origin, so those steps take turns within one process.
 * Sign-in gives each session a new random Id. Callers capture that Id as the owner and pass it
 * back, and if the Id has changed the call throws.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace BrariVia
{
    /// <summary>
    /// Kind is "revit" for sessions from the add-in login and "legacy" otherwise; ExpiresAt bounds
    /// the whole session, not the access token.
    /// </summary>
    public sealed class AddinSession {
        public string Origin { get; set; } public string Username { get; set; }
        public string Access { get; set; } public string Refresh { get; set; }
        public string Kind { get; set; } public string Id { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
        public bool SignedOut { get; set; }
    }
    public sealed class AddinSessionClient {
        /// <summary>
        /// Process-wide map from "storeKey|origin" to a one-slot semaphore, so separate client
        /// instances over the same saved session still serialize.
        /// </summary>
        static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new ConcurrentDictionary<string, SemaphoreSlim>();
        readonly HttpClient http; readonly IAddinSessionStore store; readonly Func<DateTimeOffset> now;
        readonly SemaphoreSlim gate;
        /// <summary>
        /// Current and Owner reread the store on every access, so they see writes made by any
        /// client sharing the store.
        /// </summary>
        public string Origin { get; } public AddinSession Current => store.Read(); public string Owner => Current?.Id;
        public AddinSessionClient(string origin, HttpClient client, IAddinSessionStore credentials, Func<DateTimeOffset> clock = null) {
            Origin = NormalizeOrigin(origin); http = client ?? throw new ArgumentNullException(nameof(client));
            store = credentials ?? throw new ArgumentNullException(nameof(credentials)); now = clock ?? (() => DateTimeOffset.UtcNow);
            // Keyed by the normalized origin, so differently spelled URLs for the same server
            // share one gate.
            gate = Gates.GetOrAdd(store.Key + "|" + Origin, _ => new SemaphoreSlim(1, 1));
        }
        public static string NormalizeOrigin(string value) {
            Uri u; if (!Uri.TryCreate(value, UriKind.Absolute, out u) || (u.Scheme != "https" && (u.Scheme != "http" || !u.IsLoopback))
                || !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment) || u.AbsolutePath != "/")
                throw new ArgumentException("Use the BrariVia HTTPS server or a local QA server.");
            // The trailing slash is trimmed so Origin + "/api/..." has a single slash. Lowercasing
            // lets Read compare a saved Origin exactly.
            return u.GetLeftPart(UriPartial.Authority).TrimEnd('/').ToLowerInvariant();
        }
        public static string EnvironmentLabel(string origin) { var u = new Uri(NormalizeOrigin(origin)); return u.IsLoopback ? "Local QA · " + u.GetLeftPart(UriPartial.Authority) + " · Use the local test account." : "BrariVia · " + u.Host; }
        /// <summary>
        /// Decodes the middle JWT segment from base64url and pads it to a multiple of four (22
        /// chars becomes 24) before reading "exp" as Unix seconds. It returns null for a null
        /// token, a token without a dot, bad base64 or JSON, or a missing "exp".
        /// </summary>
        public static DateTimeOffset? TokenExpiry(string token) { try { var p = token?.Split('.')[1].Replace('-', '+').Replace('_', '/'); p = p?.PadRight((p.Length + 3) / 4 * 4, '='); return p == null ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeSeconds((long)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(p)))["exp"]); } catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is IndexOutOfRangeException || ex is ArgumentException || ex is OverflowException) { return null; } }
        /// <summary>
        /// Throws when the caller's captured session Id is empty or is no longer the saved one, for
        /// example after another sign-in or a sign-out.
        /// </summary>
        public void EnsureOwner(string owner) { if (string.IsNullOrEmpty(owner) || Owner != owner) throw new InvalidOperationException("The add-in account changed. Retry the action with the current account."); }
        /// <summary>
        /// A saved session for another origin, or one without an Id, makes this throw instead of
        /// being used.
        /// </summary>
        AddinSession Read() { var s = store.Read(); if (s != null && (s.Origin != Origin || string.IsNullOrWhiteSpace(s.Id))) throw new InvalidOperationException("The saved account belongs to a different server. Sign in again."); return s; }
        async Task<HttpResponseMessage> Post(string endpoint, object data, System.Threading.CancellationToken cancellation) {
            // The endpoint must begin with "/", because it is appended directly to the normalized
            // origin.
            using (var request = new HttpRequestMessage(HttpMethod.Post, Origin + endpoint)) {
                request.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                return await http.SendAsync(request, cancellation);
            }
        }
        static async Task<JObject> ResponseData(HttpResponseMessage response, System.Threading.CancellationToken cancellation) {
            // With DateParseHandling.None, "session_expires_at" stays the server's raw text, so
            // ParseNative parses it itself rather than getting a DateTime converted to a
            // local-format string.
            try { using (var json = new JsonTextReader(new StringReader(await response.Content.ReadAsStringAsync(cancellation))) { DateParseHandling = DateParseHandling.None }) return JObject.Load(json); }
            catch (JsonException) { throw new InvalidOperationException("The server returned an invalid sign-in response. Retry after checking the server."); }
        }
        AddinSession ParseNative(JObject data, string username, string id = null) {
            // The expiry is read with invariant culture and treated as UTC if it has no offset. It
            // must lie after now and no more than 30 days plus one minute ahead, so at 10:00 on
            // day 0 the latest accepted is 10:01 on day 30.
            DateTimeOffset expiry; if (((string)data["session_kind"] != "revit") || string.IsNullOrWhiteSpace((string)data["access"])
                || string.IsNullOrWhiteSpace((string)data["refresh"]) || !DateTimeOffset.TryParse((string)data["session_expires_at"],
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out expiry) || expiry <= now() || expiry > now().AddDays(30).AddMinutes(1))
                throw new InvalidOperationException("The server did not return a valid 30-day add-in session.");
            // A refresh passes the existing Id so owners stay valid, while a sign-in passes none
            // and gets a new GUID.
            return new AddinSession { Origin = Origin, Username = (string)data["username"] ?? username, Id = id ?? Guid.NewGuid().ToString("N"), Kind = "revit", Access = (string)data["access"], Refresh = (string)data["refresh"], ExpiresAt = expiry };
        }
        public async Task SignInAsync(string username, string password, System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken)) {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) throw new InvalidOperationException("Enter your BrariVia username and password.");
            await gate.WaitAsync(cancellation);
            try {
                // A session saved for another origin is ignored here, so sign-in can replace it,
                // but it is not revoked because previous stays null.
                AddinSession previous = null; try { previous = Read(); } catch (InvalidOperationException) { }
                using (var response = await Post("/api/cli/auth/revit-login/", new { username = username.Trim(), password = password }, cancellation)) {
                    // 404 is read as the server lacking this login endpoint, not as a bad account.
                    if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("This server needs the shared add-in sign-in update. Update the website before using this build.");
                    if (response.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException(new Uri(Origin).IsLoopback ? "Local QA sign-in failed. Use the local test account; website accounts are separate." : "Sign-in failed. Check your BrariVia username and password.");
                    if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Sign-in could not complete (HTTP " + (int)response.StatusCode + "). Retry later.");
                    var session = ParseNative(await ResponseData(response, cancellation), username.Trim());
                    // If saving fails, the new refresh token is revoked so no live server session
                    // is left without a local record. CancellationToken.None lets that logout run
                    // even after cancellation, and the original error is rethrown.
                    try { store.Write(session); } catch {
                        try { using (await Post("/api/cli/auth/revit-logout/", new { refresh = session.Refresh }, System.Threading.CancellationToken.None)) { } }
                        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException) { }
                        throw;
                    }
                    // Revokes the replaced revit session only after the new one is saved; network
                    // failures are ignored because the sign-in already succeeded.
                    if (previous != null && previous.Kind == "revit" && previous.Refresh != session.Refresh) { try { using (await Post("/api/cli/auth/revit-logout/", new { refresh = previous.Refresh }, System.Threading.CancellationToken.None)) { } } catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException) { }
                    }
                }
            } finally { gate.Release(); }
        }
        /// <summary>
        /// Treats a token expiring within 30 seconds as stale. A token whose expiry can't be read
        /// counts as fresh, so only a server rejection will replace it.
        /// </summary>
        bool Fresh(string access) { if (string.IsNullOrWhiteSpace(access)) return false; var expiry = TokenExpiry(access); return !expiry.HasValue || expiry.Value > now().AddSeconds(30); }
        public async Task<string> GetAccessAsync(string expectedOwner = null, string rejectedAccess = null, System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken)) {
            await gate.WaitAsync(cancellation);
            try {
                // With an expected owner and no saved session, EnsureOwner throws rather than this
                // returning null.
                var saved = Read(); if (expectedOwner != null) EnsureOwner(expectedOwner); if (saved == null) return null;
                // Once the whole session has expired, no refresh is tried and the saved session is
                // cleared.
                if (saved.ExpiresAt.HasValue && saved.ExpiresAt.Value <= now()) { store.Clear(); return null; }
                // A token the server just rejected is not handed back even if it still looks
                // fresh.
                if (Fresh(saved.Access) && saved.Access != rejectedAccess) return saved.Access;
                if (string.IsNullOrWhiteSpace(saved.Refresh)) { store.Clear(); return null; }
                var endpoint = saved.Kind == "revit" ? "/api/cli/auth/revit-refresh/" : "/hvac/api/token/refresh/";
                using (var response = await Post(endpoint, new { refresh = saved.Refresh }, cancellation)) {
                    // 400 or 401 means the refresh token is no longer accepted, so the session is
                    // dropped and the caller is treated as signed out.
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.BadRequest) { store.Clear(); return null; }
                    // Other failures leave the saved session untouched so a later call can retry.
                    if (!response.IsSuccessStatusCode) throw new InvalidOperationException("The session could not refresh (HTTP " + (int)response.StatusCode + "). Your saved sign-in was kept; retry when the server is available.");
                    var data = await ResponseData(response, cancellation); AddinSession replacement;
                    // A revit refresh may only issue a new access token: a later session expiry or
                    // a different refresh token is refused.
                    if (saved.Kind == "revit") { replacement = ParseNative(data, saved.Username, saved.Id); if (replacement.ExpiresAt > saved.ExpiresAt || replacement.Refresh != saved.Refresh) throw new InvalidOperationException("The server changed the saved session unexpectedly. Sign in again."); }
                    else { if (string.IsNullOrWhiteSpace((string)data["access"])) throw new InvalidOperationException("The server did not return an access token."); replacement = new AddinSession { Origin = Origin, Username = saved.Username, Kind = "legacy", Id = saved.Id, Access = (string)data["access"], Refresh = (string)data["refresh"] ?? saved.Refresh, ExpiresAt = TokenExpiry((string)data["refresh"] ?? saved.Refresh) }; }
                    // The owner is checked again before writing so a session replaced during the
                    // request is not overwritten with the old Id.
                    EnsureOwner(saved.Id); store.Write(replacement); return replacement.Access;
                }
            } finally { gate.Release(); }
        }
        /// <summary>
        /// 401, or a 403 whose body mentions "token_not_valid", counts as a rejected token; any
        /// other 403 is returned to the caller.
        /// </summary>
        static async Task<bool> Rejected(HttpResponseMessage response) { if (response.StatusCode == HttpStatusCode.Unauthorized) return true; return response.StatusCode == HttpStatusCode.Forbidden && response.Content != null && (await response.Content.ReadAsStringAsync()).IndexOf("token_not_valid", StringComparison.OrdinalIgnoreCase) >= 0; }
        public async Task<HttpResponseMessage> SendAuthorizedAsync(Func<string, Task<HttpResponseMessage>> send, string expectedOwner = null) {
            // Returns null, never throws, when there is no saved session or no usable token.
            var owner = expectedOwner ?? Owner; if (owner == null) return null; var token = await GetAccessAsync(owner); if (token == null) return null;
            for (var attempt = 0; attempt < 2; attempt++) {
                EnsureOwner(owner); var response = await send(token);
                // If the account changed while the request ran, the response is disposed before
                // the error propagates.
                try { EnsureOwner(owner); } catch { response.Dispose(); throw; }
                // A response that was not rejected passes to the caller, who must dispose it.
                if (!await Rejected(response)) return response; response.Dispose();
                // Only the first rejection triggers a refresh, and the rejected token is passed so
                // GetAccessAsync cannot hand back the same one.
                if (attempt == 0) { token = await GetAccessAsync(owner, token); if (token == null) return null; }
            }
            // A second rejection clears the session under the gate, and only if the owner is
            // unchanged.
            await gate.WaitAsync(); try { EnsureOwner(owner); store.Clear(); } finally { gate.Release(); } return null;
        }
        public async Task<bool> SignOutAsync(System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken)) {
            await gate.WaitAsync(cancellation);
            // The local session is cleared before the server is contacted, so signing out locally
            // succeeds even offline. The result is false only when the revit logout call fails or
            // returns a non-success status.
            try { var saved = Read(); store.Clear(); if (saved?.Kind != "revit" || string.IsNullOrWhiteSpace(saved.Refresh)) return true; try { using (var response = await Post("/api/cli/auth/revit-logout/", new { refresh = saved.Refresh }, cancellation)) return response.IsSuccessStatusCode; } catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException) { return false; } }
            finally { gate.Release(); }
        }
    }
    /// <summary>
    /// Key names the saved session and, with the origin, picks the shared gate.
    /// </summary>
    public interface IAddinSessionStore { string Key { get; } AddinSession Read(); void Write(AddinSession session); void Clear(); }
    /// <summary>The saved add-in session of one credential target, a JSON file in the user's BrariVia folder shared by every tool.</summary>
    public sealed class AddinSessionFileStore : IAddinSessionStore {
        readonly string path;
        public string Key { get; }
        /// <summary>
        /// The file lives at ApplicationData\BrariVia\&lt;key&gt;.session.json, so equal keys share
        /// one file.
        /// </summary>
        public AddinSessionFileStore(string key) { Key = key; path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariVia", key + ".session.json"); }
        /// <summary>
        /// Returns null when no session file exists.
        /// </summary>
        public AddinSession Read() => File.Exists(path) ? JsonConvert.DeserializeObject<AddinSession>(File.ReadAllText(path)) : null;
        /// <summary>
        /// Writes a temporary file and moves it over the target so readers never see a half-written
        /// session.
        /// </summary>
        public void Write(AddinSession session) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(session)); File.Move(path + ".tmp", path, true); }
        /// <summary>
        /// File.Delete does not throw when the file is already gone, so clearing twice is harmless.
        /// </summary>
        public void Clear() { File.Delete(path); }
    }
}
