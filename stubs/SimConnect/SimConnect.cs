// Stand-in for the MSFS SDK's managed SimConnect client (Microsoft.FlightSimulator.SimConnect.dll),
// which no package registry serves. It holds only the members PanelManager.Sim.SimConnectManager
// calls. With no simulator it acts as the real client does when MSFS is not running: the
// constructor throws COMException. Only a test's own StandInSimulator.Start makes it accept a
// connection; it then answers data requests from that simulator's variable table.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { FLOAT64 = 4, STRING64 = 7, STRING256 = 9 }
public enum SIMCONNECT_PERIOD { NEVER = 0, SIM_FRAME = 3, SECOND = 4 }
[Flags] public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0, CHANGED = 1 }
public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT = 0 }
public enum SIMCONNECT_EVENT_FLAG { DEFAULT = 0, GROUPID_IS_PRIORITY = 0x10 }
public enum SIMCONNECT_GROUP_PRIORITY : uint { HIGHEST = 1 }

/// <summary>
/// The real SIMCONNECT_RECV carries size, version and message-id fields, but this stub's is empty.
/// </summary>
public class SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public string szApplicationName = "";
    public uint dwApplicationVersionMajor;
}
public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException; }
/// <summary>
/// The real data message also carries object, define, flags and entry-count fields, but this stub
/// fills only the request id and one struct in dwData.
/// </summary>
public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public object[] dwData = [];
}

public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

/// <summary>
/// The simulator a test runs in place of MSFS: the table of simulation variables by name, the
/// client events it was sent, and open / quit for the clients connected to it.
/// </summary>
public sealed class StandInSimulator
{
    private static StandInSimulator? _running;
    private readonly ConcurrentDictionary<string, object> _vars = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<SimConnect> _clients = [];

    private StandInSimulator(string applicationName, uint versionMajor)
    {
        ApplicationName = applicationName;
        VersionMajor = versionMajor;
    }

    internal static StandInSimulator? Running => _running;
    internal string ApplicationName { get; }
    internal uint VersionMajor { get; }

    /// <summary>Client events transmitted to the user aircraft, by their sim event name.</summary>
    public ConcurrentQueue<(string Name, uint Data)> TransmittedEvents { get; } = new();

    /// <summary>Starts accepting connections, as MSFS does once it is running.</summary>
    public static StandInSimulator Start(string applicationName, uint versionMajor) =>
        _running = new StandInSimulator(applicationName, versionMajor);

    public void Set(string name, object value) => _vars[name] = value;

    public object? Get(string name) => _vars.TryGetValue(name, out var v) ? v : null;

    /// <summary>The sim closes: every client gets the quit message and no new one connects.</summary>
    public void Quit()
    {
        if (_running == this) _running = null;
        lock (_clients)
        {
            foreach (var c in _clients) c.DeliverQuit();
            _clients.Clear();
        }
    }

    internal void Attach(SimConnect client) { lock (_clients) _clients.Add(client); }
    internal void Detach(SimConnect client) { lock (_clients) _clients.Remove(client); }
}

public sealed class SimConnect : IDisposable
{
    private const int PumpMs = 20;
    private readonly StandInSimulator _sim;
    private readonly EventWaitHandle? _signal;
    private readonly ConcurrentQueue<Action> _inbox = new();
    private readonly Dictionary<uint, List<string>> _definitions = [];
    private readonly Dictionary<uint, Type> _structs = [];
    private readonly Dictionary<uint, string> _events = [];
    private readonly List<Request> _requests = [];
    private readonly Timer _pump;
    private long _ticks;
    private bool _closed;

    private sealed class Request
    {
        public uint RequestId, DefineId;
        public SIMCONNECT_PERIOD Period;
        public bool ChangedOnly;
        public string? LastSent;
    }

    public SimConnect(string szName, nint hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
    {
        // E_FAIL, as the real client reports when no simulator answers.
        _sim = StandInSimulator.Running ?? throw new COMException("No simulator is running.", unchecked((int)0x80004005));
        // Only the wait handle is used to signal new messages. hWnd, UserEventWin32 and
        // ConfigIndex are ignored here, whereas the real client posts UserEventWin32 to hWnd when
        // messages arrive.
        _signal = hEventHandle as EventWaitHandle;
        _sim.Attach(this);
        Post(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN
        {
            szApplicationName = _sim.ApplicationName,
            dwApplicationVersionMajor = _sim.VersionMajor,
        }));
        _pump = new Timer(_ => Pump(), null, PumpMs, PumpMs);
    }

    public event RecvOpenEventHandler? OnRecvOpen;
    public event RecvQuitEventHandler? OnRecvQuit;
    public event RecvExceptionEventHandler? OnRecvException;
    public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;

