using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// One DMX spotlight. Each lamp reads its own channels from the shared DmxUdpReceiver.
/// ApplyChannelLayout also understands the colour-mixing (c m y), colour-wheel and shutter
/// channels of a fixture descriptor.
/// </summary>
public class DmxLamp : MonoBehaviour
{
    /// <summary>Fixture id in the Valroro plugin (e.g. fixture_0).</summary>
    [Tooltip("Which fixture in the Valroro plugin this is (e.g. fixture_0). Set automatically by DmxRig; the plugin's address and channel layout then override the values below.")]
    public string fixtureId = "";

    [Tooltip("DMX address of the lamp's first channel (1-512)")]
    [Range(1, 512)] public int startAddress = 1;
    [Header("Channel offsets (-1 = not used)")]
    public int dimmerOffset = -1;        // -1 = not used
    public int redOffset = 0;
    public int greenOffset = 1;
    public int blueOffset = 2;
    public int whiteOffset = -1;
    public int strobeOffset = 4;

    [Header("Output")]
    public Light targetLight;            // optional: the Spot light that shines
    [Tooltip("Optional mesh whose material emission shows the lamp colour. Don't share one mesh between several lamps; it will flicker between their colours.")]
    public Renderer lampRenderer;
    [Tooltip("More lenses that glow with the same colour (e.g. the 4 LEDs of a moving head)")]
    public List<Renderer> extraRenderers = new List<Renderer>();
    [Tooltip("If Lamp Renderer is empty: create a small glowing lens at the light")]
    public bool autoLens = true;
    public float lensDiameter = 0.25f;
    [Tooltip("Material for the auto lens. Must be set for builds: without it the lens turns pink because Unity leaves the default material out of the build. Use e.g. LampLens.mat (HDRP Lit).")]
    public Material lensMaterial;
    [Tooltip("How far in front of the light the lens sits (e.g. to sit on the front of a lamp bar)")]
    public float lensOffset = 0f;
    [Tooltip("On: full DMX level = the intensity set on the Light in the inspector (works in any unit: Lumen, Candela, built-in). Off: use Max Intensity below.")]
    public bool useInspectorIntensity = true;
    public float maxIntensity = 8f;
    [Tooltip("Built-in/URP: ~4. HDRP (_EmissiveColor is in nits): try 500-5000 depending on exposure.")]
    public float emissionStrength = 4f;
    [Tooltip("Smoothing time in seconds (0 = instant, like real DMX)")]
    [Range(0f, 0.2f)] public float smoothing = 0f;
    [Tooltip("Strobe rate in Hz at strobe channel = 255")]
    public float maxStrobeHz = 20f;

    /// <summary>Preview: overrides DMX, full white. Not serialized.</summary>
    [NonSerialized] public bool previewWhite;

    int _cyan = -1, _magenta = -1, _yellow = -1, _shutter = -1, _wheel = -1;
    [NonSerialized] public bool   spawnedByRig;   // created by the rig
    [NonSerialized] public string builtCategory;  // category the lens/light colours are built for
    [NonSerialized] public string shortLabel = ""; // short label of the fixture
    DmxRigData.FixtureType _type;                 // descriptor channel info (null = plain layout)
    static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
    MaterialPropertyBlock _mpb;
    Color _smoothed;
    float _strobePhase;
    bool _initialized;
    Transform _lens;

    /// <summary>True for fixtures with no beam or carrier (holders, tags): they only show the status colour.</summary>
    [NonSerialized] public bool effectOnly;
    /// <summary>Effect-only only: level shown as the status colour.</summary>
    [NonSerialized] public float statusLevel;

    /// <summary>Current output colour, premultiplied by brightness.</summary>
    public Color CurrentColor { get; private set; }

