/*
 * Keeps at most one SimConnect session alive. TryConnect opens the session, registers every
 * definition, event mapping and periodic request, then starts a receive thread that pumps messages
 * under _gate. Incoming open, aircraft, camera and flight messages update the cached title, model,
 * in-flight flag, view and pitch/yaw, then raise the matching events. Outgoing camera and eyepoint
 * commands all go through Send, which takes the same lock and does nothing until the open message
 * has set the connected flag. A quit or COM failure drops the session so a later TryConnect can
 * start again; Dispose stops that for good.
 */
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace PanelManager.Sim;

public sealed record AircraftChangedEventArgs(string Title);

/// <summary>
/// The SimConnect session with MSFS 2020 / 2024. Messages are received on a background thread
/// woken by an event handle (the main window has no HWND yet when it first connects), and every
/// event is raised on that thread; callers marshal to their own.
/// </summary>
public sealed class SimConnectManager : IDisposable
{
    public enum EyepointDirection { Forward, Left }

    /// <summary>
    /// Definition ids. Camera and Flight are read; CameraAction, Framing and View are only written
    /// through Send. View repeats two of Camera's variables so that a write carries just those two.
    /// </summary>
    private enum Def : uint { Aircraft, Camera, Flight, CameraAction, Framing, View }
    /// <summary>
    /// Request ids; OnData switches on them to choose which struct each message's data is cast to.
    /// </summary>
    private enum Req : uint { Aircraft, Camera, Flight }
    private enum Evt : uint { EyepointReset, EyepointForward, EyepointLeft }

    private const uint UserObject = 0;          // SIMCONNECT_OBJECT_ID_USER
    private const uint Unused = uint.MaxValue;  // SIMCONNECT_UNUSED

    /// <summary>The instrument readings the gauges draw, in the order the datums are defined.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FlightData
    {
        public double AirspeedKnots;         // AIRSPEED INDICATED
        public double PitchDegrees;          // PLANE PITCH DEGREES (+ is nose down)
        public double BankDegrees;           // PLANE BANK DEGREES
        public double AltitudeFeet;          // INDICATED ALTITUDE
        public double TurnRate;              // TURN INDICATOR RATE, radians per second
        public double TurnBall;              // TURN COORDINATOR BALL, ±127
        public double HeadingDegrees;        // HEADING INDICATOR
        public double VerticalSpeedFpm;      // VERTICAL SPEED
        public double HeadingBugDegrees;     // AUTOPILOT HEADING LOCK DIR
        public double KohlsmanInHg;          // KOHLSMAN SETTING HG
        public double AttitudeBarsPosition;  // ATTITUDE BARS POSITION, ±1
        public double AirspeedCalAngle;      // AIRSPEED TRUE CALIBRATE, degrees
    }

    /// <summary>
    /// The order must match FlightData's fields. Define adds these one after another as FLOAT64,
    /// and the received block is cast straight to the struct, so reordering only one of them mixes
    /// up the values.
    /// </summary>
    private static readonly (string Name, string Units)[] FlightDatums =
    [
        ("AIRSPEED INDICATED", "knots"), ("PLANE PITCH DEGREES", "degrees"), ("PLANE BANK DEGREES", "degrees"),
        ("INDICATED ALTITUDE", "feet"), ("TURN INDICATOR RATE", "radians per second"),
        ("TURN COORDINATOR BALL", "position 128"), ("HEADING INDICATOR", "degrees"),
        ("VERTICAL SPEED", "feet per minute"), ("AUTOPILOT HEADING LOCK DIR", "degrees"),
        ("KOHLSMAN SETTING HG:1", "inHg"), ("ATTITUDE BARS POSITION", "percent over 100"),
        ("AIRSPEED TRUE CALIBRATE", "degrees"),
    ];

    /// <summary>
    /// Pack = 1 with fixed ANSI buffers of 256 and 64 characters matches the STRING256 and STRING64
    /// datums that Register adds for TITLE and ATC MODEL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    private struct AircraftData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Title;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string AtcModel;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CameraData { public double State, ViewType, ViewIndex, Pitch, Yaw; }

    [StructLayout(LayoutKind.Sequential)]
    private struct One { public double Value; }

