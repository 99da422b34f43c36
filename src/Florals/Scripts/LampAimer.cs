/*
 * Lets the user select lamps on screen at runtime and edit them. In aim mode a click or drag turns
 * the selected lamp's beam toward the room point under the cursor. In move mode the lamp is put
 * onto the surface hit, and moving heads also get twelve note slots whose aim points are stored
 * through RigEditor. OnGUI draws the lamp buttons, point markers and side panel, then routes key
 * and mouse events to PanTilt, AimAtScreenPoint, MoveToScreenPoint or PlacePoint. Each edit calls
 * Changed, and Update writes a per-scene JSON file once edits pause.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Runtime lamp aiming: click a lamp's number to select it, then click or drag in the room
// to point it there (Aim) or to put it there (Move). Placements are saved per scene.

public class LampAimer : MonoBehaviour
{
    /// <summary>Only allow aiming while the room lights are on.</summary>
    [Tooltip("Only allow aiming while the room lights are on")]
    public bool            requireHouseLights = true;
    /// <summary>
    /// Read by Active only when there is no toolbar. Start falls back to a HouseLights on this
    /// object, and switching it off clears the selection.
    /// </summary>
    public HouseLights     houseLights;

    /// <summary>Selected lamp shines white while aiming</summary>
    [Tooltip("Selected lamp shines white while aiming")]
    public bool            lightSelected = true;

    /// <summary>All lamps shine white while aiming</summary>
    [Tooltip("All lamps shine white while aiming")]
    public bool            lightAll;

    /// <summary>Load the saved aim when the game starts</summary>
    [Tooltip("Load the saved aim when the game starts")]
    public bool            loadSavedAim = true;

    /// <summary>
    /// Lamps in display order from FindLamps, rebuilt on every rig load. Entries can be destroyed
    /// later, so loops test for null.
    /// </summary>
    DmxLamp[]                              _lamps           = new DmxLamp[0];
    /// <summary>
    /// Placement each lamp had when first found, before the saved aim was applied; Reset goes back
    /// to it. Entries are only added, so a lamp found again after a rig reload keeps its first
    /// placement.
    /// </summary>
    readonly Dictionary<DmxLamp, Placement> _scenePlacement  = new Dictionary<DmxLamp, Placement>();
    /// <summary>
    /// Pairs of lamp and placement before an edit. A push happens once per mouse press, once per
    /// run of held arrow keys and once per Reset; the stack has no size limit.
    /// </summary>
    readonly Stack<(DmxLamp, Placement)>   _undo              = new Stack<(DmxLamp, Placement)>();

    /// <summary>
    /// Last file read or written. Save copies over its entries for lamps not in the current list,
    /// so their aims outlive a scene without them.
    /// </summary>
    AimFile         _saved;
    DmxLamp         _selected;
    bool            _moveMode;
    bool            _dragging;
    /// <summary>
    /// Set by Changed and cleared after a save; _lastChange holds the unscaled time of the latest
    /// edit for the save delay.
    /// </summary>
    bool            _dirty;
    float           _lastChange;
    Camera          _cam;
    /// <summary>
    /// True from the first arrow KeyDown until the next KeyUp, so key repeats share a single undo
    /// entry.
    /// </summary>
    bool            _keyHeld;
    /// <summary>
    /// Side panel area from the last DrawPanel, used to keep clicks on the panel from aiming or
    /// moving the lamp.
    /// </summary>
    Rect            _panelRect;

    /// <summary>
    /// Height kept for the position-notes block, and also the base panel height when nothing is
    /// selected.
    /// </summary>
    const float PointsPanelHeight = 152f;

    /// <summary>
    /// Index 0 to 11 is the point slot. With an octave the note plays as 24 + octave*12 + index, so
    /// octave 2 with E (4) plays 52.
    /// </summary>
    static readonly string[] NoteNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
    bool            _copyList;
    string          _pointMsg;
    /// <summary>
    /// A selection request kept until a lamp with this fixtureId exists; TrySelectPending retries
    /// it after every refresh.
    /// </summary>
    string          _pendingSelectId;
    bool            _pendingSelectMove;
    /// <summary>
    /// Slot index whose point mouse clicks currently set; -1 means clicks aim or move the lamp
    /// instead.
    /// </summary>
    int             _placing = -1;     // note number being placed on the selected head, -1 = none

    bool Active
    {
        // With the toolbar, aiming is on for the Rig or Aim tab unless show mode is on. Without
        // it, aiming is on unless house lights are required and known to be off. This gates OnGUI
        // and the white preview in Update.
        get
        {
            // When the sidebar is there, aiming lives on its "Aim" tab (you still see the picture there).
            if (SimUI.HasToolbar)
                return (SimUI.ActiveTab == SimUI.Tab.Rig || SimUI.ActiveTab == SimUI.Tab.Aim) && !SimUI.ShowMode;
            return !requireHouseLights || houseLights == null || houseLights.IsOn;
        }
    }

    /// <summary>
    /// One file per scene under the persistent data folder; a scene named Club gives
    /// lamp_aim_Club.json.
    /// </summary>
    string SavePath => Path.Combine(Application.persistentDataPath, "lamp_aim_" + gameObject.scene.name + ".json");

    /// <summary>
    /// path holds the KeyOf key or an older full transform path; with hasPosition false only the
    /// rotation is applied on load.
    /// </summary>
    [System.Serializable] class AimEntry { public string path; public Quaternion rotation; public bool hasPosition; public Vector3 position; }
    [System.Serializable] class AimFile  { public List<AimEntry> lamps = new List<AimEntry>(); }

    /// <summary>
    /// Lamps made by a rig load are picked up through this event.
    /// </summary>
    void OnEnable() => DmxRig.RigApplied += RefreshLamps;

    /// <summary>
    /// Turns off the preview lighting and writes pending edits at once instead of waiting for
    /// Update's delay.
    /// </summary>
    void OnDisable()
    {
        DmxRig.RigApplied -= RefreshLamps;
        foreach (var l in _lamps) if (l != null) l.previewWhite = false;
        if (_dirty) { Save(); _dirty = false; }
    }

    void Start()
    {
        // Order matters: migrating before reading lets a copied old file load, and reading before
        // RefreshLamps gives ApplySaved its data.
        if (houseLights == null) houseLights = GetComponent<HouseLights>();
        MigrateOldSave();
        if (loadSavedAim) _saved = ReadFile();
        RefreshLamps();

        // Turning the house lights off drops the selection.
        if (houseLights != null) houseLights.Toggled += (bool on) => { if (!on) Select(null); };
    }

    // Called from the toolbar to grab a specific lamp, optionally straight into Move mode.
    // Survives a rig reload that's in flight.
    public void SelectFixture(string fixtureId, bool moveMode)
    {
        // Stored first, so if no lamp with this id exists yet, the next RefreshLamps completes the
        // selection.
        _pendingSelectId   = fixtureId;
        _pendingSelectMove = moveMode;
        TrySelectPending();
    }

    void TrySelectPending()
    {
        // Selects the first lamp whose fixtureId matches and clears the request. With no match the
        // request stays for later.
        if (_pendingSelectId == null) return;
        foreach (var l in _lamps)
        {
            if (!l || l.fixtureId != _pendingSelectId) continue;
            Select(l);
            // Select leaves _moveMode alone, so Move mode is set after it.
            if (_pendingSelectMove) _moveMode = true;
            _pendingSelectId = null;
            return;
        }
    }

    public void RefreshLamps()
    {
        // Each RigApplied event calls this again; the scene placement and saved aim are only
        // applied the first time a lamp is seen.
        _lamps = FindLamps();
        foreach (var l in _lamps)
        {
            // Known lamps are not reloaded from the save, so edits made this session survive a rig
            // reload.
            if (_scenePlacement.ContainsKey(l)) continue;
            _scenePlacement[l] = Current(l);
            ApplySaved(l);                 // apply saved aim before anyone looks
        }
        // Drops a selection whose lamp left the list.
        if (_selected != null && System.Array.IndexOf(_lamps, _selected) < 0) Select(null);
        TrySelectPending();
    }

    static DmxLamp[] FindLamps()
    {
        var lamps = Object.FindObjectsByType<DmxLamp>();
        // Lamps with a numeric shortLabel come first in numeric order, so labels 2, 10 and none
        // sort as 2, 10, then the unlabeled one. Ties, unlabeled lamps included, go by start
        // address and then name.
        System.Array.Sort(lamps, (a, b) =>
        {
            // by the number the club calls them; if a lamp has none, put it last
            int an = int.TryParse(a.shortLabel, out var am) ? am : int.MaxValue;
            int bn = int.TryParse(b.shortLabel, out var bm) ? bm : int.MaxValue;
            if (an != bn) return an.CompareTo(bn);
            return a.startAddress == b.startAddress ? string.CompareOrdinal(a.name, b.name) : a.startAddress.CompareTo(b.startAddress);
        });
        return lamps;
    }

    static string KeyOf(DmxLamp l)
    {
        // Save key: the fixtureId when set, otherwise the full transform path such as
        // Rig/Bar/Lamp1.
        if (!string.IsNullOrEmpty(l.fixtureId)) return l.fixtureId;
        var t = l.transform; var p = t.name;
        for (t = t.parent; t != null; t = t.parent) p = t.name + "/" + p;
        return p;
    }

    string Label(int i)
    {
        // Button text is shortLabel if set. Otherwise it is the name when at most three
        // characters, else the 1-based list position; a lamp at index 4 named Spotlight shows 5.
        var l = _lamps[i];
        if (!string.IsNullOrEmpty(l.shortLabel)) return l.shortLabel;
        return l.name.Length > 3 ? (i + 1).ToString() : l.name;
    }

    static bool IsMovingHead(DmxLamp l) => l != null && l.GetComponent<DmxMovingHead>() != null;

    struct Placement { public Vector3 position; public Quaternion rotation; }
    /// <summary>
    /// World position but local rotation, the same pair that Save writes and ApplySaved reads.
    /// </summary>
    static Placement Current(DmxLamp l) => new Placement { position = l.transform.position, rotation = l.transform.localRotation };
    static void Restore(DmxLamp l, Placement p) { l.transform.position = p.position; l.transform.localRotation = p.rotation; }

    // The beam follows the lamp's target light when it has one, else the lamp itself.
    static Transform BeamOf(DmxLamp lamp)
        => lamp.targetLight != null ? lamp.targetLight.transform : lamp.transform;

    static void SetForward(DmxLamp lamp, Vector3 newForward)
    {
        // Turns the lamp root by the shortest rotation from the beam's current forward to the new
        // one. A target light tilted inside the lamp therefore still ends up pointing along
        // newForward.
        var t = lamp.transform;
        var deltaRot = Quaternion.FromToRotation(BeamOf(lamp).forward, newForward.normalized);
        t.rotation = deltaRot * t.rotation;
    }

    // Pan/tilt the beam as world yaw plus pitch; the pitch stops just short of
    // straight up or down.
    void PanTilt(DmxLamp lamp, float panDeg, float tiltDeg)
    {
        var fwd = BeamOf(lamp).forward;
        // Yaw comes from atan2(x, z) and pitch from asin(y). Forward (0,0,1) with pan 5 and tilt 1
        // gives yaw 5° and pitch 1°.
        float yaw   = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg + panDeg;

        float totalPitch = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg + tiltDeg;
        // Pitch is negated because a positive X rotation tips forward downward. The clamp avoids
        // straight up or down, where yaw would be undefined.
        var newFwd = Quaternion.Euler(-Mathf.Clamp(totalPitch, -89.5f, 89.5f), yaw, 0f) * Vector3.forward;

        SetForward(lamp, newFwd);
        Changed();
    }

    // Nearest thing in the room under a screen point (GUI coords), ignoring the lamp itself.
    bool RoomHit(DmxLamp lamp, Vector2 guiPos, out RaycastHit result)
    {
        // Casts up to 500 units and keeps the nearest hit not under the lamp's transform and not
        // within 0.2 units of the beam origin.
        result = default;
        if (_cam == null) return false;

        var ray = _cam.ScreenPointToRay(SimUI.ToScreen(guiPos));
        // A lamp only skips itself: its root may hold the room too (the lamp bar's floor).
        var own = lamp.transform;
        float best = float.MaxValue;
        bool found = false;
        // RaycastAll returns hits in no set order, so the nearest one is found by hand.
        foreach (var h in Physics.RaycastAll(ray, 500f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.transform.IsChildOf(own)) continue;
            // 0.04 is a squared distance, so the cutoff is 0.2 units.
            if ((h.point - BeamOf(lamp).position).sqrMagnitude < 0.04f) continue; // ignore geometry touching the lamp
            if (h.distance >= best) continue;
            best = h.distance; result = h; found = true;
        }
        return found;
    }

    void AimAtScreenPoint(DmxLamp lamp, Vector2 guiPos)
    {
        Vector3 target;
        if (RoomHit(lamp, guiPos, out var hit))
        {
            target = hit.point;
        }
        else if (_cam != null)
        {
            // Nothing in the way (e.g. aiming at the ceiling): aim along the ray.
            target = _cam.ScreenPointToRay(SimUI.ToScreen(guiPos)).GetPoint(20f);
        }
        else return;

        SetForward(lamp, target - BeamOf(lamp).position);
        Changed();
    }

    // Move a lamp to where a screen point hits the room. Moving heads and effect lamps are
    // mounted flush on the surface and turned to it; other lamps keep their aim and sit off it.
    void MoveToScreenPoint(DmxLamp lamp, Vector2 guiPos)
    {
        // With no surface hit the lamp stays put.
        if (!RoomHit(lamp, guiPos, out var hit)) return;

        var n = hit.normal;
        var t = lamp.transform;
        if (IsMovingHead(lamp) || lamp.effectOnly)
        {
            // Keep the base's yaw on ceiling and floor; on a wall stand it off the wall.
            float keepYaw = t.eulerAngles.y;
            // A normal y above 0.7 (about 45° of vertical) counts as floor and below -0.7 as
            // ceiling. On the ceiling the base turns 180° around Z to hang upside down.
            if (n.y > 0.7f)       t.rotation = Quaternion.Euler(0f, keepYaw, 0f);        // floor
            else if (n.y < -0.7f) t.rotation = Quaternion.Euler(0f, keepYaw, 180f);      // ceiling
            else                  t.rotation = Quaternion.FromToRotation(Vector3.up, n); // wall
            t.position = hit.point + n * 0.01f;                                          // just proud of the surface
        }
        else
            t.position = hit.point + n * 0.3f;
        Changed();
    }

    void PushUndo(DmxLamp lamp) => _undo.Push((lamp, Current(lamp)));

    void Undo()
    {
        if (_undo.Count == 0) return;
        // An entry whose lamp was destroyed is popped and dropped.
        var (l, p) = _undo.Pop();
        if (l == null) return;
        Restore(l, p);
        // Reselects the restored lamp so the user sees which one changed.
        Select(l);
        Changed();
    }

    void Select(DmxLamp lamp)
    {
        // A null lamp clears the selection; any case resets drag, placing, copy list and message.
        _selected = lamp;
        _dragging = false;
        _placing = -1;
        _copyList = false;
        _pointMsg = null;
    }

    // ---- Position notes ----------------------------------------------------

    static DmxRigData.Fixture RigFixture(DmxLamp lamp)
    {
        // Finds the rig fixture with the same id as the lamp in the UDP receiver's current rig;
        // null when any part is missing.
        var rig = DmxUdpReceiver.Instance != null ? DmxUdpReceiver.Instance.Rig : null;
        if (rig == null || lamp == null) return null;
        return rig.fixtures.Find(f => f.id == lamp.fixtureId);
    }

    static string NoteName(int octave, int n) => $"{NoteNames[n]}{octave}";

    // Click/drag in the room while a note is being placed: solve the aim for that exact
    // point and store it. Without an octave yet, a free one is taken; the first click
    // plays the note.
    void PlacePoint(Vector2 guiPos, bool first)
    {
        var head = _selected != null ? _selected.GetComponent<DmxMovingHead>() : null;
        var ed = RigEditor.Instance;
        if (head == null || ed == null || _cam == null) return;
        // The points array from TryGetPoints is written at slot _placing and handed back through
        // SetPoints.
        if (!ed.TryGetPoints(_selected.fixtureId, out int octave, out var points)) return;

        Vector3 target = RoomHit(_selected, guiPos, out var hit)
            ? hit.point
            : _cam.ScreenPointToRay(SimUI.ToScreen(guiPos)).GetPoint(20f);

        // When the head can't reach the target nothing is stored, and the message shows in the
        // panel.
        if (!head.Solve(target, out float pan, out float tilt))
        {
            _pointMsg = "The head can't reach that spot.";
            return;
        }
        _pointMsg = null;

        // A negative octave means the head has none yet. FreePointOctave also returns a negative
        // value when no octave is free.
        if (octave < 0) octave = ed.FreePointOctave(_selected.fixtureId);
        if (octave < 0) { _pointMsg = "No free octave in this group."; return; }
        points[_placing] = new DmxRigData.AimPoint { pan = pan, tilt = tilt, at = target };
        ed.SetPoints(_selected.fixtureId, octave, points);

        var fx = RigFixture(_selected);
        // Plays only on the press, not on each drag step; octave 3 with D (2) plays 24 + 36 + 2 =
        // 62.
        if (first && fx != null) Piano.Tap(fx.group, 24 + octave * 12 + _placing);
    }

    // After a moving head has been moved, solve its points again so they still hit
    // the same spots in the room.
    void ResolvePoints(DmxLamp lamp)
    {
        // Recomputes pan and tilt for each stored point from its saved world target; unreachable
        // points keep their old values. Runs on mouse-up after a moving head is moved.
        var head = lamp != null ? lamp.GetComponent<DmxMovingHead>() : null;
        var ed = RigEditor.Instance;
        if (head == null || ed == null || !ed.TryGetPoints(lamp.fixtureId, out int octave, out var points)) return;

        bool any = false;
        foreach (var p in points)
            if (p != null && head.Solve(p.at, out float pan, out float tilt)) { p.pan = pan; p.tilt = tilt; any = true; }
        if (any) ed.SetPoints(lamp.fixtureId, octave, points);
    }

    void CopyPoints(string fromId)
    {
        // Solves the other head's world targets for this head, so the same room spots are hit.
        // Slot indexes are kept, unreachable slots stay empty, and the selected head's whole set
        // is replaced.
        var head = _selected != null ? _selected.GetComponent<DmxMovingHead>() : null;
        var ed = RigEditor.Instance;
        if (head == null || ed == null) return;
        if (!ed.TryGetPoints(fromId, out _, out var src)) return;
        if (!ed.TryGetPoints(_selected.fixtureId, out int octave, out _)) return;

        var copied = new DmxRigData.AimPoint[DmxRigData.AimPoints];
        int n = 0, missed = 0;
        for (int i = 0; i < src.Length; i++)
        {
            var s = src[i];
            if (s == null) continue;
            if (head.Solve(s.at, out float pan, out float tilt)) { copied[i] = new DmxRigData.AimPoint { pan = pan, tilt = tilt, at = s.at }; n++; }
            else missed++;
        }
        // Takes a free octave when the selected head has none yet.
        if (octave < 0) octave = ed.FreePointOctave(_selected.fixtureId);
        ed.SetPoints(_selected.fixtureId, octave, copied);
        _pointMsg = missed > 0 ? $"Copied {n} points; {missed} out of reach." : $"Copied {n} points.";
    }

    // 3D note markers over the head being placed, so points already down are visible and
    // going back to one of them is a click away.
    void DrawPointMarkers()
    {
        var ed = RigEditor.Instance;
        if (_cam == null || ed == null || !IsMovingHead(_selected)
            || !ed.TryGetPoints(_selected.fixtureId, out int octave, out var points)) return;
        // Screen y is flipped and divided by SimUI.Scale to get GUI coordinates, and points behind
        // the camera (z ≤ 0) are skipped.
        float s = SimUI.Scale;
        for (int n = 0; n < points.Length; n++)
        {
            if (points[n] == null) continue;
            var scr = _cam.WorldToScreenPoint(points[n].at);
            if (scr.z <= 0f) continue;
            var r = new Rect(scr.x / s - 16f, (Screen.height - scr.y) / s - 10f, 32f, 20f);
            // Without an octave the label is the bare note name.
            string label = octave >= 0 ? NoteName(octave, n) : NoteNames[n];
            if (GUI.Button(r, label, n == _placing ? SimUI.AccentButton : SimUI.TinyButton))
                PickPoint(n, octave, points);
        }
    }

    // Pick a note to place (it plays if it already has a point), or stop placing it again.
    void PickPoint(int n, int octave, DmxRigData.AimPoint[] points)
    {
        // Clicking the note being placed again stops placing; a new note plays only if it already
        // has a point and an octave.
        _placing = _placing == n ? -1 : n;
        _copyList = false;
        _pointMsg = null;
        var fx = RigFixture(_selected);
        if (_placing >= 0 && points[n] != null && octave >= 0 && fx != null)
            Piano.Tap(fx.group, 24 + octave * 12 + n);
    }

    /// <summary>
    /// Unscaled time keeps the save delay running even when the time scale is zero.
    /// </summary>
    void Changed() { _dirty = true; _lastChange = Time.unscaledTime; }

    void ResetToScene(DmxLamp lamp)
    {
        // Undoable return to the placement captured when the lamp was first found; a lamp without
        // one is skipped.
        if (lamp == null || !_scenePlacement.TryGetValue(lamp, out var p)) return;
        PushUndo(lamp);
        Restore(lamp, p);
        Changed();
    }

    // ---- Persistence -------------------------------------------------------

    void Update()
    {
        bool active = Active;
        // Set every frame, so toggle changes show at once and the white preview clears when Active
        // turns false.
        foreach (var l in _lamps)
            if (l != null) l.previewWhite = active && (lightAll || (lightSelected && l == _selected));

        // Saves half a second after the last edit, never during a drag, so a drag is written once
        // after release.
        if (_dirty && Time.unscaledTime - _lastChange > 0.5f && !_dragging) { Save(); _dirty = false; }
    }

    void Save()
    {
        var file = new AimFile();
        var used = new HashSet<string>();
        // Writes every current lamp with both position and rotation, then appends saved entries
        // whose keys were not written.
        foreach (var l in _lamps)
        {
            if (l == null) continue;
            var key = KeyOf(l);
            used.Add(key);
            file.lamps.Add(new AimEntry { path = key, rotation = l.transform.localRotation, hasPosition = true, position = l.transform.position });
        }
        if (_saved != null)                       // keep aims for lamps that aren't in this scene
            foreach (var e in _saved.lamps)
                if (!used.Contains(e.path)) file.lamps.Add(e);

        _saved = file;
        // A failed write is only logged, and _saved already holds the new data.
        try { File.WriteAllText(SavePath, JsonUtility.ToJson(file, true)); }
        catch (System.Exception e) { Debug.LogWarning($"LampAimer: could not save {SavePath}: {e.Message}"); }
    }

    // Earlier builds kept the saved placements under the DefaultCompany/Light data folder;
    // copy that save over once if there is none here yet.
    void MigrateOldSave()
    {
        // Looks two folders above the persistent data folder for a same-named file under a fixed
        // pair of folders. It copies only when no save exists here, and any IO error is logged and
        // ignored.
        try
        {
            if (File.Exists(SavePath)) return;
            var unityDir = Directory.GetParent(Application.persistentDataPath)?.Parent?.FullName;
            if (unityDir == null) return;
            var old = Path.Combine(unityDir, "DefaultCompany", "Light", Path.GetFileName(SavePath));
            if (!File.Exists(old) || old == SavePath) return;
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            File.Copy(old, SavePath);
            Debug.Log("LampAimer: copied saved placement from " + old);
        }
        catch (System.Exception e) { Debug.LogWarning($"LampAimer: could not migrate old placement: {e.Message}"); }
    }

    AimFile ReadFile()
    {
        // Returns null when the file is missing or unreadable, which leaves lamps as placed in the
        // scene.
        try { return File.Exists(SavePath) ? JsonUtility.FromJson<AimFile>(File.ReadAllText(SavePath)) : null; }
        catch (System.Exception e) { Debug.LogWarning($"LampAimer: could not read {SavePath}: {e.Message}"); return null; }
    }

    // Earlier key form (pre-rename) as a fallback
    static string PathOf(Transform t)
    {
        var p = t.name;
        for (t = t.parent; t != null; t = t.parent) p = t.name + "/" + p;
        return p;
    }

    AimEntry FindSaved(DmxLamp l, AimFile file)
    {
        if (file == null) return null;
        // Tries the current key first, then the full transform path, so saves keyed by path still
        // load after fixture ids are set.
        var key = KeyOf(l);
        foreach (var e in file.lamps) if (e.path == key) return e;

        var oldKey = PathOf(l.transform);
        foreach (var e in file.lamps) if (e.path == oldKey) return e;
        return null;
    }

    bool ApplySaved(DmxLamp l, AimFile file = null, bool undoable = false)
    {
        // Uses the given file, else _saved; returns whether an entry was found.
        var e = FindSaved(l, file ?? _saved);
        if (e == null) return false;

        // Rotation is always applied, position only when the entry has one.
        if (e.hasPosition) l.transform.position = e.position;
        l.transform.localRotation = e.rotation;

        return true;
    }

    void DeleteSave()
    {
        // Forgets the loaded save and deletes the file; IO errors are ignored.
        _saved = null;
        try { if (File.Exists(SavePath)) File.Delete(SavePath); } catch (System.IO.IOException) { }
    }

    // ---- UI ----------------------------------------------------------------

    void OnGUI()
    {
        // Nothing is drawn or handled while inactive.
        if (!Active) return;
        // A higher depth draws behind OnGUI scripts with lower depth.
        GUI.depth = 10;
        SimUI.Begin();

        // The camera is read again on every GUI call, and the helpers use this cached value.
        _cam = Camera.main;
        var ev = Event.current;

        // click a lamp number to select it; the selected one gets a highlight
        for (int i = 0; i < _lamps.Length; i++)
        {
            if (_lamps[i] == null || _cam == null) continue;
            // Buttons sit 30 GUI units above the beam origin's screen position.
            var s = _cam.WorldToScreenPoint(BeamOf(_lamps[i]).position);
            if (s.z <= 0f) continue;
            float sc = SimUI.Scale;
            var r = new Rect(s.x / sc - 14f, (Screen.height - s.y) / sc - 30f, 28f, 22f);
            // Clicking the selected lamp's button again deselects it.
            if (GUI.Button(r, Label(i), _lamps[i] == _selected ? SimUI.AccentButton : GUI.skin.button))
                Select(_lamps[i] == _selected ? null : _lamps[i]);
        }

        // The panel is drawn before input handling, so _panelRect is current when clicks are
        // tested.
        DrawPointMarkers();
        DrawPanel();

        // Arrow-key aiming is only for lamps that are not moving heads.
        bool canAim = _selected != null && !IsMovingHead(_selected);  // effect lasers included

        // Keys are handled only when no GUI control has keyboard focus.
        if (ev.type == EventType.KeyDown && ev.keyCode != KeyCode.None && GUIUtility.keyboardControl == 0)
        {
            // Step in degrees: Shift gives 5, Alt gives 0.2, otherwise 1.
            float step = ev.shift ? 5f : (ev.alt ? 0.2f : 1f);
            if (ev.keyCode == KeyCode.Z && (ev.control || ev.command)) { Undo(); ev.Use(); }
            else if (ev.keyCode == KeyCode.Escape) { if (_placing >= 0) _placing = -1; else Select(null); ev.Use(); }
            else if (ev.keyCode == KeyCode.M) { _moveMode = !_moveMode; ev.Use(); }
            else if (canAim)
            {
                float dPan  = ev.keyCode == KeyCode.LeftArrow ? -step : (ev.keyCode == KeyCode.RightArrow ? step : 0f);
                float dTilt = ev.keyCode == KeyCode.UpArrow   ?  step : (ev.keyCode == KeyCode.DownArrow  ? -step : 0f);
                if (dPan != 0f || dTilt != 0f)
                {
                    if (!_keyHeld) PushUndo(_selected);
                    _keyHeld = true;
                    // When the beam points back toward the camera, flip the pan so the
                    // arrow keys still match left and right on screen.
                    if (_cam != null && Vector3.Dot(BeamOf(_selected).forward, _cam.transform.forward) < 0f) dPan = -dPan;
                    PanTilt(_selected, dPan, dTilt);
                    ev.Use();
                }
            }
        }
        if (ev.type == EventType.KeyUp) _keyHeld = false;

        // Moving heads always count as Move mode.
        bool moveMode = _moveMode || IsMovingHead(_selected);   // moving heads only have move mode
        // Left button only, and only outside this panel, the rig editor panel and the piano panel.
        if (_selected != null && ev.button == 0 && !_panelRect.Contains(ev.mousePosition)
            && !RigEditor.PanelRect.Contains(ev.mousePosition) && !Piano.PanelRect.Contains(ev.mousePosition))
        {
            // While a note is being placed on a moving head, press and drag set that point instead
            // of moving the head.
            bool placing = _placing >= 0 && IsMovingHead(_selected);
            if (placing && (ev.type == EventType.MouseDown
                || ev.type == EventType.MouseDrag && _dragging))
            {
                PlacePoint(ev.mousePosition, ev.type == EventType.MouseDown);
                _dragging = true;
                ev.Use();
            }
            else if (placing && ev.rawType == EventType.MouseUp && _dragging)
            {
                _dragging = false;
                ev.Use();
            }
            else if (ev.type == EventType.MouseDown)
            {
                // One undo entry per press covers the whole drag.
                PushUndo(_selected);
                _dragging = true;
                if (moveMode) MoveToScreenPoint(_selected, ev.mousePosition);
                else AimAtScreenPoint(_selected, ev.mousePosition);
                ev.Use();
            }
            else if (ev.type == EventType.MouseDrag && _dragging)
            {
                if (moveMode) MoveToScreenPoint(_selected, ev.mousePosition);
                else AimAtScreenPoint(_selected, ev.mousePosition);
                ev.Use();
            }
            else if (ev.rawType == EventType.MouseUp && _dragging)
            {
                _dragging = false;
                // Solves the head's points again so they still hit the same room spots from its
                // new place.
                if (moveMode && IsMovingHead(_selected)) ResolvePoints(_selected);
                ev.Use();
            }
        }
    }

    void DrawPanel()
    {
        // Panel height is 244 with a selection and 152 without, plus 152 for the notes block. A
        // selected moving head with the editor present gives 396.
        float w = 210f, x = SimUI.Width - w - 16f, y = SimUI.HasToolbar ? 56f : 70f;
        bool editingPoints = IsMovingHead(_selected) && RigEditor.Instance != null;
        _panelRect = new Rect(x - 8f, y - 6f, w + 16f,
            (_selected != null ? 244f : PointsPanelHeight) + (editingPoints ? PointsPanelHeight : 0f));
        SimUI.Panel(_panelRect);

        // The Move button shows as on for moving heads even when _moveMode is false.
        bool pinned = IsMovingHead(_selected);   // moving heads are move-only; the lock shows it's not a choice
        if (GUI.Button(new Rect(x, y, w / 2 - 2f, 24f), "Aim", !_moveMode && !pinned ? SimUI.AccentButton : GUI.skin.button)) _moveMode = false;
        if (GUI.Button(new Rect(x + w / 2 + 2f, y, w / 2 - 2f, 24f), "Move  (M)", (_moveMode || pinned) ? SimUI.AccentButton : GUI.skin.button)) _moveMode = true;
        y += 30f;

        if (_selected == null)
        {
            GUI.Label(new Rect(x, y, w, 60f), "Click a number next to a light\nto select it.");
            y += 44f;
        }
        else
        {
            GUI.Label(new Rect(x, y, w, 20f), $"Light {(_selected.shortLabel.Length > 0 ? _selected.shortLabel : _selected.name)}   (address {_selected.startAddress})", SimUI.Title);
            y += 22f;
            string help;
            if (pinned)
                help = "Moving head: click/drag on ceiling,\nfloor or wall to move it. Aimed from\nPulsyn's head pad or position notes.";
            else if (_moveMode)
                help = "Click/drag in the room: move here\n(aim is kept)";
            else
            {
                // Shows the current pan and tilt, worked out as in PanTilt.
                var fwd = BeamOf(_selected).forward;
                float yaw   = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                float pitch = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
                help = $"Pan {yaw:0.0}°   Tilt {pitch:0.0}°\nClick/drag in the room: point there\nArrow keys: fine-tune";
            }
            GUI.Label(new Rect(x, y, w, 58f), help, SimUI.Small);
            y += 56f;

            if (GUI.Button(new Rect(x, y, w / 2 - 2f, 22f), "Undo (Ctrl+Z)")) Undo();
            if (GUI.Button(new Rect(x + w / 2 + 2f, y, w / 2 - 2f, 22f), "Reset")) ResetToScene(_selected);
            y += 28f;

            // The notes block shows only for a moving head while RigEditor exists.
            if (editingPoints) y = DrawPointsPanel(x, y, w);
        }

        lightSelected = GUI.Toggle(new Rect(x, y, w, 20f), lightSelected, " Selected light shines white");
        lightAll      = GUI.Toggle(new Rect(x, y + 20f, w, 20f), lightAll, " All lights shine white");
        y += 44f;

        // Shown only with nothing selected; each lamp's reset gets its own undo entry.
        if (_selected == null && GUI.Button(new Rect(x, y - 2f, w, 22f), "All back to scene"))
            foreach (var l in _lamps) ResetToScene(l);
    }

    // Position-note points for the selected moving head. Returns the next y.
    float DrawPointsPanel(float x, float y, float w)
    {
        var ed = RigEditor.Instance;
        float top = y;
        // y always advances by PointsPanelHeight, so the toggles below stay in place even when the
        // fixture has no points.
        if (!ed.TryGetPoints(_selected.fixtureId, out int octave, out var points)) return top + PointsPanelHeight;

        GUI.Label(new Rect(x, y, w, 20f), "Position notes", SimUI.Title);
        y += 22f;

        // octave row
        if (GUI.Button(new Rect(x, y, 22f, 20f), "-", SimUI.TinyButton) && octave >= 0)
        {
            // Minus from octave 0 gives -1, which turns the notes off.
            octave--;
            ed.SetPoints(_selected.fixtureId, octave, points);
        }
        GUI.Label(new Rect(x + 28f, y + 1f, w - 56f, 20f), octave >= 0 ? $"{NoteName(octave, 0)} – {NoteName(octave, 11)}" : "Off  (+ picks an octave)");
        if (GUI.Button(new Rect(x + w - 22f, y, 22f, 20f), "+", SimUI.TinyButton) && octave < 7)
        {
            // Plus from off takes a free octave, or 0 if none is free; plus stops at octave 7.
            octave = octave < 0 ? Mathf.Max(0, ed.FreePointOctave(_selected.fixtureId)) : octave + 1;
            ed.SetPoints(_selected.fixtureId, octave, points);
        }
        y += 24f;

        // twelve notes in two rows
        float colW = (w - 15f) / 6f;
        var old = GUI.color;
        for (int n = 0; n < 12; n++)
        {
            var r = new Rect(x + (n % 6) * (colW + 3f), y + (n / 6) * 23f, colW, 20f);
            // Empty slots are drawn at 45% alpha unless they are being placed.
            GUI.color = points[n] != null || n == _placing ? old : new Color(old.r, old.g, old.b, 0.45f);
            if (GUI.Button(r, NoteNames[n], n == _placing ? SimUI.AccentButton : SimUI.TinyButton))
                PickPoint(n, octave, points);
        }
        GUI.color = old;
        y += 48f;

        string msg = _pointMsg ?? (_placing < 0 ? "Pick a note, then click in the room." :
            $"Click in the room where {(octave >= 0 ? NoteName(octave, _placing) : NoteNames[_placing])} should point.");
        GUI.Label(new Rect(x, y, w, 20f), msg, SimUI.Small);
        y += 22f;

        // Clears only the slot being placed, and only if it has a point.
        if (GUI.Button(new Rect(x, y, w / 2 - 2f, 22f), "Clear point") && _placing >= 0 && points[_placing] != null)
        {
            points[_placing] = null;
            ed.SetPoints(_selected.fixtureId, octave, points);
        }
        if (GUI.Button(new Rect(x + w / 2 + 2f, y, w / 2 - 2f, 22f), "Copy from…", _copyList ? SimUI.AccentButton : GUI.skin.button))
            _copyList = !_copyList;

        if (_copyList)
        {
            // Lists the other heads with points, drawn to the left of the side panel.
            var others = ed.FixturesWithPoints(_selected.fixtureId);
            float listW = 180f;
            float listH = Mathf.Max(1, others.Count) * 24f + 30f;
            var lr = new Rect(x - listW - 24f, y - 4f, listW + 8f, listH);
            SimUI.Panel(lr);
            GUI.Label(new Rect(lr.x + 6f, lr.y + 4f, listW, 20f), "Copy the points of", SimUI.Small);
            if (others.Count == 0) GUI.Label(new Rect(lr.x + 6f, lr.y + 26f, listW, 20f), "No other head has points yet.", SimUI.Small);
            for (int i = 0; i < others.Count; i++)
                if (GUI.Button(new Rect(lr.x + 4f, lr.y + 26f + i * 24f, listW, 22f), others[i].label))
                { CopyPoints(others[i].id); _copyList = false; }
            // Uses up clicks inside the list so OnGUI doesn't treat them as a click in the room.
            if (Event.current.type == EventType.MouseDown && lr.Contains(Event.current.mousePosition)) Event.current.Use();
        }

        return top + PointsPanelHeight;
    }
}
