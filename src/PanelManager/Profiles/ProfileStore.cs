using System.IO;
using System.Text.Json;

namespace PanelManager.Profiles;

/// <summary>
/// The aircraft profiles: the library (profiles.json beside the program, or the installed update
/// in the user's data folder when that one is newer) and the user's own profiles.user.json in the
/// data folder, which updates never write.
/// </summary>
public static class ProfileStore
{
    internal sealed class ProfileLibrary
    {
        public int Version { get; set; }
        /// <summary>Where ProfileUpdater looks for a newer library.</summary>
        public string? UpdateManifestUrl { get; set; }
        public List<AircraftProfile> Profiles { get; set; } = [];
    }

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static List<AircraftProfile> _library = [];
    private static List<AircraftProfile> _user = [];

    internal static string DataFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PanelManager");
    internal static string InstalledLibraryPath => Path.Combine(DataFolder, "profiles.json");
    private static string UserPath => Path.Combine(DataFolder, "profiles.user.json");

    public static int Version { get; private set; }
    internal static string? UpdateManifestUrl { get; private set; }
    public static int Count => _library.Count + _user.Count;
    public static int UserProfileCount => _user.Count;
    /// <summary>User profiles first, as matching prefers them.</summary>
    public static IReadOnlyList<AircraftProfile> All => [.. _user, .. _library];
    public static string SourceDescription { get; private set; } = "";
    public static string? UserProfileError { get; private set; }

    /// <summary>Throws when no library can be read; a bad user file only sets UserProfileError.</summary>
    public static void Load()
    {
        ProfileLibrary? best = null;
        string? source = null;
        Exception? error = null;
        foreach (var path in new[] { Path.Combine(AppContext.BaseDirectory, "profiles.json"), InstalledLibraryPath })
        {
            if (!File.Exists(path)) continue;
            try
            {
                var lib = Parse(File.ReadAllText(path));
                if (best == null || lib.Version > best.Version) (best, source) = (lib, path);
            }
            catch (Exception ex) { error ??= ex; }
        }
        if (best == null)
            throw new InvalidDataException("No readable profiles.json: " + (error?.Message ?? "none beside the program."), error);

        _library = best.Profiles;
        Version = best.Version;
        UpdateManifestUrl = best.UpdateManifestUrl;

        _user = [];
        UserProfileError = null;
        if (File.Exists(UserPath))
        {
            try { _user = Parse(File.ReadAllText(UserPath)).Profiles; }
            catch (Exception ex) { UserProfileError = $"{UserPath} ignored: {ex.Message}"; }
        }
        SourceDescription = $"library v{Version} from {source}; {_user.Count} user profile(s) from {UserPath}";
    }

    internal static ProfileLibrary Parse(string json) =>
        JsonSerializer.Deserialize<ProfileLibrary>(json, Json) ?? throw new InvalidDataException("empty profile file");

    /// <summary>
    /// User profiles before library ones. A profile matches when its sim is null or equals simTag
    /// and the title starts with one of its prefixes or the model equals one of its ATC models.
    /// side is "user" for a user profile, else null.
    /// </summary>
    public static AircraftProfile? FindForAircraft(string title, string modelCode, string simTag, out string? side)
    {
        side = "user";
        foreach (var list in new[] { _user, _library })
        {
            foreach (var p in list)
            {
                if (p.Sim != null && !string.Equals(p.Sim, simTag, StringComparison.OrdinalIgnoreCase)) continue;
                if (p.TitlePrefixes?.Any(t => title.StartsWith(t, StringComparison.OrdinalIgnoreCase)) == true ||
                    p.AtcModels?.Any(m => string.Equals(m, modelCode, StringComparison.OrdinalIgnoreCase)) == true)
                    return p;
            }
            side = null;
        }
        return null;
    }
}
