using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

/// <summary>
/// Receives DMX frames over UDP from the light_bridge plugin (light_bridge.py).
///
/// A datagram of at least 512 bytes is one frame: 512 channels, one byte each
/// (0..255). Shorter datagrams are ignored, so a stray packet can't change the lamps.
///
/// On top of the frame stream, the plugin also pushes the fixture rig: a datagram
/// starting with "LIGHRIG2\n" followed by JSON (DmxRigData). It is parsed on the
/// main thread and announced through <see cref="RigChanged"/>; its sender becomes
/// <see cref="PluginAddress"/>.
///
/// Everything else reads <see cref="Get"/>/<see cref="Get01"/> at its own pace.
/// </summary>
public class DmxUdpReceiver : MonoBehaviour
{
    public static DmxUdpReceiver Instance { get; private set; }

    [Tooltip("Must match --unity-port in light_bridge.py (default 5052)")]
    public int port = 5052;

    [Tooltip("Keep receiving when the DAW has focus instead of the game window")]
    public bool runInBackground = true;

    [Tooltip("Show a status line in the game: is light data arriving from the bridge?")]
    public bool showStatus = true;

    public const int FrameSize = 512;

    /// <summary>
    /// The receive thread writes _shared under the lock. Update copies it into _frame, so Get reads
    /// without locking and sees one frame per Update.
    /// </summary>
    readonly byte[] _shared = new byte[FrameSize];
    readonly byte[] _frame = new byte[FrameSize];
    readonly object _lock = new object();
    UdpClient _client;
    Thread _thread;
    /// <summary>
    /// volatile so the receive thread sees the stop request.
    /// </summary>
    volatile bool _running;
    int _receivedCount;
    /// <summary>
    /// Starts far in the past so receiving is false until the first frame arrives.
    /// </summary>
    float _lastPacketTime = -999f;
    float _fpsTimer;
    int _fpsCount;

    [Header("Status (read only)")]
    [SerializeField] private bool receiving; [SerializeField] private int framesPerSecond;
    string _portError;
    string _ipText;
    int _activeChannels;
    const string RigHeader = "LIGHRIG2\n";
    string _pendingRigJson;
    IPAddress _pendingRigSender;
    string _lastRigJson;

    /// <summary>True if at least one frame arrived in the last couple of seconds.</summary>
    public bool IsReceiving
    {
        get { return receiving; }
    }

    /// <summary>Address of the plugin (the sender of the last rig).</summary>
    public IPAddress PluginAddress { get; private set; }

    /// <summary>The latest fixture rig from the plugin (null until one arrives).</summary>
    public DmxRigData Rig { get; private set; }

    /// <summary>Raised on the main thread when a new rig arrives.</summary>
    public event Action<DmxRigData> RigChanged;

    /// <summary>Raw DMX value (0..255) of a channel, 1..512.</summary>
    public byte Get(int channel)
    {
        // Channels are 1-based. Anything outside 1..512 reads as 0.
        if (channel < 1 || channel > FrameSize)
            return 0;
        return _frame[channel - 1];
    }

    /// <summary>DMX channel as 0..1 fraction.</summary>
    public float Get01(int channel)
    {
        return Get(channel) / 255f;
    }

