/*
 * Runs the add-in's account client, ApiService, against an in-process server that every
 * server-test class shares through an xUnit collection fixture. ServerFixture points
 * XDG_CONFIG_HOME and XDG_DATA_HOME at fresh subfolders of a temporary directory, starts the
 * server, and then points the origin variable at it. A session saved by one ApiService is
 * therefore seen by any ApiService created later in the process. DisposeAsync puts the three
 * variables back, stops the server and deletes the folder. The tests cover a shared sign-in,
 * project listing and model registration, a wrong password, token refresh and revocation, and the
 * update check.
 */
using BrariVia;
using BrariViaServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrariVia.Tests
{
    /// <summary>
    /// The BrariVia server stand-in started in-process on a free 127.0.0.1 port. The add-in reaches it through
    /// BRARIVIA_SERVER_ORIGIN, and its application-data folder (session store, update notice) is a temporary one.
    /// Other areas' server tests join with [Collection(ServerCollection.Name)] and take this fixture in their constructor.
    /// </summary>
    public sealed class ServerFixture : IAsyncLifetime
    {
        /// <summary>
        /// The order matters: InitializeAsync gives folders only to indexes 0 and 1, and sets index
        /// 2, the origin, once the server's address is known.
        /// </summary>
        static readonly string[] Variables = { "XDG_CONFIG_HOME", "XDG_DATA_HOME", ApiService.OriginVariable };
        /// <summary>
        /// Read when the fixture is built, before InitializeAsync changes anything, so DisposeAsync
        /// can restore the earlier values; a null entry removes a variable that was unset before.
        /// </summary>
        readonly string[] saved = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
        public ServerApp Server { get; private set; }
        /// <summary>
        /// Created as soon as the fixture is built, and removed recursively with everything in it
        /// by DisposeAsync.
        /// </summary>
        public string AppData { get; } = Directory.CreateTempSubdirectory("brarivia-appdata-").FullName;
        /// <summary>
        /// The test account is read from the server's own settings, so the tests follow whatever
        /// account the server is configured with.
        /// </summary>
        public string Username => Server.Settings["BrariVia:Account:Username"];
        public string Password => Server.Settings["BrariVia:Account:Password"];

        public async Task InitializeAsync()
        {
            // Only the first two variables get folders, AppData/0 and AppData/1, so config and
            // data land in separate places inside the temporary folder.
            for (int i = 0; i < 2; i++)
                Environment.SetEnvironmentVariable(Variables[i], Directory.CreateDirectory(Path.Combine(AppData, i.ToString())).FullName);
            // The origin variable is set only after this line, because the server's address is not
            // known until it has started.
            Server = await ServerApp.StartAsync();
            Environment.SetEnvironmentVariable(ApiService.OriginVariable, Server.Origin);
        }

        public async Task DisposeAsync()
        {
            // The variables are restored first, so nothing in the process keeps pointing at a
            // server or folder that is about to disappear.
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], saved[i]);
            await Server.DisposeAsync();
            Directory.Delete(AppData, true);
        }

        /// <summary>A tool's ApiService signed in with the server's test account (replacing any earlier session).</summary>
        public async Task<ApiService> SignedInAsync(bool drawingPublisher = false)
        {
            // With drawingPublisher true the service is flagged for the drawing-publisher
            // endpoint; the first test checks that this URL resolves to the fixture's server.
            var api = new ApiService { UseDrawingPublisherEndpoint = drawingPublisher };
            // Signing in overwrites the session in the shared temporary store, so every ApiService
            // created afterwards starts as this account.
            await api.SignInAsync(Username, Password);
            return api;
        }
    }

    /// <summary>
    /// The collection's tests share one server and one session store, so they never run alongside
    /// each other.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture>
    {
        public const string Name = "BrariVia server";
    }

    [Collection(ServerCollection.Name)]
    public class AccountTests
    {
        readonly ServerFixture fixture;

        public AccountTests(ServerFixture fixture) { this.fixture = fixture; }

        [Fact]
        public async Task SignInListProjectsRegisterAndFindModelThenSignOut()
        {
            // The publisher signs in here; the plumbing service created next never signs in, yet
            // it reports the same owner and username, because it reads the saved session.
            var publisher = await fixture.SignedInAsync(drawingPublisher: true);
            var plumbing = new ApiService();
            Assert.True(plumbing.HasSavedSession);
            Assert.Equal(publisher.SessionOwner, plumbing.SessionOwner);
            Assert.Equal(fixture.Username, plumbing.AccountUsername);
            Assert.Equal(fixture.Server.Origin, ApiService.DrawingPublisherApiUrl);

            // The server's seed data holds these two projects in this order; the test registers
            // the model under the second one.
            var projects = Assert.IsType<JArray>(await publisher.DrawingRequestAsync("GET", "projects/", null, CancellationToken.None));
            Assert.Equal(new[] { "Riverside Clinic", "Harbor Tower" }, projects.Select(p => (string)p["name"]));
            int project = (int)projects[1]["id"];
            // A new random identity on every run keeps the registration new, even though the
            // server lives across tests; posting the same body a second time must then be refused.
            string identity = "local:" + Guid.NewGuid().ToString("N");
            var body = new JObject { ["project"] = project, ["identity"] = identity, ["discipline"] = "Mechanical", ["display_name"] = "Tower MEP" };
            JObject registered = await plumbing.PlumbingRequestAsync("POST", "revit-models/", body);
            Assert.Equal(identity, (string)registered["identity"]);
            var found = await publisher.PlumbingListAsync("revit-models/?identity=" + Uri.EscapeDataString(identity), CancellationToken.None);
            Assert.Equal((int)registered["id"], (int)Assert.Single(found)["id"]);
            // Passing the lookup that found exactly this identity's registration, with the null
            // argument as the only other hint, resolves to the project it was registered under.
            Assert.Equal(project, ModelProjectSelection.Project(projects, found, identity, null, ApiService.DrawingPublisherApiUrl, publisher.AccountUsername));
            // The duplicate is refused with a 400 whose message carries the "Drawing API" prefix,
            // even though it was sent as a plumbing request.
            var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() => plumbing.PlumbingRequestAsync("POST", "revit-models/", body));
            Assert.StartsWith("Drawing API 400", duplicate.Message);

            // Logging out from one service clears the shared session, so the other service loses
            // it as well, and the server marks every session of the account revoked.
            Assert.True(await publisher.LogoutAsync());
            Assert.False(plumbing.HasSavedSession);
            Assert.All(fixture.Server.Auth.Sessions.Where(s => s.Username == fixture.Username), s => Assert.True(s.Revoked));
            // Without a session, the request ends in the sign-in prompt as an
            // InvalidOperationException.
            var signedOut = await Assert.ThrowsAsync<InvalidOperationException>(() => plumbing.PlumbingListAsync("projects/"));
            Assert.Equal("Sign in to BrariVia to continue.", signedOut.Message);
        }

        [Fact]
        public async Task WrongPasswordGivesTheClientsMessageAndLeavesNoSession()
        {
            var api = new ApiService();
            // Logging out first clears any session left by an earlier test, so the checks after
            // the failed sign-in show that the failure stored nothing.
            await api.LogoutAsync();
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.SignInAsync(fixture.Username, "not-the-password"));
            Assert.Equal("Local QA sign-in failed. Use the local test account; website accounts are separate.", error.Message);
            Assert.False(api.HasSavedSession);
            Assert.Null(api.SessionOwner);
        }

        [Fact]
        public async Task ExpiredAccessTokenIsRefreshedAndARevokedSessionEndsSignedOut()
        {
            var auth = fixture.Server.Auth;
            // With the server clock 20 minutes behind during sign-in, the issued access token is
            // already expired by the real clock; the finally restores the clock even if sign-in
            // throws.
            auth.Now = () => DateTimeOffset.UtcNow.AddMinutes(-20);
            ApiService api;
            try { api = await fixture.SignedInAsync(); }
            finally { auth.Now = () => DateTimeOffset.UtcNow; }
            // The first list call has to refresh the expired token and the second reuses the new
            // one, so the refresh counter rises by exactly one.
            int refreshes = auth.Refreshes;
            Assert.NotEmpty(await api.PlumbingListAsync("projects/"));
            Assert.NotEmpty(await api.PlumbingListAsync("projects/"));
            Assert.Equal(refreshes + 1, auth.Refreshes);
            Assert.True(api.HasSavedSession);

            // Once every session is revoked the server rejects this one; the client drops its
            // saved session and reports the sign-in prompt.
            foreach (var session in auth.Sessions) session.Revoked = true;
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.PlumbingListAsync("projects/"));
            Assert.Equal("Sign in to BrariVia to continue.", error.Message);
            Assert.False(api.HasSavedSession);
        }

        [Fact]
        public async Task UpdateCheckFindsANewerVersionUntilItIsNotified()
        {
            // The server now advertises 1.2.0 as the latest add-in version.
            fixture.Server.Settings["BrariVia:LatestAddinVersion"] = "1.2.0";
            // While signed out, the check reports nothing even for the older 1.1.0.
            await new ApiService().LogoutAsync();
            await UpdateChecker.BeginCheck("1.1.0");
            Assert.Null(UpdateChecker.PendingVersion);

            await fixture.SignedInAsync();
            // Running the latest version leaves nothing pending; 1.1.0 then sees 1.2.0, with a
            // download page under the server origin.
            await UpdateChecker.BeginCheck("1.2.0");
            Assert.Null(UpdateChecker.PendingVersion);
            await UpdateChecker.BeginCheck("1.1.0");
            Assert.Equal("1.2.0", UpdateChecker.PendingVersion);
            Assert.Equal(fixture.Server.Origin + "/downloads/revit-addin/", UpdateChecker.PendingDownloadPageUrl);

            // Marking the version notified stores it in the update notice in the temporary
            // app-data folder, so the next check of 1.1.0 clears both pending values.
            UpdateChecker.MarkNotified(UpdateChecker.PendingVersion);
            await UpdateChecker.BeginCheck("1.1.0");
            Assert.Null(UpdateChecker.PendingVersion);
            Assert.Null(UpdateChecker.PendingDownloadPageUrl);
        }
    }
}