    /// <summary>Apply a channel layout (descriptor name -> index in the fixture's DMX block).
    /// Missing names = -1: the lamp ignores that channel.</summary>
    public void ApplyChannelLayout(int dmxStart, IList<string> channels)
    {
        // Only the start is clamped to 1-512. Start plus an offset can still point past 512 when a
        // block sits at the top of the universe.
        startAddress = Mathf.Clamp(dmxStart, 1, 512);
        // IndexOf gives -1 for a missing name, which every reader treats as an unused channel. A
        // duplicated name maps to its first occurrence.
        dimmerOffset = channels.IndexOf("dimmer");
        redOffset    = channels.IndexOf("r");
        greenOffset  = channels.IndexOf("g");
        blueOffset   = channels.IndexOf("b");
        whiteOffset  = channels.IndexOf("w");
        strobeOffset = channels.IndexOf("strobe");
        _type = null;       // plain layout: no descriptor to follow
    }

    /// <summary>Descriptor-driven: also picks up colour mixing (c m y), a colour wheel and a shutter.</summary>
    public void ApplyChannelLayout(int dmxStart, DmxRigData.FixtureType type)
    {
        // This runs first and sets _type to null, which the next line then replaces when the
        // descriptor fits.
        ApplyChannelLayout(dmxStart, type.channels);
        // ReadTyped indexes info with channel offsets, so the descriptor is only followed when it
        // has one entry per channel. Otherwise the plain layout set above stays in force.
        _type = type.info.Count == type.channels.Count ? type : null;
        if (_type == null) return;
        _cyan    = type.channels.IndexOf("c");
        _magenta = type.channels.IndexOf("m");
        _yellow  = type.channels.IndexOf("y");
        _shutter = type.channels.IndexOf("shutter");
        // Colour wheel: first channel with enumerated values (slots).
        _wheel   = type.info.FindIndex(i => i.slots.Count > 0);
    }

    void Reset()
    {
        targetLight = GetComponentInChildren<Light>();
        lampRenderer = GetComponentInChildren<Renderer>();
    }

    void Awake() => Init();

    /// <summary>Finds/creates the light and lens and sets up light source mode.</summary>
    public void Init()
    {
        // With neither a light nor a renderer this returns without marking itself initialized. A
        // later call, after the rig assigns them, still does the full setup.
        if (_initialized || (targetLight == null && lampRenderer == null)) return;
        _initialized = true;
        _mpb = new MaterialPropertyBlock();
        if (targetLight != null)
        {
            // This captures the inspector intensity once, before Output starts overwriting it.
            // _initialized stops a second call from reading back an already scaled value.
            if (useInspectorIntensity) maxIntensity = targetLight.intensity;
            targetLight.useColorTemperature = false;      // colour = our RGB
        }
        if (lampRenderer == null && autoLens && targetLight != null)
            lampRenderer = CreateLens();
        // Renderer.material gives this renderer its own material instance, so the keyword does not
        // touch the shared asset.
        if (lampRenderer != null)
            lampRenderer.material.EnableKeyword("_EMISSION");  // so emission lights up in play mode too
    }

