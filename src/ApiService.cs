using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>A project of the catalog GET projects/ returns.</summary>
    public class DjangoProject
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("revit_file_name")] public string RevitFileName { get; set; }
    }

    /// <summary>
    /// The add-in's one way to BrariVia's server, shared by every tool: AddinSessionClient signs in, refreshes and
    /// signs out against the session store of this origin; PublicationCliTransport sends every relative path under
    /// /api/cli/proxy/ with the client's access token. The origin is the configured one, or the loopback server that
    /// BRARIVIA_SERVER_ORIGIN names (PublicationEndpoint.Select).
    /// </summary>
    public partial class ApiService
    {
        public const string OriginVariable = "BRARIVIA_SERVER_ORIGIN";
        const string ServiceOrigin = "https://service.example";
        const string DrawingPublisherOrigin = "https://www.brarivia.example";
        static readonly HttpClient Http = new HttpClient();

        AddinSessionClient session;
        PublicationCliTransport transport;
        string transportOwner;

        public bool UseDrawingPublisherEndpoint { get; set; }
        public static string DrawingPublisherApiUrl => ServerOrigin(DrawingPublisherOrigin);
        public string Origin => UseDrawingPublisherEndpoint ? DrawingPublisherApiUrl : ServerOrigin(ServiceOrigin);

        public static string ServerOrigin(string configured)
        {
            return PublicationEndpoint.Select(configured, Environment.GetEnvironmentVariable(OriginVariable), true);
        }

        AddinSessionClient Session => session ??= new AddinSessionClient(Origin, Http,
            new AddinSessionFileStore(PublicationEndpoint.CredentialTarget("BrariVia.AddinSession", Origin, ServiceOrigin)));

        public bool HasSavedSession { get { var saved = Session.Current; return saved != null && !(saved.ExpiresAt <= DateTimeOffset.UtcNow); } }
        public string SessionOwner => Session.Owner;
        public string AccountUsername => Session.Current?.Username;
        public string AccountDescription => AccountUsername is string name ? name + " · " + new Uri(Session.Origin).Authority : "Not signed in";

        public Task SignInAsync(string username, string password, CancellationToken cancellation = default) => Session.SignInAsync(username, password, cancellation);
        public Task<bool> LogoutAsync() => Session.SignOutAsync();

        public async Task<JArray> PlumbingListAsync(string relativePath, CancellationToken cancellation = default) =>
            (JArray)await SendAsync("GET", relativePath, null, cancellation);

        public async Task<JObject> PlumbingRequestAsync(string method, string path, JObject body, CancellationToken cancellation = default) =>
            (JObject)await SendAsync(method, path, body, cancellation);

        public Task<JToken> DrawingRequestAsync(string method, string path, JObject body, CancellationToken cancellation = default) =>
            SendAsync(method, path, body, cancellation);

        Task<JToken> SendAsync(string method, string path, JObject body, CancellationToken cancellation)
        {
            return Transport().SendAsync(method, path, body == null ? null : () => new StringContent(body.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json"), cancellation);
        }

        /// <summary>One transport per signed-in account: its exchange hands out that account's access token and refreshes
        /// the one the server rejected or that expired.</summary>
        PublicationCliTransport Transport()
        {
            string owner = Session.Owner;
            if (transport == null || owner != transportOwner)
            {
                string used = null;
                transportOwner = owner;
                transport = new PublicationCliTransport(Session.Origin, async cancellation =>
                {
                    used = await Session.GetAccessAsync(owner, used, cancellation) ?? throw new InvalidOperationException("Sign in to BrariVia to continue.");
                    return new PublicationCliSession { Token = used, ExpiresAt = AddinSessionClient.TokenExpiry(used) ?? DateTimeOffset.MaxValue };
                });
            }
            return transport;
        }
    }
}
