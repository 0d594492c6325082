using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace PanelManager.Profiles;

/// <summary>
/// Looks for a newer profile library at the manifest address the loaded library names, and
/// installs it in the user's data folder. profiles.user.json is never touched.
/// </summary>
public static class ProfileUpdater
{
    public sealed class UpdateInfo
    {
        public int Version { get; init; }
        public string? Notes { get; init; }
        /// <summary>Where the new library is downloaded from.</summary>
        public string LibraryUrl { get; init; } = "";
    }

    // The manifest: { "version": 2, "notes": "…", "url": "profiles.json" }, url relative to the manifest.
    private sealed class Manifest
    {
        public int Version { get; set; }
        public string? Notes { get; set; }
        public string Url { get; set; } = "";
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Null when there is no newer library or the server can't be reached.</summary>
    public static async Task<UpdateInfo?> CheckAsync(Action<string> log)
    {
        var address = ProfileStore.UpdateManifestUrl;
        if (string.IsNullOrWhiteSpace(address)) { log("[update] profiles.json names no update address."); return null; }
        try
        {
            var m = JsonSerializer.Deserialize<Manifest>(await Http.GetStringAsync(address), ProfileStore.Json)
                    ?? throw new InvalidDataException("empty manifest");
            if (m.Version <= ProfileStore.Version)
            {
                log($"[update] profiles up to date (v{ProfileStore.Version}, server v{m.Version}).");
                return null;
            }
            return new UpdateInfo { Version = m.Version, Notes = m.Notes, LibraryUrl = new Uri(new Uri(address), m.Url).ToString() };
        }
        catch (Exception ex)
        {
            log("[update] check failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Downloads the library, checks it parses as that version, and installs it. Throws on failure.</summary>
    public static async Task ApplyAsync(UpdateInfo info)
    {
        string json = await Http.GetStringAsync(info.LibraryUrl);
        var lib = ProfileStore.Parse(json);
        if (lib.Version != info.Version)
            throw new InvalidDataException($"The downloaded library is v{lib.Version}, not v{info.Version}.");
        Directory.CreateDirectory(ProfileStore.DataFolder);
        // Written aside first, so a failed write never leaves a half library in place.
        string tmp = ProfileStore.InstalledLibraryPath + ".download";
        await File.WriteAllTextAsync(tmp, json);
        File.Move(tmp, ProfileStore.InstalledLibraryPath, overwrite: true);
    }
}
