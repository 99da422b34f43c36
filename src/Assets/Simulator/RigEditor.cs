/*
 * Keeps an editable copy of the received DMX rig's lamp list, draws it as an IMGUI panel, and
 * sends every edit to the plugin as one UDP packet. Update reloads the rows from the receiver's
 * rig when its revision changes and no send is pending. GUI edits call Changed, which schedules
 * Send after a short delay so that quick edits go out as one packet. Send writes every lamp, plus
 * lamp types held in the bank dictionary, as hand-built JSON and records the revision the edit was
 * based on. Update then waits up to three seconds for a newer revision before showing the
 * project's copy again. The type picker, the type editor and the aim-point methods used by the
 * aimer all write into the same row list.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// In-game editor for the DMX rig.
///
/// The rig normally lives in the DAW project (Pulsyn → add lamp). This panel
/// lets the same edits be made from the simulator window. Every edit sends the
/// whole lamp list to the plugin over UDP. The plugin applies it and sends the
/// rig back with a new revision. Lamp types taken from the fixture bank, or
/// edited here, are sent along with the lamps that use them.
///
/// The panel shows the project's copy while it has no edit of its own
/// waiting. An edit that brings no newer revision back is reported as not
/// accepted, and the project's copy is shown again.
/// </summary>
public class RigEditor : MonoBehaviour
{
    /// <summary>
    /// Looked up in the scene at Start when unset. Without a toolbar, the panel shows while the
    /// lights are on, or at all times when there is none.
    /// </summary>
    public HouseLights houseLights;
    /// <summary>
    /// Used to select a lamp when its # button is pressed and after a lamp is added; when null,
    /// selection is skipped.
    /// </summary>
    public LampAimer aimer;

    /// <summary>
    /// Only the port is set here. The address comes from the receiver's PluginAddress, so nothing
    /// is sent until that is known.
    /// </summary>
    [Tooltip("Port the Pulsyn plugin listens on for rig edits")]
    public int pluginEditPort = 5058;

    /// <summary>
    /// Gives the rig and the plugin's address. Update fetches it again while it is null, in case
    /// the instance did not exist yet at Start.
    /// </summary>
    DmxUdpReceiver _receiver;
    /// <summary>
    /// Created on the first send, reused after that, and closed in OnDestroy.
    /// </summary>
    UdpClient _udp;

    /// <summary>
    /// One editable row. Octaves are stored as octave numbers and become MIDI notes 24 + 12 ×
    /// octave when sent.
    /// </summary>
    class EditFixture
    {
        public string id, typeId, label;
        public int dmxStart;
        public int octave = -1;   // -1 = don't follow the notes
        public int group = 1;     // which track's Pulsyn drives it
        public bool enabled = true;
        public int pointOctave = -1;      // -1 = no aim points
        /// <summary>
        /// One slot per aim point; a null slot is an unset point and is left out of the JSON.
        /// </summary>
        public DmxRigData.AimPoint[] points = new DmxRigData.AimPoint[DmxRigData.AimPoints];
    }

    /// <summary>
    /// Height of a row both in the lamp list and in the type picker.
    /// </summary>
    const float RowH = 24f;

    /// <summary>
    /// The rows shown and sent. Update rebuilds them from the rig only while no send is scheduled,
    /// so a pending edit is not overwritten.
    /// </summary>
    readonly List<EditFixture> _edit = new List<EditFixture>();
    /// <summary>
    /// The revision the rows were loaded from; setting it to -1 forces a reload on the next Update.
    /// </summary>
    int _shownRevision = -1;
    /// <summary>
    /// Unscaled time at which the scheduled Send fires, or -1 when none is scheduled.
    /// </summary>
    float _sendAt = -1f;
    /// <summary>
    /// Starts far in the past so that the three-second checks in Update pass from the first frame.
    /// </summary>
    float _lastSendTime = -100f;
    bool _open = true;

    // Sending is asynchronous: the plugin applies an edit and bumps the
    // project's revision. _waitForRevision is the revision the edit was based
    // on; the rows stay as edited until a newer one arrives or the wait runs out.
    int _waitForRevision = -1;
    // The last edit brought no newer revision back.
    bool _noReply;
    Vector2 _scroll;

    // The area the panel covers on screen; empty while it is hidden.
    public static Rect PanelRect { get; private set; }

    // Behind the Rig tab of the window's own toolbar when there is one;
    // otherwise as the original panel of the stand-alone build.
    public static RigEditor Instance { get; private set; }
    /// <summary>
    /// With a toolbar, the panel shows only on the Rig tab and only outside show mode.
    /// </summary>
    bool Visible => SimUI.HasToolbar
        ? SimUI.ActiveTab == SimUI.Tab.Rig && !SimUI.ShowMode
        : houseLights == null || houseLights.IsOn;

    void Awake()
    {
        // Set in Awake so that other components can reach the editor from their own Start.
        Instance = this;
    }

    void Start()
    {
        if (houseLights == null) houseLights = FindAnyObjectByType<HouseLights>();
        if (aimer == null) aimer = FindAnyObjectByType<LampAimer>();
        _receiver = DmxUdpReceiver.Instance;
        // Starts loading the fixture bank; the picker reports loading until FixtureBank.Ready is
        // true.
        FixtureBank.Load();
    }

    void OnDestroy()
    {
        // Null-conditional because the socket exists only after a first send.
        _udp?.Close();
    }

    /// <summary>
    /// Null until the receiver has a rig, and null while there is no receiver.
    /// </summary>
    DmxRigData Rig => _receiver != null ? _receiver.Rig : null;

    void Update()
    {
        if (_receiver == null) _receiver = DmxUdpReceiver.Instance;
        var rig = Rig;
        // an edit that brought no newer revision back was not taken; the
        // project's copy is shown again
        if (rig != null && _waitForRevision >= 0 && _sendAt < 0f && Time.unscaledTime - _lastSendTime > 3f && rig.revision <= _waitForRevision)
        {
            // Example: an edit is sent at revision 7 at t=10. If the rig is still at 7 after t=13,
            // the flag is set and _shownRevision becomes -1, so the block below reloads the
            // project's copy in this same frame.
            _noReply = true;
            _shownRevision = -1;
        }
        // Rows reload only when the revision differs from the shown one and no send is scheduled.
        if (rig != null && rig.revision != _shownRevision && _sendAt < 0f)
        {
            // A newer revision is taken at once. An equal or older one, the copy before the edit,
            // is only taken after three seconds, so the rows do not jump back while the reply is
            // still on its way.
            if (rig.revision > _waitForRevision || Time.unscaledTime - _lastSendTime > 3f)
            {
                // The edit was taken. The edited types are now in the project, so they stop being
                // sent. The >= 0 check keeps a plain reload from clearing the no-reply flag.
                if (rig.revision > _waitForRevision && _waitForRevision >= 0)
                {
                    _noReply = false;
                    _editedTypes.Clear();
                }
                _shownRevision = rig.revision;
                _waitForRevision = -1;
                _edit.Clear();
                // The octave is read back from noteMin: 60 gives (60−24)/12 = 3. A noteMin such as
                // 30, which is not on an octave boundary, gives -1, and later sends write noteMin
                // -1 for that lamp.
                foreach (var fx in rig.fixtures)
                {
                    _edit.Add(new EditFixture
                    {
                        id = fx.id,
                        typeId = fx.typeId,
                        label = fx.label,
                        dmxStart = fx.dmxStart,
                        octave = fx.noteMin >= 24 && (fx.noteMin - 24) % 12 == 0 ? (fx.noteMin - 24) / 12 : -1,
                        enabled = fx.enabled,
                        group = fx.group,
                        pointOctave = fx.pointNoteMin >= 24 && (fx.pointNoteMin - 24) % 12 == 0 ? (fx.pointNoteMin - 24) / 12 : -1,
                        points = Array.ConvertAll(fx.points, p => p?.Clone())
                    });
                }
            }
        }
        // Fires the scheduled send once its time has passed.
        if (_sendAt >= 0f && Time.unscaledTime >= _sendAt) Send();
    }

    /// <summary>
    /// Each call moves the send time forward. Typing at a 0.8 s delay sends one packet after the
    /// pause, and a delay of 0 sends on the next Update.
    /// </summary>
    void Changed(float delay = 0.4f)
    {
        _sendAt = Time.unscaledTime + delay;
    }

    void Send()
    {
        // Cleared first so that a send that returns early is not tried again every frame.
        _sendAt = -1f;
        var rig = Rig;
        if (rig == null || _receiver.PluginAddress == null) return;

        // The packet is a header line followed by a single JSON object.
        var sb = new StringBuilder("LIGHEDIT1\n{\"fixtures\":[");
        for (int i = 0; i < _edit.Count; i++)
        {
            var f = _edit[i];
            // Octave 3 gives notes 60..71. Octave 8, the highest the + button allows, gives 120
            // and a capped top of 127 instead of 131.
            int noteMin = f.octave >= 0 ? 24 + f.octave * 12 : -1;
            int noteMax = f.octave >= 0 ? Mathf.Min(127, noteMin + 11) : -1;
            if (i > 0) sb.Append(',');
            // Strings go through Quote and numbers are appended as integers.
            sb.Append("{\"id\":").Append(Quote(f.id))
              .Append(",\"typeId\":").Append(Quote(f.typeId))
              .Append(",\"label\":").Append(Quote(f.label))
              .Append(",\"dmxStart\":").Append(f.dmxStart.ToString(CultureInfo.InvariantCulture))
              .Append(",\"noteMin\":").Append(noteMin)
              .Append(",\"noteMax\":").Append(noteMax)
              .Append(",\"group\":").Append(f.group)
              .Append(",\"pointNoteMin\":").Append(f.pointOctave >= 0 ? 24 + f.pointOctave * 12 : -1)
              .Append(",\"points\":").Append(PointsJson(f.points))
              .Append(",\"enabled\":").Append(f.enabled ? "true" : "false")
              .Append('}');
        }
        // Closes the fixtures array; the object stays open for the optional types array.
        sb.Append(']');

        // types the project does not have yet, or that were edited here, go
        // along with the lamps that use them
        var sentTypes = new HashSet<string>();
        bool first = true;
        foreach (var f in _edit)
        {
            // Only types held in _bankTypes can go along, because their bankJson is appended as it
            // is.
            if (!_bankTypes.TryGetValue(f.typeId, out var t)) continue;
            // Types the project already has are skipped unless they were edited here.
            if (rig.types.ContainsKey(f.typeId) && !_editedTypes.Contains(f.typeId)) continue;
            // A type used by several lamps is written once.
            if (!sentTypes.Add(f.typeId)) continue;
            // The first type opens the array and each later one adds a comma.
            sb.Append(first ? ",\"fixtureTypes\":[" : ",").Append(t.bankJson);
            first = false;
        }
        // The array is closed only if it was opened, then the object is closed.
        if (!first) sb.Append(']');
        sb.Append('}');

        try
        {
            if (_udp == null)
            {
                _udp = new UdpClient();
                // The whole rig goes in a single datagram, so the buffer is raised to 64 KiB.
                _udp.Client.SendBufferSize = 65536;
            }
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            _udp.Send(data, data.Length, new IPEndPoint(_receiver.PluginAddress, pluginEditPort));
            // Set only after a successful send: Update compares incoming revisions against this
            // base revision.
            _waitForRevision = rig.revision;
            _lastSendTime = Time.unscaledTime;
        }
        catch (Exception e)
        {
            Debug.LogWarning("RigEditor: could not send to the plugin: " + e.Message);
            // A failed send is treated like an unanswered edit: the message is flagged and the
            // project's copy is reloaded on the next Update.
            _noReply = true;
            _shownRevision = -1;
        }
    }

    /// <summary>
    /// "n" is the slot index, kept when earlier slots are null: with only slot 2 set the result is
    /// [{"n":2,...}]. Numbers keep up to five decimals in invariant format, so 0.5 gives "0.5" and
    /// 1 gives "1".
    /// </summary>
    static string PointsJson(DmxRigData.AimPoint[] points)
    {
        string N(float v) => v.ToString("0.#####", CultureInfo.InvariantCulture);

        var sb = new StringBuilder("[");
        for (int n = 0; n < points.Length; n++)
        {
            var p = points[n];
            if (p == null) continue;
            // A comma is written only once something follows the opening bracket.
            if (sb.Length > 1) sb.Append(',');
            sb.Append("{\"n\":").Append(n)
              .Append(",\"pan\":").Append(N(p.pan))
              .Append(",\"tilt\":").Append(N(p.tilt))
              .Append(",\"at\":{\"x\":").Append(N(p.at.x))
              .Append(",\"y\":").Append(N(p.at.y))
              .Append(",\"z\":").Append(N(p.at.z))
              .Append("}}");
        }
        return sb.Append(']').ToString();
    }

    /// <summary>
    /// Reads from the rows, not from the received rig, so the caller sees unsent edits. An unknown
    /// id gives false, octave -1 and null points.
    /// </summary>
    public bool TryGetPoints(string fixtureId, out int octave, out DmxRigData.AimPoint[] points)
    {
        var f = _edit.Find(x => x.id == fixtureId);
        octave = f != null ? f.pointOctave : -1;
        points = f != null ? Array.ConvertAll(f.points, p => p?.Clone()) : null;
        return f != null;
    }

    /// <summary>
    /// Unknown ids are ignored. The points are stored through Clone and sent after a short 0.15 s
    /// delay.
    /// </summary>
    public void SetPoints(string fixtureId, int octave, DmxRigData.AimPoint[] points)
    {
        var f = _edit.Find(x => x.id == fixtureId);
        if (f == null) return;
        f.pointOctave = octave;
        f.points = Array.ConvertAll(points, p => p?.Clone());
        Changed(0.15f);
    }

    // The octave for a lamp's aim points: the one above its colours if that is
    // free in its group, otherwise the first free one.
    public int FreePointOctave(string fixtureId)
    {
        var f = _edit.Find(x => x.id == fixtureId);
        if (f == null) return -1;

        // An octave is taken in the group if any lamp's colours use it, or another lamp's points
        // use it. The lamp's own point octave does not count, so the lamp can keep it.
        bool Used(int o) => _edit.Exists(x => x.group == f.group && (x.octave == o || x != f && x.pointOctave == o));

        // Example: colours at octave 2 with octave 3 free give 3. The < 7 bound keeps the result
        // within 0..7.
        if (f.octave >= 0 && f.octave < 7 && !Used(f.octave + 1)) return f.octave + 1;
        for (int o = 0; o <= 7; o++)
            if (!Used(o)) return o;
        // All eight octaves of the group are taken.
        return -1;
    }

    /// <summary>
    /// Lamps other than exceptId that have at least one aim point set, in row order.
    /// </summary>
    public List<(string label, string id)> FixturesWithPoints(string exceptId)
    {
        var list = new List<(string label, string id)>();
        foreach (var f in _edit)
        {
            if (f.id == exceptId) continue;
            if (Array.Exists(f.points, p => p != null)) list.Add((f.label, f.id));
        }
        return list;
    }

    static string Quote(string s)
    {
        var sb = new StringBuilder("\"");
        string text = s ?? "";
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
            else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
            else sb.Append(ch);
        }
        return sb.Append('"').ToString();
    }

    // A type edited here wins over the project's; otherwise the project's,
    // then one taken from the fixture bank.
    DmxRigData.FixtureType TypeOf(string typeId)
    {
        // The order is: the type edited here, then the project's, then one from the bank; null
        // when none has the id.
        if (_editedTypes.Contains(typeId ?? "") && _bankTypes.TryGetValue(typeId, out var edited)) return edited;
        if (Rig != null && Rig.types.TryGetValue(typeId, out var own)) return own;
        return _bankTypes.TryGetValue(typeId ?? "", out var bank) ? bank : null;
    }

    /// <summary>
    /// At least one channel; a lamp whose type is unknown counts as one channel.
    /// </summary>
    int Channels(EditFixture f) => Mathf.Max(1, TypeOf(f.typeId)?.channels.Count ?? 1);

    /// <summary>
    /// Finds the first start at which count channels fit inside 1..512 without overlapping any row.
    /// Example: a lamp at 1 with 8 channels and count 4 gives starts 1..8 taken, so 9 is returned.
    /// Returns 1 when nothing fits.
    /// </summary>
    int NextFreeDmx(int count)
    {
        for (int start = 1; start + count - 1 <= 512; start++)
        {
            bool free = true;
            foreach (var f in _edit)
            {
                if (start <= f.dmxStart + Channels(f) - 1 && f.dmxStart <= start + count - 1)
                {
                    free = false;
                    break;
                }
            }
            if (free) return start;
        }
        return 1;
    }

    (int group, int octave) NextFreeSlot()
    {
        // Searches groups 1..16, then octaves 0..7 within each, for a slot no lamp uses for
        // colours or points. Falls back to group 1, octave 0.
        for (int g = 1; g <= 16; g++)
            for (int o = 0; o <= 7; o++)
                if (!_edit.Exists(f => f.group == g && (f.octave == o || f.pointOctave == o)))
                    return (g, o);
        return (1, 0);
    }

    string NewId()
    {
        string id;
        // Six hex characters of a new GUID, drawn again until no row has that id.
        do id = "sim_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        while (_edit.Exists(f => f.id == id));
        return id;
    }

    /// <summary>
    /// Checks each pair once and returns the first problem found, with lamps numbered as on screen;
    /// returns null when there is none.
    /// </summary>
    string Overlaps()
    {
        for (int i = 0; i < _edit.Count; i++)
        {
            for (int j = 0; j < i; j++)
            {
                var a = _edit[i];
                var b = _edit[j];
                // Inclusive channel ranges: a lamp at 1 with 8 channels and one at 5 overlap on
                // 5..8.
                if (a.dmxStart <= b.dmxStart + Channels(b) - 1 && b.dmxStart <= a.dmxStart + Channels(a) - 1)
                    return $"Lights {j + 1} and {i + 1} use the same DMX channels";
                // Compares one lamp's colour octave with the other's point octave, in both
                // directions, within the same group.
                if (a.group == b.group && (a.octave >= 0 && a.octave == b.pointOctave || b.octave >= 0 && b.octave == a.pointOctave))
                    return $"Lights {j + 1} and {i + 1}: octave {(a.octave >= 0 && a.octave == b.pointOctave ? a.octave : b.octave)} is both colours and positions";
            }
        }
        return null;
    }

    /// <summary>
    /// While set, the type picker replaces the lamp list.
    /// </summary>
    bool _picking;
    /// <summary>
    /// Row whose type the picker replaces, or -1 when the picker adds a new lamp.
    /// </summary>
    int _pickFor = -1;
    string _search = "";
    /// <summary>
    /// One-shot flag that gives the search field focus the first frame the picker is drawn.
    /// </summary>
    bool _focusSearch;
    Vector2 _pickScroll;
    /// <summary>
    /// Id of the row whose remove button waits for a second click. It is keyed by id rather than by
    /// index.
    /// </summary>
    string _confirmDelete;
    // Lamp types taken from the fixture bank or built in the type editor.
    readonly Dictionary<string, DmxRigData.FixtureType> _bankTypes = new Dictionary<string, DmxRigData.FixtureType>();
    // Types changed here that the project already has; sent along until the
    // plugin has taken them.
    readonly HashSet<string> _editedTypes = new HashSet<string>();
    /// <summary>
    /// While it is active, it takes over the panel. A saved type comes back through its Saved
    /// property.
    /// </summary>
    readonly FixtureTypeEditor _typeEditor = new FixtureTypeEditor();

    // ---- drawing ----------------------------------------------------------

    void OnGUI()
    {
        if (!Visible)
        {
            PanelRect = Rect.zero;
            return;
        }
        GUI.depth = 5;
        SimUI.Begin();

        const float left = 16f;
        float top = SimUI.HasToolbar ? 56f : 36f;
        // Height left for the panel below its top and above a 70-pixel margin and the bottom
        // inset.
        float screenH = SimUI.Height - top - 70f - SimUI.BottomInset;

        // the lamps are listed in a box that scrolls, so the panel keeps room
        // for the buttons under it
        var rigNow = Rig;
        // Ten rows give 244 pixels, capped by the room left after 110 pixels for the controls
        // below. The cap never goes under 60.
        float boxH = Mathf.Min(_edit.Count * RowH + 4f, Mathf.Max(60f, screenH - 110f));
        // The height depends on the mode: collapsed, waiting for a rig, type editor, picker, or
        // lamp list.
        float panelH = !_open ? 28f : rigNow == null ? 84f : _typeEditor.Active ? Mathf.Max(340f, screenH - 40f) : _picking ? Mathf.Max(boxH, 150f) + 112f : boxH + 112f;
        var rect = new Rect(left - 4f, top - 4f, 568f, panelH + 8f);
        PanelRect = rect;
        SimUI.Panel(rect);

        GUI.Label(new Rect(left, top + 1f, 300f, 22f), $"Rig  ·  {_edit.Count} lights", SimUI.Title);
        if (GUI.Button(new Rect(left + 560f - 26f, top, 26f, 22f), _open ? "–" : "+", SimUI.TinyButton))
            _open = !_open;
        // Collapsed, only the title bar and the toggle are drawn.
        if (!_open) return;
        top += 28f;

        // With no rig there is nothing to edit, so only the hint is shown.
        if (rigNow == null)
        {
            GUI.Label(new Rect(left, top, 560f, 50f),
                "Waiting for the Pulsyn plugin. Open Pulsyn in your DAW and\n" +
                "tick Output → Simulator with this computer's IP.");
            return;
        }

        if (_typeEditor.Active)
        {
            _typeEditor.Draw(new Rect(left, top, 560f, panelH - 32f));
            // A saved type is stored as a bank type and marked as edited, so Send includes it even
            // when the project has that id. Pick then applies it to the chosen row or to a new
            // lamp.
            if (_typeEditor.Saved != null)
            {
                var t = _typeEditor.Saved;
                _bankTypes[t.typeId] = t;
                _editedTypes.Add(t.typeId);
                Pick(t);
            }
            return;
        }

        if (_picking)
        {
            DrawTypePicker(new Rect(left, top, 560f, Mathf.Max(boxH + 70f, 220f)));
            return;
        }

        GUI.Label(new Rect(left + 4f, top, 30f, 18f), "#", SimUI.Small);
        GUI.Label(new Rect(left + 30f, top, 120f, 18f), "NAME", SimUI.Small);
        GUI.Label(new Rect(left + 156f, top, 140f, 18f), "TYPE", SimUI.Small);
        GUI.Label(new Rect(left + 302f, top, 70f, 18f), "DMX", SimUI.Small);
        GUI.Label(new Rect(left + 384f, top, 60f, 18f), "GROUP", SimUI.Small);
        GUI.Label(new Rect(left + 446f, top, 60f, 18f), "OCTAVE", SimUI.Small);
        top += 20f;

        // The content height is the number of rows times RowH, so the box scrolls once the rows
        // pass boxH.
        _scroll = GUI.BeginScrollView(new Rect(left, top, 560f, boxH), _scroll, new Rect(0, 0, 540f, _edit.Count * RowH));
        for (int i = 0; i < _edit.Count; i++)
            DrawRow(i, i * RowH);
        GUI.EndScrollView();
        top += boxH + 6f;

        if (GUI.Button(new Rect(left, top, 160f, 24f), "+ Add light"))
            OpenPicker(-1);
        // The status shows an overlap first, then an unanswered edit, then the sending or saved
        // state. Only an overlap is tinted red.
        string issue = Overlaps();
        GUI.color = issue != null ? SimUI.Bad : Color.white;
        if (issue == null && _noReply) issue = "Pulsyn did not accept the change (newer version needed?)";
        // Shows "Sending" while a send is scheduled or a reply is awaited.
        string status = issue ?? (_sendAt >= 0f || _waitForRevision >= 0 ? "Sending to Pulsyn…" : "Saved in the DAW project");
        GUI.Label(new Rect(left + 170f, top + 4f, 390f, 20f), status, issue != null ? GUI.skin.label : SimUI.Small);
        GUI.color = Color.white;
        top += 30f;
        GUI.Label(new Rect(left, top, 560f, 20f), "# = select and move.  Group = which track's Pulsyn drives the light.  ✕✕ = remove.", SimUI.Small);
    }

    /// <summary>
    /// Each control writes straight into the row and schedules a send. Text fields wait longer (0.8
    /// s) than buttons (0.4 s).
    /// </summary>
    void DrawRow(int i, float y)
    {
        var f = _edit[i];

        if (GUI.Button(new Rect(0f, y, 26f, 20f), (i + 1).ToString()) && aimer != null)
            aimer.SelectFixture(f.id, true);

        // Names are limited to 40 characters.
        string nm = GUI.TextField(new Rect(30f, y, 120f, 20f), f.label ?? "", 40);
        if (nm != f.label) { f.label = nm; Changed(0.8f); }

        var t = TypeOf(f.typeId);
        if (GUI.Button(new Rect(156f, y, 140f, 20f), t != null ? t.label : f.typeId))
            OpenPicker(i);

        if (GUI.Button(new Rect(302f, y, 18f, 20f), "-", SimUI.TinyButton) && f.dmxStart > 1) { f.dmxStart--; Changed(0.4f); }
        // The field holds up to three digits. Only a parsed value in 1..512 that differs from the
        // current one is taken, so empty or partial input leaves the address as it is.
        if (int.TryParse(GUI.TextField(new Rect(321f, y, 36f, 20f), f.dmxStart.ToString(), 3), out int d) && d != f.dmxStart && d >= 1 && d <= 512)
        {
            f.dmxStart = d;
            Changed(0.8f);
        }
        if (GUI.Button(new Rect(358f, y, 18f, 20f), "+", SimUI.TinyButton) && f.dmxStart < 512) { f.dmxStart++; Changed(0.4f); }

        if (GUI.Button(new Rect(384f, y, 18f, 20f), "-", SimUI.TinyButton) && f.group > 1) { f.group--; Changed(0.4f); }
        GUI.Label(new Rect(404f, y + 1f, 18f, 20f), f.group.ToString());
        if (GUI.Button(new Rect(420f, y, 18f, 20f), "+", SimUI.TinyButton) && f.group < 16) { f.group++; Changed(0.4f); }

        // Stepping down from octave 0 gives -1, shown as "–": the lamp no longer follows the
        // notes.
        if (GUI.Button(new Rect(446f, y, 18f, 20f), "-", SimUI.TinyButton) && f.octave >= 0) { f.octave--; Changed(0.4f); }
        GUI.Label(new Rect(466f, y + 1f, 18f, 20f), OctaveText(f.octave));
        if (GUI.Button(new Rect(482f, y, 18f, 20f), "+", SimUI.TinyButton) && f.octave < 8) { f.octave++; Changed(0.4f); }

        // removing takes a second click on the same row
        bool confirming = _confirmDelete == f.id;
        GUI.color = confirming ? new Color(1f, 0.5f, 0.5f) : Color.white;
        if (GUI.Button(new Rect(508f, y, 24f, 20f), confirming ? "?" : "✕", SimUI.TinyButton))
        {
            if (confirming)
            {
                // Removal is sent at once, with no delay.
                _edit.RemoveAt(i);
                _confirmDelete = null;
                Changed(0f);
            }
            else _confirmDelete = f.id;
        }
        GUI.color = Color.white;
    }

    /// <summary>
    /// Clears the search and scroll, and records which row the chosen type is for.
    /// </summary>
    void OpenPicker(int forIndex)
    {
        _picking = true;
        _pickFor = forIndex;
        _search = "";
        _focusSearch = true;
        _pickScroll = Vector2.zero;
    }

    /// <summary>
    /// Shows the project's library, or its types when the library is empty, filtered so that every
    /// search word appears in the label or category. Fixture-bank results are listed only once
    /// something is typed.
    /// </summary>
    void DrawTypePicker(Rect r)
    {
        var rig = Rig;
        GUI.Label(new Rect(r.x, r.y, r.width, 20f),
            _pickFor < 0 ? "Choose a type for the new light:" : $"New type for light {_pickFor + 1}:");

        // the lamp type the chosen light has now, so it can be edited or copied
        var editing = _pickFor >= 0 && _pickFor < _edit.Count ? TypeOf(_edit[_pickFor].typeId) : null;

        GUI.SetNextControlName("typeSearch");
        string nextSearch = GUI.TextField(new Rect(r.x, r.y + 22f, r.width - 150f, 24f), _search, 60);
        if (nextSearch != _search) { _search = nextSearch; _pickScroll = Vector2.zero; }
        if (_focusSearch) { GUI.FocusControl("typeSearch"); _focusSearch = false; }
        if (_search.Length == 0)
        {
            GUI.color = new Color(1, 1, 1, 0.45f);
            GUI.Label(new Rect(r.x + 6f, r.y + 26f, r.width - 160f, 20f),
                "Search by maker or model, e.g. \"stairville par\"", SimUI.Small);
            GUI.color = Color.white;
        }
        GUI.Label(new Rect(r.xMax - 142f, r.y + 26f, 142f, 20f),
            FixtureBank.Ready ? $"{FixtureBank.FixtureCount} lights in the bank" : "Loading the bank…", SimUI.Small);

        string[] words = _search.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var wanted = (rig.library.Count > 0 ? rig.library : new List<DmxRigData.FixtureType>(rig.types.Values))
            .FindAll(t => Array.TrueForAll(words, w => (t.label + " " + t.category).ToLowerInvariant().Contains(w)));

        // the project's types grouped by category, in the order the
        // categories first appear, keeping their own order within each
        var order = new List<string>();
        foreach (var t in wanted)
            if (!order.Contains(t.category)) order.Add(t.category);
        // Grouping keeps the original index as the tie-break. Categories Par, Moving, Par give
        // both Par rows first, then Moving.
        wanted = wanted.Select((t, i) => (t, i))
            .OrderBy(p => order.IndexOf(p.t.category))
            .ThenBy(p => p.i)
            .Select(p => p.t)
            .ToList();

        // Bank results are capped at 60; reaching the cap shows the "More matches" hint.
        var typed = FixtureBank.Search(_search, 60);

        float top = r.y + 52f, height = r.height - 82f;
        float vy = 0f;
        float listW = r.width - 36f;
        // An estimate of the scroll height: rows, bank entries and room for the headers and hints.
        float total = wanted.Count * RowH + 40f + typed.Count * 40f + 80f;
        _pickScroll = GUI.BeginScrollView(new Rect(r.x, top, r.width, height), _pickScroll,
            new Rect(0, 0, r.width - 20f, total));

        string category = null;
        foreach (var t in wanted)
        {
            if (t.category != category)
            {
                category = t.category;
                GUI.color = SimUI.Accent;
                GUI.Label(new Rect(0f, vy, r.width, 18f), CategoryName(t.category).ToUpperInvariant(), SimUI.Small);
                GUI.color = Color.white;
                vy += 18f;
            }
            // TypeOf is used so that the edited version of a type is shown and picked instead of
            // the library entry.
            var shown = TypeOf(t.typeId) ?? t;
            if (GUI.Button(new Rect(8f, vy, listW - 64f, 22f), $"{shown.label}   ({shown.channels.Count} channels)"))
                Pick(shown);
            if (GUI.Button(new Rect(listW - 52f, vy, 60f, 22f),
                FixtureTypeEditor.IsOwn(t.typeId) ? "Edit" : "Copy…", SimUI.TinyButton))
                EditType(shown);
            vy += RowH;
        }

        if (words.Length != 0)
        {
            GUI.color = SimUI.Accent;
            GUI.Label(new Rect(0f, vy + 4f, r.width, 18f), "FROM THE FIXTURE BANK", SimUI.Small);
            GUI.color = Color.white;
            vy += 24f;

            // Drawing stops after a pick or copy, because the picker has been closed for this
            // frame.
            foreach (var mode in typed)
            {
                if (GUI.Button(new Rect(listW - 52f, vy + 7f, 60f, 22f), "Copy…", SimUI.TinyButton))
                {
                    EditType(FixtureBank.ToType(mode));
                    break;
                }
                // An empty button serves as the clickable background; the two labels are drawn
                // over it.
                if (GUI.Button(new Rect(8f, vy, listW - 64f, 36f), ""))
                {
                    Pick(FixtureBank.ToType(mode));
                    break;
                }
                GUI.Label(new Rect(16f, vy + 2f, listW - 16f, 18f), mode.manufacturer + "  " + mode.model);
                GUI.Label(new Rect(16f, vy + 18f, listW - 16f, 16f), $"{mode.mode}  ·  {mode.channels} channels  ·  {mode.Summary}", SimUI.Small);
                vy += 40f;
            }
            if (typed.Count == 0)
            {
                GUI.Label(new Rect(8f, vy, listW, 40f),
                    FixtureBank.Error != null ? "The fixture bank could not be read: " + FixtureBank.Error
                    : FixtureBank.Ready ? "No match. Try fewer words, or press New type… and list the lamp's channels yourself."
                    : "Loading the fixture bank…", SimUI.Small);
            }
            else if (typed.Count >= 60)
                GUI.Label(new Rect(8f, vy, listW, 20f), "More matches – type more of the name.", SimUI.Small);
        }
        GUI.EndScrollView();

        float by = r.yMax - 26f;
        if (GUI.Button(new Rect(r.x, by, 90f, 24f), "Cancel")) _picking = false;
        if (GUI.Button(new Rect(r.x + 96f, by, 110f, 24f), "New type…"))
        {
            _picking = false;
            _typeEditor.OpenNew();
        }
        float fx = r.x + 212f;
        if (editing != null)
        {
            if (GUI.Button(new Rect(fx, by, 150f, 24f), FixtureTypeEditor.IsOwn(editing.typeId) ? "Edit this type…" : "Copy this type…"))
                EditType(editing);
            fx += 156f;
        }
        GUI.Label(new Rect(fx, by - 4f, r.xMax - fx, 32f),
            "Use the same DMX mode (channel\ncount) on the lamp as here.", SimUI.Small);
    }

    /// <summary>
    /// Any other category, null included, is listed as PARs and standard lights.
    /// </summary>
    static string CategoryName(string category)
    {
        switch (category)
        {
            case "Moving": return "Moving heads";
            case "Strip": return "LED bars";
            case "Effect": return "Effects";
            case "Fog": return "Hazers";
            default: return "PARs and standard lights";
        }
    }

    /// <summary>
    /// The editor's result comes back through Saved in OnGUI.
    /// </summary>
    void EditType(DmxRigData.FixtureType t)
    {
        _picking = false;
        _typeEditor.OpenFrom(t);
    }

    // Changing a lamp's type keeps its DMX address. Adding a lamp places it at
    // the first DMX address that holds the whole lamp, and on the first group
    // and octave nothing else uses, so it does not land on top of another one.
    void Pick(DmxRigData.FixtureType t)
    {
        _picking = false;
        // Bank types are kept by id so that TypeOf and Send can find them; a null bankJson means a
        // type the project already has.
        if (t.bankJson != null) _bankTypes[t.typeId] = t;
        // Replacing a type keeps the row's address, group and octaves, and sends at once.
        if (_pickFor >= 0 && _pickFor < _edit.Count)
        {
            _edit[_pickFor].typeId = t.typeId;
            Changed(0f);
            return;
        }

        // Labels count lamps already in the same category: with two moving heads, the new one is
        // named "Moving head 3".
        int sameCategory = _edit.FindAll(f => TypeOf(f.typeId)?.category == t.category).Count;
        string prefix = t.category == "Moving" ? "Moving head "
                      : t.category == "Strip" ? "LED bar "
                      : t.category == "Fog" ? "Hazer "
                      : "Light ";
        var fixture = new EditFixture
        {
            id = NewId(),
            typeId = t.typeId,
            label = prefix + (sameCategory + 1),
            dmxStart = NextFreeDmx(t.channels.Count)
        };
        var (group, octave) = NextFreeSlot();
        fixture.group = group;
        fixture.octave = octave;
        _edit.Add(fixture);
        // The scroll view clamps this to the bottom of the list.
        _scroll.y = float.MaxValue;     // the new row is in view
        Changed(0f);
        if (aimer != null) aimer.SelectFixture(fixture.id, true);
    }

    static string OctaveText(int o) => o < 0 ? "–" : o.ToString();

}
