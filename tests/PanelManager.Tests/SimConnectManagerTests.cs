/*
 * Drives SimConnectManager against a StandInSimulator started per test with an application name
 * and a major version, and queues every Log message. ConnectTo starts the simulator, asks for a
 * connection and waits for IsConnected, so everything after it runs connected. Dispose quits the
 * simulator before disposing the manager.
 */
using System.Collections.Concurrent;
using Microsoft.FlightSimulator.SimConnect;
using PanelManager.Sim;

namespace PanelManager.Tests;

// One class: the stand-in simulator is process-wide, so these tests must not run side by side.
public sealed class SimConnectManagerTests : IDisposable
{
    private readonly SimConnectManager _sim = new();
    private readonly ConcurrentQueue<string> _log = new();
    private StandInSimulator? _msfs;

    public SimConnectManagerTests() => _sim.Log += (_, m) => _log.Enqueue(m);

    public void Dispose()
    {
        _msfs?.Quit();
        _sim.Dispose();
    }

    private void ConnectTo(string app, uint major)
    {
        _msfs = StandInSimulator.Start(app, major);
        _sim.TryConnect();
        Wait.Until(() => _sim.IsConnected);
    }

    [Fact]
    public void TryConnect_without_a_sim_stays_disconnected_quietly()
    {
        // Called twice with no sim running: the manager stays disconnected and writes no log line.
        _sim.TryConnect();
        _sim.TryConnect();
        Thread.Sleep(100);
        Assert.False(_sim.IsConnected);
        Assert.Empty(_log);
    }

    [Theory]
    [InlineData("KittyHawk", 11u, SimVariant.Fs2020)]
    [InlineData("SunRise", 12u, SimVariant.Fs2024)]
    public void Connects_and_reports_the_variant(string app, uint major, SimVariant expected)
    {
        int connected = 0;
        _sim.Connected += (_, _) => Interlocked.Increment(ref connected);
        ConnectTo(app, major);
        Assert.Equal(expected, _sim.Variant);
        // Connected fires exactly once, and the first log line announces the connection.
        Wait.Until(() => connected == 1);
        Assert.StartsWith("Connected to", _log.First());
    }

    [Fact]
    public void Aircraft_change_raises_the_title_and_keeps_the_atc_model()
    {
        var titles = new ConcurrentQueue<string>();
        _sim.AircraftChanged += (_, e) => titles.Enqueue(e.Title);
        ConnectTo("KittyHawk", 11);
        _msfs!.Set("TITLE", "Cessna Skyhawk G1000 Asobo");
        _msfs.Set("ATC MODEL", "C172");
        // Title and ATC model are set separately; exactly one AircraftChanged must arrive within
        // 3000 ms, and both values must be kept.
        Wait.Until(() => titles.Count == 1, 3000);
        Assert.Equal("Cessna Skyhawk G1000 Asobo", _sim.CurrentAircraftTitle);
        Assert.Equal("C172", _sim.CurrentAtcModel);
        Assert.Contains("Aircraft: Cessna Skyhawk G1000 Asobo", _log);
    }