    /// <summary>
    /// Shared payload: Def.Framing fills it with zoom and height, Def.View with view type and
    /// index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Two { public double First, Second; }

    /// <summary>
    /// Guards _sc, _quit and _disposed, and serialises every call on the session. Event handlers
    /// run inside ReceiveMessage, so they also run under this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A separate lock lets LastPitchYaw be read without waiting for _gate while the receive thread
    /// holds it.
    /// </summary>
    private readonly object _pitchYawGate = new();
    /// <summary>
    /// Handed to SimConnect as its message event. Dispose also sets it to wake the receive thread.
    /// </summary>
    private readonly AutoResetEvent _signal = new(false);
    private SimConnect? _sc;
    private bool _quit;
    private bool _disposed;
    /// <summary>
    /// Volatile because IsConnected is read from other threads while the receive thread writes it.
    /// </summary>
    private volatile bool _connected;
    private bool _inFlight;
    /// <summary>
    /// (-1, -1) stands for no view seen yet. Drop puts it back, so the next session raises its
    /// first reported view again.
    /// </summary>
    private (int type, int index) _view = (-1, -1);
    private (double pitch, double yaw) _pitchYaw;

    public event EventHandler? Connected;
    public event EventHandler? Disconnected;
    public event EventHandler? FlightReady;
    public event EventHandler? FlightEnded;
    public event EventHandler<AircraftChangedEventArgs>? AircraftChanged;
    public event EventHandler<(int type, int index)>? CameraViewChanged;
    public event EventHandler<(double pitch, double yaw)>? CameraPitchYawChanged;
    public event EventHandler<string>? Log;
    public event EventHandler<FlightData>? FlightDataChanged;

    public bool IsConnected => _connected;
    public SimVariant Variant { get; private set; }
    public string CurrentAircraftTitle { get; private set; } = "";
    public string CurrentAtcModel { get; private set; } = "";

    /// <summary>Camera pitch and yaw in degrees, as last reported.</summary>
    public (double pitch, double yaw) LastPitchYaw
    {
        get { lock (_pitchYawGate) return _pitchYaw; }
    }

    /// <summary>Opens a session when a sim is running; never throws, so the poll can call it freely.</summary>
    public void TryConnect()
    {
        lock (_gate)
        {
            // Repeated polling therefore opens at most one session, and none after Dispose.
            if (_sc != null || _disposed) return;
            SimConnect? sc = null;
            try
            {
                // With no window handle, message arrival is signalled through _signal instead of
                // window messages.
                sc = new SimConnect("Panel Manager", IntPtr.Zero, 0, _signal, 0);
                sc.OnRecvOpen += OnOpen;
                // Only flags the quit; the receive loop drops the session after ReceiveMessage
                // returns.
                sc.OnRecvQuit += (_, _) => _quit = true;
                sc.OnRecvException += (_, e) => Log?.Invoke(this, $"SimConnect exception {e.dwException}.");
                sc.OnRecvSimobjectData += OnData;
                // Register runs before _sc is published, so if it throws, the half-made session is
                // disposed and no state changes.
                Register(sc);
            }
            catch (Exception)
            {
                // No sim running (or no SimConnect on this machine): stay disconnected quietly.
                sc?.Dispose();
                return;
            }
            _sc = sc;
            _quit = false;
            // The thread gets its own session object so that, on each pass, it can tell whether
            // _sc was cleared or replaced.
            new Thread(ReceiveLoop) { IsBackground = true, Name = "SimConnect receive" }.Start(sc);
        }
    }

