// Stand-in for BrariVia's server: the shared add-in sign-in (/api/cli/auth/revit-login|refresh|logout/) with the one
// local test account from appsettings.json, 30-day "revit" sessions, JWT-shaped HMAC-signed access tokens carrying
// `exp`, and the Bearer check in front of every /api/cli/proxy/ route.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrariViaServer
{
    public sealed class AuthRoutes : IServerArea
    {
        public sealed class Session
        {
            public string Username { get; init; }
            public string Refresh { get; init; }
            public DateTimeOffset ExpiresAt { get; init; }
            public bool Revoked { get; set; }
        }

        readonly IConfiguration settings;
        readonly byte[] key = RandomNumberGenerator.GetBytes(32);
        readonly ConcurrentDictionary<string, Session> sessions = new ConcurrentDictionary<string, Session>();

        /// <summary>Clock of the token checks; tests may move it forward.</summary>
        public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
        /// <summary>Count of successful refreshes (what a test checks after an expired access token).</summary>
        public int Refreshes;
        public IEnumerable<Session> Sessions => sessions.Values;

        public AuthRoutes(IConfiguration settings) { this.settings = settings; }

        public void Map(ServerApp server, RouteGroupBuilder auth)
        {
            auth.MapPost("/revit-login/", async (HttpRequest request) =>
            {
                var body = await Body(request);
                string username = (string)body?["username"], password = (string)body?["password"];
                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                    return Results.BadRequest(new { detail = "username and password are required." });
                if (username != settings["BrariVia:Account:Username"] || password != settings["BrariVia:Account:Password"])
                    return Results.Json(new { detail = "No active account found with the given credentials" }, statusCode: 401);
                var expires = DateTimeOffset.FromUnixTimeSeconds(Now().AddDays(settings.GetValue("BrariVia:SessionDays", 30)).ToUnixTimeSeconds());
                var session = new Session { Username = username, Refresh = Token(), ExpiresAt = expires };
                sessions[session.Refresh] = session;
                return Results.Json(Reply(session));
            });
            auth.MapPost("/revit-refresh/", async (HttpRequest request) =>
            {
                var session = Live((string)(await Body(request))?["refresh"]);
                if (session == null) return TokenNotValid();
                Interlocked.Increment(ref Refreshes);
                return Results.Json(Reply(session));
            });
            auth.MapPost("/revit-logout/", async (HttpRequest request) =>
            {
                var session = Live((string)(await Body(request))?["refresh"]);
                if (session == null) return TokenNotValid();
                session.Revoked = true;
                return Results.Json(new { detail = "Signed out." });
            });
        }

        /// <summary>Endpoint filter of the proxy group: a valid, unexpired access token of a live session.</summary>
        public async ValueTask<object> RequireBearer(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        {
            string header = context.HttpContext.Request.Headers.Authorization;
            var session = header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? AccessSession(header.Substring(7)) : null;
            if (session == null) return TokenNotValid();
            return await next(context);
        }

        Session Live(string refresh) =>
            refresh != null && sessions.TryGetValue(refresh, out var s) && !s.Revoked && s.ExpiresAt > Now() ? s : null;

        object Reply(Session session) => new
        {
            session_kind = "revit",
            access = Access(session),
            refresh = session.Refresh,
            session_expires_at = session.ExpiresAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            username = session.Username
        };

        string Access(Session session)
        {
            long exp = Now().AddSeconds(settings.GetValue("BrariVia:AccessTokenSeconds", 900)).ToUnixTimeSeconds();
            string head = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { token_type = "access", exp, sid = session.Refresh, jti = Token(), username = session.Username }));
            return head + "." + payload + "." + Base64Url(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(head + "." + payload)));
        }

        Session AccessSession(string token)
        {
            var parts = token.Split('.');
            if (parts.Length != 3 || parts[2] != Base64Url(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])))) return null;
            var claims = JsonNode.Parse(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/').PadRight((parts[1].Length + 3) / 4 * 4, '=')));
            if ((long)claims["exp"] <= Now().ToUnixTimeSeconds()) return null;
            return Live((string)claims["sid"]);
        }

        static IResult TokenNotValid() =>
            Results.Json(new { detail = "Given token not valid for any token type", code = "token_not_valid" }, statusCode: 401);

        static string Token() => Base64Url(RandomNumberGenerator.GetBytes(32));

        static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        internal static async Task<JsonNode> Body(HttpRequest request)
        {
            try { return await JsonNode.ParseAsync(request.Body); }
            catch (JsonException) { return null; }
        }
    }
}
