using UnityEngine;

/// <summary>
/// Builds a row of DMX spotlights at runtime so you don't need to set up 8 lights by hand.
/// Attach a DmxUdpReceiver first (e.g. on an empty GameObject) or let this script create one.
/// </summary>
public class DmxLightRig : MonoBehaviour
{
    [Header("Lamps")]
    public int lampCount = 8;
    [Tooltip("DMX address of lamp 1")]
    public int firstAddress = 1;
    [Tooltip("Channels per lamp (lamp N starts at firstAddress + (N-1) * this)")]
    public int channelsPerLamp = 6;

    [Header("Channel layout inside each lamp (-1 = not used)")]
    public int dimmerOffset = -1;
    public int redOffset = 0;
    public int greenOffset = 1;
    public int blueOffset = 2;
    public int whiteOffset = -1;
    public int strobeOffset = 4;

    [Header("Placement")]
    public float spacing = 1.5f;
    public float height = 4f;
    public bool createFloor = true;

    [Header("Lamp template")]
    [Tooltip("Optional: a prefab/GameObject with a Light (and optionally a mesh) set up the way you want. It is copied for every lamp. Empty = a simple spotlight is created.")]
    public GameObject lampPrefab;
    public bool showHud = true;

    string _ipText;

    void Awake()
    {
        // A receiver is created only when the scene has none.
        if (FindAnyObjectByType<DmxUdpReceiver>() == null)
        {
            var rx = new GameObject("DMX Receiver");
            rx.AddComponent<DmxUdpReceiver>();
        }

        // Only build if the scene doesn't already contain lamps (so you can also hand-place them).
        if (GetComponentsInChildren<DmxLamp>().Length == 0)
            BuildLamps();
    }

    /// <summary>Re-applies addresses and channel layout to the child lamps after inspector changes.</summary>
    void OnValidate()
    {
        // This overwrites every child lamp's address and offsets in child order, including lamps
        // configured from a descriptor.
        var lamps = GetComponentsInChildren<DmxLamp>();
        for (int i = 0; i < lamps.Length; i++) Configure(lamps[i], i);
    }

    void Configure(DmxLamp lamp, int index)
    {
        // With firstAddress 1 and 6 channels, lamp 3 starts at 13. Past 512 the clamp makes lamps
        // share address 512.
        lamp.startAddress = Mathf.Clamp(firstAddress + index * channelsPerLamp, 1, 512);
        lamp.dimmerOffset = dimmerOffset;
        lamp.redOffset = redOffset;
        lamp.greenOffset = greenOffset;
        lamp.blueOffset = blueOffset;
        lamp.whiteOffset = whiteOffset;
        lamp.strobeOffset = strobeOffset;
    }

