/*
 * Reads a JSON catalogue of fixtures from the streaming assets on a background task and flattens
 * every mode of every fixture into one list of Mode records, each with a lowercase search key.
 * Ready turns true once that list is assigned: with the parsed modes, or with an empty list and
 * Error set if anything throws. Load must be called before Search can return anything. ToType
 * hands a picked mode's stored channel layout to DmxRigData.ParseType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The offline fixture bank. It is read from fixture_bank.json in the streaming assets
/// once in the background. The picker searches the modes; the exact channel layout of
/// the chosen mode is turned into a fixture type automatically.
/// </summary>
public static class FixtureBank
{
    public class Mode
    {
        public string manufacturer, model, mode;
        public int    channels;
        public string colour;                 // white rgb cmy wheel partial
        public bool   dimmer, strobe, moves;
        public object typeJson;               // the channel layout itself
        public string search;

        /// <summary>
        /// The colour word always comes first, and any colour value other than the four listed
        /// reads as "white". For example, colour "cmy" with dimmer and moves gives "colour (CMY),
        /// dimmer, moves".
        /// </summary>
        public string Summary
        {
            get
            {
                List<string> info = new List<string>
                {
                    colour == "rgb" ? "full colour" : colour == "cmy" ? "colour (CMY)"
                        : colour == "wheel" ? "colour wheel" : colour == "partial" ? "some colours" : "white"
                };
                if (dimmer) info.Add("dimmer");
                if (strobe) info.Add("strobe");
                if (moves)  info.Add("moves");
                return string.Join(", ", info);
            }
        }
    }

    static List<Mode> _modes;
    static Task       _loading;

    public static bool   Ready        => _modes != null;
    public static int    FixtureCount { get; private set; }
    public static string Error        { get; private set; }

    /// <summary>Parse the bank off the main thread, once.</summary>
    public static void Load()
    {
        // Repeat calls return at once, so the file is parsed at most once.
        if (_loading != null) return;
        // The path is built before Task.Run, so the Unity property is read on the calling thread.
        string path = Path.Combine(Application.streamingAssetsPath, "fixture_bank.json");
        _loading = Task.Run(() =>
        {
            try
            {
                object root   = MiniJson.Parse(File.ReadAllText(path));
                var    modes  = new List<Mode>();
                int    heads  = 0;
                // A null from Arr is treated as an empty array, so a missing "fixtures" or "modes"
                // key just adds nothing.
                foreach (var fx in MiniJson.Arr(root, "fixtures") ?? new List<object>())
                {
                    // This counts fixtures, not modes, so a fixture with no modes still adds to
                    // FixtureCount.
                    heads++;
                    string man = MiniJson.Str(fx, "manufacturer", "");
                    string mdl = MiniJson.Str(fx, "model", "");
                    foreach (var m in MiniJson.Arr(fx, "modes") ?? new List<object>())
                    {
                        var does = MiniJson.Obj(m, "does");
                        var mode = new Mode
                        {
                            manufacturer = man, model = mdl,
                            mode     = MiniJson.Str(m, "name", ""),
                            channels = (int)MiniJson.Num(m, "channels", 0f),
                            colour   = MiniJson.Str(does, "colour", "white"),
                            dimmer   = MiniJson.Bool(does, "dimmer", false),
                            strobe   = MiniJson.Bool(does, "strobe", false),
                            moves    = MiniJson.Bool(does, "moves", false),
                            typeJson = MiniJson.Obj(m, "type"),
                        };
                        // For example, "Maker", "Spot", mode "Basic" and 12 channels give "maker
                        // spot basic 12ch". Because the key ends in the channel count, a query
                        // such as "12ch" can match it.
                        mode.search = $"{man} {mdl} {mode.mode} {mode.channels}ch".ToLowerInvariant();
                        modes.Add(mode);
                    }
                }
                FixtureCount = heads;
                // _modes is assigned last, so Ready never turns true before FixtureCount is set.
                _modes       = modes;
            }
            catch (Exception e)
            {
                Error  = e.Message;
                // Ready still turns true after a failure, so callers must check Error to tell a
                // failed load from an empty bank.
                _modes = new List<Mode>();
            }
        });
    }

    /// <summary>Modes whose manufacturer, model or mode name matches every word of the query.</summary>
    public static List<Mode> Search(string query, int max = 60)
    {
        var hits = new List<Mode>();
        // Returns an empty list while loading is still in progress, and for a blank query.
        if (_modes == null || string.IsNullOrWhiteSpace(query)) return hits;
        // The query is split on spaces only, so a tab stays inside a word.
        string[] words = query.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var m in _modes)
        {
            bool all = true;
            // Each word must appear somewhere in the key, in any order. "12 spot" matches "maker
            // spot basic 12ch", and so does a single "1".
            foreach (var w in words) if (m.search.IndexOf(w, StringComparison.Ordinal) < 0) { all = false; break; }
            if (!all) continue;
            hits.Add(m);
            // Returns the first max matches in file order.
            if (hits.Count >= max) break;
        }
        return hits;
    }

    /// <summary>A FixtureType built straight from the chosen mode's channel layout.</summary>
    public static DmxRigData.FixtureType ToType(Mode m)
    {
        var t = DmxRigData.ParseType(m.typeJson);
        // Keeps the layout's JSON text alongside the parsed type.
        t.bankJson = MiniJson.Write(m.typeJson);
        return t;
    }
}
