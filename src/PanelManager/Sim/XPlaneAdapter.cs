/*
 * Keeps a UDP link to X-Plane. Start binds a socket and runs ReceiveLoop on a background thread.
 * While no answer has come, that loop re-sends the full RREF subscription set every two seconds,
 * and after three seconds of silence it drops the connection. OnAnswer stores each (index, value)
 * pair in _values and marks it in _seen, using the index that Subscribe and DatarefPath gave that
 * dataref. It then raises a gauge frame and, once all name bytes are in, an aircraft change.
 * SendCommand, SendDataref and SendPluginCycle write to the same socket from the caller's thread,
 * and Stop unsubscribes, disposes the socket and waits for the loop.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PanelManager.Sim;

public sealed record XPlaneAircraftEventArgs(string Icao, string Model);

/// <summary>
/// Talks to X-Plane 11/12 over its own UDP interface: RREF subscriptions for the pilot-side gauges,
/// the knobs, the version and the aircraft's name bytes, and CMND / DREF to drive it. Events are
/// raised on the adapter's receive thread.
/// </summary>
public sealed class XPlaneAdapter
{
    /// <summary>
    /// Indexes 0 to 10 (gauges and knobs) are requested at this rate; the version and the name
    /// bytes use SlowHz.
    /// </summary>
    private const int GaugeHz = 20;
    private const int SlowHz = 1;
    private const int NameBytes = 64;
    private const int IcaoBytes = 8;
    /// <summary>
    /// Receive times out every 500 ms, so silence is noticed between 3 and about 3.5 seconds after
    /// the last answer.
    /// </summary>
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ResubscribeEvery = TimeSpan.FromSeconds(2);

    // Subscription index = position here. The first eleven feed XPlaneFlightData.
    private static readonly string[] Gauges =
    [
        "sim/cockpit2/gauges/indicators/airspeed_kts_pilot",
        "sim/cockpit2/gauges/indicators/pitch_vacuum_deg_pilot",
        "sim/cockpit2/gauges/indicators/roll_vacuum_deg_pilot",
        "sim/cockpit2/gauges/indicators/altitude_ft_pilot",
        "sim/cockpit2/gauges/indicators/turn_rate_heading_deg_pilot",
        "sim/cockpit2/gauges/indicators/slip_deg",
        "sim/cockpit2/gauges/indicators/heading_vacuum_deg_mag_pilot",
        "sim/cockpit2/gauges/indicators/vvi_fpm_pilot",
        // The knobs.
        "sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot",
        "sim/cockpit2/autopilot/heading_dial_deg_mag_pilot",
        "sim/cockpit2/gauges/actuators/artificial_horizon_adjust_deg_pilot",
    ];
    /// <summary>
    /// Index layout: 0 to 10 are Gauges, 11 is the version, 12 to 19 are the eight ICAO bytes and
    /// 20 to 83 are the 64 name bytes, so SubscriptionCount is 12 + 8 + 64 = 84.
    /// </summary>
    private const int FirstKnob = 8;
    private const int VersionIndex = 11;
    private const int IcaoIndex = 12;
    private const int NameIndex = IcaoIndex + IcaoBytes;
    private const int SubscriptionCount = NameIndex + NameBytes;

    /// <summary>
    /// Only OnAnswer writes _values. A disconnect clears _seen but leaves the old numbers in
    /// _values.
    /// </summary>
    private readonly float[] _values = new float[SubscriptionCount];
    private readonly bool[] _seen = new bool[SubscriptionCount];
    private UdpClient? _udp;
    private Thread? _thread;
    private volatile bool _running;
    private volatile bool _connected;
    /// <summary>
    /// Both timestamps start at DateTime.MinValue, so the first loop pass subscribes at once.
    /// </summary>
    private DateTime _lastAnswer;
    private DateTime _lastSubscribe;
    /// <summary>
    /// Null means the next complete name set is reported even if it matches the one reported
    /// before.
    /// </summary>
    private string? _aircraftKey;

    /// <summary>Where X-Plane listens; loopback 49000 unless set before Start.</summary>
    public string XPlaneHost { get; init; } = "127.0.0.1";
    public int XPlanePort { get; init; } = 49000;

    public event EventHandler<string>? Log;
    public event EventHandler? Connected;
    public event EventHandler? Disconnected;
    public event EventHandler<XPlaneAircraftEventArgs>? AircraftChanged;
    public event EventHandler<XPlaneFlightData>? FlightDataUpdated;

    public bool IsConnected => _connected;
    /// <summary>sim/version/xplane_internal_version (build number, 115501 for 11.55r1) divided by 10: 11550 for 11.55,
    /// 12000 and up for X-Plane 12; 0 while unknown.</summary>
    public int XPlaneVersion { get; private set; }
    /// <summary>The sim value X-Plane profiles carry.</summary>
    public string ProfileSimTag => "xplane";

    public void Start()
    {
        if (_running) return;
        // Port 0 lets the OS choose a free local port. Connect fixes X-Plane's endpoint as the
        // destination of every Send, which passes no address.
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        // The timeout makes Receive return regularly, so the loop can check _running, the silence
        // limit and the resubscribe timer.
        _udp.Client.ReceiveTimeout = 500;
        _udp.Connect(XPlaneHost, XPlanePort);
        _running = true;
        _thread = new Thread(ReceiveLoop) { IsBackground = true, Name = "X-Plane receive" };
        _thread.Start();
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        // Frequency 0 ends each subscription, so X-Plane stops sending to a closed port.
        if (_connected) Subscribe(0);
        // Disposing the socket makes a blocked Receive throw ObjectDisposedException, which ends
        // ReceiveLoop; Join then waits at most one second.
        _udp?.Dispose();
        _thread?.Join(1000);
        _connected = false;
    }

    public void SendCommand(string command)
    {
        // The new array leaves one trailing zero after the ASCII command. For example,
        // "sim/GPS/g1000n1_popup" gives 5 + 21 + 1 = 27 bytes.
        var packet = new byte[5 + Encoding.ASCII.GetByteCount(command) + 1];
        Encoding.ASCII.GetBytes("CMND\0").CopyTo(packet, 0);
        Encoding.ASCII.GetBytes(command).CopyTo(packet, 5);
        Send(packet);
        Log?.Invoke(this, "[xplane] CMND " + command);
    }

    public void SendDataref(string path, double value)
    {
        // "DREF\0", float32 value, 500-byte null-padded path.
        var packet = new byte[5 + 4 + 500];
        Encoding.ASCII.GetBytes("DREF\0").CopyTo(packet, 0);
        BinaryPrimitives.WriteSingleLittleEndian(packet.AsSpan(5), (float)value);
        // Writing into 499 of the 500 path bytes keeps the last one zero as the terminator.
        Encoding.ASCII.GetBytes(path, packet.AsSpan(9, 499));
        Send(packet);
        Log?.Invoke(this, $"[xplane] DREF {path} = {value}");
    }

    /// <summary>X-Plane's reload_plugins cycles every loaded plugin, the named one with them.</summary>
    public void SendPluginCycle(string plugin)
    {
        SendCommand("sim/operation/reload_plugins");
        Log?.Invoke(this, $"[xplane] plugins reloaded to cycle {plugin}");
    }

    private void ReceiveLoop()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (_running)
        {
            var now = DateTime.UtcNow;
            // Clearing _seen and _aircraftKey means that after a reconnect, knob data counts as
            // missing until all three knobs answer again, and the aircraft is reported afresh.
            if (_connected && now - _lastAnswer > SilenceLimit)
            {
                _connected = false;
                Array.Clear(_seen);
                _aircraftKey = null;
                Log?.Invoke(this, "[xplane] no answer — disconnected.");
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
            // Until X-Plane answers (again), keep asking, so a later start of X-Plane is found.
            if (!_connected && now - _lastSubscribe > ResubscribeEvery)
            {
                _lastSubscribe = now;
                // Any non-zero argument subscribes at the per-index rates; only 0 is passed
                // through as a frequency.
                Subscribe(1);
            }

            byte[] packet;
            try { packet = _udp!.Receive(ref from); }
            catch (SocketException) { continue; }   // timeout, or X-Plane's port closed (ICMP)
            catch (ObjectDisposedException) { return; }
            // Only the first four bytes are checked, so the fifth header byte may be anything;
            // every other packet is dropped.
            if (packet.Length < 5 || Encoding.ASCII.GetString(packet, 0, 4) != "RREF") continue;
            OnAnswer(packet);
        }
    }

    private void OnAnswer(byte[] packet)
    {
        // Any RREF packet counts as an answer and makes or keeps the connection, even one whose
        // pairs are all out of range.
        _lastAnswer = DateTime.UtcNow;
        bool gauges = false, names = false;
        // "RREF" + one byte, then (int32 index, float32 value) pairs.
        for (int at = 5; at + 8 <= packet.Length; at += 8)
        {
            // Indexes outside 0 to 83 are skipped. For example, a 61-byte packet holds 7 pairs
            // read at offsets 5, 13 and on up to 53, and a trailing partial pair fails the at + 8
            // bound.
            int index = BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(at));
            if (index < 0 || index >= SubscriptionCount) continue;
            _values[index] = BinaryPrimitives.ReadSingleLittleEndian(packet.AsSpan(at + 4));
            _seen[index] = true;
            // The version index (11) sets neither flag, so a packet holding only the version
            // raises no frame and no aircraft check.
            gauges |= index < Gauges.Length;
            names |= index >= IcaoIndex;
        }
        if (!_connected)
        {
            _connected = true;
            Log?.Invoke(this, "[xplane] connected.");
            Connected?.Invoke(this, EventArgs.Empty);
        }
        // The float is cast to int and then integer-divided, so 120400 becomes 12040.
        if (_seen[VersionIndex]) XPlaneVersion = (int)_values[VersionIndex] / 10;
        if (names) ReportAircraft();
        if (gauges) FlightDataUpdated?.Invoke(this, Frame());
    }

    /// <summary>
    /// A gauge that has never answered reads as 0, or as its value from before a disconnect.
    /// HasKnobData turns true only once all three knob indexes have been seen since the last
    /// disconnect.
    /// </summary>
    private XPlaneFlightData Frame() => new()
    {
        AirspeedKnots = _values[0],
        PitchDegrees = _values[1],
        BankDegrees = _values[2],
        AltitudeFeet = _values[3],
        TurnRateDegPerSec = _values[4],
        SlipDegrees = _values[5],
        HeadingDegrees = _values[6],
        VerticalSpeedFpm = _values[7],
        BaroInHg = _values[FirstKnob],
        HeadingBugDegrees = _values[FirstKnob + 1],
        HorizonAdjustDegrees = _values[FirstKnob + 2],
        HasKnobData = _seen[FirstKnob] && _seen[FirstKnob + 1] && _seen[FirstKnob + 2],
    };

    // The strings arrive a byte per subscription; reported once every byte is in, and on change.
    private void ReportAircraft()
    {
        // All 72 bytes from index 12 to 83 must be seen; a partial set waits for later packets.
        for (int i = IcaoIndex; i < SubscriptionCount; i++) if (!_seen[i]) return;
        string icao = Text(IcaoIndex, IcaoBytes), model = Text(NameIndex, NameBytes);
        string key = icao + "\n" + model;
        // An empty model is never reported, and the newline-joined key turns a repeated identical
        // set into a no-op.
        if (model.Length == 0 || key == _aircraftKey) return;
        _aircraftKey = key;
        Log?.Invoke(this, $"[xplane] aircraft: {model} ({icao})");
        AircraftChanged?.Invoke(this, new XPlaneAircraftEventArgs(icao, model));
    }

    private string Text(int first, int length)
    {
        var sb = new StringBuilder(length);
        // Each float is one byte of text, so 67 becomes 'C'. The first 0 ends the string, and
        // surrounding spaces are then trimmed.
        for (int i = first; i < first + length && _values[i] != 0; i++) sb.Append((char)(byte)_values[i]);
        return sb.ToString().Trim();
    }

    private void Subscribe(int hz)
    {
        // One packet goes out per index, 84 in all; with hz 0 every packet carries frequency 0.
        for (int i = 0; i < SubscriptionCount; i++)
            Send(Rref(hz == 0 ? 0 : i < Gauges.Length ? GaugeHz : SlowHz, i, DatarefPath(i)));
    }

    /// <summary>
    /// For example, index 15 is below NameIndex (20) and maps to acf_ICAO[3], while index 83 maps
    /// to acf_ui_name[63].
    /// </summary>
    private static string DatarefPath(int index) => index switch
    {
        < VersionIndex => Gauges[index],
        VersionIndex => "sim/version/xplane_internal_version",
        < NameIndex => $"sim/aircraft/view/acf_ICAO[{index - IcaoIndex}]",
        _ => $"sim/aircraft/view/acf_ui_name[{index - NameIndex}]",
    };

    // "RREF\0", int32 frequency, int32 index, 400-byte null-padded path.
    private static byte[] Rref(int hz, int index, string path)
    {
        // 5 + 4 + 4 + 400 = 413 bytes. The path gets only 399 of them, so the last byte stays
        // zero.
        var packet = new byte[5 + 4 + 4 + 400];
        Encoding.ASCII.GetBytes("RREF\0").CopyTo(packet, 0);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(5), hz);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(9), index);
        Encoding.ASCII.GetBytes(path, packet.AsSpan(13, 399));
        return packet;
    }

    private void Send(byte[] packet)
    {
        // Errors, including sends after Stop, are swallowed, so callers get no signal when X-Plane
        // is absent.
        try { _udp?.Send(packet, packet.Length); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }
}
