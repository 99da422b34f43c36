// Stand-in for the Pulsyn DAW plugin: the rig it owns (JSON in the simulator's
// DmxRigData format), the DMX frame it plays, and how notes and edits change them.
// Not thread-safe: the caller locks around every call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

class Rig
{
    static readonly JsonSerializerOptions Compact = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
    static readonly string[] NoteChannels = { "dimmer", "dimmer_fine", "r", "g", "b", "w", "c", "m", "y", "shutter", "color_wheel", "color_preset" };

    readonly JsonObject _root;
    readonly byte[] _frame = new byte[512];
    readonly Dictionary<string, List<int>> _held = new Dictionary<string, List<int>>(); // fixture id -> colour notes held

    Rig(JsonObject root)
    {
        _root = root;
        foreach (var key in new[] { "library", "fixtureTypes", "fixtures", "midiMappings" })
        {
            if (!(_root[key] is JsonArray))
            {
                _root[key] = new JsonArray();
            }
        }
        foreach (var f in Fixtures)
        {
            Reset(f, true);
        }
    }

    public static Rig Load(string path)
    {
        return new Rig((JsonObject)JsonNode.Parse(File.ReadAllText(path)));
    }

    public string Name => Str(_root, "rigName", "");
    public int Revision => Int(_root, "revision", 0);
    public int FixtureCount => Fixtures.Count();
    public string Json(bool indented) => _root.ToJsonString(indented ? Indented : Compact);
    public byte[] Frame() => (byte[])_frame.Clone();

    IEnumerable<JsonObject> Fixtures => ((JsonArray)_root["fixtures"]).OfType<JsonObject>();

    public void SetChannel(int channel, int value)
    {
        _frame[channel - 1] = (byte)value;
    }

    // ---- edits from the simulator (RigEditor) ----

