// Stand-in for BrariVia's web server (the real one is not on this machine): an ASP.NET Core minimal API on
// 127.0.0.1 with in-memory data and only the routes the add-in calls. Sign-in is one local test account from
// appsettings.json; every /api/cli/proxy/ route needs its Bearer access token. Each area maps its routes from its
// own <Area>Routes.cs class (which holds that area's state for this server instance), registered below.
using System.Collections.Concurrent;

namespace BrariViaServer
{
    public interface IServerArea
    {
        void Map(ServerApp server, RouteGroupBuilder proxy);
    }

    public sealed class ServerApp : IAsyncDisposable
    {
        readonly WebApplication app;
        readonly ConcurrentDictionary<Type, IServerArea> areas = new ConcurrentDictionary<Type, IServerArea>();

        public string Origin { get; private set; }
        public IConfiguration Settings => app.Configuration;
        public AuthRoutes Auth => Area<AuthRoutes>();
        public CoreRoutes Store => Area<CoreRoutes>();
        public T Area<T>() where T : IServerArea => (T)areas[typeof(T)];

        ServerApp(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = Path.GetDirectoryName(typeof(ServerApp).Assembly.Location)
            });
            if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:0");
            app = builder.Build();
            var auth = Add(new AuthRoutes(Settings));
            var proxy = app.MapGroup("/api/cli/proxy").AddEndpointFilter(auth.RequireBearer);
            auth.Map(this, app.MapGroup("/api/cli/auth"));
            Add(new CoreRoutes(Settings)).Map(this, proxy);
            Add(new ExporterRoutes()).Map(this, proxy);
            // One line per area: Add(new XRoutes()).Map(this, proxy);
            Add(new PlumbingRoutes()).Map(this, proxy);
            Add(new RiserRoutes(Settings)).Map(this, proxy);
            Add(new CalculationsRoutes()).Map(this, proxy);
            Add(new PublishRoutes()).Map(this, proxy);
        }

        T Add<T>(T area) where T : IServerArea { areas[typeof(T)] = area; return area; }

        /// <summary>Starts the server; without --urls it listens on a free 127.0.0.1 port (tests use it in-process).</summary>
        public static async Task<ServerApp> StartAsync(params string[] args)
        {
            var server = new ServerApp(args);
            await server.app.StartAsync();
            server.Origin = new Uri(server.app.Urls.First()).GetLeftPart(UriPartial.Authority);
            return server;
        }

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        public static async Task Main(string[] args)
        {
            await using var server = await StartAsync(args);
            Console.WriteLine("BrariVia server stand-in on " + server.Origin + " (set BRARIVIA_SERVER_ORIGIN=" + server.Origin + ")");
            await server.app.WaitForShutdownAsync();
        }
    }
}
