/*
 * Renders one flight instrument, chosen by a gauge-type string, in a topmost transparent window
 * and moves its parts from simulator flight data. The constructor first loads any per-type JSON
 * calibration, then builds the visual from skin PNGs under Assets/gauges/<type> or from drawn
 * vector shapes, binding each moving part to one of the shared transform fields. OnFlightData
 * turns each update into angles or offsets and posts them to the dispatcher. The turn coordinator
 * is the exception: it only stores targets, which OnTurnFrame eases toward on every render frame.
 * Place sets the window's position in physical pixels through SetWindowPos and repeats that after
 * layout and after DPI changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PanelManager.Interop;
using PanelManager.Sim;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;

namespace PanelManager;

/// <summary>
/// A borderless, transparent, topmost gauge window: skin art (or a vector
/// fallback) whose needles, cards and symbols are driven by flight data.
/// </summary>
public sealed class GaugeWindow : Window
{
    /// <summary>
    /// Source of FlightDataChanged events; the subscription is made in the constructor and removed
    /// when the window closes.
    /// </summary>
    private readonly SimConnectManager _sim;
    /// <summary>
    /// Selects every type-specific branch: "attitude", "altimeter", "turn" and "heading" have their
    /// own builders and update paths, and any other value goes through the generic needle path,
    /// which reads vertical speed for "vsi" and airspeed otherwise.
    /// </summary>
    private readonly string _gaugeType;

    // ---- Heading gauge animated parts ----
    private UIElement? _headingBugElement;
    // When true the TAS card rotates the opposite way; the needle keeps the
    // normal direction.
    private bool _tasCardInvert;

    /// <summary>
    /// Turn targets written by OnFlightData and read by OnTurnFrame each frame; the transforms
    /// themselves are only changed by the easing step.
    /// </summary>
    private double _tcBallTargetPx;
    private double _tcSymbolTargetDeg;

    // ---- Attitude calibration defaults ----
    private const double AttitudePxPerDeg = 6.0;
    /// <summary>
    /// Sign flips applied after the base negation in OnFlightData, read from the attitude
    /// gauge.json.
    /// </summary>
    private bool _attInvertPitch;
    private bool _attInvertBank;

    // Calibration table: (value, angle) pairs in ascending value order.
    // Linear maps use two entries; the VSI uses three for non-linear scales.
    private (double Value, double Angle)[] _calibration;

    // Airspeed dial geometry.
    private const double MinKt = 40, MaxKt = 200;
    /// <summary>
    /// The default linear table maps MinKt..MaxKt onto these angles, so Interpolate and
    /// ValueToAngleLinear agree and the needle lines up with the vector ticks.
    /// </summary>
    private const double StartAngle = 20, EndAngle = 340;   // 320 deg sweep
    private const double WhiteFrom = 40, WhiteTo = 85;      // flap-speed band
    private const double GreenFrom = 48, GreenTo = 129;     // VS0..VNO band
    private const double YellowFrom = 129, YellowTo = 163;  // caution band
    private const double RedLine = 163;                       // VNE max IAS

    // Last requested window placement (physical px).
    private int _tx, _ty, _tw, _th;

    // ---- Turn coordinator default ----
    private const double BallPxPerUnit = 0.85;          // ball column: ±127 → ±108 px
    private const double S = 400;                        // half of the 800x800 design space (its center)
    private const double Cx = 200, Cy = 200;             // center of the 400x400 vector airspeed design

    // ---- Animation transforms (one per gauge type) ----
    private readonly RotateTransform _needleRotation = new();
    /// <summary>
    /// Shared transforms are created once and bound to whichever elements the builder creates;
    /// OnFlightData changes only their properties, so each update moves the existing element
    /// without rebuilding the tree.
    /// </summary>
    private readonly RotateTransform _bankRotation = new();
    private readonly RotateTransform _attRingRotation = new();
    private readonly TranslateTransform _pitchTranslate = new();
    private readonly RotateTransform _altNeedle1000 = new();
    private readonly RotateTransform _altNeedle10000 = new();
    private readonly RotateTransform _turnSymbolRotation = new();
    private readonly TranslateTransform _ballTranslate = new();
    private readonly RotateTransform _headingCardRotation = new();
    private readonly RotateTransform _headingBugRotation = new();
    private readonly RotateTransform _tasCardRotation = new();
    private readonly TranslateTransform _symbolTranslate = new();
    private readonly RotateTransform _baroRotation = new();

    // Altimeter baro bug calibration (setting-dependent pressure window).
    private double _baroRefInHg = 29.92;
    /// <summary>
    /// Degrees the baro scale turns per inHg away from _baroRefInHg; the default is replaced by
    /// gauge.json when present.
    /// </summary>
    private double _baroDegPerInHg = 25.0;

    // Turn gauge calibration.
    private double _tcSymbolDegAtStdRate = 20.0;
    /// <summary>
    /// Stored as an absolute value by the loader, so the clamp range in OnFlightData is always
    /// symmetric.
    /// </summary>
    private double _tcSymbolMaxDeg = 30.0;
    private double _tcBallPxPerUnit = BallPxPerUnit;
    /// <summary>
    /// MinValue marks "no frame yet", which makes the first easing step assume 1/60 s.
    /// </summary>
    private DateTime _tcLastFrame = DateTime.MinValue;

    // Attitude calibration.
    private double _attPxPerDeg = AttitudePxPerDeg;
    /// <summary>
    /// Pitch clamp in degrees, also stored as an absolute value; the symbol travel below is the
    /// pixel offset at a bars position of ±1.
    /// </summary>
    private double _attMaxPitch = 30.0;
    private double _attSymbolTravelPx = 48.0;

    /// <summary>
    /// Zero until Place first creates the handle; StampPlacement does nothing while it is zero.
    /// </summary>
    private nint _hWnd = IntPtr.Zero;

    public GaugeWindow(SimConnectManager sim, string gaugeType)
    {
        _sim = sim;
        _gaugeType = gaugeType;
        // VSI gets a three-point non-linear table; every other type starts linear and may have it
        // replaced by a skin's gauge.json in TryBuildSkinVisual.
        _calibration = gaugeType == "vsi"
            ? new (double, double)[] { (-2000, -240), (0, -90), (2000, 60) }
            : LinearCalibration();

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Background = MediaBrushes.Transparent;

        // Calibration must be loaded before the visual is built, because builders and updates read
        // these fields.
        if (_gaugeType == "attitude") LoadAttitudeCalibration();
        if (_gaugeType == "altimeter") LoadAltimeterCalibration();
        if (_gaugeType == "turn") LoadTurnCalibration();

        // Types without a dedicated builder use a skin when face.png and needle.png both load,
        // otherwise a vector dial.
        UIElement visual = _gaugeType switch
        {
            "attitude" => BuildAttitudeVisual(),
            "altimeter" => BuildAltimeterVisual(),
            "turn" => BuildTurnVisual(),
            "heading" => BuildHeadingVisual(),
            _ => TryBuildSkinVisual() ?? BuildVectorNeedleFallback()
        };

        // Black disc behind the art, so transparent areas of the skin show black inside the
        // circular clip rather than the desktop.
        var backdrop = new System.Windows.Shapes.Ellipse { Fill = MediaBrushes.Black };
        var root = new Grid();
        root.Children.Add(backdrop);
        root.Children.Add(visual);
        // Circular clip, 5% larger than half the window's larger side.
        root.SizeChanged += (_, e) =>
        {
            double w = e.NewSize.Width, h = e.NewSize.Height;
            if (w <= 0 || h <= 0) return;
            // Example: a 300x300 window gives r = 150 × 1.05 = 157.5, so the clip circle slightly
            // exceeds the window and trims only the corners.
            double r = Math.Max(w, h) / 2 * 1.05;
            root.Clip = new EllipseGeometry(new Point(w / 2, h / 2), r, r);
        };
        Content = root;

        // Updates arrive through this event; the matching Closed handler detaches it so a closed
        // window is no longer updated.
        _sim.FlightDataChanged += OnFlightData;
        Closed += (_, _) => _sim.FlightDataChanged -= OnFlightData;

        if (_gaugeType == "turn")
        {
            // The turn gauge animates on every WPF render frame rather than only when data
            // arrives; the handler is removed on close.
            CompositionTarget.Rendering += OnTurnFrame;
            Closed += (_, _) => CompositionTarget.Rendering -= OnTurnFrame;
        }
    }

    public nint Handle => _hWnd;

    /// <summary>
    /// Stores the requested rectangle so later re-stamps can reuse it, creates the native handle if
    /// needed, shows the window without activating it, then applies the position twice: immediately
    /// and again at Loaded priority.
    /// </summary>
    public void Place(int x, int y, int width, int height)
    {
        _tx = x; _ty = y; _tw = width; _th = height;
        if (_hWnd == IntPtr.Zero)
            _hWnd = new WindowInteropHelper(this).EnsureHandle();
        if (!IsVisible)
            Show();
        StampPlacement();
        // WPF may re-apply its own size after layout; stamp again once loaded.
        Dispatcher.BeginInvoke(new Action(StampPlacement), DispatcherPriority.Loaded);
    }

    private void StampPlacement()
    {
        // A zero width means Place has never supplied a size, so there is nothing to apply yet.
        if (_hWnd == IntPtr.Zero || _tw <= 0) return;
        NativeMethods.SetWindowPos(_hWnd, NativeMethods.HWND_TOPMOST, _tx, _ty, _tw, _th,
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
    }

    /// <summary>
    /// A DPI change can make WPF resize the window itself, so the stored physical-pixel placement
    /// is reapplied once layout settles.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Dispatcher.BeginInvoke(new Action(StampPlacement), DispatcherPriority.Loaded);
    }

    private void OnFlightData(object? sender, SimConnectManager.FlightData fd)
    {
        if (_gaugeType == "attitude")
        {
            // The flight pitch and bank are negated and then optionally flipped again. Example:
            // pitch 5° with no inversion gives -5°, so the card moves -5 × 6 = -30 px at the
            // default scale.
            double pitch = -fd.PitchDegrees * (_attInvertPitch ? -1 : 1);
            double bank = -fd.BankDegrees * (_attInvertBank ? -1 : 1);
            pitch = Math.Clamp(pitch, -_attMaxPitch, _attMaxPitch);
            // The bars position is clamped to ±1 and scaled by the travel, so the default symbol
            // moves at most 48 px, up for positive values.
            double symY = -Math.Clamp(fd.AttitudeBarsPosition, -1.0, 1.0) * _attSymbolTravelPx;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _bankRotation.Angle = bank;
                _attRingRotation.Angle = bank;
                _pitchTranslate.Y = pitch * _attPxPerDeg;
                _symbolTranslate.Y = symY;
            }));
            return;
        }

        if (_gaugeType == "altimeter")
        {
            double alt = fd.AltitudeFeet;
            // C# % keeps the sign, so negative altitudes give negative angles. Example: 12,345 ft
            // gives 345/1000 × 360 = 124.2° for the main needle, 2345/10000 × 360 = 84.42° and
            // 12345/100000 × 360 = 44.44°.
            double a100 = alt % 1000.0 / 1000.0 * 360.0;
            double a1000 = alt % 10000.0 / 10000.0 * 360.0;
            double a10000 = alt / 100000.0 * 360.0;
            // Example: 30.12 inHg with the default 29.92 reference and 25°/inHg turns the baro
            // scale 5°.
            double baro = (fd.KohlsmanInHg - _baroRefInHg) * _baroDegPerInHg;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _needleRotation.Angle = a100;
                _altNeedle1000.Angle = a1000;
                _altNeedle10000.Angle = a10000;
                _baroRotation.Angle = baro;
            }));
            return;
        }

        if (_gaugeType == "turn")
        {
            // Targets only; OnTurnFrame eases the parts toward them every frame.
            double degPerSec = fd.TurnRate * 180.0 / Math.PI;
            // The rate in degrees per second is scaled so a standard 3°/s turn gives
            // _tcSymbolDegAtStdRate. Example: 1.5°/s with the default 20 gives 10°, and anything
            // beyond ±30° is clamped.
            _tcSymbolTargetDeg = Math.Clamp(degPerSec * (_tcSymbolDegAtStdRate / 3.0),
                -_tcSymbolMaxDeg, _tcSymbolMaxDeg);
            // Example: a ball value of 100 gives 85 px at the default scale; the ±127 clamp caps
            // travel near ±108 px.
            _tcBallTargetPx = Math.Clamp(fd.TurnBall, -127.0, 127.0) * _tcBallPxPerUnit;
            return;
        }

        if (_gaugeType == "heading")
        {
            double hdg = fd.HeadingDegrees;
            double bug = fd.HeadingBugDegrees;
            // NaN is the no-bug signal; the bug element is then collapsed instead of rotated.
            bool hasBug = !double.IsNaN(bug);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The card turns opposite to the heading so the current heading sits at the top.
                // The bug angle is relative to the card: heading 90 and bug 120 give card -90° and
                // bug +30°.
                _headingCardRotation.Angle = -hdg;
                if (_headingBugElement is not null)
                {
                    _headingBugElement.Visibility = hasBug ? Visibility.Visible : Visibility.Collapsed;
                    if (hasBug)
                        _headingBugRotation.Angle = bug - hdg;
                }
            }));
            return;
        }

        // Types other than airspeed and vsi also read airspeed here.
        double value = _gaugeType switch
        {
            "airspeed" => fd.AirspeedKnots,
            "vsi" => fd.VerticalSpeedFpm,
            _ => fd.AirspeedKnots
        };
        // The angle is computed off the UI thread and only the assignment is posted to the
        // dispatcher.
        double angle = Interpolate(value);
        // The TAS card angle comes straight from the sim, with the sign flipped when the skin asks
        // for it; only the airspeed gauge applies it.
        double tas = fd.AirspeedCalAngle * (_tasCardInvert ? -1 : 1);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _needleRotation.Angle = angle;
            if (_gaugeType == "airspeed")
                _tasCardRotation.Angle = tas;
        }));
    }

    // Frame-rate independent exponential easing of the turn symbol and ball.
    private void OnTurnFrame(object? sender, EventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        // Elapsed time is capped at 0.1 s so a stalled frame makes one bounded step instead of a
        // jump.
        double dt = _tcLastFrame == DateTime.MinValue
            ? 1.0 / 60.0
            : Math.Min(0.1, (now - _tcLastFrame).TotalSeconds);
        _tcLastFrame = now;
        // Example: at 60 fps dt = 1/60 and k ≈ 0.154, so each frame closes about 15% of the
        // remaining gap; at the 0.1 s cap k ≈ 0.63.
        double k = 1.0 - Math.Exp(-10.0 * dt);
        _ballTranslate.X += (_tcBallTargetPx - _ballTranslate.X) * k;
        _turnSymbolRotation.Angle += (_tcSymbolTargetDeg - _turnSymbolRotation.Angle) * k;
    }

    /// <summary>
    /// Optional per-gauge overrides: a missing file keeps the defaults, and any parse or type error
    /// is swallowed, leaving the values read before the failure in place.
    /// </summary>
    private void LoadTurnCalibration()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "gauges", "turn", "gauge.json");
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.TryGetProperty("symbolDegreesAtStdRate", out var std))
                _tcSymbolDegAtStdRate = std.GetDouble();
            if (root.TryGetProperty("symbolMaxDegrees", out var max))
                _tcSymbolMaxDeg = Math.Abs(max.GetDouble());
            if (root.TryGetProperty("ballPixelsPerUnit", out var ball))
                _tcBallPxPerUnit = ball.GetDouble();
        }
        catch { }
    }

    /// <summary>
    /// Same pattern as the turn loader: absent keys keep the defaults and errors are ignored.
    /// </summary>
    private void LoadAltimeterCalibration()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "gauges", "altimeter", "gauge.json");
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.TryGetProperty("baroReferenceInHg", out var reference))
                _baroRefInHg = reference.GetDouble();
            if (root.TryGetProperty("baroDegreesPerInHg", out var degPer))
                _baroDegPerInHg = degPer.GetDouble();
        }
        catch { }
    }

    /// <summary>
    /// Reads the scale, pitch limit, inversion flags and symbol travel; a wrong JSON type throws
    /// and stops reading at that key.
    /// </summary>
    private void LoadAttitudeCalibration()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "gauges", "attitude", "gauge.json");
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.TryGetProperty("pixelsPerDegree", out var ppd))
                _attPxPerDeg = ppd.GetDouble();
            if (root.TryGetProperty("maxPitchDegrees", out var maxPitch))
                _attMaxPitch = Math.Abs(maxPitch.GetDouble());
            if (root.TryGetProperty("invertPitch", out var invPitch))
                _attInvertPitch = invPitch.GetBoolean();
            if (root.TryGetProperty("invertBank", out var invBank))
                _attInvertBank = invBank.GetBoolean();
            if (root.TryGetProperty("symbolTravelPixels", out var travel))
                _attSymbolTravelPx = travel.GetDouble();
        }
        catch { }
    }

    // Piecewise-linear lookup in the calibration table, clamped at both ends.
    private double Interpolate(double value)
    {
        // Requires at least one entry and ascending values; the skin loader does not sort the
        // table. Example with the VSI table: 1000 fpm gives t = 0.5 and -90 + 0.5 × 150 = -15°,
        // while -500 fpm gives t = 0.75 and -127.5°.
        var cal = _calibration;
        if (value <= cal[0].Value) return cal[0].Angle;
        if (value >= cal[^1].Value) return cal[^1].Angle;
        for (int i = 1; i < cal.Length; i++)
        {
            if (value <= cal[i].Value)
            {
                // For ascending tables this segment always has a positive width, because value
                // exceeds cal[i-1].Value here.
                double t = (value - cal[i - 1].Value) / (cal[i].Value - cal[i - 1].Value);
                return cal[i - 1].Angle + t * (cal[i].Angle - cal[i - 1].Angle);
            }
        }
        return cal[^1].Angle;
    }

    /// <summary>
    /// With the airspeed constants, 120 kt gives 20 + 80/160 × 320 = 180°.
    /// </summary>
    private static (double Value, double Angle)[] LinearCalibration() =>
        new (double, double)[] { (MinKt, StartAngle), (MaxKt, EndAngle) };

    private UIElement BuildAttitudeVisual()
    {
        string skinDir = Path.Combine(AppContext.BaseDirectory, "Assets", "gauges", "attitude");
        // Each layer comes from the skin folder when present, otherwise from a PNG of the same
        // purpose in the app folder; a layer that doesn't load is simply left out.
        string cardPath = SkinOrOutput(skinDir, "card", "attitude_card.png");
        string overlayPath = SkinOrOutput(skinDir, "overlay", "attitude_overlay.png");
        string symbolPath = SkinOrOutput(skinDir, "symbol", "attitude_symbol.png");

        var canvas = new Canvas
        {
            Width = 800, Height = 800,
            Background = MediaBrushes.Transparent,
            ClipToBounds = true
        };

        // Pitch/bank card: centered on the dial, translated by pitch then rotated by bank.
        if (TryLoad(cardPath, out var card))
        {
            // The card keeps its native pixel size, so it can be larger than the dial and still
            // have sky or ground to show when translated.
            var cardImg = new Image { Source = card, Width = card.PixelWidth, Height = card.PixelHeight };
            double halfW = card.PixelWidth / 2.0, halfH = card.PixelHeight / 2.0;
            Canvas.SetLeft(cardImg, S - halfW);
            Canvas.SetTop(cardImg, S - halfH);
            _bankRotation.CenterX = halfW;
            _bankRotation.CenterY = halfH;
            // Translate first, then rotate about the card's own center, which stays fixed at the
            // dial center (S,S). The pitch offset therefore turns with the bank instead of always
            // moving straight up or down.
            var group = new TransformGroup();
            group.Children.Add(_pitchTranslate);
            group.Children.Add(_bankRotation);
            cardImg.RenderTransform = group;
            canvas.Children.Add(cardImg);
        }
        else
        {
            // The flat sky/ground fallback has no transform, so only the ring and symbol move when
            // no card art exists.
            var sky = new System.Windows.Shapes.Rectangle
            {
                Width = 800, Height = S,
                Fill = new SolidColorBrush(Color.FromRgb(74, 156, 214))
            };
            var ground = new System.Windows.Shapes.Rectangle
            {
                Width = 800, Height = S,
                Fill = new SolidColorBrush(Color.FromRgb(140, 82, 44))
            };
            Canvas.SetTop(ground, S);
            canvas.Children.Add(sky);
            canvas.Children.Add(ground);
        }

        // Bank ring rotates with the card.
        if (TryLoad(overlayPath, out var overlay))
        {
            // The ring is 800x800 like the canvas, so its rotation center is the dial center.
            _attRingRotation.CenterX = S;
            _attRingRotation.CenterY = S;
            canvas.Children.Add(new Image
            {
                Source = overlay, Width = 800, Height = 800,
                RenderTransform = _attRingRotation
            });
        }

        // Aircraft symbol moves vertically with the bars adjustment.
        if (TryLoad(symbolPath, out var symbol))
        {
            canvas.Children.Add(new Image
            {
                Source = symbol, Width = 800, Height = 800,
                RenderTransform = _symbolTranslate
            });
        }

        // The 800x800 design canvas is scaled uniformly to whatever size the window gets.
        return new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
    }

    private UIElement BuildAltimeterVisual()
    {
        string baseDir = Path.Combine(AppContext.BaseDirectory, "Assets", "gauges", "altimeter");
        var canvas = NewGaugeCanvas();

        // Baro scale sits behind the face and shows through its window.
        if (TryLoad(Path.Combine(baseDir, "baro.png"), out var baro))
        {
            // Added first, so it is the bottom layer.
            var baroImg = new Image { Source = baro, Width = 800, Height = 800 };
            _baroRotation.CenterX = S;
            _baroRotation.CenterY = S;
            baroImg.RenderTransform = _baroRotation;
            canvas.Children.Add(baroImg);
        }

        if (TryLoad(Path.Combine(baseDir, "face.png"), out var face))
            canvas.Children.Add(new Image { Source = face, Width = 800, Height = 800 });
        else
            DrawFallbackDial(canvas, i => i.ToString(), 10);

        // Drawn from shortest and widest to longest, so the 100-ft needle ends up on top.
        AddPointer(canvas, baseDir, "needle10000", _altNeedle10000, 150, 34);
        AddPointer(canvas, baseDir, "needle1000", _altNeedle1000, 210, 26);
        AddPointer(canvas, baseDir, "needle", _needleRotation, 300, 14);

        return new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
    }

    private UIElement BuildTurnVisual()
    {
        string baseDir = Path.Combine(AppContext.BaseDirectory, "Assets", "gauges", "turn");
        var canvas = NewGaugeCanvas();

        // Draw order sets the layering: face, ball, tube glass, then the aircraft symbol.
        if (TryLoad(Path.Combine(baseDir, "face.png"), out var face))
            canvas.Children.Add(new Image { Source = face, Width = 800, Height = 800 });
        else
        {
            DrawFallbackDial(canvas, null, 0);
            AddText(canvas, "L", 180, 420, 40, FontWeights.Bold, MediaBrushes.White);
            AddText(canvas, "R", 620, 420, 40, FontWeights.Bold, MediaBrushes.White);
        }

        // Ball — translated horizontally only, rendered below the tube.
        if (TryLoad(Path.Combine(baseDir, "ball.png"), out var ball))
        {
            var ballImg = new Image { Source = ball, Width = 800, Height = 800 };
            ballImg.RenderTransform = _ballTranslate;
            canvas.Children.Add(ballImg);
        }
        else
        {
            // The 44 px ball at left 378 is centered horizontally on 400; the transform then
            // shifts it sideways only.
            var ballShape = new System.Windows.Shapes.Ellipse { Width = 44, Height = 44, Fill = MediaBrushes.Black,
                Stroke = MediaBrushes.White, StrokeThickness = 2, RenderTransform = _ballTranslate };
            Canvas.SetLeft(ballShape, 378); Canvas.SetTop(ballShape, 560);
            canvas.Children.Add(ballShape);
        }

        // Tube glass above the ball.
        if (TryLoad(Path.Combine(baseDir, "tube.png"), out var tube))
            canvas.Children.Add(new Image { Source = tube, Width = 800, Height = 800 });

        // Aircraft symbol, rotated about the dial center.
        if (TryLoad(Path.Combine(baseDir, "plane.png"), out var plane))
        {
            var planeImg = new Image { Source = plane, Width = 800, Height = 800 };
            _turnSymbolRotation.CenterX = S;
            _turnSymbolRotation.CenterY = S;
            planeImg.RenderTransform = _turnSymbolRotation;
            canvas.Children.Add(planeImg);
        }
        else
        {
            // A 420x14 bar at (190,393) is centered on (400,400); the rotation center (210,7) in
            // its own coordinates is that same point.
            var bar = new System.Windows.Shapes.Rectangle
            {
                Width = 420, Height = 14, Fill = MediaBrushes.White,
                RenderTransform = _turnSymbolRotation
            };
            _turnSymbolRotation.CenterX = 210;
            _turnSymbolRotation.CenterY = 7;
            Canvas.SetLeft(bar, 190); Canvas.SetTop(bar, 393);
            canvas.Children.Add(bar);
        }

        return new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
    }

    private UIElement BuildHeadingVisual()
    {
        string baseDir = Path.Combine(AppContext.BaseDirectory, "Assets", "gauges", "heading");
        var canvas = NewGaugeCanvas();

        if (TryLoad(Path.Combine(baseDir, "card.png"), out var card))
        {
            var cardImg = new Image { Source = card, Width = 800, Height = 800 };
            // Rotating about (S,S) turns the card around the dial center.
            _headingCardRotation.CenterX = S;
            _headingCardRotation.CenterY = S;
            cardImg.RenderTransform = _headingCardRotation;
            canvas.Children.Add(cardImg);
        }
        else
        {
            var cardCanvas = new Canvas { Width = 800, Height = 800 };
            // Twelve labels 30° apart: N, E, S and W at every third index, and the rest show the
            // heading in tens (index 1 reads "3", meaning 30°).
            DrawFallbackDial(cardCanvas, i => i switch
            {
                0 => "N",
                3 => "E",
                6 => "S",
                9 => "W",
                _ => (i * 3).ToString()
            }, 12);
            _headingCardRotation.CenterX = S;
            _headingCardRotation.CenterY = S;
            cardCanvas.RenderTransform = _headingCardRotation;
            canvas.Children.Add(cardCanvas);

            // Fixed lubber line at the top.
            var lubber = new System.Windows.Shapes.Rectangle { Width = 6, Height = 70, Fill = MediaBrushes.Orange };
            // 6 px wide at left 397, so it is centered on x = 400.
            Canvas.SetLeft(lubber, 397);
            Canvas.SetTop(lubber, 20);
            canvas.Children.Add(lubber);
        }

        // Heading bug: hidden until the sim reports a bug value.
        _headingBugRotation.CenterX = S;
        _headingBugRotation.CenterY = S;
        if (TryLoad(Path.Combine(baseDir, "bug.png"), out var bug))
        {
            var bugImg = new Image
            {
                Source = bug, Width = 800, Height = 800,
                RenderTransform = _headingBugRotation,
                Visibility = Visibility.Collapsed
            };
            // Kept so OnFlightData can show or hide whichever bug element was built.
            _headingBugElement = bugImg;
            canvas.Children.Add(bugImg);
        }
        else
        {
            // An outline centered on x = 400 near the top of the dial; rotating about the dial
            // center moves it around the rim.
            var bugShape = new System.Windows.Shapes.Polygon
            {
                Points = new PointCollection
                {
                    new Point(366, 42), new Point(366, 86), new Point(388, 70),
                    new Point(412, 70), new Point(434, 86), new Point(434, 42)
                },
                Fill = MediaBrushes.Orange,
                RenderTransform = _headingBugRotation,
                Visibility = Visibility.Collapsed
            };
            _headingBugElement = bugShape;
            canvas.Children.Add(bugShape);
        }

        // Fixed overlay and symbol, added last so they sit above the card and bug.
        if (TryLoad(Path.Combine(baseDir, "overlay.png"), out var overlay))
            canvas.Children.Add(new Image { Source = overlay, Width = 800, Height = 800 });

        if (TryLoad(Path.Combine(baseDir, "symbol.png"), out var symbol))
            canvas.Children.Add(new Image { Source = symbol, Width = 800, Height = 800 });

        return new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
    }

    private static Canvas NewGaugeCanvas() => new()
    {
        Width = 800, Height = 800,
        Background = MediaBrushes.Transparent,
        ClipToBounds = true
    };

    // Plain white ring with evenly spaced labels, used when no face art exists.
    private static void DrawFallbackDial(Canvas canvas, Func<int, string>? label, int count)
    {
        // A 760 px ring at (20,20) is centered on (400,400) with radius 380.
        var ring = new System.Windows.Shapes.Ellipse
        {
            Width = 760, Height = 760,
            Stroke = MediaBrushes.White,
            StrokeThickness = 4
        };
        Canvas.SetLeft(ring, 20);
        Canvas.SetTop(ring, 20);
        canvas.Children.Add(ring);

        for (int i = 0; i < count; i++)
        {
            // Index 0 lands at the top and the labels run clockwise. Each sits on radius 310,
            // moved up 24 px so the text is roughly centered on the point.
            double rad = (i * (360.0 / count) - 90.0) * Math.PI / 180.0;
            double x = S + 310 * Math.Cos(rad);
            double y = S + 310 * Math.Sin(rad);
            // The label function is only called when count > 0, so callers that pass null must
            // also pass zero.
            AddText(canvas, label!(i), x, y - 24, 46, FontWeights.Bold, MediaBrushes.White);
        }
    }

    // Skin pointer image if present, otherwise a white vector needle.
    private static void AddPointer(Canvas canvas, string dir, string skinName, RotateTransform rotation,
        double drawnLength, double drawnWidth)
    {
        // The center is set before the branch, so skin and vector needles both rotate about the
        // dial center.
        rotation.CenterX = S;
        rotation.CenterY = S;
        if (TryLoad(Path.Combine(dir, skinName + ".png"), out var img))
        {
            canvas.Children.Add(new Image
            {
                Source = img, Width = 800, Height = 800,
                RenderTransform = rotation
            });
            return;
        }

        // A four-point diamond: a base of drawnWidth at the center, a tip drawnLength above it and
        // a short tail down to y = 430.
        var needle = new System.Windows.Shapes.Polygon
        {
            Points = new PointCollection
            {
                new Point(S - drawnWidth / 2, S),
                new Point(S, S - drawnLength),
                new Point(S + drawnWidth / 2, S),
                new Point(S, 430)
            },
            Fill = MediaBrushes.White,
            RenderTransform = rotation
        };
        canvas.Children.Add(needle);
    }

    private UIElement BuildVectorNeedleFallback()
    {
        // Airspeed gets a full scale with colored bands; other types get a generic twelve-label
        // dial with a single needle.
        if (_gaugeType == "airspeed")
            return BuildVectorAirspeedVisual();

        var canvas = NewGaugeCanvas();
        // Twelve positions 30° apart. The dial starts at the top, so the labels are shifted three
        // places to put 0 on the left, where the needle rests at zero. Labels 5–7 are left blank,
        // so there are labelled scales on each side of the left-hand 0.
        DrawFallbackDial(canvas, i => ((i + 3) % 12) switch
        {
            0 => "0",
            1 => ".5",
            2 => "1",
            3 => "1.5",
            4 => "2",
            8 => "2",
            9 => "1.5",
            10 => "1",
            11 => ".5",
            _ => ""
        }, 12);
        // Title text centered at x = S above the hub.
        AddText(canvas, _gaugeType == "vsi" ? "VERTICAL SPEED" : _gaugeType.ToUpperInvariant(),
            S, 250, 30, FontWeights.Normal, MediaBrushes.White);
        // An empty folder and the name "_none_" normally find no image, so the white vector needle
        // is drawn.
        AddPointer(canvas, "", "_none_", _needleRotation, 300, 16);
        return new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
    }

    // Skin file from the gauge folder, else the same art from the app folder.
    private static string SkinOrOutput(string skinDir, string skinName, string outputName)
    {
        // Returns the fallback path without checking it exists; TryLoad reports failure if it is
        // also missing.
        string skin = Path.Combine(skinDir, skinName + ".png");
        if (File.Exists(skin)) return skin;
        return Path.Combine(AppContext.BaseDirectory, outputName);
    }

    /// <summary>
    /// Reports false instead of throwing on a missing or unreadable file; img is set only on
    /// success.
    /// </summary>
    private static bool TryLoad(string path, [NotNullWhen(true)] out BitmapImage? img)
    {
        img = null;
        try
        {
            if (!File.Exists(path)) return false;
            img = LoadImage(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Generic skin: face.png + needle.png (+ tascard.png for airspeed), with
    // an optional gauge.json holding the calibration table.
    private UIElement? TryBuildSkinVisual()
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "Assets", "gauges", _gaugeType);
        string facePath = Path.Combine(dir, "face.png");
        string needlePath = Path.Combine(dir, "needle.png");
        // Both face and needle are required; returning null sends the constructor to the vector
        // fallback.
        if (!File.Exists(facePath) || !File.Exists(needlePath))
            return null;

        try
        {
            string jsonPath = Path.Combine(dir, "gauge.json");
            if (File.Exists(jsonPath))
            {
                // Comments and trailing commas are tolerated. Each calibration entry must be an
                // array of at least two numbers, and any other shape throws, so the whole skin is
                // rejected.
                using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (doc.RootElement.TryGetProperty("calibration", out var cal))
                {
                    var points = new List<(double, double)>();
                    foreach (var pair in cal.EnumerateArray())
                        points.Add((pair[0].GetDouble(), pair[1].GetDouble()));
                    // Tables with fewer than two points keep the constructor's default.
                    if (points.Count >= 2)
                        _calibration = points.ToArray();
                }
                // The table and flag are assigned before the images load, so they stay in effect
                // even if a later step fails and the vector fallback is used.
                if (doc.RootElement.TryGetProperty("tasCardInvert", out var inv))
                    _tasCardInvert = inv.GetBoolean();
            }

            var face = LoadImage(facePath);
            var needle = LoadImage(needlePath);
            // The canvas takes the face's pixel size, and the needle and TAS card are stretched to
            // that size, so the skin art must share one frame and center.
            double w = face.PixelWidth, h = face.PixelHeight;
            _needleRotation.CenterX = w / 2;
            _needleRotation.CenterY = h / 2;

            var canvas = new Canvas { Width = w, Height = h, Background = MediaBrushes.Transparent };

            if (_gaugeType == "airspeed")
            {
                // The TAS card is added before the face so it lies underneath and shows through
                // the face's transparent parts.
                string tasPath = Path.Combine(dir, "tascard.png");
                if (File.Exists(tasPath))
                {
                    var tasCard = LoadImage(tasPath);
                    _tasCardRotation.CenterX = w / 2;
                    _tasCardRotation.CenterY = h / 2;
                    canvas.Children.Add(new Image
                    {
                        Source = tasCard, Width = w, Height = h,
                        RenderTransform = _tasCardRotation
                    });
                }
            }

            canvas.Children.Add(new Image { Source = face, Width = w, Height = h });
            canvas.Children.Add(new Image
            {
                Source = needle, Width = w, Height = h,
                RenderTransform = _needleRotation
            });

            return new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage LoadImage(string path)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        // OnLoad reads the whole file during EndInit, so the file is not kept open. Freeze makes
        // the bitmap read-only and usable from any thread.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    // Point on a circle around the airspeed center; 0 deg is straight up, clockwise.
    private static Point PointAt(double angleDeg, double radius)
    {
        // The -90 shifts the math convention so 0° points up, and screen y grows downward, giving
        // clockwise order. Example: PointAt(0, 100) is (200, 100).
        double rad = (angleDeg - 90.0) * Math.PI / 180.0;
        return new Point(Cx + radius * Math.Cos(rad), Cy + radius * Math.Sin(rad));
    }

    /// <summary>
    /// Example: the 163 kt red line is at 20 + 123/160 × 320 = 266°.
    /// </summary>
    private static double ValueToAngleLinear(double kt) =>
        StartAngle + (kt - MinKt) / (MaxKt - MinKt) * (EndAngle - StartAngle);

    private static System.Windows.Shapes.Path SpeedArc(double fromKt, double toKt, double radius,
        double thickness, MediaBrush brush)
    {
        double a0 = ValueToAngleLinear(fromKt);
        double a1 = ValueToAngleLinear(toKt);
        var fig = new PathFigure { StartPoint = PointAt(a0, radius), IsClosed = false };
        fig.Segments.Add(new ArcSegment
        {
            Point = PointAt(a1, radius),
            Size = new Size(radius, radius),
            IsLargeArc = a1 - a0 > 180,
            SweepDirection = SweepDirection.Clockwise
        });
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        return new System.Windows.Shapes.Path { Data = geo, Stroke = brush, StrokeThickness = thickness };
    }

    // Vector airspeed indicator drawn in a 400x400 design space.
    private UIElement BuildVectorAirspeedVisual()
    {
        // Here S (400) is used as the full canvas size, matching the 400x400 design with center
        // (Cx, Cy).
        var canvas = new Canvas { Width = S, Height = S, Background = MediaBrushes.Transparent };

        var face = new System.Windows.Shapes.Ellipse
        {
            Width = S, Height = S,
            Fill = new SolidColorBrush(Color.FromRgb(16, 16, 16))
        };
        Canvas.SetLeft(face, 0);
        Canvas.SetTop(face, 0);
        canvas.Children.Add(face);

        canvas.Children.Add(SpeedArc(WhiteFrom, WhiteTo, 150, 10, MediaBrushes.White));
        canvas.Children.Add(SpeedArc(GreenFrom, GreenTo, 166, 12,
            new SolidColorBrush(Color.FromRgb(0, 150, 60))));
        canvas.Children.Add(SpeedArc(YellowFrom, YellowTo, 166, 12,
            new SolidColorBrush(Color.FromRgb(230, 200, 0))));

        double redAngle = ValueToAngleLinear(RedLine);
        canvas.Children.Add(new System.Windows.Shapes.Line
        {
            X1 = PointAt(redAngle, 158).X, Y1 = PointAt(redAngle, 158).Y,
            X2 = PointAt(redAngle, 178).X, Y2 = PointAt(redAngle, 178).Y,
            Stroke = MediaBrushes.Red,
            StrokeThickness = 6
        });

        // Ticks every 5 kt, long every 10 kt.
        for (double kt = MinKt; kt <= MaxKt; kt += 5)
        {
            // From 40 to 200 kt in 5 kt steps gives 33 ticks; multiples of 10 start closer to the
            // center and are drawn thicker.
            bool major = kt % 10 == 0;
            double a = ValueToAngleLinear(kt);
            Point p0 = PointAt(a, major ? 160 : 168);
            Point p1 = PointAt(a, 180);
            canvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = p0.X, Y1 = p0.Y, X2 = p1.X, Y2 = p1.Y,
                Stroke = MediaBrushes.White,
                StrokeThickness = major ? 3 : 1.5
            });
        }

        // Numbers every 20 kt.
        for (double kt = MinKt; kt <= MaxKt; kt += 20)
        {
            // Nine labels (40 to 200) on radius 126; each 60 px wide block is offset by half its
            // width to center it.
            Point p = PointAt(ValueToAngleLinear(kt), 126);
            var label = new TextBlock
            {
                Text = ((int)kt).ToString(),
                Foreground = MediaBrushes.White,
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Arial Narrow, Arial"),
                Width = 60,
                TextAlignment = TextAlignment.Center
            };
            Canvas.SetLeft(label, p.X - 30);
            Canvas.SetTop(label, p.Y - 19);
            canvas.Children.Add(label);
        }

        AddText(canvas, "AIRSPEED", Cx, 148, 17, FontWeights.Bold, null);
        AddText(canvas, "KNOTS", Cx, 234, 15, FontWeights.Normal, null);

        // The needle is drawn pointing straight up from the center, so a rotation equal to the
        // dial angle aims it at the matching tick.
        _needleRotation.CenterX = Cx;
        _needleRotation.CenterY = Cy;
        var needle = new System.Windows.Shapes.Polygon
        {
            Points = new PointCollection
            {
                new Point(193, 230), new Point(207, 230),
                new Point(202.5, 50), new Point(197.5, 50)
            },
            Fill = MediaBrushes.Gainsboro,
            RenderTransform = _needleRotation
        };
        canvas.Children.Add(needle);

        var hub = new System.Windows.Shapes.Ellipse
        {
            Width = 30, Height = 30,
            Fill = new SolidColorBrush(Color.FromRgb(60, 60, 60))
        };
        // A 30 px hub at (185,185) is centered on (200,200), covering the needle's base.
        Canvas.SetLeft(hub, 185);
        Canvas.SetTop(hub, 185);
        canvas.Children.Add(hub);

        return new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
    }

    // Centered text block, 160 px wide, horizontally centered on centerX.
    private static void AddText(Canvas canvas, string text, double centerX, double topY, double size,
        FontWeight weight, MediaBrush? brush = null)
    {
        var tb = new TextBlock
        {
            Text = text,
            Foreground = brush ?? MediaBrushes.White,
            FontSize = size,
            FontWeight = weight,
            Width = 160,
            TextAlignment = TextAlignment.Center
        };
        // Offsetting by half the fixed 160 px width centers the text on centerX; a null brush
        // falls back to white.
        Canvas.SetLeft(tb, centerX - 80);
        Canvas.SetTop(tb, topY);
        canvas.Children.Add(tb);
    }
}
