/*
 * Runs XPlaneAdapter against a loopback UDP socket that plays X-Plane. ReadSubscriptions captures
 * one round of RREF requests into _subscriptions as path to index and frequency. Answer uses those
 * indexes to send RREF replies to the adapter's address, which Receive stores in _client. Bytes
 * spreads a string over a byte-array dataref, one float per element.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PanelManager.Sim;

namespace PanelManager.Tests;

public sealed class XPlaneAdapterTests : IDisposable
{
    // The test plays X-Plane on a loopback port of its own.
    private readonly UdpClient _xplane = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly XPlaneAdapter _adapter;
    private readonly Dictionary<string, (int Index, int Hz)> _subscriptions = [];
    private IPEndPoint _client = new(IPAddress.Any, 0);

    public XPlaneAdapterTests()
    {
        // The 3000 ms timeout makes Receive throw instead of hanging when the adapter sends
        // nothing.
        _xplane.Client.ReceiveTimeout = 3000;
        // Only the port is set; the host keeps its loopback default.
        _adapter = new XPlaneAdapter { XPlanePort = ((IPEndPoint)_xplane.Client.LocalEndPoint!).Port };
    }

    public void Dispose()
    {
        // Stop may send zero-frequency subscriptions here before this socket is disposed.
        _adapter.Stop();
        _xplane.Dispose();
    }

    private byte[] Receive() => _xplane.Receive(ref _client);

    // Reads one full round of RREF subscriptions, checking X-Plane's 413-byte format.
    private void ReadSubscriptions()
    {
        // Loops until acf_ui_name[63], index 83 and the last packet of each round, has been
        // recorded; the frequency is read at offset 5 and the index at 9.
        do
        {
            var p = Receive();
            Assert.Equal(413, p.Length);
            Assert.Equal("RREF\0", Encoding.ASCII.GetString(p, 0, 5));
            string path = Encoding.ASCII.GetString(p, 13, 400).TrimEnd('\0');
            _subscriptions[path] = (BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(9)), BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(5)));
        } while (!_subscriptions.ContainsKey("sim/aircraft/view/acf_ui_name[63]"));
    }

    private void Answer(params (string Path, float Value)[] values)
    {
        var packet = new byte[5 + 8 * values.Length];
        // The adapter checks only the first four header bytes, so the fifth can be a comma; pair i
        // starts at 5 + 8i.
        Encoding.ASCII.GetBytes("RREF,").CopyTo(packet, 0);
        for (int i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(5 + 8 * i), _subscriptions[values[i].Path].Index);
            BinaryPrimitives.WriteSingleLittleEndian(packet.AsSpan(9 + 8 * i), values[i].Value);
        }
        _xplane.Send(packet, packet.Length, _client);
    }

    private static IEnumerable<(string, float)> Bytes(string dataref, string text, int length) =>
        Enumerable.Range(0, length).Select(i => ($"{dataref}[{i}]", i < text.Length ? (float)text[i] : 0f));

    private const string Gauge = "sim/cockpit2/gauges/indicators/";

    [Fact]
    public void Subscribes_then_turns_answers_into_frames_and_one_aircraft_change()
    {
        var frames = new ConcurrentQueue<XPlaneFlightData>();
        var aircraft = new ConcurrentQueue<XPlaneAircraftEventArgs>();
        int connected = 0;
        _adapter.FlightDataUpdated += (_, d) => frames.Enqueue(d);
        _adapter.AircraftChanged += (_, e) => aircraft.Enqueue(e);
        _adapter.Connected += (_, _) => Interlocked.Increment(ref connected);
        _adapter.Start();
        ReadSubscriptions();
        // Gauges subscribe at 20 Hz and name bytes at 1 Hz.
        Assert.Equal(20, _subscriptions[Gauge + "airspeed_kts_pilot"].Hz);
        Assert.Equal(1, _subscriptions["sim/aircraft/view/acf_ICAO[0]"].Hz);

        Answer((Gauge + "airspeed_kts_pilot", 98.5f), (Gauge + "pitch_vacuum_deg_pilot", 4f),
               (Gauge + "roll_vacuum_deg_pilot", -15f), (Gauge + "altitude_ft_pilot", 4500f),
               (Gauge + "slip_deg", 1.5f), (Gauge + "vvi_fpm_pilot", -500f),
               ("sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot", 30.01f));
        // Seven values in one packet make one frame.
        Wait.Until(() => frames.Count == 1);
        var first = frames.Single();
        Assert.Equal((98.5, 4, -15, 4500, 1.5, -500), (first.AirspeedKnots, first.PitchDegrees, first.BankDegrees,
            first.AltitudeFeet, first.SlipDegrees, first.VerticalSpeedFpm));
        Assert.False(first.HasKnobData);      // one knob of three so far
        Assert.True(_adapter.IsConnected);
        Assert.Equal(1, connected);

        Answer(("sim/cockpit2/autopilot/heading_dial_deg_mag_pilot", 270f),
               ("sim/cockpit2/gauges/actuators/artificial_horizon_adjust_deg_pilot", -2f),
               ("sim/version/xplane_internal_version", 120400f));
        Wait.Until(() => frames.Count == 2);
        var second = frames.Last();
        Assert.True(second.HasKnobData);
        Assert.Equal((30.01f, 270, -2), ((float)second.BaroInHg, second.HeadingBugDegrees, second.HorizonAdjustDegrees));
        Assert.Equal(12040, _adapter.XPlaneVersion);

        var names = Bytes("sim/aircraft/view/acf_ICAO", "C172", 8)
            .Concat(Bytes("sim/aircraft/view/acf_ui_name", "Cessna 172 SP Skyhawk", 64)).ToArray();
        Answer(names);
        // Sent twice: the identical second set must not raise another event, and the short sleep
        // gives it time to arrive.
        Answer(names);
        Wait.Until(() => aircraft.Count == 1);
        Thread.Sleep(100);
        Assert.Equal(new XPlaneAircraftEventArgs("C172", "Cessna 172 SP Skyhawk"), aircraft.Single());
    }

    [Fact]
    public void Commands_and_datarefs_go_out_in_xplane_format()
    {
        _adapter.Start();
        ReadSubscriptions();
        Answer((Gauge + "airspeed_kts_pilot", 80f));   // connected: no more re-subscribing
        Wait.Until(() => _adapter.IsConnected);
        _adapter.SendCommand("sim/GPS/g1000n1_popup");
        // 5 + 21 + 1 bytes: header, command and trailing zero.
        Assert.Equal("CMND\0sim/GPS/g1000n1_popup\0", Encoding.ASCII.GetString(Receive()));

        _adapter.SendDataref("sim/cockpit2/switches/panel_brightness_ratio[0]", 0.5);
        var dref = Receive();
        // 5 + 4 + 500 bytes.
        Assert.Equal(509, dref.Length);
        Assert.Equal("DREF\0", Encoding.ASCII.GetString(dref, 0, 5));
        Assert.Equal(0.5f, BinaryPrimitives.ReadSingleLittleEndian(dref.AsSpan(5)));
        Assert.Equal("sim/cockpit2/switches/panel_brightness_ratio[0]", Encoding.ASCII.GetString(dref, 9, 500).TrimEnd('\0'));

        _adapter.SendPluginCycle("XTextureExtractor");
        Assert.Equal("CMND\0sim/operation/reload_plugins\0", Encoding.ASCII.GetString(Receive()));
    }

    [Fact]
    public void Silence_after_data_disconnects_and_it_subscribes_again()
    {
        int disconnected = 0;
        _adapter.Disconnected += (_, _) => Interlocked.Increment(ref disconnected);
        _adapter.Start();
        ReadSubscriptions();
        Answer((Gauge + "airspeed_kts_pilot", 80f));
        Wait.Until(() => _adapter.IsConnected);

        // No more answers are sent, so after three seconds of silence the adapter disconnects;
        // 5000 ms leaves room for its 500 ms receive timeout.
        Wait.Until(() => disconnected == 1, 5000);
        Assert.False(_adapter.IsConnected);
        _subscriptions.Clear();
        ReadSubscriptions();                 // asking again, for a later X-Plane
        // The new round reuses the same indexes, with airspeed still at 0.
        Assert.Equal(0, _subscriptions[Gauge + "airspeed_kts_pilot"].Index);
    }
}
