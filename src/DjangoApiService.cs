/*
 * Defines the JSON shapes for a room, surface and opening import, for schedules, QC runs and
 * projects, plus ApiService, which sends requests to the server. BuildRevitRoomPayload copies
 * built spaces, their surfaces and their openings into DjangoRoom objects. UploadRevitImportAsync
 * serializes a payload with JObject.FromObject, using each JsonProperty key, and reads back the
 * created/updated/total reply. Every request method goes through Transport(), which relies on two
 * lazily built, cached objects per ApiService: a session client made on first use and a transport
 * rebuilt whenever the signed-in owner changes. A call can obtain an access token only after a
 * sign-in has produced a session.
 */
using Clipper2Lib;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace BrariVia
{
    /// <summary>
    /// Surface matching BRIVETIA Monolith v2.5+ EnvelopeSurface.revit_import contract.
    /// area_ft2 is NET opaque (after subtracting openings). Openings carry their own
    /// Revit IDs and measurement_type (net / gross / out_of_scope).
    /// </summary>
    public class DjangoSurface
    {
        /// <summary>
        /// Sent as a plain int, so a surface built without setting it goes out with
        /// normalization_version 0.
        /// </summary>
        [JsonProperty("normalization_version")] public int NormalizationVersion { get; set; }
        /// <summary>
        /// AreaBasis, OpeningScope and UValueUnit start as empty strings, so a surface built
        /// without them writes "" rather than null. BuildRevitRoomPayload overwrites all three with
        /// the source surface's values.
        /// </summary>
        [JsonProperty("area_basis")] public string AreaBasis { get; set; } = "";
        [JsonProperty("opening_scope")] public string OpeningScope { get; set; } = "";
        /// <summary>
        /// Ignore drops the geometry_data key entirely when the value is null. The other
        /// reference-typed properties here have no such setting and are written as explicit nulls.
        /// </summary>
        [JsonProperty("geometry_data", NullValueHandling = NullValueHandling.Ignore)] public EnvelopeGeometry GeometryData { get; set; }
        // Authoritative identity. Server prefers this over (name, project) heuristics.
        // Pattern: "rvt:{revit_element_unique_id or fallback}" or "clean_de:room:N:surface_type:role".
        [JsonProperty("surface_key")] public string SurfaceKey { get; set; }

        // C2C identifiers / type info. `surface_type` carries the Revit-side classification:
        // "exterior_wall", "exterior_window", "roof", "exposed_floor", "exterior_door",
        // "skylight", "curtain_wall". `orientation` carries the resolved compass face when
        // the surface has a real exterior vector; otherwise None.
        [JsonProperty("surface_type")] public string SurfaceType { get; set; }
        [JsonProperty("orientation")] public string Orientation { get; set; }

        // Display + thermal
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("area_ft2")] public double AreaFt2 { get; set; }
        /// <summary>
        /// Nullable, so a surface with no U-value goes out as null rather than 0. RevitUValueParam
        /// and RevitUValueEstimated follow the same rule.
        /// </summary>
        [JsonProperty("u_value")] public double? UValue { get; set; }

        // Boundary
        [JsonProperty("boundary_condition")] public string BoundaryCondition { get; set; }
        [JsonProperty("boundary_source")] public string BoundarySource { get; set; }

        // Revit identity
        [JsonProperty("revit_surface_type_name")] public string RevitSurfaceTypeName { get; set; }
        [JsonProperty("revit_construction_name")] public string RevitConstructionName { get; set; }
        [JsonProperty("revit_element_id")] public string RevitElementId { get; set; }
        [JsonProperty("revit_element_unique_id")] public string RevitElementUniqueId { get; set; }
        [JsonProperty("revit_link_name")] public string RevitLinkName { get; set; }
        /// <summary>
        /// Typed as object, so the serializer writes whatever runtime value is assigned, from a
        /// plain string to a nested structure.
        /// </summary>
        [JsonProperty("revit_layer_stack")] public object RevitLayerStack { get; set; }
        [JsonProperty("revit_u_value_param")] public double? RevitUValueParam { get; set; }
        [JsonProperty("revit_u_value_estimated")] public double? RevitUValueEstimated { get; set; }
        [JsonProperty("u_value_source")] public string UValueSource { get; set; }
        [JsonProperty("notes")] public string Notes { get; set; }
        [JsonProperty("u_value_unit")] public string UValueUnit { get; set; } = "";

        // Source-element traceability for split / merged / SF-only surfaces.
        [JsonProperty("source_elements")] public List<EnvelopeSource> SourceElements { get; set; } = new List<EnvelopeSource>();
        /// <summary>
        /// SourceElements and NormalizationIssues start as empty lists, so an untouched surface
        /// serializes them as [] instead of null.
        /// </summary>
        [JsonProperty("normalization_issues")] public List<string> NormalizationIssues { get; set; } = new List<string>();

        // Openings
        [JsonProperty("openings")] public List<DjangoOpening> Openings { get; set; }
    }

    /// <summary>
    /// V3 room matching BRIVETIA Monolith BrivetiaRoomImport contract.
    /// Surfaces are nested under the room -- no top-level envelope section.
    /// </summary>
    public class DjangoRoom
    {
        // Revit spatial source-of-truth blocks (v2.5+ payloads).
        // Both are nullable and omitted from the JSON when null.
        [JsonProperty("geometry", NullValueHandling = NullValueHandling.Ignore)] public DjangoRoomGeometry Geometry { get; set; }
        /// <summary>
        /// Ignore omits the key only when the dictionary is null; an empty dictionary still
        /// serializes as {}.
        /// </summary>
        [JsonProperty("revit_identity_source", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, object> RevitIdentitySource { get; set; }

        // Revit spatial identity (for graceful edit)
        [JsonProperty("revit_space_element_id")] public string RevitSpaceElementId { get; set; }
        [JsonProperty("revit_space_unique_id")] public string RevitSpaceUniqueId { get; set; }
        [JsonProperty("revit_level_element_id")] public string RevitLevelElementId { get; set; }
        [JsonProperty("revit_level_name")] public string RevitLevelName { get; set; }
        [JsonProperty("revit_phase_name")] public string RevitPhaseName { get; set; }
        [JsonProperty("revit_created_phase_name")] public string RevitCreatedPhaseName { get; set; }
        [JsonProperty("revit_demolished_phase_name")] public string RevitDemolishedPhaseName { get; set; }

        // Department + sync status
        [JsonProperty("revit_department")] public string RevitDepartment { get; set; }
        [JsonProperty("revit_sync_status")] public string RevitSyncStatus { get; set; }
        // Project scoping
        [JsonProperty("project")] public int Project { get; set; }
        /// <summary>
        /// Nullable, and BuildRevitRoomPayload never sets it, so every room built there goes out
        /// with zone null next to its ZoneName string.
        /// </summary>
        [JsonProperty("zone")] public int? Zone { get; set; }

        // Room properties
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("number")] public string Number { get; set; }
        [JsonProperty("internal_number")] public string InternalNumber { get; set; }
        /// <summary>
        /// The C# names and the wire keys differ on the next two lines: Volume is written as
        /// volume_cf and Height as room_height. Any lookup by JSON key must use those names.
        /// </summary>
        [JsonProperty("area")] public double Area { get; set; }
        [JsonProperty("volume_cf")] public double Volume { get; set; }
        [JsonProperty("room_height")] public double Height { get; set; }
        [JsonProperty("zone_name")] public string ZoneName { get; set; }

        // Surfaces nested under room
        [JsonProperty("surfaces")] public List<DjangoSurface> Surfaces { get; set; }
    }

    /// <summary>Metadata block on the /api/revit/import/ payload.</summary>
    public class RevitImportMetadata
    {
        /// <summary>
        /// Omitted from the JSON when null. SurfaceNormalizationVersion, by contrast, is always
        /// written and is 1 unless a caller sets it.
        /// </summary>
        [JsonProperty("geometry_version", NullValueHandling = NullValueHandling.Ignore)] public int? GeometryVersion { get; set; }
        [JsonProperty("surface_normalization_version")] public int SurfaceNormalizationVersion { get; set; } = 1;
        [JsonProperty("revit_file_name")] public string RevitFileName { get; set; }
        [JsonProperty("exported_at")] public string ExportedAt { get; set; }
        [JsonProperty("plugin_version")] public string PluginVersion { get; set; }
    }

    /// <summary>Full V3 Revit import payload - matches Monolith BrivetiaRevitImportSerializer.</summary>
    public class RevitImportPayload
    {
        /// <summary>
        /// Rooms and zones are top-level siblings, and each DjangoZone carries its own project id,
        /// just as each room does.
        /// </summary>
        [JsonProperty("rooms")] public List<DjangoRoom> Rooms { get; set; }
        [JsonProperty("zones")] public List<DjangoZone> Zones { get; set; }
        [JsonProperty("metadata")] public RevitImportMetadata Metadata { get; set; }
    }

    /// <summary>Minimal project block on a room response.</summary>
    public class ProjectInfo
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("project_name")] public string ProjectName { get; set; }
    }

    /// <summary>Per-room upsert result from Django. One entry per room in the payload.</summary>
    public class DjangoRoomResponse
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("number")] public string Number { get; set; }
        [JsonProperty("area")] public double Area { get; set; }
        /// <summary>
        /// Comes back as a list of zone ids, although an outgoing room names a single optional zone
        /// plus a zone name.
        /// </summary>
        [JsonProperty("zones")] public List<int> Zones { get; set; }
        [JsonProperty("project")] public ProjectInfo Project { get; set; }
    }

    /// <summary>Full V3 import response - { created: [...], updated: [...], total: N }.</summary>
    public class UpsertResponse<T>
    {
        /// <summary>
        /// The reply splits results into created and updated lists. Total is taken as the server
        /// sends it and is not recomputed from the two lists here.
        /// </summary>
        [JsonProperty("created")] public List<T> Created { get; set; }
        [JsonProperty("updated")] public List<T> Updated { get; set; }
        [JsonProperty("total")] public int Total { get; set; }
    }

    /// <summary>
    /// The schedule types use camelCase keys such as brivetiaSpecific and scheduleKey, unlike the
    /// snake_case import types above.
    /// </summary>
    public class ScheduleColumnDto
    {
        [JsonProperty("key")] public string Key { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("source")] public string Source { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
        [JsonProperty("brivetiaSpecific")] public bool BrivetiaSpecific { get; set; }
        /// <summary>
        /// Columns nest through Children to any depth, so code that walks a definition has to
        /// recurse rather than read one flat list.
        /// </summary>
        [JsonProperty("children")] public List<ScheduleColumnDto> Children { get; set; }
        [JsonProperty("path")] public List<string> Path { get; set; }
    }

    public class ScheduleDefinitionDto
    {
        [JsonProperty("key")] public string Key { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("columns")] public List<ScheduleColumnDto> Columns { get; set; }
    }

    public class ScheduleDefinitionsResponseDto
    {
        [JsonProperty("version")] public string Version { get; set; }
        /// <summary>
        /// Keyed by string. Nothing here requires a dictionary key to equal the Key of the
        /// definition it maps to.
        /// </summary>
        [JsonProperty("schedules")] public Dictionary<string, ScheduleDefinitionDto> Schedules { get; set; }
    }

    public class ProjectScheduleRowDto
    {
        [JsonProperty("scheduleKey")] public string ScheduleKey { get; set; }
        [JsonProperty("contentType")] public int ContentType { get; set; }
        [JsonProperty("objectId")] public int ObjectId { get; set; }
        /// <summary>
        /// Meta, Calculated, Manual and Derived are object-valued dictionaries. Json.NET fills them
        /// with the primitive or token it reads, for example long for integers or JObject for
        /// nested objects, so callers must convert values themselves.
        /// </summary>
        [JsonProperty("meta")] public Dictionary<string, object> Meta { get; set; }
        [JsonProperty("calculated")] public Dictionary<string, object> Calculated { get; set; }
        [JsonProperty("manual")] public Dictionary<string, object> Manual { get; set; }
        [JsonProperty("derived")] public Dictionary<string, object> Derived { get; set; }
    }

    public class ProjectSchedulePreferencesDto
    {
        [JsonProperty("visibleColumns")] public List<string> VisibleColumns { get; set; }
        [JsonProperty("columnOrder")] public List<string> ColumnOrder { get; set; }
        /// <summary>
        /// CustomColumns stays as loose dictionaries rather than ScheduleColumnDto, so its keys are
        /// whatever the server sends.
        /// </summary>
        [JsonProperty("customColumns")] public List<Dictionary<string, object>> CustomColumns { get; set; }
    }

    public class ProjectSchedulePayloadDto
    {
        [JsonProperty("definition")] public ScheduleDefinitionDto Definition { get; set; }
        [JsonProperty("rows")] public List<ProjectScheduleRowDto> Rows { get; set; }
        [JsonProperty("preferences")] public ProjectSchedulePreferencesDto Preferences { get; set; }
        [JsonProperty("remarks")] public List<ScheduleRemarkDto> Remarks { get; set; }
    }

    public class ScheduleRemarkDto
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
    }

    /// <summary>
    /// Optional outbound payload for pushing a Revit-only QC run into the per-model history.
    /// </summary>
    public class QcIssue
    {
        [JsonProperty("check_id")] public string CheckId { get; set; }
        [JsonProperty("check_name")] public string CheckName { get; set; }
        [JsonProperty("phase")] public string Phase { get; set; }
        [JsonProperty("severity")] public string Severity { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("recommendation")] public string Recommendation { get; set; }
        [JsonProperty("sheet_number")] public string SheetNumber { get; set; }
        [JsonProperty("sheet_name")] public string SheetName { get; set; }
        [JsonProperty("view_name")] public string ViewName { get; set; }
        [JsonProperty("element_id")] public string ElementId { get; set; }
        [JsonProperty("element_unique_id")] public string ElementUniqueId { get; set; }
        /// <summary>
        /// Defaults to an empty dictionary, so an issue built without metadata serializes {} rather
        /// than null.
        /// </summary>
        [JsonProperty("metadata")] public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
    }

    public class RevitQcRunPayload
    {
        [JsonProperty("label")] public string Label { get; set; }
        [JsonProperty("model_name")] public string ModelName { get; set; }
        [JsonProperty("model_guid")] public string ModelGuid { get; set; }
        /// <summary>
        /// A plain bool, so a run whose flag is never set goes out as false.
        /// </summary>
        [JsonProperty("gtg")] public bool Gtg { get; set; }
        [JsonProperty("duration_ms")] public int DurationMs { get; set; }
        /// <summary>
        /// SettingsSnapshot, SummaryJson and Metadata have no defaults, so any left unset are
        /// written as null.
        /// </summary>
        [JsonProperty("settings_snapshot")] public Dictionary<string, object> SettingsSnapshot { get; set; }
        [JsonProperty("summary_json")] public Dictionary<string, object> SummaryJson { get; set; }
        [JsonProperty("metadata")] public Dictionary<string, object> Metadata { get; set; }
        /// <summary>
        /// Issues has no default either, so an unset list goes out as null rather than [].
        /// </summary>
        [JsonProperty("issues")] public List<QcIssue> Issues { get; set; }
    }

    /// <summary>
    /// Has no JSON attributes, unlike the wire types around it. Success, RunId and ErrorMessage
    /// keep their C# names if serialized.
    /// </summary>
    public class RevitQcRunUploadResult
    {
        public bool Success { get; set; }
        public int RunId { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>Zone on the /api/revit/import/ payload.</summary>
    public class DjangoZone
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("project")] public int Project { get; set; }
    }

    /// <summary>Opening nested under a DjangoSurface; mirrors HvacOpening.</summary>
    public class DjangoOpening
    {
        /// <summary>
        /// Ignore omits geometry_data when null, the same way DjangoSurface.GeometryData does.
        /// </summary>
        [JsonProperty("geometry_data", NullValueHandling = NullValueHandling.Ignore)] public OpeningPolygonGeometry GeometryData { get; set; }
        [JsonProperty("opening_type")] public string OpeningType { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("area_ft2")] public double AreaFt2 { get; set; }
        /// <summary>
        /// UValue, Shgc and VisibleTransmittance are nullable, so unknown values serialize as null
        /// instead of 0.
        /// </summary>
        [JsonProperty("u_value")] public double? UValue { get; set; }
        [JsonProperty("shgc")] public double? Shgc { get; set; }
        [JsonProperty("visible_transmittance")] public double? VisibleTransmittance { get; set; }
        [JsonProperty("revit_family_name")] public string RevitFamilyName { get; set; }
        [JsonProperty("revit_type_name")] public string RevitTypeName { get; set; }
        [JsonProperty("revit_element_id")] public string RevitElementId { get; set; }
        [JsonProperty("revit_element_unique_id")] public string RevitElementUniqueId { get; set; }
        [JsonProperty("notes")] public string Notes { get; set; }
        [JsonProperty("source_elements")] public List<EnvelopeSource> SourceElements { get; set; } = new List<EnvelopeSource>();
        /// <summary>
        /// OpeningKey and UValueUnit start as empty strings. BuildRevitRoomPayload overwrites both
        /// from the source opening.
        /// </summary>
        [JsonProperty("opening_key")] public string OpeningKey { get; set; } = "";
        [JsonProperty("u_value_unit")] public string UValueUnit { get; set; } = "";
    }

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
    public class ApiService
    {
        /// <summary>
        /// ServerOrigin reads this variable on every call. Once Session exists, though, it keeps
        /// the origin it was built with, so a later change affects only transports' and static
        /// lookups, not the cached session.
        /// </summary>
        public const string OriginVariable = "BRARIVIA_SERVER_ORIGIN";
        const string ServiceOrigin = "https://service.example";
        const string DrawingPublisherOrigin = "https://www.brarivia.example";
        /// <summary>
        /// One HttpClient for the whole process, shared by every ApiService instance and handed to
        /// each session client they build.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Created lazily by the Session property and kept for the lifetime of this instance.
        /// </summary>
        AddinSessionClient session;
        PublicationCliTransport transport;
        /// <summary>
        /// Owner the cached transport was built for. Transport() compares it with Session.Owner to
        /// decide whether to rebuild.
        /// </summary>
        string transportOwner;

        /// <summary>
        /// Switches Origin between the two configured origins. Session captures Origin once, so
        /// this must be set before the first call that touches Session for the session to use the
        /// chosen origin.
        /// </summary>
        public bool UseDrawingPublisherEndpoint { get; set; }
        public static string DrawingPublisherApiUrl => ServerOrigin(DrawingPublisherOrigin);
        public string Origin => UseDrawingPublisherEndpoint ? DrawingPublisherApiUrl : ServerOrigin(ServiceOrigin);

        /// <summary>
        /// Hands PublicationEndpoint.Select the configured origin, the current value of
        /// OriginVariable (null when the variable is unset) and true, and returns the origin it
        /// picks.
        /// </summary>
        public static string ServerOrigin(string configured)
        {
            return PublicationEndpoint.Select(configured, Environment.GetEnvironmentVariable(OriginVariable), true);
        }

        /// <summary>
        /// ??= builds the client only on first access, with Origin as it reads at that moment. Its
        /// file store is keyed by a credential target derived from a fixed name, that origin and
        /// ServiceOrigin. Every later read returns the same client.
        /// </summary>
        AddinSessionClient Session => session ??= new AddinSessionClient(Origin, Http,
            new AddinSessionFileStore(PublicationEndpoint.CredentialTarget("BrariVia.AddinSession", Origin, ServiceOrigin)));

        /// <summary>
        /// Checks the stored session without a network call. A session counts as saved when one
        /// exists and its expiry is not at or before the current UTC time. Because the test negates
        /// &lt;=, any case where that comparison is false counts as live.
        /// </summary>
        public bool HasSavedSession { get { var saved = Session.Current; return saved != null && !(saved.ExpiresAt <= DateTimeOffset.UtcNow); } }
        public string SessionOwner => Session.Owner;
        public string AccountUsername => Session.Current?.Username;
        /// <summary>
        /// A null username matches no string pattern and yields "Not signed in". Otherwise the
        /// username is joined to the origin's authority, so "user1" with an origin whose authority
        /// is host:8443 gives "user1 · host:8443".
        /// </summary>
        public string AccountDescription => AccountUsername is string name ? name + " · " + new Uri(Session.Origin).Authority : "Not signed in";

        /// <summary>
        /// Sign-in and logout go straight to the session client, not the transport. The next
        /// Transport() call sees the changed owner and builds a fresh transport.
        /// </summary>
        public Task SignInAsync(string username, string password, CancellationToken cancellation = default) => Session.SignInAsync(username, password, cancellation);
        public Task<bool> LogoutAsync() => Session.SignOutAsync();

        /// <summary>
        /// The explicit cast throws InvalidCastException when the reply is an object or another
        /// non-array token. PlumbingRequestAsync below likewise requires a JSON object.
        /// </summary>
        public async Task<JArray> PlumbingListAsync(string relativePath, CancellationToken cancellation = default) =>
            (JArray)await SendAsync("GET", relativePath, null, cancellation);

        public async Task<JObject> PlumbingRequestAsync(string method, string path, JObject body, CancellationToken cancellation = default) =>
            (JObject)await SendAsync(method, path, body, cancellation);

        /// <summary>
        /// Returns the raw token uncast, so drawing callers must handle arrays and objects
        /// themselves.
        /// </summary>
        public Task<JToken> DrawingRequestAsync(string method, string path, JObject body, CancellationToken cancellation = default) =>
            SendAsync(method, path, body, cancellation);

        /// <summary>
        /// Shared path for JSON requests. A null body passes no content factory; otherwise the
        /// factory serializes the body compactly as UTF-8 application/json.
        /// </summary>
        Task<JToken> SendAsync(string method, string path, JObject body, CancellationToken cancellation)
        {
            // Passing a factory rather than one StringContent lets the transport get a new content
            // object each time it invokes it.
            return Transport().SendAsync(method, path, body == null ? null : () => new StringContent(body.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json"), cancellation);
        }

        /// <summary>One transport per signed-in account: its exchange hands out that account's access token and refreshes
        /// the one the server rejected or that expired.</summary>
        PublicationCliTransport Transport()
        {
            // Read once, so the owner captured by the exchange below and the value stored in
            // transportOwner are the same.
            string owner = Session.Owner;
            // Rebuilds when no transport exists yet or a different account is now signed in, so a
            // transport never hands out a token for an account other than the one it was built
            // for.
            if (transport == null || owner != transportOwner)
            {
                // Holds the last token this transport's exchange returned. It lives in the
                // closure, so it starts over as null whenever a new transport is built.
                string used = null;
                transportOwner = owner;
                transport = new PublicationCliTransport(Session.Origin, async cancellation =>
                {
                    // Passing the previously used token lets the session client tell which token
                    // was rejected or expired. A null result means there is no usable session and
                    // surfaces as an exception asking the user to sign in.
                    used = await Session.GetAccessAsync(owner, used, cancellation) ?? throw new InvalidOperationException("Sign in to BrariVia to continue.");
                    // When TokenExpiry cannot read an expiry from the token, MaxValue is used, so
                    // the transport never treats that token as expired by time.
                    return new PublicationCliSession { Token = used, ExpiresAt = AddinSessionClient.TokenExpiry(used) ?? DateTimeOffset.MaxValue };
                });
            }
            return transport;
        }

        /// <summary>Maps built HvacSpaces to the import contract's rooms (same-named properties; geometry through DjangoRoomGeometry.From).</summary>
        public static List<DjangoRoom> BuildRevitRoomPayload(int projectId, List<HvacSpace> spaces)
        {
            // Null spaces, surfaces or openings become empty lists, so the result never holds a
            // null Surfaces or Openings list. For example, a space with null Surfaces yields a
            // room with surfaces: []. Every room gets the given projectId.
            return (spaces ?? new List<HvacSpace>()).Select(space => new DjangoRoom
            {
                Geometry = DjangoRoomGeometry.From(space.Geometry),
                RevitIdentitySource = space.IdentitySource,
                RevitSpaceElementId = space.SpaceElementId,
                RevitSpaceUniqueId = space.SpaceUniqueId,
                RevitLevelElementId = space.LevelElementId,
                RevitLevelName = space.LevelName,
                RevitPhaseName = space.PhaseName,
                RevitCreatedPhaseName = space.CreatedPhaseName,
                RevitDemolishedPhaseName = space.DemolishedPhaseName,
                RevitDepartment = space.Department,
                RevitSyncStatus = space.SyncStatus,
                Project = projectId,
                Name = space.Name,
                Number = space.Number,
                InternalNumber = space.InternalNumber,
                Area = space.Area,
                Volume = space.Volume,
                Height = space.Height,
                ZoneName = space.ZoneName,
                Surfaces = (space.Surfaces ?? new List<HvacSurface>()).Select(surface => new DjangoSurface
                {
                    NormalizationVersion = surface.NormalizationVersion,
                    AreaBasis = surface.AreaBasis,
                    OpeningScope = surface.OpeningScope,
                    GeometryData = surface.GeometryData,
                    SurfaceKey = surface.SurfaceKey,
                    SurfaceType = surface.SurfaceType,
                    Orientation = surface.Orientation,
                    Name = surface.Name,
                    AreaFt2 = surface.AreaFt2,
                    UValue = surface.UValue,
                    BoundaryCondition = surface.BoundaryCondition,
                    BoundarySource = surface.BoundarySource,
                    RevitSurfaceTypeName = surface.RevitSurfaceTypeName,
                    RevitConstructionName = surface.RevitConstructionName,
                    RevitElementId = surface.RevitElementId,
                    RevitElementUniqueId = surface.RevitElementUniqueId,
                    RevitLinkName = surface.RevitLinkName,
                    RevitLayerStack = surface.RevitLayerStack,
                    RevitUValueParam = surface.RevitUValueParam,
                    RevitUValueEstimated = surface.RevitUValueEstimated,
                    UValueSource = surface.UValueSource,
                    Notes = surface.Notes,
                    UValueUnit = surface.UValueUnit,
                    SourceElements = surface.SourceElements,
                    NormalizationIssues = surface.NormalizationIssues,
                    Openings = (surface.Openings ?? new List<HvacOpening>()).Select(opening => new DjangoOpening
                    {
                        GeometryData = opening.GeometryData,
                        OpeningType = opening.OpeningType,
                        Name = opening.Name,
                        AreaFt2 = opening.AreaFt2,
                        UValue = opening.UValue,
                        Shgc = opening.Shgc,
                        VisibleTransmittance = opening.VisibleTransmittance,
                        RevitFamilyName = opening.RevitFamilyName,
                        RevitTypeName = opening.RevitTypeName,
                        RevitElementId = opening.RevitElementId,
                        RevitElementUniqueId = opening.RevitElementUniqueId,
                        Notes = opening.Notes,
                        SourceElements = opening.SourceElements,
                        OpeningKey = opening.OpeningKey,
                        UValueUnit = opening.UValueUnit
                    }).ToList()
                }).ToList()
            }).ToList();
        }

        /// <summary>POST /api/revit/import/ (through the add-in proxy); the server upserts rooms by their Revit unique id.</summary>
        public async Task<UpsertResponse<DjangoRoomResponse>> UploadRevitImportAsync(RevitImportPayload payload, CancellationToken cancellation = default)
        {
            // JObject.FromObject applies the JsonProperty names and NullValueHandling settings
            // above. The relative path goes through the transport like every other call.
            JToken response = await SendAsync("POST", "revit/import/", JObject.FromObject(payload), cancellation);
            // Maps the reply's created, updated and total keys into an UpsertResponse whose
            // entries are DjangoRoomResponse objects.
            return response.ToObject<UpsertResponse<DjangoRoomResponse>>();
        }

        /// <summary>The project's equipment of one kind ("terminal_unit" or "ahu"), each item with its "label".</summary>
        public async Task<JArray> DrawingTargetsAsync(int projectId, string kind, CancellationToken cancellation = default) =>
            (JArray)await SendAsync("GET", $"projects/{projectId}/drawings/equipment-targets/?kind={Uri.EscapeDataString(kind)}", null, cancellation);

        /// <summary>One sheet's PDF and optional gzip model file as multipart form data; each file is re-hashed against its SHA-256 before it is sent.</summary>
        public Task DrawingUploadSheetAsync(int projectId, string publicationId, string sheetUniqueId, string pdfPath, string modelPath,
            CancellationToken cancellation, string pdfSha256, string modelSha256) =>
            Transport().SendAsync("POST", $"projects/{projectId}/drawings/publications/{Uri.EscapeDataString(publicationId)}/sheets/", () =>
            {
                // Built inside a factory, so each invocation reads the files again through
                // FileContent. A null hash is sent as an empty pdf_sha256 or model_sha256 part.
                var form = new MultipartFormDataContent
                {
                    { new StringContent(sheetUniqueId), "unique_id" },
                    { new StringContent(pdfSha256 ?? ""), "pdf_sha256" },
                    { PublicationCliTransport.FileContent(pdfPath, pdfSha256, "application/pdf"), "pdf", Path.GetFileName(pdfPath) }
                };
                // The model parts are added only when a model path is given. With a null modelPath
                // the PDF goes alone and modelSha256 is ignored.
                if (modelPath != null)
                {
                    form.Add(new StringContent(modelSha256 ?? ""), "model_sha256");
                    // Form file names come from the paths, so a pdfPath ending in A101.pdf uploads
                    // under the name A101.pdf.
                    form.Add(PublicationCliTransport.FileContent(modelPath, modelSha256, "application/gzip"), "model", Path.GetFileName(modelPath));
                }
                return form;
            }, cancellation);

        /// <summary>The project's shared rooms: {revision, results:[{id, number, name, source_references}]}.</summary>
        public Task<JObject> PlumbingRoomCatalogAsync(int projectId) =>
            PlumbingRequestAsync("GET", $"projects/{projectId}/plumbing/room-catalog/", null);

        /// <summary>The project's riser diagrams: [{id, name, fits}].</summary>
        public Task<JArray> RiserDiagramsAsync(int projectId, CancellationToken cancellation = default) =>
            PlumbingListAsync($"projects/{projectId}/riser-diagrams/", cancellation);

        /// <summary>One riser diagram as RiserViewWriter draws it: {id, name, layout{fits, width_in, height_in, frame, primitives}}.</summary>
        public Task<JObject> RiserDiagramAsync(int projectId, int diagramId, CancellationToken cancellation = default) =>
            PlumbingRequestAsync("GET", $"projects/{projectId}/riser-diagrams/{diagramId}/", null, cancellation);

        /// <summary>The project's HCAI and ASHRAE room calculations, one record per room (ExportCalculationsCommand).</summary>
        public async Task<List<RoomCalculationData>> RoomCalculationsAsync(int projectId, CancellationToken cancellation = default) =>
            (await SendAsync("GET", $"projects/{projectId}/room-calculations/", null, cancellation)).ToObject<List<RoomCalculationData>>();
    }
}
