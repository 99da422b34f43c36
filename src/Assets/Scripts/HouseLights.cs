using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// Artificial room lights (flat, ceiling mounted, on/off).
// A grid of point lights hangs below the ceiling of the room area and fades in/out when switched.
// Brightness (0..100, roughly lux on the floor) sets the lights' intensity. Key L toggles the lights;
// unless the toolbar or show mode takes over, an on-screen button and a level slider are drawn as well.
public class HouseLights : MonoBehaviour
{
    [Header("Room (inside of the walls; y = floor and ceiling)")]
    public Vector3 areaMin = new Vector3(-10, 0f, -10);
    public Vector3 areaMax = new Vector3(10, 4f, 10);

    [Tooltip("Distance between the ceiling lights in metres")]
    public float spacing = 6f;
    [Tooltip("How far below the ceiling the lights hang")]
    public float hangDistance = 0.4f;

    [Header("Light")]
    public bool startOn = false;
    [Tooltip("Brightness on the floor (roughly lux). Also adjustable with the slider in the game.")]
    [Range(0f, 100)] public float brightness = 25f;
    public Color color = new Color(1f, 0.95f, 0.88f);
    [Tooltip("How much the room lights light up the fog/haze (0 = not at all)")]
    [Range(0f, 1f)] public float fogAmount = 0.15f;

    [Tooltip("Fade time in seconds when switching on/off")]
    public float fadeTime = 0.4f;

    public bool showButton = true;

    public bool IsOn { get; private set; }
    public event Action<bool> Toggled;

    float _level, _cellArea;        // _level animates 0..1
    readonly List<Light> _lights = new List<Light>();

    void Start()
    {
        CreateLights();
        // The lights start at their final level with no fade.
        IsOn = startOn;
        _level = IsOn ? 1f : 0f;
        ApplyLevel();
    }

    public void SetOn(bool on)
    {
        // Toggled fires only on a real change and before the fade. IsOn flips at once, while
        // _level follows in Update.
        if (on == IsOn) return;
        IsOn = on;
        Toggled?.Invoke(on);
    }
    public void Toggle() => SetOn(!IsOn);

    void CreateLights()
    {
        var size = areaMax - areaMin;
        // Rounding fits a whole number of lights into the room, and the cell is then stretched to
        // fill it. For example, 20 m at 6 m spacing gives 3 lights, 6.67 m apart, centred at
        // -6.67, 0 and 6.67.
        int nx = Mathf.Max(1, Mathf.RoundToInt(size.x / spacing));
        int nz = Mathf.Max(1, Mathf.RoundToInt(size.z / spacing));
        float cell = size.x / nx, cellZ = size.z / nz;
        _cellArea = cell * cellZ;
        float y = areaMax.y - hangDistance;

        var parent = new GameObject("House Lights").transform;
        parent.SetParent(transform, false);

        // If the HD package is there, add its light data so the fog/haze contribution can be set.
        Type hd = Type.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData, " +
                               "Unity.RenderPipelines.HighDefinition.Runtime");
        // The floor of 1 m keeps the range sensible even when the lights hang at or below the
        // floor.
        float hangRange = Mathf.Max(1f, y - areaMin.y);   // distance from the lights to the floor

        for (int z = 0; z < nz; z++)
            for (int x = 0; x < nx; x++)
            {
                var go = new GameObject($"House Light {z * nx + x + 1}");
                go.transform.SetParent(parent, false);
                go.transform.position = new Vector3(
                    areaMin.x + (x + 0.5f) * cell,
                    y,
                    areaMin.z + (z + 0.5f) * cellZ);

                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.color = color;
                // With the defaults the lights hang at y = 3.6, so the range is 3.6 * 2.5 + 6 = 15
                // m.
                light.range = hangRange * 2.5f + spacing;      // just reach the floor and spread a little
                if (hd != null)
                {
                    var hdData = go.AddComponent(hd);
                    var dimmerProp = hd.GetProperty("volumetricDimmer");   // how much the light lights up the fog/haze
                    if (dimmerProp != null) dimmerProp.SetValue(hdData, fogAmount);
                }
                // ApplyLevel writes lumens, so this unit must stay Lumen or the brightness scale
                // is off.
                light.lightUnit = UnityEngine.Rendering.LightUnit.Lumen;   // intensity specified in lumens
                light.useColorTemperature = false;

                _lights.Add(light);
            }
    }

    void Update()   // fade — uses unscaledDeltaTime
    {
        float target = IsOn ? 1f : 0f;
        // Intensity is only rewritten while fading, so other brightness or colour changes must
        // call ApplyLevel themselves.
        if (_level != target)
        {
            // Unscaled time keeps the fade running while the game is paused. A full fade takes
            // fadeTime seconds, and a fadeTime of 0 or less switches instantly.
            _level = fadeTime > 0f ? Mathf.MoveTowards(_level, target, Time.unscaledDeltaTime / fadeTime) : target;
            ApplyLevel();
        }
    }

    // Lumens per light: brightness (roughly lux) over the floor cell each light covers, scaled by the fade level.
    void ApplyLevel()
    {
        // At the defaults this is 25 * 44.4 m² * 2.2 ≈ 2444 lm per light at full level.
        float lm = brightness * _cellArea * 2.2f * _level;
        // The lights are switched off entirely when dark, not just left at zero intensity.
        bool show = _level > 0.001f && brightness > 0f;
        foreach (var l in _lights)
        {
            l.enabled = show;
            l.intensity = lm;
            l.color = color;
        }
    }

    // Brightness slider moved by the user
    public void SetBrightness(float b)
    {
        brightness = Mathf.Clamp(b, 0f, 100f);
        ApplyLevel();
    }

    // L = toggle the room lights, also in toolbar mode where the own button is hidden.
    void OnGUI()
    {
        var e = Event.current;
        // This handles L in toolbar mode only. The check below handles it otherwise, and e.Use()
        // stops a second toggle.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.L && GUIUtility.keyboardControl == 0
            && SimUI.HasToolbar) { Toggle(); e.Use(); }
        if (!showButton) return;
        // Replaced by the unified Lights panel in toolbar mode, and hidden in show mode.
        if (SimUI.HasToolbar || SimUI.ShowMode) return;

        SimUI.Begin();
        GUI.depth = 5;
        // Keyboard first
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.L && GUIUtility.keyboardControl == 0)
        { Toggle(); e.Use(); }

        float rightX = SimUI.Width - 210 - 10;
        GUI.color = IsOn ? new Color(1f, 0.9f, 0.5f) : Color.white;
        if (GUI.Button(new Rect(rightX, 10, 210, 28), IsOn ? "Room lights off  (L)" : "Room lights on  (L)"))
            Toggle();
        GUI.color = Color.white;

        // The "Level" slider is only shown while the lights are on.
        if (IsOn)
        {
            GUI.Label(new Rect(rightX, 42, 60, 20), "Level");
            float nb = GUI.HorizontalSlider(new Rect(rightX + 60, 47, 150, 16), brightness, 0f, 100f);
            if (!Mathf.Approximately(nb, brightness)) { brightness = nb; ApplyLevel(); }
        }
    }
    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.9f, 0.5f, 0.6f);
        Gizmos.DrawWireCube((areaMin + areaMax) / 2, areaMax - areaMin);
    }
}
