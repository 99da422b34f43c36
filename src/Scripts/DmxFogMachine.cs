using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// A DMX hazer: blows a burst of fog towards the light beams. It is simulated, not real, fog:
/// a few short-lived, semi-transparent local volumetric fog volumes are ejected from the nozzle along
/// the hazer's forward direction, slow down, rise a little (hot haze), stretch and expand
/// while the density fades. The harder the channel is driven, the more fog comes out and the
/// thicker the puffs are.
///
/// Put it on the hazer object, with "nozzle" pointing the way the fog should travel.
/// </summary>
public class DmxFogMachine : MonoBehaviour
{
    public DmxLamp lamp;                    // supplies the start address; its status level shows the output
    /// <summary>
    /// With no fog channel, Output stays 0 and no puffs are emitted.
    /// </summary>
    public int fogOffset = 0;               // fog channel inside the lamp's block (-1 = not used)

    [Tooltip("Where the plume comes out; forward = the blowing direction")]
    public Transform nozzle;
    [Header("Plume")]
    public int maxPuffs = 40;
    [Tooltip("Puffs per second at full output")]
    public float puffsPerSecond = 4f;
    public float puffLifetime = 12f;
    [Tooltip("Speed out of the nozzle, m/s")] public float exitSpeed = 6f;
    [Tooltip("Size of a puff leaving the nozzle and at the end of its life, metres")]
    public float startSize = 2f;
    [Tooltip("Size of a puff leaving the nozzle and at the end of its life, metres")]
    public float endSize = 20f;
    [Tooltip("Visibility inside a fresh puff at full output (lower = thicker), metres")]
    public float denseMeanFreePath = 0.08f;

    public Color haze = new Color(0.95f, 0.95f, 0.97f);

    public float Output { get; private set; }

    /// <summary>Picks the fog channel from a channel layout (-1 if it has none).</summary>
    public void ApplyChannelLayout(IList<string> channels)
    {
        fogOffset = channels.IndexOf("fog");
    }

    class Puff
    {
        public LocalVolumetricFog fog;
        public Vector3 velocity;
        public float age;                   // seconds
        public float strength;              // full-output density of this puff
        public float stretch;               // depth / width ratio
        public Quaternion spin;
    }
    readonly List<Puff> _puffs = new List<Puff>();
    float _emit;
    bool _logged;

    void OnEnable() => SimAtmosphere.Machines.Add(this);
    void OnDisable()
    {
        SimAtmosphere.Machines.Remove(this);
        // Puffs are only deactivated, and Emit reuses inactive ones before creating new ones.
        foreach (var p in _puffs) if (p.fog != null) p.fog.gameObject.SetActive(false);   // switched off: its plume goes too
    }

    void OnDestroy()
    {
        foreach (var p in _puffs) if (p.fog != null) Destroy(p.fog.gameObject);
    }

    void Update()
    {
        var rx = DmxUdpReceiver.Instance;
        Output = (rx != null && lamp != null && fogOffset >= 0) ? rx.Get01(lamp.startAddress + fogOffset) : 0f;
        // The lamp's effect-only status colour follows the hazer output.
        if (lamp != null) lamp.statusLevel = Output;

        float dt = Time.deltaTime;

        if (Output > 0.02f)
        {
            // Fractions carry over between frames. At 4 puffs/s and output 0.5 the rate is 4 × 0.7
            // = 2.8 puffs/s.
            _emit += dt * puffsPerSecond * Mathf.Lerp(0.4f, 1f, Output);
            // A long frame can emit several puffs at once.
            while (_emit >= 1f) { _emit -= 1f; Emit(); }
        }
        else _emit = 0f;

        // The volumes are world-space: the simulation runs once, in Update, not once per camera.
        foreach (var p in _puffs)
            if (p.fog.gameObject.activeSelf) Step(p, dt);
    }

