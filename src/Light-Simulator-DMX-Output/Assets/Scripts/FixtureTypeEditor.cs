/*
 * An in-app editor, drawn with Unity's immediate-mode GUI, for building or changing a light type
 * as an ordered list of DMX channels. OpenNew or OpenFrom must run first: both call Reset, set
 * Active and fill _channels. Draw is then called every GUI frame and shows either the channel list
 * or, for one channel, the function chooser. Save runs Check, builds a JSON-shaped dictionary,
 * parses it back through DmxRigData.ParseType and puts the result in Saved. Typed numbers pass
 * through IntField, whose per-control text buffers are cleared whenever channels move or change
 * function.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// Designing a light yourself. The functions a channel can have and what each one means is here.
public class FixtureTypeEditor
{
    /// <summary>
    /// The id is what Save writes, the name labels the chooser button and the channel button, and
    /// the note is the hint shown in the row. Ids missing from this table count as "other" in
    /// IsOther and behave like a fixed value. The order of entries sets the chooser grid, four per
    /// row.
    /// </summary>
    static readonly (string id, string name, string note)[] Functions = new[]
    {
        ("dimmer", "Dimmer", "How hard the note is played × master"),
        ("dimmer_fine", "Dimmer fine", "Low byte of a 16-bit dimmer"),
        ("r", "Red", "Note colour"), ("g", "Green", "Note colour"), ("b", "Blue", "Note colour"),
        ("w", "White", "Kept at 0"), ("a", "Amber", "Kept at 0"), ("uv", "UV", "Kept at 0"),
        ("c", "Cyan", "Note colour, mixed by subtracting"),
        ("m", "Magenta", "Note colour, mixed by subtracting"),
        ("y", "Yellow", "Note colour, mixed by subtracting"),
        ("color_wheel", "Colour wheel", "Picks the colour closest to the note"),
        ("color_preset", "Colour presets", "Picks the colour closest to the note"),
        ("strobe", "Strobe", "Strobe value while C# is held"),
        ("shutter", "Shutter", "Open when lit, closed when dark, strobe on C#"),
        ("pan", "Pan", "Head moves and position notes"),
        ("pan_fine", "Pan fine", "Low byte of 16-bit pan"),
        ("tilt", "Tilt", "Head moves and position notes"),
        ("tilt_fine", "Tilt fine", "Low byte of 16-bit tilt"),
        ("speed", "Pan/tilt speed", "Head move speed"),
        ("fog", "Fog", "Fog output while the note is held"),
        ("fan", "Fan", "Fan while the note is held"),
        ("none", "Fixed value", "Always sends the value you set"),
    };

    /// <summary>
    /// Category ids saved with the type, with their button labels. "Moving" adds pan and tilt range
    /// fields, and "Fog" hides the range row.
    /// </summary>
    static readonly (string id, string name)[] Kinds = new[]
    {
        ("Static", "PAR / light"), ("Moving", "Moving head"), ("Strip", "LED bar"),
        ("Effect", "Effect"), ("Fog", "Hazer"),
    };

    /// <summary>
    /// Thirteen colours used for new slots, which are coloured by slot count. NextColour steps
    /// through them in this order, wrapping at the end.
    /// </summary>
    static readonly Color[] Palette =
    {
        Color.white, new Color(1f, 0f, 0f), new Color(1f, 0.5f, 0f), new Color(1f, 1f, 0f),
        new Color(0.5f, 1f, 0f), new Color(0f, 1f, 0f), new Color(0f, 1f, 1f), new Color(0f, 0.5f, 1f),
        new Color(0f, 0f, 1f), new Color(0.55f, 0f, 1f), new Color(1f, 0f, 1f), new Color(1f, 0.75f, 0.8f),
        new Color(1f, 0.85f, 0.6f),
    };

    /// <summary>
    /// Editing state of one channel. All values are DMX units from 0 to 255, while ChannelInfo
    /// holds 0–1 fractions that B converts. Which fields matter depends on id: lo, hi, strobes and
    /// active for dimmer; def and active for strobe; open, closed and active for shutter; slots for
    /// the colour wheel and presets; def for fixed values.
    /// </summary>
    class Channel
    {
        public string id = "none";
        public int def, closed, lo;
        public int active = 255, open = 255, hi = 255;
        /// <summary>
        /// Used only by the dimmer. On load it is true when the source info is a dimmer with an
        /// active value.
        /// </summary>
        public bool strobes;
        public readonly List<(int dmx, Color color)> slots = new List<(int dmx, Color color)>();
    }

    /// <summary>
    /// True from an Open call until a successful Save, Cancel or Close.
    /// </summary>
    public bool Active { get; private set; }
    /// <summary>
    /// Set only by a successful Save and cleared by Reset, so read it once Active has gone false.
    /// </summary>
    public DmxRigData.FixtureType Saved { get; private set; }

    public void OpenNew()
    {
        Reset();
        _typeId = NewId();
        _label = "My light";
        // A new type starts as a four-channel mode: dimmer, then red, green and blue.
        foreach (var c in new[] { "dimmer", "r", "g", "b" }) _channels.Add(new Channel { id = c });
    }

    public void OpenFrom(DmxRigData.FixtureType t)
    {
        Reset();
        // A type whose id lacks the "my_" prefix is edited as a copy, with a fresh id and a
        // suffixed label, so saving writes a separate type.
        _isCopy = !IsOwn(t.typeId);
        _typeId = _isCopy ? NewId() : t.typeId;
        _label = _isCopy ? t.label + " (my copy)" : t.label;
        _maker = t.manufacturer ?? "";
        _category = t.category;
        // The source ranges are floats; the fields edit whole degrees.
        _pan = Mathf.RoundToInt(t.panRange);
        _tilt = Mathf.RoundToInt(t.tiltRange);
        _beam = Mathf.RoundToInt(t.beamAngle);
        for (var i = 0; i < t.channels.Count; i++)
        {
            // If info is shorter than channels, the remaining channels get a ChannelInfo holding
            // only the id, so their other values come from that class's defaults.
            var info = i < t.info.Count ? t.info[i] : new DmxRigData.ChannelInfo { id = t.channels[i] };
            var c = new Channel
            {
                id = info.id, def = B(info.def), active = B(info.active), open = B(info.open),
                closed = B(info.closed), strobes = info.id == "dimmer" && info.hasActive,
                lo = B(info.lo), hi = B(info.hi),
            };
            foreach (var (dmx, color) in info.slots) c.slots.Add((B(dmx), color));
            _channels.Add(c);
        }
        // A type with no channels gets one dimmer, so the list never opens empty.
        if (_channels.Count == 0) _channels.Add(new Channel { id = "dimmer" });
    }

    /// <summary>
    /// Only clears Active. Channels and Saved stay as they were.
    /// </summary>
    public void Close() { Active = false; }

    /// <summary>
    /// Ordinal prefix test. A null id is never the user's own.
    /// </summary>
    public static bool IsOwn(string typeId) =>
        typeId != null && typeId.StartsWith("my_", StringComparison.Ordinal);

    /// <summary>
    /// Restores the field defaults and clears the chooser, scroll, buffers and error. _label and
    /// _typeId are left for the Open methods to set.
    /// </summary>
    void Reset()
    {
        Active = true;
        Saved = null;
        _isCopy = false;
        _maker = "";
        _category = "Static";
        _pan = 540;
        _tilt = 270;
        _beam = 25;
        _channels.Clear();
        _choosing = -1;
        _scroll = Vector2.zero;
        _buffers.Clear();
        _error = null;
    }

    /// <summary>
    /// "my_" plus the first 8 of the GUID's 32 hex digits, so 11 characters in all.
    /// </summary>
    static string NewId() => "my_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// Example: 0.5 gives 127.5, which rounds to 128. Anything outside 0–1 is clamped, so 1.2 gives
    /// 255.
    /// </summary>
    static int B(float v01) => Mathf.Clamp(Mathf.RoundToInt(v01 * 255f), 0, 255);

    // ----------------------------------------------------------------- save

    // Refuses two channels of the same kind, or a colour wheel with nothing on it.
    string Check()
    {
        // Returns the first problem as a message shown to the user, or null when the type can be
        // saved.
        if (string.IsNullOrWhiteSpace(_label)) return "Give the type a name";
        if (_channels.Count == 0) return "Add at least one channel";
        var seen = new HashSet<string>();
        foreach (var c in _channels)
        {
            // Fixed-value and unknown ids may repeat, since several fixed channels are normal.
            if (c.id == "none" || IsOther(c.id)) continue;
            if (!seen.Add(c.id)) return Name(c.id) + " is there twice";
            if ((c.id == "color_wheel" || c.id == "color_preset") && c.slots.Count == 0)
                return Name(c.id) + ": add the colours (DMX value of each)";
        }
        if (_category == "Moving" && (!seen.Contains("pan") || !seen.Contains("tilt")))
            return "A moving head needs Pan and Tilt";
        // A fine channel without its coarse channel is refused, whatever its position in the list.
        if (seen.Contains("pan_fine") && !seen.Contains("pan")) return "Pan fine needs Pan";
        if (seen.Contains("tilt_fine") && !seen.Contains("tilt")) return "Tilt fine needs Tilt";
        if (seen.Contains("dimmer_fine") && !seen.Contains("dimmer")) return "Dimmer fine needs Dimmer";
        return null;
    }

    void Save()
    {
        // The message stays under the buttons until the next save attempt or Reset.
        _error = Check();
        if (_error != null) return;
        var channels = new List<object>();
        foreach (var c in _channels)
        {
            var o = new Dictionary<string, object> { ["id"] = c.id };
            switch (c.id)
            {
                // Active is written only when strobing is on. Range is written only when it
                // differs from 0–255, as a pair of doubles.
                case "dimmer":
                    if (c.strobes) o["active"] = c.active;
                    if (c.lo != 0 || c.hi != 255) o["range"] = new List<object> { (double)c.lo, (double)c.hi };
                    break;
                case "strobe": o["default"] = c.def; o["active"] = c.active; break;
                case "shutter": o["open"] = c.open; o["closed"] = c.closed; o["active"] = c.active; break;
                case "color_wheel":
                case "color_preset":
                    // Check guarantees at least one slot, so slot 0 exists here.
                    o["default"] = c.slots[0].dmx;
                    var slots = new List<object>();
                    // Each colour is written as lowercase "#rrggbb"; alpha is dropped.
                    foreach (var (dmx, color) in c.slots)
                        slots.Add(new Dictionary<string, object>
                        {
                            ["dmx"] = dmx,
                            ["color"] = "#" + ColorUtility.ToHtmlStringRGB(color).ToLowerInvariant(),
                        });
                    o["slots"] = slots;
                    break;
                default:
                    // Known functions such as red or pan store nothing but their id. Fixed and
                    // unknown ids keep their value as "default".
                    if (c.id == "none" || IsOther(c.id)) o["default"] = c.def;
                    break;
            }
            // A channel with just its id is easier for the eye and means the same once read.
            channels.Add(o.Count != 1 || c.id == "none" || IsOther(c.id) ? (object)o : c.id);
        }
        // Pan, tilt and beam are written as ints. Label and maker are trimmed, so spaces typed at
        // either end are not saved.
        var typeJson = new Dictionary<string, object>
        {
            ["typeId"] = _typeId, ["label"] = _label.Trim(), ["category"] = _category,
            ["manufacturer"] = _maker.Trim(), ["panRange"] = _pan, ["tiltRange"] = _tilt,
            ["beamAngle"] = _beam, ["source"] = "rig", ["channels"] = channels,
        };
        // Saved is parsed from the same dictionary that becomes bankJson, so the live type and its
        // stored text match.
        var t = DmxRigData.ParseType(typeJson);
        t.bankJson = MiniJson.Write(typeJson);
        Saved = t;
        Active = false;
    }

    // ------------------------------------------------------------------ GUI

    string _typeId;
    /// <summary>
    /// After opening it only changes the header text.
    /// </summary>
    bool _isCopy;
    Vector2 _scroll;
    string _error;
    string _label = "", _maker = "", _category = "Static";
    int _pan = 540, _tilt = 270, _beam = 25;
    readonly List<Channel> _channels = new List<Channel>();
    /// <summary>
    /// Index of the channel whose chooser is open, or -1 when the list is shown.
    /// </summary>
    int _choosing = -1;
    /// <summary>
    /// Raw text of number fields, keyed by control name. Keys contain the channel index, so they
    /// are cleared after any reorder, removal or function change; otherwise a buffer would land on
    /// the wrong row.
    /// </summary>
    readonly Dictionary<string, string> _buffers = new Dictionary<string, string>();

    /// <summary>
    /// Lays out rows from top to bottom. Returns false only on Cancel; a successful save ends
    /// editing through Active instead.
    /// </summary>
    public bool Draw(Rect r)
    {
        float x = r.x, y = r.y, W = r.width;
        GUI.Label(new Rect(x, y, W, 20),
            _isCopy ? "Your copy – the original stays as it is. Same channel order as the lamp's DMX mode."
                    : "Light type. List the channels in the same order as the lamp's DMX mode.", SimUI.Small);
        y += 22;
        GUI.Label(new Rect(x, y + 2, 50, 20), "Name");
        _label = GUI.TextField(new Rect(x + 50, y, 250, 22), _label, 60);
        GUI.Label(new Rect(x + 312, y + 2, 50, 20), "Maker");
        _maker = GUI.TextField(new Rect(x + 362, y, W - 362, 22), _maker, 40);
        y += 28;

        x = r.x;
        foreach (var (id, name) in Kinds)
        {
            // Rough width from label length: "Moving head" has 11 characters, so 11 × 7.5 + 18 =
            // 100.5.
            var w = name.Length * 7.5f + 18;
            bool on = _category == id;
            // Clicking the kind already chosen does nothing.
            if (GUI.Button(new Rect(x, y, w, 22), name, on ? SimUI.AccentButton : GUI.skin.button) && !on)
            {
                _category = id;
                // A moving head without pan and tilt would be refused at save – add them.
                if (id == "Moving") AddMissing("pan", "tilt");
            }
            x += w + 4;
        }
        y += 28;

        // Hiding the fields for Fog keeps their values, and they are still saved.
        if (_category != "Fog")
        {
            float nx = r.x;
            if (_category == "Moving")
            {
                nx = NumberRow(nx, y, "Pan range", ref _pan, 0, 720, "°");
                nx = NumberRow(nx, y, "Tilt range", ref _tilt, 0, 360, "°");
            }
            NumberRow(nx, y, "Beam", ref _beam, 1, 90, "°");
            y += 28;
        }

        // Leaves room below the list for the add row and the save row.
        float listH = r.yMax - y - 54;
        Rect list = new Rect(r.x, y, W, listH);
        // An out-of-range _choosing falls back to the list.
        if (_choosing >= 0 && _choosing < _channels.Count) DrawChooser(list);
        else DrawChannels(list);
        y = list.yMax + 4;

        // Caps the list at 64 channels. The new channel starts as a fixed value with its chooser
        // open, and the scroll is pushed to its largest value so the view moves down.
        if (GUI.Button(new Rect(r.x, y, 140, 24), "+ Add channel") && _channels.Count < 64)
        {
            _channels.Add(new Channel());
            _choosing = _channels.Count - 1;
            _scroll.y = float.MaxValue;
        }
        GUI.Label(new Rect(r.x + 150, y + 4, W - 150, 20),
            _channels.Count + " channels – set the lamp to its " + _channels.Count + "-channel mode",
            SimUI.Small);
        y += 28;

        bool keep = true;
        // Cancel leaves Saved untouched, so the caller sees no new type.
        if (GUI.Button(new Rect(r.x, y, 100, 24), "Cancel")) { Active = false; keep = false; }
        // On failure the editor stays open and _error is drawn below.
        if (GUI.Button(new Rect(r.x + 108, y, 140, 24), "Save and use", SimUI.AccentButton)) Save();
        if (_error != null)
        {
            GUI.color = SimUI.Bad;
            GUI.Label(new Rect(r.x + 258, y + 3, W - 258, 22), _error);
            GUI.color = Color.white;
        }
        return keep;
    }

    /// <summary>
    /// Inserts each missing id at the front. With both missing, pan goes in first and tilt is then
    /// put before it, giving tilt, pan; the swap below turns this into pan, tilt.
    /// </summary>
    void AddMissing(params string[] ids)
    {
        foreach (var id in ids)
            if (_channels.Find(c => c.id == id) == null) _channels.Insert(0, new Channel { id = id });
        // Pan goes before tilt in most modes – keep that order if both are there.
        int p = _channels.FindIndex(c => c.id == "pan"), t = _channels.FindIndex(c => c.id == "tilt");
        // Swaps only when both exist and pan comes after tilt; this also reorders a list the user
        // set up with tilt first.
        if (p > t && t >= 0) (_channels[p], _channels[t]) = (_channels[t], _channels[p]);
    }

    /// <summary>
    /// Returns the x where the next field starts. The key "num_" plus the label keeps each field's
    /// buffer separate.
    /// </summary>
    float NumberRow(float x, float y, string label, ref int v, int min, int max, string unit)
    {
        float lw = label.Length * 7f + 6;
        GUI.Label(new Rect(x, y + 2, lw, 20), label);
        v = IntField("num_" + label, new Rect(x + lw, y, 44, 22), v, min, max);
        GUI.Label(new Rect(x + lw + 46, y + 2, 20, 20), unit);
        return x + lw + 72;
    }

    // --------------------------------------------------------------- channel list

    void DrawChannels(Rect r)
    {
        var head = SimUI.Small;
        GUI.Label(new Rect(r.x + 2, r.y, 30, 18), "CH", head);
        GUI.Label(new Rect(r.x + 32, r.y, 140, 18), "DOES", head);
        GUI.Label(new Rect(r.x + 180, r.y, 260, 18), "VALUES (0–255)", head);
        float total = 0;
        // Total row height sizes the scroll content, so colour rows with several lines scroll
        // correctly.
        foreach (var c in _channels) total += RowHeight(c);
        Rect view = new Rect(r.x, r.y + 20, r.width, r.height - 20);
        _scroll = GUI.BeginScrollView(view, _scroll, new Rect(0, 0, r.width - 20, total));
        float y = 0;
        for (int i = 0; i < _channels.Count; i++)
        {
            float h = RowHeight(_channels[i]);
            // True means the list changed this frame (chooser opened, swap or removal). The loop
            // stops so it doesn't draw shifted or removed rows; EndScrollView still runs.
            if (DrawChannel(i, y, r.width - 20)) break;
            y += h;
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// One line for the controls, plus lines of seven cells for slots and the +/– cell. With 8
    /// slots: 9 / 7 rounds up to 2, so 24 + 48 = 72.
    /// </summary>
    static float RowHeight(Channel c) =>
        c.id == "color_wheel" || c.id == "color_preset"
            ? 24 + 24 * Mathf.CeilToInt((c.slots.Count + 1) / 7f) : 24;

    bool DrawChannel(int i, float y, float w)
    {
        var c = _channels[i];
        GUI.Label(new Rect(2, y + 2, 30, 20), (i + 1).ToString());
        // Opening the chooser counts as a change, so drawing stops for this frame.
        if (GUI.Button(new Rect(30, y, 142, 20), Name(c.id))) { _choosing = i; return true; }

        float x = 180;
        // Buffer keys start with the row index, for example "2_lo".
        string k = i + "_";
        switch (c.id)
        {
            case "dimmer":
                x = Value(k + "lo", x, y, "range", ref c.lo);
                x = Value(k + "hi", x, y, "to", ref c.hi);
                var st = GUI.Toggle(new Rect(x, y + 1, 70, 20), c.strobes, "strobes");
                if (st != c.strobes) c.strobes = st;
                // The "at" field appears only while strobes is on, and only then is active saved.
                if (c.strobes) Value(k + "act", x + 70, y, "at", ref c.active);
                break;
            case "strobe":
                x = Value(k + "def", x, y, "off", ref c.def);
                Value(k + "act", x, y, "strobe", ref c.active);
                break;
            case "shutter":
                x = Value(k + "open", x, y, "open", ref c.open);
                x = Value(k + "closed", x, y, "closed", ref c.closed);
                Value(k + "act", x, y, "strobe", ref c.active);
                break;
            case "color_wheel":
            case "color_preset":
                DrawSlots(c, k, y, w);
                break;
            default:
                // Fixed and unknown ids get an editable value. Other known functions have nothing
                // to set and show their note instead.
                if (c.id == "none" || IsOther(c.id)) Value(k + "def", x, y, "value", ref c.def);
                else GUI.Label(new Rect(x, y + 2, w - x - 80, 20), Hint(c.id), SimUI.Small);
                break;
        }

        x = w - 66;
        // The up button is drawn on the first row too, but i > 0 makes it do nothing there; the
        // down button is the same on the last row.
        if (GUI.Button(new Rect(x, y, 20, 20), "↑", SimUI.TinyButton) && i > 0)
        {
            Swap(i, i - 1);
            return true;
        }
        if (GUI.Button(new Rect(x + 22, y, 20, 20), "↓", SimUI.TinyButton) && i < _channels.Count - 1)
        {
            Swap(i, i + 1);
            return true;
        }
        if (GUI.Button(new Rect(x + 44, y, 22, 20), "✕", SimUI.TinyButton))
        {
            // Later rows move up an index, so all buffers are dropped.
            _channels.RemoveAt(i);
            _buffers.Clear();
            return true;
        }
        return false;
    }

    void Swap(int a, int b)
    {
        (_channels[a], _channels[b]) = (_channels[b], _channels[a]);
        _buffers.Clear();
    }

    float Value(string key, float x, float y, string label, ref int v)
    {
        // Rough label width, so fields follow their labels without overlapping.
        float lw = label.Length * 6.5f + 4;
        GUI.Label(new Rect(x, y + 2, lw, 20), label, SimUI.Small);
        v = IntField(key, new Rect(x + lw, y, 38, 20), v, 0, 255);
        return x + lw + 44;
    }

    void DrawSlots(Channel c, string k, float y, float w)
    {
        GUI.Label(new Rect(180, y + 2, w - 260, 20), "DMX value of each colour – click a square to change it", SimUI.Small);
        // Runs one past the last slot; that extra cell holds the + and – buttons.
        for (int s = 0; s <= c.slots.Count; s++)
        {
            // Seven cells per line, 66 px apart. Slot 9 sits in column 2, at x = 30 + 2 × 66 =
            // 162, on the second slot line.
            float x = 30 + (s % 7) * 66, yy = y + 24 + (s / 7) * 24;
            if (s == c.slots.Count)
            {
                // A new slot is 16 above the last one, capped at 255, or 0 when there are none;
                // its colour follows the slot count through the palette. At most 32 slots.
                if (GUI.Button(new Rect(x, yy, 28, 20), "+", SimUI.TinyButton) && c.slots.Count < 32)
                    c.slots.Add((c.slots.Count > 0 ? Mathf.Min(255, c.slots[c.slots.Count - 1].dmx + 16) : 0,
                                 Palette[c.slots.Count % Palette.Length]));
                if (c.slots.Count > 0 && GUI.Button(new Rect(x + 30, yy, 28, 20), "–", SimUI.TinyButton))
                    c.slots.RemoveAt(c.slots.Count - 1);
                break;
            }
            // Tuples are copied out, so the edited pair is written back below.
            var (dmx, color) = c.slots[s];
            dmx = IntField(k + "slot" + s, new Rect(x, yy, 36, 20), dmx, 0, 255);
            GUI.color = color;
            // GUI.color tints the swatch with the slot colour and is reset to white right after.
            if (GUI.Button(new Rect(x + 38, yy + 1, 20, 18), GUIContent.none, SimUI.Swatch))
                color = NextColour(color);
            GUI.color = Color.white;
            c.slots[s] = (dmx, color);
        }
    }

    /// <summary>
    /// Finds the palette entry nearest to c by squared RGB distance, with ties going to the earlier
    /// one, and returns the entry after it. A loaded colour not in the palette therefore snaps to
    /// its neighbour's next.
    /// </summary>
    static Color NextColour(Color c)
    {
        int best = 0; float d = float.MaxValue;
        for (int i = 0; i < Palette.Length; i++)
        {
            var p = Palette[i];
            float dd = (p.r - c.r) * (p.r - c.r) + (p.g - c.g) * (p.g - c.g) + (p.b - c.b) * (p.b - c.b);
            if (dd < d) { d = dd; best = i; }
        }
        return Palette[(best + 1) % Palette.Length];
    }

    void DrawChooser(Rect r)
    {
        var c = _channels[_choosing];
        GUI.Label(new Rect(r.x, r.y, r.width, 20), "What does channel " + (_choosing + 1) + " do?");
        // Four columns with 4 px gaps.
        float bw = (r.width - 12) / 4;
        for (int i = 0; i < Functions.Length; i++)
        {
            // Entry 5 falls in column 1 of row 1.
            float x = r.x + (i % 4) * (bw + 4), y = r.y + 22 + (i / 4) * 26;
            bool on = c.id == Functions[i].id;
            if (GUI.Button(new Rect(x, y, bw, 22), Functions[i].name, on ? SimUI.AccentButton : GUI.skin.button))
            {
                // Clicking the current function closes the chooser without resetting its values.
                if (!on) Choose(c, Functions[i].id);
                _choosing = -1;
            }
        }
        // Below the grid: 23 functions fill 6 rows of 26 px.
        float top = r.y + 22 + Mathf.CeilToInt(Functions.Length / 4f) * 26 + 4;
        GUI.Label(new Rect(r.x, top, r.width, 36),
            "Gobo, prism, zoom, macro and similar: choose Fixed value and set what the lamp should stay at (often 0).",
            SimUI.Small);
        // The Back button is kept inside the rect even when the grid is tall.
        if (GUI.Button(new Rect(r.x, Mathf.Min(top + 38, r.yMax - 24), 100, 22), "Back")) _choosing = -1;
    }

    // Sensible values to start from for the function picked.
    void Choose(Channel c, string id)
    {
        // Every field is reset, so values from the old function don't carry over.
        c.id = id;
        c.def = 0; c.active = 255; c.open = 255; c.closed = 0; c.strobes = false;
        c.lo = 0; c.hi = 255;
        c.slots.Clear();
        if (id == "color_wheel" || id == "color_preset")
            for (int i = 0; i < 8; i++) c.slots.Add((i * 16, Palette[i % Palette.Length]));
        _buffers.Clear();
    }

    static bool IsOther(string id) => Array.FindIndex(Functions, f => f.id == id) < 0;
    static string Name(string id)
    {
        int i = Array.FindIndex(Functions, f => f.id == id);
        return i < 0 ? "Fixed (" + id + ")" : Functions[i].name;
    }
    static string Hint(string id)
    {
        int i = Array.FindIndex(Functions, f => f.id == id);
        return i < 0 ? "" : Functions[i].note;
    }

    /// <summary>
    /// While focused the field shows its buffer, so partial text such as "" stays while typing;
    /// otherwise it shows v. A parsable entry is clamped and returned, anything else returns v.
    /// Typing "300" with a 255 maximum returns 255, while the field shows "300" until focus leaves.
    /// </summary>
    int IntField(string key, Rect r, int v, int min, int max)
    {
        // The name must be set just before TextField so it attaches to this field, letting the
        // focus check match it.
        GUI.SetNextControlName(key);
        bool focused = GUI.GetNameOfFocusedControl() == key;
        string text = focused && _buffers.TryGetValue(key, out var b) ? b
            : v.ToString(CultureInfo.InvariantCulture);
        string next = GUI.TextField(r, text, 3);
        if (next != text || focused) _buffers[key] = next;
        // Once focus leaves, the buffer is dropped and the field shows the clamped value.
        if (!focused) _buffers.Remove(key);
        if (int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return Mathf.Clamp(n, min, max);
        return v;
    }
}
