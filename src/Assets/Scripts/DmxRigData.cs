/*
 * Turns the rig JSON into three tables using MiniJson. Parse reads the library first, then
 * fixtureTypes, and both feed the same types lookup. It then reads the placed fixtures and
 * resolves each one's type through that lookup, so fixtures are only bound after every type table
 * is loaded. It finishes with a pass over midiMappings that fills in note ranges on fixtures
 * already parsed. ParseType turns one type entry into parallel channel-id and channel-info lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Parsed fixture rig (from the plugin, LIGHRIG2 datagram) with three tables:
///  - library: the fixture presets the user owns. A placed fixture refers to one
///    by typeId.
///  - fixtureTypes: further DMX channel models, keyed by type id.
///  - fixtures: what's placed in the scene — type, DMX address, group, enabled,
///    aim points and optional note range.
/// </summary>
public class DmxRigData
{
    public class AimPoint
    {
        /// <summary>
        /// 0.5 is the middle of the 0..1 pan/tilt range, which is also what DmxMovingHead.Solve
        /// returns when it has no solution.
        /// </summary>
        public float pan = 0.5f;
        public float tilt = 0.5f;
        public Vector3 at;

        /// <summary>
        /// Vector3 is a struct, so the copy's at can be changed without touching the original.
        /// </summary>
        public AimPoint Clone()
        {
            return new AimPoint { pan = pan, tilt = tilt, at = at };
        }
    }

    public class ChannelInfo
    {
        public string id = "none";
        public float def;      // 0..1
        public float active = 1f;  // shutter/strobe "on" level
        public float open = 1f;    // iris "open" level
        public float closed;        // iris "closed" level
        public float lo;       // rotation min (0..1)
        public float hi = 1f;      // rotation max (0..1)
        /// <summary>
        /// Lets callers tell an explicit "active" value apart from the 255 default, since both can
        /// end up as 1.
        /// </summary>
        public bool hasActive; // true if the channel entry sets "active"
        /// <summary>
        /// Holds only the slots whose colour string parsed, in JSON order; dmx is the slot's DMX
        /// value divided by 255.
        /// </summary>
        public readonly List<(float dmx, Color rgba)> slots = new List<(float, Color)>();   // colorWheel slots
    }

    public class FixtureType
    {
        public string typeId = "";
        public string label = "";
        public string category = "Static";
        public string manufacturer = "";
        public string source = "";      // where the channel info was taken from
        public float panRange = 540f;
        public float tiltRange = 270f;
        public float beamAngle = 25f;
        public string bankJson;
        /// <summary>
        /// channels and info are parallel: ParseType appends to both together, so index k in each
        /// describes the same DMX offset.
        /// </summary>
        public List<string> channels = new List<string>(); // per DMX offset
        public List<ChannelInfo> info = new List<ChannelInfo>(); // per DMX offset

        public int Offset(string id)
        {
            // IndexOf returns the first match, so a repeated channel id hides its later offsets.
            return channels.IndexOf(id); // -1 if absent
        }

        public bool IsMoving
        {
            // Exact, case-sensitive comparison, so "moving" counts as not moving.
            get { return category == "Moving"; }
        }
    }

    public class Fixture
    {
        public string id = "";
        public string typeId = "";
        public string label = "";
        public int dmxStart;            // 1-based global DMX address
        public int moveSlot = -1;       // -1 = unslotted
        public int group = 1;           // 1 and up
        public bool enabled = true;
        public int noteMin = -1;        // -1 = none
        public int noteMax = -1;
        public int pointNoteMin = -1;   // base MIDI note of the captured-position keys (-1 = none)
        /// <summary>
        /// Each entry stays null unless a matching point with that n is parsed.
        /// </summary>
        public AimPoint[] points = new AimPoint[AimPoints];
        public FixtureType type;        // resolved after parsing
    }

    public const int AimPoints = 12;

    public string rigName = "";
    public int revision;
    public readonly List<FixtureType> library = new List<FixtureType>();
    public readonly List<Fixture> fixtures = new List<Fixture>();
    /// <summary>
    /// Library types and fixtureTypes share this map, and a later entry with the same id replaces
    /// an earlier one. Fixtures then resolve to the fixtureTypes version, while the library list
    /// keeps its own object.
    /// </summary>
    public readonly Dictionary<string, FixtureType> types = new Dictionary<string, FixtureType>(); // typeId -> type

    public static DmxRigData Parse(string json)
    {
        var root = MiniJson.Parse(json);
        var rig = new DmxRigData
        {
            rigName = MiniJson.Str(root, "rigName"),
            revision = (int)MiniJson.Num(root, "revision")
        };
        // Using an empty list when the array is absent means a missing table yields no entries.
        foreach (var t in MiniJson.Arr(root, "library") ?? new List<object>())
        {
            var type = ParseType(t);
            // A type without a typeId can't be referenced, so it is skipped.
            if (type.typeId.Length == 0)
                continue;
            rig.library.Add(type);
            rig.types[type.typeId] = type;
        }

        foreach (var t in MiniJson.Arr(root, "fixtureTypes") ?? new List<object>())
        {
            var type = ParseType(t);
            if (type.typeId.Length > 0)
                rig.types[type.typeId] = type;
        }

        foreach (var f in MiniJson.Arr(root, "fixtures") ?? new List<object>())
        {
            // group is clamped, so a sent 0 or -3 becomes 1; a missing moveSlot stays -1.
            var fx = new Fixture
            {
                id = MiniJson.Str(f, "id"),
                typeId = MiniJson.Str(f, "typeId"),
                label = MiniJson.Str(f, "label"),
                dmxStart = (int)MiniJson.Num(f, "dmxStartChannel"),
                moveSlot = (int)MiniJson.Num(f, "moveSlot", -1),
                group = Math.Max(1, (int)MiniJson.Num(f, "group", 1)),
                enabled = MiniJson.Bool(f, "enabled", true)
            };
            // Fixtures without an id are dropped, because DmxRig matches lamps by id.
            if (fx.id.Length == 0)
                continue;
            fx.pointNoteMin = (int)MiniJson.Num(f, "pointNoteMin", -1);
            foreach (var p in MiniJson.Arr(f, "points") ?? new List<object>())
            {
                int n = (int)MiniJson.Num(p, "n", -1);
                // Only n from 0 to 11 are kept; a repeated n overwrites the earlier point.
                if (n < 0 || n >= AimPoints)
                    continue;
                var at = MiniJson.Obj(p, "at");
                fx.points[n] = new AimPoint
                {
                    pan = MiniJson.Num(p, "pan", 0.5f),
                    tilt = MiniJson.Num(p, "tilt", 0.5f),
                    at = new Vector3(MiniJson.Num(at, "x"), MiniJson.Num(at, "y"), MiniJson.Num(at, "z"))
                };
            }
            // An unknown typeId leaves type null; DmxRig logs a warning for such a fixture and
            // skips it.
            rig.types.TryGetValue(fx.typeId, out fx.type);
            rig.fixtures.Add(fx);
        }

        // Note ranges come from the note mappings; the first one per fixture wins.
        foreach (var m in MiniJson.Arr(root, "midiMappings") ?? new List<object>())
        {
            // A mapping without a sourceType defaults to "note", so it still counts.
            if (MiniJson.Str(m, "sourceType", "note") != "note")
                continue;
            string fid = MiniJson.Str(m, "fixtureId");
            var fx = rig.fixtures.Find(x => x.id == fid);
            // noteMin >= 0 marks the range as already set, which gives first-wins. A mapping
            // without noteRangeMin leaves -1, so a later mapping can still fill it.
            if (fx == null || fx.noteMin >= 0)
                continue;
            fx.noteMin = (int)MiniJson.Num(m, "noteRangeMin", -1);
            fx.noteMax = (int)MiniJson.Num(m, "noteRangeMax", -1);
        }
        return rig;
    }

    public static FixtureType ParseType(object t)
    {
        var type = new FixtureType
        {
            typeId = MiniJson.Str(t, "typeId"),
            label = MiniJson.Str(t, "label"),
            category = MiniJson.Str(t, "category", "Static"),
            panRange = MiniJson.Num(t, "panRange", 540f),
            tiltRange = MiniJson.Num(t, "tiltRange", 270f),
            beamAngle = MiniJson.Num(t, "beamAngle", 25f),
            manufacturer = MiniJson.Str(t, "manufacturer"),
            source = MiniJson.Str(t, "source")
        };
        foreach (var c in MiniJson.Arr(t, "channels") ?? new List<object>())
        {
            var ci = new ChannelInfo();
            if (c is string s)
                ci.id = s; // old-style string entry
            else
            {
                ci.id = MiniJson.Str(c, "id", "none");
                // Values arrive as DMX bytes and are scaled to 0..1, so a default of 128 becomes
                // about 0.502.
                ci.def = MiniJson.Num(c, "default") / 255f;
                // Only object entries can carry "active"; for any other entry hasActive stays
                // false.
                ci.hasActive = c is Dictionary<string, object> cd && cd.ContainsKey("active");
                ci.active = MiniJson.Num(c, "active", 255f) / 255f;
                ci.open = MiniJson.Num(c, "open", 255f) / 255f;
                ci.closed = MiniJson.Num(c, "closed") / 255f;
                var range = MiniJson.Arr(c, "range");
                // The range is used only when it is exactly two numbers. Otherwise lo and hi keep
                // 0 and 1.
                if (range != null && range.Count == 2 && range[0] is double lo && range[1] is double hi)
                {
                    ci.lo = (float)lo / 255f;
                    ci.hi = (float)hi / 255f;
                }
                foreach (var slot in MiniJson.Arr(c, "slots") ?? new List<object>())
                {
                    string color = MiniJson.Str(slot, "color");
                    // Colours that don't parse as HTML colour strings are skipped rather than
                    // added as black.
                    if (ColorUtility.TryParseHtmlString(color, out var rgba))
                        ci.slots.Add((MiniJson.Num(slot, "dmx") / 255f, rgba));
                }
            }
            if (ci.id == "strobe" && !(c is Dictionary<string, object>))
                ci.active = 1f;
            type.channels.Add(ci.id);
            type.info.Add(ci);
        }
        return type;
    }
}