    /// <summary>IPv4 addresses of connected LAN/Wi-Fi adapters (for the plugin's device field).</summary>
    public static List<string> LocalIPv4Addresses()
    {
        var list = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    string ip = addr.Address.ToString();
                    // 169.254.x.x link-local addresses are left out.
                    if (!ip.StartsWith("169.254.")) // APIPA, not usable
                        list.Add(ip);
                }
            }
        }
        catch (Exception)
        {
            // Some platforms/sandboxes do not allow enumerating interfaces.
        }
        return list;
    }

    void Awake()
    {
        // Only the first instance serves. A later one disables itself and leaves Instance alone.
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("More than one DmxUdpReceiver in the scene; disabling this one.");
            enabled = false;
            return;
        }
        Instance = this;
        if (runInBackground)
            Application.runInBackground = true;
    }

    void OnEnable()
    {
        try
        {
            // Binds on all interfaces. If the port is taken, the error is kept and shown in the
            // status line.
            _client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            _running = true;
            _portError = null;
            _thread = new Thread(ReceiveLoop) { IsBackground = true, Name = "DMX UDP" };
            _thread.Start();
            Debug.Log(string.Format("DmxUdpReceiver listening on port {0}. This computer: {1}",
                port, string.Join(", ", LocalIPv4Addresses())));
        }
        catch (SocketException e)
        {
            _portError = e.Message;
            Debug.LogError(string.Format("DmxUdpReceiver could not open port {0}: {1}", port, e.Message));
        }
    }

    void ReceiveLoop()
    {
        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
        while (_running)
        {
            try
            {
                byte[] data = _client.Receive(ref remote);
                // A datagram of exactly 512 bytes is always treated as a frame, even if it starts
                // with the header. Checking the first byte skips decoding for ordinary frames.
                if (data.Length > RigHeader.Length && data.Length != FrameSize
                    && data[0] == 'L' && System.Text.Encoding.ASCII.GetString(data, 0, RigHeader.Length) == RigHeader)
                {
                    string json = System.Text.Encoding.UTF8.GetString(data,
                        RigHeader.Length, data.Length - RigHeader.Length);
                    lock (_lock)
                    {
                        // Only the newest rig is held. An earlier one not yet picked up by Update
                        // is overwritten.
                        _pendingRigJson = json;
                        _pendingRigSender = remote.Address;
                    }
                    continue;
                }
                // Longer datagrams are accepted, and only their first 512 bytes are used.
                if (data.Length < FrameSize)
                    continue; // ignore shorter strays
                lock (_lock)
                {
                    Buffer.BlockCopy(data, 0, _shared, 0, FrameSize); // last packet wins
                    _receivedCount++;
                }
            }
            catch (SocketException)
            {
                // Receive was interrupted by closing the socket.
            }
            catch (ObjectDisposedException)
            {
                // The socket was disposed by OnDisable, so the loop ends.
                break;
            }
        }
    }

    void Update()
    {
        int newPackets;
        string rigJson;
        lock (_lock)
        {
            // The copy runs even without new packets, so lamps hold their last values.
            Buffer.BlockCopy(_shared, 0, _frame, 0, FrameSize); // keep the last known values when idle
            newPackets = _receivedCount;
            _receivedCount = 0;
            rigJson = _pendingRigJson;
            _pendingRigJson = null;
            if (_pendingRigSender != null)
                PluginAddress = _pendingRigSender;
        }
        // An identical rig resent is ignored. _lastRigJson is set before parsing, so JSON that
        // fails is not retried until it changes.
        if (rigJson != null && rigJson != _lastRigJson)
        {
            _lastRigJson = rigJson;
            try
            {
                Rig = DmxRigData.Parse(rigJson);
                // Exceptions thrown by handlers land in the same catch and are logged as a rig
                // read failure.
                RigChanged?.Invoke(Rig);
            }
            catch (Exception e)
            {
                Debug.LogWarning("DmxUdpReceiver: could not read the rig from the plugin: " + e.Message);
            }
        }
        if (newPackets > 0)
            _lastPacketTime = Time.unscaledTime;

        _activeChannels = 0;
        for (int i = 0; i < FrameSize; i++)
            if (_frame[i] != 0)
                _activeChannels++;

        // Counts as receiving for 2 s after the last frame.
        receiving = Time.unscaledTime - _lastPacketTime < 2f;
        _fpsCount += newPackets;
        _fpsTimer += Time.unscaledDeltaTime;
        // framesPerSecond is the count over each window of about one second.
        if (_fpsTimer >= 1f)
        {
            framesPerSecond = _fpsCount;
            _fpsCount = 0;
            _fpsTimer = 0f;
        }
    }

    /// <summary>Same wording as the HUD line, for the standalone status screen.</summary>
    public void GetStatus(out string text, out Color color)
    {
        if (_ipText == null)
        {
            var ips = LocalIPv4Addresses();
            // Private-range addresses are preferred. The result is cached for the life of this
            // component.
            _ipText = ips.Find(ip => ip.StartsWith("192.168.") || ip.StartsWith("10.") || ip.StartsWith("172."))
                      ?? (ips.Count > 0 ? ips[0] : "-");
        }
        string rigInfo = Rig != null ? string.Format("  ·  rig: {0} lights", Rig.fixtures.Count) : "";
        if (_portError != null)
        {
            color = SimUI.Bad;
            text = string.Format("Could not open port {0}: {1}  (is the simulator already running?)", port, _portError);
        }
        else if (receiving)
        {
            color = SimUI.Good;
            text = _activeChannels > 0
                ? string.Format("Receiving {0}/s  ·  {1} channels lit{2}", framesPerSecond, _activeChannels, rigInfo)
                : string.Format("Receiving {0}/s  ·  all dark{1}", framesPerSecond, rigInfo);
        }
        else
        {
            color = SimUI.Warn;
            text = "Waiting for Pulsyn  ·  this computer: " + _ipText + "  (same computer: 127.0.0.1)";
        }
    }

    void OnGUI()
    {
        if (!showStatus || SimUI.HasToolbar || SimUI.ShowMode)
            return;
        SimUI.Begin();
        GetStatus(out var text, out var color);
        GUI.color = color;
        GUI.Label(new Rect(10, 10, 900, 22), text);
        GUI.color = Color.white;
    }

    void OnDisable()
    {
        // Order matters: clear the flag, close the socket to break the blocking Receive, then wait
        // at most 200 ms. The thread is a background thread and won't keep the process alive.
        _running = false;
        _client?.Close();
        _client = null;
        if (_thread != null && _thread.IsAlive)
            _thread.Join(200); // the blocking Receive ends when the socket closes
        _thread = null;
    }

    void OnDestroy()
    {
        // Only the serving instance clears the singleton.
        if (Instance == this)
            Instance = null;
    }
}
