using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The rig loader: reads the fixture rig that Pulsyn sends over the DMX channel
/// (DmxRigData via DmxUdpReceiver) and turns it into scene fixtures.
///
/// - Existing DmxLamp fixtures correlate by fixture id; rig fixtures without a
///   matching lamp are built by FixtureModels and tagged with their id.
/// - Lamps missing from the rig are removed if the rig spawned them, otherwise
///   switched off.
/// - A spawned lamp that changes category is replaced by one of the right kind,
///   keeping its place. A hand-built lamp can't pan/tilt, so it is switched off
///   for a moving fixture and a new one is built.
/// - Moving heads and fog machines on a lamp get the fixture type's channel layout.
/// </summary>
public class DmxRig : MonoBehaviour
{
    [Tooltip("Material for fixture housings (FixtureBody.mat)")]
    public Material bodyMaterial;

    [Tooltip("Lens material (e.g. LampLens.mat)")]
    public Material lensMaterial;

    [Tooltip("Light whose intensity/range new fixtures copy (e.g. one of the existing lamps). Empty = the first DmxLamp in the scene.")]
    public Light templateLight;

    [Header("Where new fixtures appear")]
    [Tooltip("Distance in front of the back wall (stage) for new fixtures")]
    public float newFixtureDepth = 2f;

    [Tooltip("Distance below the ceiling for new fixtures")]
    public float newFixtureDrop = 0.35f;

    [Tooltip("Room bounds for placing new fixtures; empty = taken from HouseLights")]
    public HouseLights room;

    /// <summary>
    /// Rig-spawned lamps by fixture id. An entry is dropped whenever its lamp is destroyed.
    /// </summary>
    readonly Dictionary<string, DmxLamp> _spawned = new Dictionary<string, DmxLamp>();
    DmxUdpReceiver _receiver;

    /// <summary>Raised after every applied rig.</summary>
    public static event Action RigApplied;

    void OnEnable()
    {
        _receiver = DmxUdpReceiver.Instance;
        // Falls back to a scene search when the receiver's Awake has not run yet.
        if (_receiver == null)
            _receiver = FindAnyObjectByType<DmxUdpReceiver>();
        if (room == null)
            room = FindAnyObjectByType<HouseLights>();
        if (_receiver != null)
            _receiver.RigChanged += Apply;
    }

    void OnDisable()
    {
        if (_receiver != null)
            _receiver.RigChanged -= Apply;
    }

    void Start()
    {
        // The rig may have arrived before this script ran.
        if (_receiver != null && _receiver.Rig != null)
            Apply(_receiver.Rig);
    }

    static DmxLamp[] AllLamps()
    {
        // Inactive lamps are included so a lamp switched off by an earlier rig is found and can be
        // reused.
        return FindObjectsByType<DmxLamp>(FindObjectsInactive.Include);
    }