    private static void Register(SimConnect sc)
    {
        sc.AddToDataDefinition(Def.Aircraft, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0, Unused);
        sc.AddToDataDefinition(Def.Aircraft, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING64, 0, Unused);
        sc.RegisterDataDefineStruct<AircraftData>(Def.Aircraft);
        Define<CameraData>(sc, Def.Camera, ("CAMERA STATE", "enum"),
            ("CAMERA VIEW TYPE AND INDEX:0", "enum"), ("CAMERA VIEW TYPE AND INDEX:1", "enum"),
            ("CAMERA GAMEPLAY PITCH YAW:0", "radians"), ("CAMERA GAMEPLAY PITCH YAW:1", "radians"));
        Define<FlightData>(sc, Def.Flight, FlightDatums);
        Define<One>(sc, Def.CameraAction, ("CAMERA REQUEST ACTION", "enum"));
        Define<Two>(sc, Def.Framing, ("COCKPIT CAMERA ZOOM", "percent"), ("COCKPIT CAMERA HEIGHT", "percent"));
        Define<Two>(sc, Def.View, ("CAMERA VIEW TYPE AND INDEX:0", "enum"), ("CAMERA VIEW TYPE AND INDEX:1", "enum"));

        sc.MapClientEventToSimEvent(Evt.EyepointReset, "EYEPOINT_RESET");
        sc.MapClientEventToSimEvent(Evt.EyepointForward, "EYEPOINT_FORWARD");
        sc.MapClientEventToSimEvent(Evt.EyepointLeft, "EYEPOINT_LEFT");

        // Aircraft identity is checked once a second and camera state every frame, both sent only
        // when changed. Flight data comes every frame regardless.
        sc.RequestDataOnSimObject(Req.Aircraft, Def.Aircraft, UserObject, SIMCONNECT_PERIOD.SECOND,
            SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
        sc.RequestDataOnSimObject(Req.Camera, Def.Camera, UserObject, SIMCONNECT_PERIOD.SIM_FRAME,
            SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
        sc.RequestDataOnSimObject(Req.Flight, Def.Flight, UserObject, SIMCONNECT_PERIOD.SIM_FRAME,
            SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
    }

    /// <summary>
    /// T must be a sequential struct with exactly as many doubles as datums, in the same order.
    /// </summary>
    private static void Define<T>(SimConnect sc, Def def, params (string Name, string Units)[] datums)
    {
        foreach (var (name, units) in datums)
            sc.AddToDataDefinition(def, name, units, SIMCONNECT_DATATYPE.FLOAT64, 0, Unused);
        sc.RegisterDataDefineStruct<T>(def);
    }

    private void ReceiveLoop(object? state)
    {
        var sc = (SimConnect)state!;
        while (true)
        {
            // Wakes on a signal or after 500 ms at most, so a cleared session is noticed even with
            // no traffic.
            _signal.WaitOne(500);
            lock (_gate)
            {
                // Exits once Dispose cleared _sc or a new session replaced it.
                if (_sc != sc) return;
                try { sc.ReceiveMessage(); }
                catch (COMException) { _quit = true; }
                if (_quit) { Drop(); return; }
            }
        }
    }

    // Under _gate: the session ended from the sim's side.
    private void Drop()
    {
        _sc?.Dispose();
        _sc = null;
        bool was = _connected;
        _connected = false;
        _inFlight = false;
        _view = (-1, -1);
        CurrentAircraftTitle = "";
        CurrentAtcModel = "";
        // Only a session whose open message had arrived logs and raises Disconnected.
        if (!was) return;
        Log?.Invoke(this, "Sim closed.");
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    private void OnOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        // The name wins over the version, and the Fs2024 arm is tried first. For example,
        // "KittyHawk" with major 11 gives Fs2020, an unknown name with major 12 gives Fs2024, and
        // "KittyHawk" with major 12 also gives Fs2024.
        Variant = (data.szApplicationName, data.dwApplicationVersionMajor) switch
        {
            ("SunRise", _) or (_, 12) => SimVariant.Fs2024,
            ("KittyHawk", _) or (_, 11) => SimVariant.Fs2020,
            _ => SimVariant.Unknown,
        };
        // Set only here, so Send ignores commands until the open message arrives.
        _connected = true;
        Log?.Invoke(this, $"Connected to {data.szApplicationName} v{data.dwApplicationVersionMajor}.");
        Connected?.Invoke(this, EventArgs.Empty);
    }

    private void OnData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        switch ((Req)data.dwRequestID)
        {
            // dwData[0] holds the struct registered for the request's definition; each cast relies
            // on that pairing.
            case Req.Aircraft: OnAircraft((AircraftData)data.dwData[0]); break;
            case Req.Camera: OnCamera((CameraData)data.dwData[0]); break;
            case Req.Flight: FlightDataChanged?.Invoke(this, (FlightData)data.dwData[0]); break;
        }
    }

    private void OnAircraft(AircraftData a)
    {
        // The model is refreshed on every report, but the event fires only for a new, non-empty
        // title. A repeat of the same title only updates the model.
        CurrentAtcModel = a.AtcModel ?? "";
        if (string.IsNullOrEmpty(a.Title) || a.Title == CurrentAircraftTitle) return;
        CurrentAircraftTitle = a.Title;
        Log?.Invoke(this, "Aircraft: " + a.Title);
        AircraftChanged?.Invoke(this, new AircraftChangedEventArgs(a.Title));
    }

    private void OnCamera(CameraData c)
    {
        // CAMERA STATE 2..10 are the in-flight cameras; 11 and up are loading, world map and menus.
        bool inFlight = c.State is >= 2 and <= 10;
        // Only a change in the flag raises an event. For example, state 11 then 2 raises
        // FlightReady, while moving from 3 to 5 raises nothing.
        if (inFlight != _inFlight)
        {
            _inFlight = inFlight;
            Log?.Invoke(this, inFlight ? "Flight ready." : "Flight ended.");
            (inFlight ? FlightReady : FlightEnded)?.Invoke(this, EventArgs.Empty);
        }
        var view = ((int)c.ViewType, (int)c.ViewIndex);
        if (view != _view)
        {
            _view = view;
            CameraViewChanged?.Invoke(this, view);
        }
        // Converts radians to degrees: 0.5 rad becomes about 28.65. The comparison below is exact,
        // so any change raises the event.
        var py = (c.Pitch * 180 / Math.PI, c.Yaw * 180 / Math.PI);
        lock (_pitchYawGate)
        {
            if (py == _pitchYaw) return;
            _pitchYaw = py;
        }
        CameraPitchYawChanged?.Invoke(this, py);
    }

    /// <summary>Raises FlightDataChanged with another sim's reading (the X-Plane path).</summary>
    public void InjectExternalFlightData(FlightData data) => FlightDataChanged?.Invoke(this, data);

    public void RequestCameraReset() =>
        Send(sc => sc.SetDataOnSimObject(Def.CameraAction, UserObject, SIMCONNECT_DATA_SET_FLAG.DEFAULT, new One { Value = 1 }));

    /// <summary>Cockpit camera zoom and height in percent; null puts that one back at 50.</summary>
    public void SetCameraFraming(double? zoom, double? height) =>
        Send(sc => sc.SetDataOnSimObject(Def.Framing, UserObject, SIMCONNECT_DATA_SET_FLAG.DEFAULT,
            new Two { First = zoom ?? 50, Second = height ?? 50 }));

    /// <summary>
    /// Type and index are sent as doubles to match the two enum datums of Def.View.
    /// </summary>
    public void SetCameraView(int type, int index) =>
        Send(sc => sc.SetDataOnSimObject(Def.View, UserObject, SIMCONNECT_DATA_SET_FLAG.DEFAULT,
            new Two { First = type, Second = index }));

    public void ResetEyepoint() => Transmit(Evt.EyepointReset);

    /// <summary>
    /// Sends one event per step; a zero or negative count sends nothing.
    /// </summary>
    public void NudgeEyepoint(EyepointDirection dir, int times)
    {
        for (int i = 0; i < times; i++)
            Transmit(dir == EyepointDirection.Forward ? Evt.EyepointForward : Evt.EyepointLeft);
    }

    private void Transmit(Evt evt) =>
        Send(sc => sc.TransmitClientEvent(UserObject, evt, 0, SIMCONNECT_GROUP_PRIORITY.HIGHEST,
            SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY));

    private void Send(Action<SimConnect> call)
    {
        lock (_gate)
        {
            // Commands sent before the open message or after a drop are skipped silently; COM
            // failures are logged, not thrown.
            if (_sc == null || !_connected) return;
            try { call(_sc); }
            catch (COMException ex) { Log?.Invoke(this, "SimConnect call failed: " + ex.Message); }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Set under the lock so a concurrent TryConnect cannot open a session afterwards.
            // Unlike Drop, this path raises no Disconnected event.
            _disposed = true;
            _sc?.Dispose();
            _sc = null;
            _connected = false;
        }
        _signal.Set();   // lets the receive thread see the session is gone
    }
}