    [Fact]
    public void Camera_state_gives_flight_ready_then_ended_and_pitch_yaw_in_degrees()
    {
        var seen = new ConcurrentQueue<string>();
        _sim.FlightReady += (_, _) => seen.Enqueue("ready");
        _sim.FlightEnded += (_, _) => seen.Enqueue("ended");
        var views = new ConcurrentQueue<(int, int)>();
        _sim.CameraViewChanged += (_, v) => views.Enqueue(v);
        ConnectTo("SunRise", 12);
        _msfs!.Set("CAMERA STATE", 12);           // world map: not in flight
        Thread.Sleep(100);
        Assert.Empty(seen);

        _msfs.Set("CAMERA STATE", 2);
        _msfs.Set("CAMERA VIEW TYPE AND INDEX:0", 1);
        _msfs.Set("CAMERA VIEW TYPE AND INDEX:1", 3);
        // Pitch and yaw arrive in radians and are reported in degrees: π/6 becomes 30 and -π/2
        // becomes -90.
        _msfs.Set("CAMERA GAMEPLAY PITCH YAW:0", Math.PI / 6);
        _msfs.Set("CAMERA GAMEPLAY PITCH YAW:1", -Math.PI / 2);
        Wait.Until(() => seen.Count == 1);
        Wait.Until(() => Math.Abs(_sim.LastPitchYaw.yaw + 90) < 1e-9);
        Assert.Equal(30, _sim.LastPitchYaw.pitch, 9);
        // The two view variables arrive as one (type, index) pair.
        Assert.Contains((1, 3), views);

        _msfs.Set("CAMERA STATE", 11);           // loading
        Wait.Until(() => seen.Count == 2);
        Assert.Equal(["ready", "ended"], seen);
        Assert.Contains("Flight ready.", _log);
        Assert.Contains("Flight ended.", _log);
    }

    [Fact]
    public void Flight_data_arrives_every_frame_in_definition_order()
    {
        var frames = new ConcurrentQueue<SimConnectManager.FlightData>();
        _sim.FlightDataChanged += (_, d) => frames.Enqueue(d);
        ConnectTo("KittyHawk", 11);
        _msfs!.Set("AIRSPEED INDICATED", 105.5);
        _msfs.Set("KOHLSMAN SETTING HG:1", 30.12);
        // Three sets give at least three frames, and the last frame must carry all three values.
        _msfs.Set("AIRSPEED TRUE CALIBRATE", -7);
        Wait.Until(() => frames.Count >= 3);
        var last = frames.Last();
        Assert.Equal(105.5, last.AirspeedKnots);
        Assert.Equal(30.12, last.KohlsmanInHg);
        Assert.Equal(-7, last.AirspeedCalAngle);
    }

    [Fact]
    public void Camera_and_eyepoint_calls_land_in_the_sim()
    {
        ConnectTo("SunRise", 12);
        _sim.RequestCameraReset();
        // Zoom 70 with a null height leaves the sim's cockpit camera height reading 50.
        _sim.SetCameraFraming(70, null);
        _sim.SetCameraView(2, 4);
        _sim.ResetEyepoint();
        // A count of 2 sends the left event twice, after the single reset event.
        _sim.NudgeEyepoint(SimConnectManager.EyepointDirection.Left, 2);

        Assert.Equal(1.0, _msfs!.Get("CAMERA REQUEST ACTION"));
        Assert.Equal(70.0, _msfs.Get("COCKPIT CAMERA ZOOM"));
        Assert.Equal(50.0, _msfs.Get("COCKPIT CAMERA HEIGHT"));
        Assert.Equal(2.0, _msfs.Get("CAMERA VIEW TYPE AND INDEX:0"));
        Assert.Equal(4.0, _msfs.Get("CAMERA VIEW TYPE AND INDEX:1"));
        Assert.Equal(["EYEPOINT_RESET", "EYEPOINT_LEFT", "EYEPOINT_LEFT"], _msfs.TransmittedEvents.Select(e => e.Name));
    }

    [Fact]
    public void Quit_disconnects_and_a_restarted_sim_is_found_again()
    {
        int disconnected = 0;
        _sim.Disconnected += (_, _) => Interlocked.Increment(ref disconnected);
        ConnectTo("KittyHawk", 11);
        _msfs!.Quit();
        Wait.Until(() => disconnected == 1);
        Assert.False(_sim.IsConnected);
        Assert.Contains("Sim closed.", _log);
        _sim.SetCameraView(1, 1);                 // ignored while disconnected

        // A new simulator of the other version reconnects, and Variant follows it.
        ConnectTo("SunRise", 12);
        Assert.Equal(SimVariant.Fs2024, _sim.Variant);
    }
}