    /// <summary>Also callable from the inspector (right-click the component > Build Lamps Now).</summary>
    [ContextMenu("Build Lamps Now")]
    public void BuildLamps()
    {
        if (createFloor && transform.Find("Floor") == null)
        {
            var floor = GameObject.CreatePrimitive(PrimitiveType.Plane);
            floor.name = "Floor";
            floor.transform.SetParent(transform, false);
            // The plane primitive is 10 × 10 units, so the floor is 30 m by 20 m.
            floor.transform.localScale = new Vector3(3f, 1f, 2f);
            var r = floor.GetComponent<Renderer>();
            r.sharedMaterial = new Material(r.sharedMaterial);   // don't edit the shared default material
            r.sharedMaterial.color = new Color(0.15f, 0.15f, 0.15f);
        }

        // Centres the row on the rig: 8 lamps at 1.5 m run from -5.25 to +5.25.
        float startX = -(lampCount - 1) * spacing / 2f;

        for (int i = 0; i < lampCount; i++)
        {
            var pos = new Vector3(startX + i * spacing, height, 0f);
            var rot = Quaternion.Euler(90, 0, 0);  // aim straight down, like a typical overhead lamp bar

            if (lampPrefab != null)
            {
                var go = Instantiate(lampPrefab, transform);
                go.name = $"Lamp {i + 1}";
                // The template may be inactive in the scene, and the copy inherits that.
                go.SetActive(true);
                go.transform.localPosition = pos;
                go.transform.localRotation = rot;

                var lamp = go.GetComponent<DmxLamp>();
                if (lamp == null) lamp = go.AddComponent<DmxLamp>();
                // Only missing references are filled in, so ones set on the prefab are kept.
                if (lamp.targetLight == null) lamp.targetLight = go.GetComponentInChildren<Light>();
                if (lamp.lampRenderer == null) lamp.lampRenderer = go.GetComponentInChildren<Renderer>();
                Configure(lamp, i);
                // Awake already ran during Instantiate. Init finishes setup if it returned early
                // then, and does nothing if it had succeeded.
                lamp.Init();
                continue;
            }

            // Empty parent so the whole lamp can be moved / rotated as one thing:
            // base body on top + the actual Spot light underneath pointing down.
            var lampGo = new GameObject($"Lamp {i + 1}");
            lampGo.transform.SetParent(transform, false);
            lampGo.transform.localPosition = pos;
            lampGo.transform.localRotation = rot;

            var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            body.name = "Body";
            DestroyCollider(body);
            body.transform.SetParent(lampGo.transform, false);
            body.transform.localScale = new Vector3(0.4f, 0.15f, 0.4f);
            body.transform.localRotation = Quaternion.Euler(90, 0, 0);

            var spotGo = new GameObject("Spot");
            spotGo.transform.SetParent(lampGo.transform, false);

            var spot = spotGo.AddComponent<Light>();
            spot.type = LightType.Spot;
            spot.spotAngle = 35f;
            spot.range = height * 3f;
            spot.shadows = LightShadows.None;   // many volumetric lights: shadow maps would be very expensive

            var newLamp = lampGo.AddComponent<DmxLamp>();
            newLamp.targetLight = spot;
            newLamp.lampRenderer = body.GetComponent<Renderer>();
            Configure(newLamp, i);
            // AddComponent ran Awake before targetLight was set, so this call does the real setup.
            newLamp.Init();
        }

        if (Camera.main != null)
        {
            // The camera backs off with row length: 8 lamps at 1.5 m puts it at z = -10.8, y =
            // 2.4.
            Camera.main.transform.position = new Vector3(0, height * 0.6f, -lampCount * spacing * 0.9f);
            Camera.main.transform.LookAt(transform.position + Vector3.up * height * 0.4f);
            Camera.main.backgroundColor = Color.black;
            Camera.main.clearFlags = CameraClearFlags.SolidColor;
        }

        RenderSettings.ambientLight = new Color(0.03f, 0.03f, 0.03f);
    }

    /// <summary>Plain primitives ship with colliders; they would block Scene view clicks on the lamps.</summary>
    static void DestroyCollider(GameObject go)
    {
        var col = go.GetComponent<Collider>();
        if (col == null) return;
        if (Application.isPlaying) Destroy(col);
        else DestroyImmediate(col);   // build may run from the context menu in edit mode
    }

    void OnGUI()
    {
        if (!showHud) return;
        if (_ipText == null)   // look up the local addresses once
        {
            var ips = DmxUdpReceiver.LocalIPv4Addresses();
            // Falls back to showing the loopback address when no local IPv4 address is found.
            _ipText = ips.Count > 0 ? string.Join("  /  ", ips) : "127.0.0.1";
        }

        var rx = DmxUdpReceiver.Instance;
        bool ok = rx != null && rx.IsReceiving;
        GUI.color = ok ? Color.green : Color.yellow;
        GUI.Label(new Rect(10, 10, 600, 22),
            ok ? "DMX: receiving from bridge" : "DMX: waiting for bridge (start light_bridge, choose Simulator, press play in DAW)");

        GUI.color = Color.white;
        // Display-only fallback when no receiver exists.
        int port = rx != null ? rx.port : 5052;
        GUI.Label(new Rect(10, 30, 800, 22), $"IP for the bridge: {_ipText}   (port {port}; same computer: 127.0.0.1)");

        var lamps = GetComponentsInChildren<DmxLamp>();
        for (int i = 0; i < lamps.Length; i++)
        {
            var c = lamps[i].CurrentColor;
            // Channel values are shown as 0-255, truncated.
            GUI.Label(new Rect(10, 54 + i * 18, 600, 20),
                $"{lamps[i].name}  @{lamps[i].startAddress}   R{(int)(c.r * 255)} G{(int)(c.g * 255)} B{(int)(c.b * 255)}");
        }
    }
}
