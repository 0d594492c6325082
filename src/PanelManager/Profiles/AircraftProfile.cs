namespace PanelManager.Profiles;

/// <summary>One aircraft's LCD layout, read from profiles.json (camelCase keys).</summary>
public sealed class AircraftProfile
{
    private bool _firstOfficerLayout;

    public string ProfileName { get; set; } = "";
    /// <summary>"fs2020", "fs2024" or the X-Plane tag; null matches any sim.</summary>
    public string? Sim { get; set; }
    public string[]? TitlePrefixes { get; set; }
    public string[]? AtcModels { get; set; }
    public List<ProfilePanel> Panels { get; set; } = [];
    public bool ConfirmOverlay { get; set; }
    public string? OverlayName { get; set; }
    public string? XpInstructions { get; set; }
    public CameraFraming? CameraFraming { get; set; }
    /// <summary>Pairs of panel names whose LCD spots trade places in the first officer's layout.</summary>
    public string[][]? FirstOfficerSwaps { get; set; }

    public bool SupportsSeatSwap => FirstOfficerSwaps is { Length: > 0 };

    /// <summary>
    /// Puts the panels in the captain's or the first officer's layout. Each valid pair trades target
    /// rectangles (trading again restores them); pairs that aren't pairs or name a missing panel are
    /// skipped. True when the layout changed.
    /// </summary>
    public bool ApplySeat(bool firstOfficer)
    {
        if (firstOfficer == _firstOfficerLayout || FirstOfficerSwaps == null) return false;
        _firstOfficerLayout = firstOfficer;
        bool changed = false;
        foreach (var pair in FirstOfficerSwaps)
        {
            if (pair is not { Length: 2 }) continue;
            var a = Panels.Find(p => string.Equals(p.Name, pair[0], StringComparison.OrdinalIgnoreCase));
            var b = Panels.Find(p => string.Equals(p.Name, pair[1], StringComparison.OrdinalIgnoreCase));
            if (a == null || b == null || a == b) continue;
            (a.TargetX, a.TargetY, a.TargetWidth, a.TargetHeight, b.TargetX, b.TargetY, b.TargetWidth, b.TargetHeight) =
                (b.TargetX, b.TargetY, b.TargetWidth, b.TargetHeight, a.TargetX, a.TargetY, a.TargetWidth, a.TargetHeight);
            changed = true;
        }
        return changed;
    }
}

/// <summary>A display the sim pops out, a gauge the app draws, or an image, and its spot on the LCD.</summary>
public sealed class ProfilePanel
{
    public string Name { get; set; } = "";
    /// <summary>airspeed, attitude, altimeter, turn, heading or vsi: drawn by the app.</summary>
    public string? GaugeType { get; set; }
    /// <summary>Image file, relative to the program folder unless rooted.</summary>
    public string? Image { get; set; }
    /// <summary>None, Fill, Uniform or UniformToFill; Uniform when absent.</summary>
    public string? ImageStretch { get; set; }
    // Spot on the LCD, in LCD pixels.
    public int TargetX { get; set; }
    public int TargetY { get; set; }
    public int TargetWidth { get; set; }
    public int TargetHeight { get; set; }
    // Where to click in the sim to pop the display out: fractions 0..1 of its client area.
    public double SourceXPercent { get; set; }
    public double SourceYPercent { get; set; }
    /// <summary>X-Plane: a command, or dref:path=value, that opens the display's window.</summary>
    public string? PopCommand { get; set; }
    /// <summary>X-Plane: part of the title of the display's window.</summary>
    public string? WindowTitle { get; set; }

    /// <summary>Gauges and images are drawn by the app and never popped out.</summary>
    public bool IsAppRendered => GaugeType != null || Image != null;
}

/// <summary>The cockpit view a profile's source points were measured in.</summary>
public sealed class CameraFraming
{
    public double? ZoomPercent { get; set; }
    public double? HeightPercent { get; set; }
    public double? PitchDegrees { get; set; }
    public double? YawDegrees { get; set; }
}
