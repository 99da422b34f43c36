/*
 * Starts one of three scenes chosen by the first argument, then mixes real-time frames with
 * commands read one per line from standard input. A background thread feeds the lines into a
 * BlockingCollection. The main loop polls it with a 1 ms timeout and steps a frame through Frame
 * whenever no line is waiting. Frames therefore pause while a command runs, except where that
 * command calls Wait, which keeps stepping frames until its time has passed. End of input or a
 * quit command leaves the loop, and Host.Clear destroys the scene before exit.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// The start: builds a scene as Unity would load it, runs the player loop in real time (about 60 frames a
/// second) and takes a user's actions from standard input, one a line, until its input ends.
/// </summary>
public static class Program
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static double _last;

    public static int Main(string[] args)
    {
        // With no argument the simulator scene is built.
        string scene = args.Length > 0 ? args[0] : "simulator";
        switch (scene)
        {
            case "simulator": Scenes.Simulator(); break;
            case "lampbar": Scenes.LampBar(); break;
            case "player": Scenes.Player(); break;
            default:
                Console.Error.WriteLine("usage: dotnet run --project example -- simulator|lampbar|player");
                // An unknown scene name exits with code 2 before any input is read.
                return 2;
        }

        var lines = new BlockingCollection<string>();
        // ReadLine blocks, so it runs on its own thread; as a background thread it does not keep
        // the process alive once Main returns.
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) lines.Add(line);
            // CompleteAdding at the end of input makes IsCompleted true once the last queued line
            // has been taken, which ends the main loop.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        // Taken just before the loop, so the first frame does not count the time spent building
        // the scene.
        _last = Clock.Elapsed.TotalSeconds;
        while (!lines.IsCompleted)
        {
            // Each queued line runs before the next frame; a frame is attempted only when the 1 ms
            // wait brings no line.
            if (!lines.TryTake(out var line, 1))
            {
                Frame();
                continue;
            }
            try
            {
                // Do returns false only for quit.
                if (!Do(line.Trim())) break;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is InvalidCastException)
            {
                // A malformed line, such as "click 10" with its y missing
                // (IndexOutOfRangeException) or a number that does not parse, is reported, and the
                // loop goes on with the next line.
                Console.Error.WriteLine("could not do '" + line + "': " + e.Message);
            }
        }
        Host.Clear();
        return 0;
    }

    /// <summary>One frame of the real time since the last, at most 60 a second.</summary>
    static void Frame()
    {
        double now = Clock.Elapsed.TotalSeconds;
        // Less than 1/60 s since the last step: sleep 1 ms and step nothing, which caps the rate
        // at 60 frames a second.
        if (now - _last < 1.0 / 60.0)
        {
            Thread.Sleep(1);
            return;
        }
        // The step is capped at 0.1 s. After a 0.5 s stall, one step of 0.1 s is taken and _last
        // jumps to now, so the other 0.4 s never reaches game time.
        Host.Step((float)Math.Min(now - _last, 0.1));
        _last = now;
    }

    static void Wait(double seconds)
    {
        // Steps frames until the real-time deadline; "wait 0.5" gives about 30 frames at the
        // 60-a-second cap.
        double until = Clock.Elapsed.TotalSeconds + seconds;
        while (Clock.Elapsed.TotalSeconds < until) Frame();
    }

    /// <summary>
    /// Invariant culture, so "0.5" parses the same under any system locale.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static bool Do(string line)
    {
        // Repeated spaces give no empty words; a blank line does nothing and keeps the loop going.
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        switch (w[0])
        {
            case "wait":
                Wait(F(w[1]));
                break;
            case "key":
                // Modifier words may come anywhere after the key name, as in "key S ctrl shift";
                // the 0.05 s wait lets the scene see the press.
                Host.Press(Enum.Parse<KeyCode>(w[1]), w.Contains("shift"), w.Contains("alt"), w.Contains("ctrl"));
                Wait(0.05);
                break;
            case "hold":
                // "hold W+LeftShift 1.5" presses both keys, keeps them down for 1.5 s of frames,
                // then releases them in the same order.
                var keys = w[1].Split('+').Select(Enum.Parse<KeyCode>).ToArray();
                foreach (var key in keys) Host.KeyDown(key);
                Wait(F(w[2]));
                foreach (var key in keys) Host.KeyUp(key);
                Wait(0.05);
                break;
            case "click":
                Host.Click(F(w[1]), F(w[2]));
                Wait(0.05);
                break;
            case "drag":
                Host.MouseDown(F(w[1]), F(w[2]));
                Wait(0.03);
                for (int i = 1; i <= 5; i++)
                {
                    // Five evenly spaced points from start to end. Dragging from 0 0 to 100 50
                    // visits 20 10, 40 20, 60 30, 80 40 and 100 50, with 0.03 s of frames between
                    // them, before the button is released at the end point.
                    Host.MouseDrag(F(w[1]) + (F(w[3]) - F(w[1])) * i / 5f, F(w[2]) + (F(w[4]) - F(w[2])) * i / 5f);
                    Wait(0.03);
                }
                Host.MouseUp(F(w[3]), F(w[4]));
                Wait(0.05);
                break;
            case "mouse":
                Host.MoveMouse(F(w[1]), F(w[2]));
                Wait(0.05);
                break;
            case "type":
                // Everything after "type " is passed as it stands, inner spaces included; "type"
                // alone types an empty string.
                Host.Type(line.Length > 5 ? line.Substring(5) : "");
                Wait(0.05);
                break;
            case "screen":
                // Newlines inside a control's text are escaped so each control stays on one output
                // line; a blank line ends the listing.
                foreach (var c in Host.Controls) Console.WriteLine(c.ToString().Replace("\n", "\\n"));
                Console.WriteLine();
                break;
            case "scene":
                // Inactive objects are included; each root starts a recursive walk in Print.
                foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include))
                    if (t.parent == null) Print(t, "");
                Console.WriteLine();
                break;
            case "send":
                // The first object with that name is used; unlike the scene listing, this search
                // is not passed FindObjectsInactive.Include. The optional fourth word goes to the
                // message as its argument, otherwise null.
                var target = UnityEngine.Object.FindObjectsByType<Transform>().FirstOrDefault(t => t.name == w[1]);
                if (target == null) Console.Error.WriteLine("no object named " + w[1]);
                else target.gameObject.SendMessage(w[2], w.Length > 3 ? w[3] : null);
                Wait(0.05);
                break;
            case "explode":
                var handler = UnityEngine.Object.FindAnyObjectByType<ExplotionHandler>();
                if (handler == null) Console.Error.WriteLine("no ExplotionHandler in this scene");
                else handler.ExplodeAt(new Vector3(F(w[1]), F(w[2]), F(w[3])), ExplosionType.Bullet);
                Wait(0.05);
                break;
            case "quit":
                return false;
            default:
                Console.Error.WriteLine("unknown action: " + w[0]);
                break;
        }
        return true;
    }

    // The objects with a part of their own (not only a mesh and a collider), with their lights and fog.
    static void Print(Transform t, string parentPath)
    {
        // Paths start with a slash, so a child Floor under the root Room prints as /Room/Floor.
        string path = parentPath + "/" + t.name;
        var go = t.gameObject;
        // An object whose components are all Transform, Renderer or Collider types counts as plain
        // and is left out, but a root is printed in any case.
        bool plain = go.GetComponents<Component>().All(c => c is Transform || c is Renderer || c is Collider);
        if (!plain || t.parent == null)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0} {1} pos {2} rot {3}",
                path, go.activeInHierarchy ? "on" : "off", t.position, t.eulerAngles);
            var light = go.GetComponent<Light>();
            if (light != null)
                line += string.Format(CultureInfo.InvariantCulture, " light {0} {1:0.##} {2}", light.color, light.intensity, light.enabled ? "on" : "off");
            var volume = go.GetComponent<Volume>();
            // Fog is reported only when the volume's profile holds a Fog override.
            if (volume != null && volume.profile.TryGet<Fog>(out var fog))
                line += string.Format(CultureInfo.InvariantCulture, " fog meanFreePath {0:0.##}", fog.meanFreePath.value);
            var puff = go.GetComponent<LocalVolumetricFog>();
            if (puff != null)
                line += string.Format(CultureInfo.InvariantCulture, " haze size {0} meanFreePath {1:0.###}", puff.parameters.size, puff.parameters.meanFreePath);
            Console.WriteLine(line);
        }
        // Children are walked even when their parent was left out, so parts under plain objects
        // still show.
        for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), path);
    }
}