    public string ApplyEdit(JsonObject edit)
    {
        if (!(edit["fixtures"] is JsonArray incoming))
        {
            return "edit ignored: no fixtures list";
        }

        // lights held by notes go dark under the old layout first
        foreach (var f in Fixtures.Where(f => _held.ContainsKey(Str(f, "id", ""))))
        {
            Reset(f, false);
        }
        _held.Clear();

        var old = new Dictionary<string, JsonObject>();
        foreach (var f in Fixtures)
        {
            old[Str(f, "id", "")] = f;
        }
        var fixtures = new JsonArray();
        var mappings = new JsonArray();
        foreach (var m in ((JsonArray)_root["midiMappings"]).OfType<JsonObject>())
        {
            if (Str(m, "sourceType", "note") != "note")
            {
                mappings.Add(m.DeepClone()); // other kinds of mapping stay as they are
            }
        }
        foreach (var e in incoming.OfType<JsonObject>())
        {
            string id = Str(e, "id", "");
            if (id.Length == 0)
            {
                continue;
            }
            old.TryGetValue(id, out var before);
            fixtures.Add(new JsonObject
            {
                ["id"] = id,
                ["typeId"] = Str(e, "typeId", ""),
                ["label"] = Str(e, "label", ""),
                ["dmxStartChannel"] = Int(e, "dmxStart", 1),
                ["moveSlot"] = before != null ? Int(before, "moveSlot", -1) : -1,
                ["group"] = Math.Max(1, Int(e, "group", 1)),
                ["enabled"] = Bool(e, "enabled", true),
                ["pointNoteMin"] = Int(e, "pointNoteMin", -1),
                ["points"] = e["points"] is JsonArray pts ? pts.DeepClone() : new JsonArray()
            });
            int noteMin = Int(e, "noteMin", -1);
            int noteMax = Int(e, "noteMax", -1);
            if (noteMin >= 0)
            {
                mappings.Add(new JsonObject
                {
                    ["sourceType"] = "note",
                    ["fixtureId"] = id,
                    ["noteRangeMin"] = noteMin,
                    ["noteRangeMax"] = noteMax >= noteMin ? noteMax : Math.Min(127, noteMin + 11)
                });
            }
        }

        int added = 0, changed = 0;
        var types = (JsonArray)_root["fixtureTypes"];
        foreach (var t in (edit["fixtureTypes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            string typeId = Str(t, "typeId", "");
            if (typeId.Length == 0)
            {
                continue;
            }
            if (TypeOf(typeId) == null)
            {
                added++;
            }
            else
            {
                changed++;
            }
            var same = types.OfType<JsonObject>().FirstOrDefault(x => Str(x, "typeId", "") == typeId);
            if (same != null)
            {
                types.Remove(same);
            }
            types.Add(t.DeepClone());
        }

        _root["fixtures"] = fixtures;
        _root["midiMappings"] = mappings;
        _root["revision"] = Revision + 1;

        // new, moved or retyped lights start from their defaults
        foreach (var f in Fixtures)
        {
            if (!old.TryGetValue(Str(f, "id", ""), out var before) || Str(before, "typeId", "") != Str(f, "typeId", "")
                || Int(before, "dmxStartChannel", 0) != Int(f, "dmxStartChannel", 0))
            {
                Reset(f, true);
            }
        }

        string line = $"edit: {fixtures.Count} fixtures, {added} new type{(added == 1 ? "" : "s")}";
        if (changed > 0)
        {
            line += $", {changed} changed type{(changed == 1 ? "" : "s")}";
        }
        return line + $", revision {Revision}";
    }

    // ---- notes from the simulator's piano (or a DAW track) ----

    public string Note(int group, int note, bool on)
    {
        var lit = new List<string>();
        var aimed = new List<string>();
        foreach (var f in Fixtures)
        {
            if (Int(f, "group", 1) != group || !Bool(f, "enabled", true))
            {
                continue;
            }
            string id = Str(f, "id", "");
            var (noteMin, noteMax) = NoteRange(id);
            if (noteMin >= 0 && note >= noteMin && note <= noteMax)
            {
                if (!_held.TryGetValue(id, out var held))
                {
                    _held[id] = held = new List<int>();
                }
                held.Remove(note);
                if (on)
                {
                    held.Add(note);
                }
                if (held.Count > 0)
                {
                    Light(f, held[held.Count - 1]); // the latest note still held wins
                }
                else
                {
                    Reset(f, false);
                    _held.Remove(id);
                }
                lit.Add(Str(f, "label", id));
            }
            int pointMin = Int(f, "pointNoteMin", -1);
            if (on && pointMin >= 0 && note >= pointMin && note < pointMin + 12)
            {
                var point = (f["points"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .FirstOrDefault(p => Int(p, "n", -1) == note - pointMin);
                if (point != null)
                {
                    Aim(f, Dbl(point, "pan", 0.5), Dbl(point, "tilt", 0.5));
                    aimed.Add(Str(f, "label", id));
                }
            }
        }
        string List(List<string> names) => names.Count + (names.Count > 0 ? " (" + string.Join(", ", names) + ")" : "");
        return on
            ? $"note {group} {note} on: lit {List(lit)}, aimed {List(aimed)}"
            : $"note {group} {note} off: dark {List(lit)}";
    }

    (int, int) NoteRange(string fixtureId)
    {
        foreach (var m in ((JsonArray)_root["midiMappings"]).OfType<JsonObject>())
        {
            if (Str(m, "sourceType", "note") == "note" && Str(m, "fixtureId", "") == fixtureId)
            {
                return (Int(m, "noteRangeMin", -1), Int(m, "noteRangeMax", -1));
            }
        }
        return (-1, -1);
    }

    // Full level in the note's colour: a hue from its pitch class (C red, E green, G# blue).
    void Light(JsonObject fixture, int note)
    {
        var (r, g, b) = Hue(note % 12 / 12.0);
        var channels = Channels(fixture);
        bool hasRgb = channels.Any(c => c.id == "r" || c.id == "g" || c.id == "b");
        foreach (var (id, info, address) in channels)
        {
            switch (id)
            {
                case "dimmer":
                    Put(address, info?["range"] is JsonArray range && range.Count == 2 ? (int)Num(range[1], 255) : 255);
                    break;
                case "dimmer_fine": Put(address, 255); break;
                case "r": Put(address, r); break;
                case "g": Put(address, g); break;
                case "b": Put(address, b); break;
                case "w": Put(address, hasRgb ? 0 : 255); break;
                case "c": Put(address, 255 - r); break;
                case "m": Put(address, 255 - g); break;
                case "y": Put(address, 255 - b); break;
                case "shutter": Put(address, Int(info, "open", 255)); break;
                case "color_wheel":
                case "color_preset":
                    Put(address, NearestSlot(info, r, g, b));
                    break;
            }
        }
    }

    // Pan and tilt 0..1 -> 16 bits, coarse and (when the type has them) fine.
    void Aim(JsonObject fixture, double pan, double tilt)
    {
        int p = (int)Math.Round(Math.Clamp(pan, 0, 1) * 65535);
        int t = (int)Math.Round(Math.Clamp(tilt, 0, 1) * 65535);
        foreach (var (id, info, address) in Channels(fixture))
        {
            switch (id)
            {
                case "pan": Put(address, p >> 8); break;
                case "pan_fine": Put(address, p & 255); break;
                case "tilt": Put(address, t >> 8); break;
                case "tilt_fine": Put(address, t & 255); break;
            }
        }
    }

    // Back to the channel's "default" (or "closed"), else 0. At start every channel
    // is set, and pan/tilt without a default sit in the middle; on note off only the
    // colour and level channels change.
    void Reset(JsonObject fixture, bool all)
    {
        foreach (var (id, info, address) in Channels(fixture))
        {
            if (!all && !NoteChannels.Contains(id))
            {
                continue;
            }
            int value = Int(info, "default", Int(info, "closed", 0));
            if (all && info?["default"] == null && (id == "pan" || id == "tilt"))
            {
                value = 128;
            }
            Put(address, value);
        }
    }

    static int NearestSlot(JsonObject info, int r, int g, int b)
    {
        int best = Int(info, "default", 0), bestDistance = int.MaxValue;
        foreach (var slot in (info?["slots"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            string hex = Str(slot, "color", "").TrimStart('#');
            if (hex.Length < 6 || !int.TryParse(hex.Substring(0, 6), NumberStyles.HexNumber, null, out int rgb))
            {
                continue;
            }
            int dr = (rgb >> 16) - r, dg = ((rgb >> 8) & 255) - g, db = (rgb & 255) - b;
            int distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = Int(slot, "dmx", 0);
            }
        }
        return best;
    }

    static (int, int, int) Hue(double h)
    {
        double Part(double n)
        {
            double k = (n + h * 6) % 6;
            return 1 - Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1));
        }
        return ((int)Math.Round(Part(5) * 255), (int)Math.Round(Part(3) * 255), (int)Math.Round(Part(1) * 255));
    }

    // The fixture's channels: id, the channel's JSON object (null for a plain name) and DMX address.
    List<(string id, JsonObject info, int address)> Channels(JsonObject fixture)
    {
        var list = new List<(string, JsonObject, int)>();
        var type = TypeOf(Str(fixture, "typeId", ""));
        int start = Int(fixture, "dmxStartChannel", 1);
        int offset = 0;
        foreach (var c in type?["channels"] as JsonArray ?? new JsonArray())
        {
            if (c is JsonObject o)
            {
                list.Add((Str(o, "id", "none"), o, start + offset));
            }
            else
            {
                list.Add((c is JsonValue v && v.TryGetValue(out string s) ? s : "none", null, start + offset));
            }
            offset++;
        }
        return list;
    }

    // fixtureTypes win over the library, as in the simulator
    JsonObject TypeOf(string typeId)
    {
        foreach (var key in new[] { "fixtureTypes", "library" })
        {
            var t = ((JsonArray)_root[key]).OfType<JsonObject>().FirstOrDefault(x => Str(x, "typeId", "") == typeId);
            if (t != null)
            {
                return t;
            }
        }
        return null;
    }

    void Put(int address, int value)
    {
        if (address >= 1 && address <= 512)
        {
            _frame[address - 1] = (byte)Math.Clamp(value, 0, 255);
        }
    }

    static string Str(JsonObject o, string key, string fallback)
    {
        return o?[key] is JsonValue v && v.TryGetValue(out string s) ? s : fallback;
    }

    // numbers read from text and numbers set here (int) both count
    static double Num(JsonNode node, double fallback)
    {
        return node is JsonValue v && v.GetValueKind() == JsonValueKind.Number
            ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture)
            : fallback;
    }

    static bool Bool(JsonObject o, string key, bool fallback)
    {
        return o?[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;
    }

    static double Dbl(JsonObject o, string key, double fallback)
    {
        return Num(o?[key], fallback);
    }

    static int Int(JsonObject o, string key, int fallback)
    {
        return (int)Math.Round(Dbl(o, key, fallback));
    }
}
