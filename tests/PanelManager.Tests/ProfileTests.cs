/*
 * Exercises ProfileStore and ProfileUpdater against a fresh temporary data folder for each test.
 * The constructor points ProfileStore.DataFolder at the folder, WriteData places profiles.json or
 * profiles.user.json in it, and Dispose deletes it. A test that writes no library gets one of
 * version 1 with three profiles. The update tests run StaticServer, a loopback HTTP server whose
 * Files map URL paths to bodies, and point the written library's updateManifestUrl at it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PanelManager.Profiles;

namespace PanelManager.Tests;

// One class: ProfileStore is static, so these tests must not run side by side.
public sealed class ProfileTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("pm-profiles-").FullName;

    /// <summary>
    /// xUnit builds a new instance per test, so each test sets its own folder before any Load.
    /// </summary>
    public ProfileTests() => ProfileStore.DataFolder = _data;

    public void Dispose() => Directory.Delete(_data, recursive: true);

    private void WriteData(string file, string json) => File.WriteAllText(Path.Combine(_data, file), json);

    /// <summary>
    /// The $$ raw string keeps single braces literal and interpolates only {{...}}; an empty
    /// profilesJson gives an empty profile list.
    /// </summary>
    private static string Library(int version, string manifestUrl, string profilesJson) =>
        $$"""{ "version": {{version}}, "updateManifestUrl": "{{manifestUrl}}", "profiles": [ {{profilesJson}} ] }""";

    [Fact]
    public void The_shipped_library_loads_with_every_gauge_type()
    {
        ProfileStore.Load();
        Assert.Equal(1, ProfileStore.Version);
        Assert.Equal(3, ProfileStore.Count);
        Assert.Null(ProfileStore.UserProfileError);
        var gauges = ProfileStore.All.SelectMany(p => p.Panels).Select(p => p.GaugeType).OfType<string>();
        // OfType drops panels with no gauge type, and Order() sorts the rest, so the order of
        // profiles and panels does not matter.
        Assert.Equal(["airspeed", "altimeter", "attitude", "heading", "turn", "vsi"], gauges.Order());
        Assert.Contains(ProfileStore.All, p => p.SupportsSeatSwap && p.CameraFraming?.PitchDegrees == -12);
    }

    [Fact]
    public void Matching_by_title_prefix_atc_model_and_sim_tag()
    {
        ProfileStore.Load();
        var a320 = ProfileStore.FindForAircraft("FLYBYWIRE A320 NEO", "", "fs2020", out var side);
        Assert.Equal("Airbus A320neo", a320?.ProfileName);
        // A library match reports a null side, while a user profile reports "user", as the next
        // test shows.
        Assert.Null(side);
        Assert.Same(a320, ProfileStore.FindForAircraft("Some livery", "a320", "fs2020", out _));
        // The A320 profile is for MSFS 2020 only; the steam C172 (no sim) matches X-Plane by ICAO.
        Assert.Null(ProfileStore.FindForAircraft("Airbus A320 Neo Asobo", "A320", "fs2024", out _));
        Assert.Equal("Cessna 172 (steam gauges)", ProfileStore.FindForAircraft("Cessna 172 SP", "C172", "xplane", out _)?.ProfileName);
        Assert.Equal("Cessna 172 G1000 (X-Plane)",
            ProfileStore.FindForAircraft("Cessna 172 SP Skyhawk - 180HP - G1000", "C172", "xplane", out _)?.ProfileName);
        Assert.Null(ProfileStore.FindForAircraft("Boeing 747", "B748", "fs2020", out _));
    }

    [Fact]
    public void A_user_profile_wins_and_a_broken_user_file_only_sets_the_error()
    {
        WriteData("profiles.user.json", """{ "profiles": [ { "profileName": "My A320", "atcModels": [ "A320" ], "panels": [] } ] }""");
        ProfileStore.Load();
        Assert.Equal(1, ProfileStore.UserProfileCount);
        // Three library profiles plus the one user profile.
        Assert.Equal(4, ProfileStore.Count);
        Assert.Equal("My A320", ProfileStore.FindForAircraft("Airbus A320 Neo", "A320", "fs2020", out var side)?.ProfileName);
        Assert.Equal("user", side);

        // With truncated JSON, Load records the error, drops the user profiles and still serves
        // the library.
        WriteData("profiles.user.json", """{ "profiles": [ { "profileName": """);
        ProfileStore.Load();
        Assert.NotNull(ProfileStore.UserProfileError);
        Assert.Equal(0, ProfileStore.UserProfileCount);
        Assert.Equal("Airbus A320neo", ProfileStore.FindForAircraft("Airbus A320 Neo", "A320", "fs2020", out _)?.ProfileName);
    }

    [Fact]
    public void Seat_swap_trades_valid_pairs_and_restores_them()
    {
        // Of the three swap entries, only ["PFD", "ND"] names two existing panels, and "ND" finds
        // the panel named "nd".
        WriteData("profiles.json", Library(9, "", """
            { "profileName": "Jet", "firstOfficerSwaps": [ ["PFD", "ND"], ["PFD"], ["ND", "Nope"] ],
              "panels": [ { "name": "PFD", "targetX": 0, "targetWidth": 700, "targetHeight": 720 },
                          { "name": "nd", "targetX": 900, "targetWidth": 600, "targetHeight": 600 } ] }
            """));
        ProfileStore.Load();
        var jet = ProfileStore.All.Single(p => p.ProfileName == "Jet");
        // ApplySeat returns whether anything moved: false for the seat already in use, true on a
        // change.
        Assert.False(jet.ApplySeat(false));
        Assert.True(jet.ApplySeat(true));
        Assert.False(jet.ApplySeat(true));
        // After the swap, PFD holds ND's x, width and height, and ND holds PFD's.
        Assert.Equal((900, 600, 600), (jet.Panels[0].TargetX, jet.Panels[0].TargetWidth, jet.Panels[0].TargetHeight));
        Assert.Equal((0, 700, 720), (jet.Panels[1].TargetX, jet.Panels[1].TargetWidth, jet.Panels[1].TargetHeight));
        Assert.True(jet.ApplySeat(false));
        Assert.Equal(0, jet.Panels[0].TargetX);
        Assert.Equal(900, jet.Panels[1].TargetX);
    }

    [Fact]
    public async Task An_update_is_found_applied_and_loaded_while_the_user_file_stays()
    {
        using var server = new StaticServer();
        server.Files["/manifest.json"] = """{ "version": 6, "notes": "More aircraft.", "url": "lib/v6.json" }""";
        // The manifest's url is relative and resolves against the manifest URL to /lib/v6.json.
        server.Files["/lib/v6.json"] = Library(6, server.Url("manifest.json"), """{ "profileName": "New jet", "panels": [] }""");
        WriteData("profiles.json", Library(5, server.Url("manifest.json"), ""));
        const string user = """{ "profiles": [] }""";
        WriteData("profiles.user.json", user);
        ProfileStore.Load();
        Assert.Equal(5, ProfileStore.Version);

        var info = await ProfileUpdater.CheckAsync(_ => { });
        Assert.NotNull(info);
        Assert.Equal((6, "More aircraft."), (info.Version, info.Notes));
        await ProfileUpdater.ApplyAsync(info);
        ProfileStore.Load();
        Assert.Equal(6, ProfileStore.Version);
        Assert.Equal("New jet", ProfileStore.All.Single().ProfileName);
        // ApplyAsync replaces only the library, so the user file must be byte-for-byte unchanged.
        Assert.Equal(user, File.ReadAllText(Path.Combine(_data, "profiles.user.json")));

        // Now up to date: nothing to offer.
        var log = new List<string>();
        // With the stored version equal to the manifest's, CheckAsync returns null and logs one
        // line.
        Assert.Null(await ProfileUpdater.CheckAsync(log.Add));
        Assert.Contains("up to date", log.Single());
    }

    [Fact]
    public async Task A_library_of_the_wrong_version_is_refused_and_an_unreachable_server_gives_null()
    {
        using var server = new StaticServer();
        server.Files["/m.json"] = """{ "version": 8, "url": "/lib.json" }""";
        server.Files["/lib.json"] = Library(7, "", "");
        WriteData("profiles.json", Library(5, server.Url("m.json"), ""));
        ProfileStore.Load();
        var info = await ProfileUpdater.CheckAsync(_ => { });
        // The manifest promises version 8 but the file says 7, so ApplyAsync throws and the stored
        // library stays at 5.
        await Assert.ThrowsAsync<InvalidDataException>(() => ProfileUpdater.ApplyAsync(info!));
        ProfileStore.Load();
        Assert.Equal(5, ProfileStore.Version);

        // With the server gone, the check fails, returns null and logs one line.
        server.Dispose();
        var log = new List<string>();
        Assert.Null(await ProfileUpdater.CheckAsync(log.Add));
        Assert.StartsWith("[update] check failed", log.Single());
    }

    /// <summary>Plays the update server on a loopback port.</summary>
    private sealed class StaticServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly int _port;
        public Dictionary<string, string> Files { get; } = [];

        public StaticServer()
        {
            // HttpListener needs a concrete port, so a TcpListener on port 0 borrows a free one
            // and releases it for the prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            // Runs detached and ends when GetContextAsync throws after the listener closes.
            _ = Task.Run(Serve);
        }

        public string Url(string path) => $"http://127.0.0.1:{_port}/{path}";

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Unknown paths answer 404 with an empty body.
                bool found = Files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body);
                ctx.Response.StatusCode = found ? 200 : 404;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// The failure test disposes explicitly and the using disposes again; the IsListening check
        /// makes the second call do nothing.
        /// </summary>
        public void Dispose() { if (_listener.IsListening) _listener.Close(); }
    }
}
