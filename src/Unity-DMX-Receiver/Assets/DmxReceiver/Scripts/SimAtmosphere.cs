/*
 * Writes bloom, tone mapping, screen-space reflection and fog settings into a Volume's profile,
 * and thickens the fog while registered fog machines report output. Start restores a saved haze
 * visibility and calls Apply. Update integrates machine haze each frame and calls Apply again only
 * when that haze has moved more than 0.005 since the last Apply. The Haze01 setter and OnValidate
 * also go through Apply. Machines is a static set, so every SimAtmosphere reads the same machines.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// The simulator look: sets bloom, tone mapping, reflections and fog on a volume, and thickens the fog
/// while fog machines run. Put it on any GameObject and leave the volume empty to use the
/// first global one in the scene.
/// </summary>
public class SimAtmosphere : MonoBehaviour
{
    [Header("Glow")]
    [Range(0f, 1f)] public float bloomIntensity = 0.35f;
    [Range(0f, 1f)] public float bloomScatter   = 0.7f;

    [Header("Colour")]
    public bool acesTonemapping = true;

    [Header("Haze")]
    [Tooltip("Lower = thicker haze (metres of visibility)")]
    public float hazeVisibility = 22f;
    [Tooltip("How much brighter beams look when they point towards you (0 = even)")]
    [Range(0f, 0.95f)] public float hazeForwardScatter = 0.55f;

    [Header("Reflections")]
    public bool screenSpaceReflections;

    [Header("Fog machines")]
    [Tooltip("Seconds at full output from no haze to thick haze")]
    public float machineFillSeconds = 60f;
    [Tooltip("Seconds for machine haze to clear (to about a third)")]
    public float machineClearSeconds = 120f;
    [Tooltip("How much of the clear air the machines can fill at most")]
    [Range(0f, 1f)] public float machineMaxShare = 0.35f;

    [Tooltip("Volume to adjust; empty = the first global Volume in the scene")]
    public Volume volume;

    /// <summary>
    /// Haze built up by the fog machines, in [0,1]; it is kept apart from the user's haze setting
    /// and only mixed in inside Apply.
    /// </summary>
    public float MachineHaze01 { get; private set; }
    /// <summary>
    /// MachineHaze01 as it was when Apply last wrote the fog; Update compares against it so the
    /// profile is not rewritten every frame.
    /// </summary>
    float _appliedMachineHaze;

    /// <summary>
    /// Set by Apply once a volume is found; OnValidate treats non-null as proof that Apply has
    /// already run.
    /// </summary>
    VolumeProfile _profile;

    /// <summary>0 = clear, 1 = thickest haze.</summary>
    public float Haze01
    {
        // Maps 70 m of visibility to 0 and 5 m to 1; the default 22 m gives (70 − 22) / 65 ≈ 0.74.
        // InverseLerp clamps, so visibility outside 5..70 reads as 0 or 1.
        get => Mathf.InverseLerp(70f, 5f, hazeVisibility);
        set
        {
            hazeVisibility = Mathf.Lerp(70f, 5f, Mathf.Clamp01(value));
            // A PlayerPrefs failure is swallowed, and the new value is still applied.
            try { PlayerPrefs.SetFloat("sim.hazeVisibility", hazeVisibility); } catch { }
            Apply();
        }
    }

    // Fog machines register here.
    public static readonly HashSet<DmxFogMachine> Machines = new HashSet<DmxFogMachine>();

    void Start()
    {
        // A saved value replaces the inspector value before the first Apply.
        try { if (PlayerPrefs.HasKey("sim.hazeVisibility")) hazeVisibility = PlayerPrefs.GetFloat("sim.hazeVisibility"); } catch { }
        Apply();
    }

    void Update()
    {
        float maxOut = 0f;
        // Only the strongest machine counts, so outputs never add up; null entries left by
        // destroyed machines are skipped.
        foreach (var m in Machines) if (m != null) maxOut = Mathf.Max(maxOut, m.Output);

        float dt = Time.deltaTime;
        // Linear fill: at output 1 with 60 s, each 0.02 s frame adds about 0.00033, reaching 1
        // after about a minute. Max(1, …) keeps a zero or negative setting from dividing by zero.
        float h = MachineHaze01 + maxOut * dt / Mathf.Max(1f, machineFillSeconds);
        // Exponential decay. With no output, haze falls to e^-1 ≈ 0.37 of its value after
        // machineClearSeconds, which is the "about a third" in the tooltip.
        h *= Mathf.Exp(-dt / Mathf.Max(1f, machineClearSeconds));
        MachineHaze01 = Mathf.Clamp01(h);

        if (Mathf.Abs(MachineHaze01 - _appliedMachineHaze) > 0.005f) Apply();
    }

    void OnValidate()
    {
        if (Application.isPlaying && _profile != null) Apply();
    }

    public void Apply()
    {
        if (volume == null)
        {
            // The first global Volume found is stored in the field, so later calls skip the
            // search.
            foreach (var v in FindObjectsByType<Volume>())
                if (v.isGlobal) { volume = v; break; }
        }
        // Without a volume nothing changes, and _profile stays null.
        if (volume == null) return;
        _profile = volume.profile;

        var bloom = Get<Bloom>();
        bloom.intensity.Override(bloomIntensity);
        bloom.scatter.Override(bloomScatter);

        Get<Tonemapping>().mode.Override(
            acesTonemapping ? TonemappingMode.ACES : TonemappingMode.None);

        Get<ScreenSpaceReflection>().enabled.Override(screenSpaceReflections);

        // Fog is only adjusted, never added: a profile without a Fog component gets no haze at
        // all.
        if (_profile.TryGet<Fog>(out var fog))
        {
            float haze = Haze01;
            // Machine haze fills only the still-clear share. With haze 0.74, machines at 1 and a
            // share of 0.35, total = 0.74 + 0.26 × 0.35 ≈ 0.83, and the mean free path is about 70
            // − 65 × 0.83 ≈ 16 m.
            float total = (haze + (1f - haze) * MachineHaze01 * machineMaxShare);
            _appliedMachineHaze = MachineHaze01;
            fog.meanFreePath.Override(Mathf.Max(1f, Mathf.Lerp(70f, 5f, total)));
            fog.anisotropy.Override(hazeForwardScatter);
        }
    }

    /// <summary>
    /// Returns the profile's component of type T, adding one with all its parameters overridden if
    /// missing, and forces it active so a disabled component takes effect.
    /// </summary>
    T Get<T>() where T : VolumeComponent
    {
        if (!_profile.TryGet<T>(out var c)) c = _profile.Add<T>(true);
        c.active = true;
        return c;
    }
}