    /// <summary>A small thin cylinder at the light: lens glass that glows with the lamp colour.</summary>
    Renderer CreateLens()
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = "Lens " + name;
        Destroy(go.GetComponent<Collider>());
        _lens = go.transform;
        // The cylinder primitive is 1 unit wide and 2 units tall, so 0.25 gives a disc 0.25 m
        // across and 0.02 m thick.
        _lens.localScale = new Vector3(lensDiameter, 0.01f, lensDiameter);
        UpdateLens();
        var r = go.GetComponent<Renderer>();
        if (lensMaterial != null) r.sharedMaterial = lensMaterial;   // else the default material is stripped from builds -> pink lens
        r.shadowCastingMode = ShadowCastingMode.Off;
        return r;
    }

    /// <summary>Keep the lens above the light (the light may be a child object with an offset).</summary>
    void UpdateLens()
    {
        var lt = targetLight.transform;
        // The lens is not parented to the light, hence this per-frame placement. The 90° X turn
        // lays the cylinder's axis along the light's forward, so the disc faces down the beam.
        _lens.SetPositionAndRotation(lt.position + lt.forward * lensOffset,
                                     lt.rotation * Quaternion.Euler(90, 0, 0));
    }

    void LateUpdate()
    {
        // After the animator moved its children this frame.
        if (_lens != null && targetLight != null) UpdateLens();
    }

    void OnDestroy()
    {
        // The lens is a separate root object and would otherwise outlive the lamp.
        if (_lens != null) Destroy(_lens.gameObject);
    }

    /// <summary>
    /// Returns a 0-1 level. A negative offset or a missing receiver yields the fallback instead.
    /// </summary>
    float Ch(int offset, float fallback)
    {
        var rx = DmxUdpReceiver.Instance;
        if (offset < 0 || rx == null) return fallback;
        return rx.Get01(startAddress + offset);
    }

    void Update()
    {
        float strobeHz = 0f;
        // Effect-only fixtures show a fixed green tint scaled by statusLevel and never strobe.
        Color outRgb = effectOnly ? new Color(0.3f, 1f, 0.5f) * statusLevel : ReadRgb(out strobeHz);
        if (previewWhite) { outRgb = Color.white; strobeHz = 0; }

        if (strobeHz > 0f)
        {
            // The phase counts whole cycles. The lamp is dark for the last 70% of each one, so at
            // 10 Hz it is on for 30 ms and off for 70 ms.
            _strobePhase += Time.deltaTime * strobeHz;
            if (_strobePhase % 1f > 0.3f) outRgb = Color.black;     // 30% duty
        }
        else _strobePhase = 0f;

        Output(outRgb);
    }

    Color ReadRgb(out float strobeHz)
    {
        if (_type != null) return ReadTyped(out strobeHz);

        float dimmer = Ch(dimmerOffset, 1f);            // no dimmer channel: full
        float r = Ch(redOffset, 0f);
        float g = Ch(greenOffset, 0f);
        float b = Ch(blueOffset, 0f);
        float w = Ch(whiteOffset, 0f);
        // Fixture with only strobe + dimmer (no R/G/B channels): assume white.
        if (redOffset < 0 && greenOffset < 0 && blueOffset < 0 && whiteOffset < 0)
        { r = g = b = 1f; }
        float s = Ch(strobeOffset, 0f);
        // Below 0.04 there is no strobe. Above it the rate runs from 1 Hz up to maxStrobeHz, so s
        // = 0.5 with the default 20 gives 10.5 Hz.
        strobeHz = s > 0.04f ? Mathf.Lerp(1f, maxStrobeHz, s) : 0f;

        // White adds to every colour and is clamped, so r 0.5 plus w 0.7 gives full red.
        Color rgb = new Color(Mathf.Clamp01(r + w), Mathf.Clamp01(g + w), Mathf.Clamp01(b + w));
        return rgb * dimmer;
    }

    /// <summary>Colours/level from the fixture descriptor: honours dimmer range + off/on, colour
    /// mixing (c m y), colour wheels, dead zones in sliders and defaults that are off.</summary>
    Color ReadTyped(out float strobeHz)
    {
        strobeHz = 0f;
        var info = _type.info;
        float level = 1f;
        bool lit = false;                                   // any colour/effect channel off its dead value?

        if (dimmerOffset >= 0)
        {
            var di = info[dimmerOffset];
            float v = Ch(dimmerOffset, 0f);
            // A value within 2/255 of the active value only sets lit and leaves level at 1.
            // Otherwise lo..hi maps to 0..1: with lo 0.1 and hi 0.9, v 0.5 gives 0.5 and v 0.05
            // gives 0. A range under 0.001 uses the raw value.
            if (di.hasActive && Mathf.Abs(v - di.active) < 2f / 255f)
                lit = true;                                 // active-only dimmer: just turns the colours on
            else
                level = Mathf.Abs(di.hi - di.lo) > 0.001f ? Mathf.Clamp01((v - di.lo) / (di.hi - di.lo)) : v;
        }

        if (_shutter >= 0)
        {
            var si = info[_shutter];
            // With no receiver the shutter reads as open.
            float v = Ch(_shutter, si.open);
            float dClosed = Mathf.Abs(v - si.closed), dOpen = Mathf.Abs(v - si.open), dActive = Mathf.Abs(v - si.active);
            // The nearest of closed, open and active wins, and ties fall to open. Closed zeroes
            // the level even when the dimmer is up.
            if (dClosed < dOpen && dClosed < dActive) level = 0f;                              // closed: lamp off
            else if (dActive < dOpen && Mathf.Abs(si.active - si.open) > 0.01f) lit = true;    // full colour band
        }

        if (strobeOffset >= 0)
        {
            var si = info[strobeOffset];
            if (Mathf.Abs(Ch(strobeOffset, si.def) - si.def) > 2f / 255f) lit = true;          // strobing
        }

        Color rgb;
        // Colour sources in priority order: RGB(+W), then CMY, then the wheel, then plain white.
        if (redOffset >= 0 || greenOffset >= 0 || blueOffset >= 0)
        {
            rgb = new Color(Part(redOffset), Part(greenOffset), Part(blueOffset));
            float w = Ch(whiteOffset, 0f);
            rgb = new Color(Mathf.Clamp01(rgb.r + w), Mathf.Clamp01(rgb.g + w), Mathf.Clamp01(rgb.b + w));
        }
        else if (_cyan >= 0 || _magenta >= 0 || _yellow >= 0)       // colour mixing is subtractive
            rgb = new Color(1 - Ch(_cyan, 0f), 1 - Ch(_magenta, 0f), 1 - Ch(_yellow, 0f));
        else if (_wheel >= 0)
        {
            float v = Ch(_wheel, 0f);
            rgb = Color.white;                              // nearest slot
            float best = float.MaxValue;
            // The wheel is chosen only when it has slots, so a colour is always picked. On equal
            // distance the first slot wins.
            foreach (var s in info[_wheel].slots)
                if (Mathf.Abs(s.dmx - v) < best) { best = Mathf.Abs(s.dmx - v); rgb = s.rgba; }
        }
        else rgb = Color.white;                             // no colour channels: fully white lamp

        // Every lit case blinks, including an active-only dimmer: 60% of maxStrobeHz, i.e. 12 Hz
        // at the default 20.
        if (lit) strobeHz = maxStrobeHz * 0.6f;             // light is on or strobing: animate the glow
        return rgb * level;
    }

    /// <summary>One colour channel, skipping dead zones: at 0% slider it is off, at 100% (and beyond) it
    /// is full, normal linear mapping for everything in between.</summary>
    float Part(int offset)
    {
        if (offset < 0) return 0f;
        var i = _type.info[offset];
        float v = Ch(offset, 0f);
        // With lo 0.2 and hi 0.8, v 0.5 maps to 0.5 and v 0.9 clamps to 1.
        if (!(Mathf.Abs(i.hi - i.lo) > 0.001f) || (i.lo == 0f && i.hi == 1f)) return v;
        return Mathf.Clamp01((v - i.lo) / (i.hi - i.lo));
    }

    void Output(Color color)
    {
        // Frame-rate independent easing: with smoothing 0.1 s at 60 fps each frame moves about 15%
        // of the way.
        _smoothed = smoothing > 0f
            ? Color.Lerp(_smoothed, color, 1f - Mathf.Exp(-Time.deltaTime / smoothing))
            : color;

        CurrentColor = _smoothed;
        float bright = Mathf.Max(_smoothed.r, Mathf.Max(_smoothed.g, _smoothed.b));

        if (targetLight != null)
        {
            // The colour is normalised so its largest channel is 1, and brightness moves into
            // intensity. (0.5, 0.25, 0) gives colour (1, 0.5, 0) at half of maxIntensity.
            targetLight.color = bright > 0f ? _smoothed / bright : Color.black;
            targetLight.intensity = bright * maxIntensity;
            targetLight.enabled = bright > 0.001f;          // light off: also skips shadows / volumetrics
        }

        // _mpb only exists after Init has succeeded, so renderers are left alone before that.
        if (_mpb == null) return;
        SetEmission(lampRenderer);
        foreach (var r in extraRenderers) SetEmission(r);
    }

    /// <summary>Emission in the lamp colour, bright enough to bloom.</summary>
    void SetEmission(Renderer r)
    {
        if (r == null) return;
        // The block is read back first so other per-renderer values survive, since one block
        // object is reused for every renderer.
        r.GetPropertyBlock(_mpb);
        // The shader uses _EmissiveColor (HDRP) or _EmissionColor (built-in/URP): set both.
        _mpb.SetColor(EmissionColorId, _smoothed * emissionStrength);
        _mpb.SetColor(EmissiveColorId, _smoothed * emissionStrength);
        r.SetPropertyBlock(_mpb);
    }
}