    public void Apply(DmxRigData rig)
    {
        var lamps = new Dictionary<string, DmxLamp>();
        foreach (var lamp in AllLamps())
        {
            if (string.IsNullOrEmpty(lamp.fixtureId))
                continue;
            // When lamps share an id, a rig-spawned one wins. Among hand-built ones, the first
            // found keeps the id.
            if (!lamps.ContainsKey(lamp.fixtureId) || lamp.spawnedByRig)
                lamps[lamp.fixtureId] = lamp;
        }

        var seen = new HashSet<string>();
        int spawnIndex = 0;
        for (int i = 0; i < rig.fixtures.Count; i++)
        {
            var f = rig.fixtures[i];
            // Marked as seen even with an unknown type, so its existing lamp is neither removed
            // nor switched off below.
            seen.Add(f.id);
            if (f.type == null)
            {
                Debug.LogWarning("DmxRig: fixture '" + f.label + "' has unknown type '" + f.typeId + "'");
                continue;
            }

            lamps.TryGetValue(f.id, out var lamp);
            bool isMoving = f.type.IsMoving;
            bool hasHead = lamp != null && lamp.GetComponent<DmxMovingHead>() != null;

            // Category change: replace a spawned fixture; leave a hand-built one alone.
            Vector3? keepPosition = null;
            Quaternion keepRotation = Quaternion.identity;
            // A null builtCategory skips the category check, leaving only the pan/tilt mismatch as
            // a reason to replace.
            if (lamp != null && lamp.spawnedByRig &&
                (isMoving != hasHead || (lamp.builtCategory != null && lamp.builtCategory != f.type.category)))
            {
                keepPosition = lamp.transform.position;
                keepRotation = lamp.transform.rotation;
                // Destroy only takes effect at the end of the frame, so the lamp is dropped from
                // the map and the reference here.
                _spawned.Remove(f.id);
                Destroy(lamp.gameObject);
                lamp = null;
            }

            // A lamp board that can't pan/tilt can't play a moving rig fixture.
            if (lamp != null && !lamp.spawnedByRig && isMoving)
            {
                // The hand-built lamp stays in lamps but its id is seen, so it is left off and a
                // new fixture is built for the id.
                lamp.gameObject.SetActive(false);
                lamp = null;
            }

            if (lamp == null)
            {
                Light tpl = Template();
                var cfg = new FixtureModels.Context
                {
                    parent = transform,
                    body = bodyMaterial,
                    lens = lensMaterial,
                    template = tpl,
                    templateMaxIntensity = tpl != null ? TemplateMaxIntensity(tpl) : 8f
                };
                lamp = FixtureModels.Build(cfg, f);
                lamp.spawnedByRig = true;
                lamp.builtCategory = f.type.category;

                // The full pose is kept only when the new model is of the same kind; otherwise
                // only the position carries over.
                if (keepPosition.HasValue && isMoving == hasHead)
                    lamp.transform.SetPositionAndRotation(keepPosition.Value, keepRotation);
                else if (keepPosition.HasValue)
                    lamp.transform.position = keepPosition.Value; // model changes kind: keep position only
                else
                    lamp.transform.position = DefaultPosition(spawnIndex++, rig.fixtures.Count);
                _spawned[f.id] = lamp;
            }

            // Bind + configure.
            lamp.fixtureId = f.id;
            // The label is the 1-based position in the rig list, not the fixture id.
            lamp.shortLabel = (i + 1).ToString();
            lamp.ApplyChannelLayout(f.dmxStart, f.type);

            var head = lamp.GetComponent<DmxMovingHead>();
            if (head != null)
                head.ApplyChannelLayout(f.type.channels, f.type.panRange, f.type.tiltRange);

            var fog = lamp.GetComponent<DmxFogMachine>();
            if (fog != null)
                fog.ApplyChannelLayout(f.type.channels);

            if (lamp.gameObject.activeSelf != f.enabled)
                lamp.gameObject.SetActive(f.enabled);
        }

        foreach (var kv in lamps)
        {
            // The null check covers lamps whose object is already destroyed.
            if (seen.Contains(kv.Key) || kv.Value == null)
                continue;
            if (kv.Value.spawnedByRig)
            {
                _spawned.Remove(kv.Key);
                Destroy(kv.Value.gameObject);
            }
            else
                kv.Value.gameObject.SetActive(false);
        }

        // Raised once, after every lamp is bound, removed or switched off.
        RigApplied?.Invoke();
    }

    Vector3 DefaultPosition(int index, int count)
    {
        // Hang new fixtures from the stage truss when there is one; otherwise
        // pack them along the back of the ceiling.
        if (StageSet.Instance != null && StageSet.Instance.buildTruss)
        {
            // Fixtures spread over the middle half of the truss. Index 0 of 4 gives 0.25 + 0.5 ×
            // 0.5 / 4 = 0.3125.
            float along = 0.25f + 0.5f * (index + 0.5f) / Mathf.Max(1, count);
            return StageSet.Instance.HangPoint(along);
        }

        Vector3 min = new Vector3(-6f, 0f, -3f);
        Vector3 max = new Vector3(6f, 4f, 10f);
        if (room != null)
        {
            min = room.areaMin;
            max = room.areaMax;
        }

        int perRow = 8;
        // Rows hold 8. Fewer than 8 fixtures spread over the full width. Index 9 lands in row 1 at
        // (1 + 0.5) / 8 = 0.1875.
        float across = count <= 1 ? 0.5f : (index % perRow + 0.5f) / Mathf.Min(perRow, count);
        // Keeps 1 m from each side wall.
        float x = Mathf.Lerp(min.x + 1f, max.x - 1f, across);
        float z = min.z + newFixtureDepth + (index / perRow) * 1.2f;
        float y = max.y - newFixtureDrop;
        return new Vector3(x, y, z);
    }

    Light Template()
    {
        if (templateLight != null)
            return templateLight;
        foreach (var lamp in AllLamps())
        {
            if (lamp.spawnedByRig || lamp.targetLight == null)
                continue;
            // The first hand-built lamp's light is cached as the template for later rigs.
            return templateLight = lamp.targetLight;
        }
        return null;
    }

    static float TemplateMaxIntensity(Light tpl)
    {
        // The owning lamp's maxIntensity is preferred over the light's current intensity, with 8
        // as the last fallback.
        foreach (var lamp in AllLamps())
            if (lamp.targetLight == tpl && lamp.maxIntensity > 0f)
                return lamp.maxIntensity;
        return tpl.intensity > 0f ? tpl.intensity : 8f;
    }
}