    /// <summary>
    /// UnitsName, DatumType, fEpsilon and DatumID are ignored. The real client uses fEpsilon to
    /// decide when a CHANGED request sees a value as moved.
    /// </summary>
    public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName,
        SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        Live();
        lock (_definitions)
        {
            uint id = Id(DefineID);
            if (!_definitions.TryGetValue(id, out var list)) _definitions[id] = list = [];
            list.Add(DatumName);
        }
    }

    public void RegisterDataDefineStruct<T>(Enum dwID)
    {
        Live();
        lock (_definitions) _structs[Id(dwID)] = typeof(T);
    }

    /// <summary>
    /// ObjectID, origin, interval and limit are ignored here. The real client uses them to delay,
    /// thin out and stop the answers.
    /// </summary>
    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
        SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
    {
        Live();
        lock (_definitions)
            _requests.Add(new Request
            {
                RequestId = Id(RequestID), DefineId = Id(DefineID), Period = Period,
                ChangedOnly = Flags.HasFlag(SIMCONNECT_DATA_REQUEST_FLAG.CHANGED),
            });
    }

    /// <summary>Writes the struct's fields, in order, to the definition's variables.</summary>
    public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
    {
        Live();
        List<string> names;
        lock (_definitions) names = _definitions[Id(DefineID)];
        var fields = Fields(pDataSet.GetType());
        for (int i = 0; i < names.Count && i < fields.Length; i++)
            _sim.Set(names[i], fields[i].GetValue(pDataSet)!);
    }

    public void MapClientEventToSimEvent(Enum EventID, string EventName)
    {
        Live();
        lock (_definitions) _events[Id(EventID)] = EventName;
    }

    public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
    {
        Live();
        string name;
        lock (_definitions) name = _events[Id(EventID)];
        _sim.TransmittedEvents.Enqueue((name, dwData));
    }

    /// <summary>Dispatches every message waiting for this client on the calling thread.</summary>
    public void ReceiveMessage()
    {
        while (_inbox.TryDequeue(out var message)) message();
    }

    public void Dispose()
    {
        if (_closed) return;
        _closed = true;
        _pump.Dispose();
        _sim.Detach(this);
    }

    internal void DeliverQuit()
    {
        Post(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
        _closed = true;
        _pump.Dispose();
    }

    // Answers each request from the variable table: every pump for SIM_FRAME, once a second for
    // SECOND, and only when a value moved for CHANGED.
    private void Pump()
    {
        long tick = Interlocked.Increment(ref _ticks);
        lock (_definitions)
        {
            foreach (var r in _requests)
            {
                if (r.Period == SIMCONNECT_PERIOD.NEVER) continue;
                // Periods follow this 20 ms timer, not simulation frames or seconds as in MSFS.
                // SECOND answers on ticks 1, 51, 101 and so on, and SIM_FRAME answers on every
                // tick.
                if (r.Period == SIMCONNECT_PERIOD.SECOND && tick % (1000 / PumpMs) != 1) continue;
                if (!_definitions.TryGetValue(r.DefineId, out var names) || !_structs.TryGetValue(r.DefineId, out var type))
                {
                    Post(() => OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = 1 }));
                    r.Period = SIMCONNECT_PERIOD.NEVER;
                    continue;
                }
                var values = names.Select(_sim.Get).ToArray();
                string key = string.Join('\u001f', values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
                // Values are compared exactly as invariant strings, with no epsilon as the real
                // client applies.
                if (r.ChangedOnly && key == r.LastSent) continue;
                r.LastSent = key;
                var data = new SIMCONNECT_RECV_SIMOBJECT_DATA
                {
                    dwRequestID = r.RequestId, dwData = [Fill(type, values)],
                };
                Post(() => OnRecvSimobjectData?.Invoke(this, data));
            }
        }
    }

    private static object Fill(Type type, object?[] values)
    {
        object boxed = Activator.CreateInstance(type)!;
        var fields = Fields(type);
        for (int i = 0; i < fields.Length && i < values.Length; i++)
        {
            var t = fields[i].FieldType;
            object? v = values[i];
            fields[i].SetValue(boxed, v is null
                ? (t == typeof(string) ? "" : Activator.CreateInstance(t))
                : Convert.ChangeType(v, t, CultureInfo.InvariantCulture));
        }
        return boxed;
    }

    private static FieldInfo[] Fields(Type type) =>
        type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .OrderBy(f => f.MetadataToken).ToArray();

    private void Post(Action message)
    {
        _inbox.Enqueue(message);
        _signal?.Set();
    }

    private void Live()
    {
        if (_closed) throw new COMException("The connection to the simulator is closed.", unchecked((int)0x80004005));
    }

    private static uint Id(Enum id) => Convert.ToUInt32(id, CultureInfo.InvariantCulture);
}