    void Emit()
    {
        Puff p = _puffs.Find(x => !x.fog.gameObject.activeSelf);
        if (p == null)
        {
            if (_puffs.Count < maxPuffs) p = NewPuff();
            else                                               // recycle the oldest
            {
                p = _puffs[0];
                // All maxPuffs are active, so the oldest one is restarted.
                foreach (var x in _puffs) if (x.age > p.age) p = x;
            }
        }

        Transform nz = nozzle != null ? nozzle : transform;
        // Mostly forward, tilted upward by 0.6 before normalising, with a little random spread.
        Vector3 dir = (nz.forward + Vector3.up * 0.6f + Random.insideUnitSphere * 0.15f).normalized;

        p.fog.transform.SetPositionAndRotation(nz.position + dir * 0.1f,
                                               Quaternion.Euler(0, Random.Range(0f, 360f), 0));
        // 60-100% of exitSpeed depending on output, ±15% per puff.
        p.velocity = dir * exitSpeed * Mathf.Lerp(0.6f, 1f, Output) * Random.Range(0.85f, 1.15f);
        p.age = 0f;
        p.strength = Mathf.Lerp(0.35f, 1f, Output);
        p.stretch = Random.Range(1.3f, 1.8f);
        p.spin = Quaternion.Euler(Random.Range(-8f, 8f), Random.Range(-8f, 8f), Random.Range(-15f, 15f));
        p.fog.gameObject.SetActive(true);
        // At age 0 the fade is 0, so the puff starts almost clear: 0.08 / 0.0001 = 800 m
        // visibility.
        Step(p, 0f);                                           // so the first frame already has the right size

        if (!_logged)
        {
            _logged = true;
            Debug.Log($"Hazer {name}: plume from {nz.position} towards {dir}");
        }
    }

    void Step(Puff p, float dt)
    {
        p.age += dt;
        float t = p.age / puffLifetime;
        if (t >= 1f) { p.fog.gameObject.SetActive(false); return; }

        // Drag: after one second a puff keeps about 25% of its speed (e^-1.4).
        p.velocity *= Mathf.Exp(-dt * 1.4f);                     // slow down
        p.velocity += Vector3.up * (0.25f * dt);                 // rises a little (hot fog)
        p.fog.transform.position += p.velocity * dt;

        // By half its life a puff has done 78% of its growth (1 - 0.5^2.2).
        float e = 1f - Mathf.Pow(1f - t, 2.2f);                  // fast expansion, then it barely grows
        float size = Mathf.Lerp(startSize, endSize, e);
        float fade = Mathf.Clamp01(p.age / 0.15f);               // quick puff-out at birth
        float body = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, t)); // gradually dissipates
        // Density is divided by the growth factor, so a puff grown from 2 m to 20 m is ten times
        // thinner.
        float s    = p.strength * fade * body / (size / startSize);

        var fp = p.fog.parameters;
        fp.size = new Vector3(size, size * 0.85f, size * Mathf.Lerp(p.stretch, 1.1f, e)); // settles into a fat blob
        // Fade by raising the visibility distance (lower = thicker puff).
        fp.meanFreePath = Mathf.Clamp(denseMeanFreePath / Mathf.Max(s, 0.0001f), denseMeanFreePath, 1000f);
        p.fog.parameters = fp;
    }

    Puff NewPuff()
    {
        var go = new GameObject("Haze puff");
        var fog = go.AddComponent<LocalVolumetricFog>();
        var pr = new LocalVolumetricFogArtistParameters(haze, 50f, 0f);
        pr.falloffMode      = LocalVolumetricFogFalloffMode.Linear;
        pr.positiveFade     = Vector3.one * 0.7f;
        pr.negativeFade     = Vector3.one * 0.7f;
        pr.blendingMode     = LocalVolumetricFogBlendingMode.Additive;
        pr.textureTiling    = Vector3.one;
        fog.parameters = pr;

        var p = new Puff { fog = fog };
        _puffs.Add(p);
        // Created inactive. Emit places and activates it.
        go.SetActive(false);
        return p;
    }
}
