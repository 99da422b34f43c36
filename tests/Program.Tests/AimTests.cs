/*
 * Tests the simulator's Aim / Move tab and where lamp aims are saved. The static Aim class builds
 * rig JSON, finds lamps by fixture id and turns world points into clicks. Each test drives the
 * scene with Host clicks and key presses, then checks beam direction, lamp position and the saved
 * files. Every click and key press is followed by two frames, because Host lets go of the button
 * or key only after the next frame. Rotations are compared with Turn, so a roll counts as a
 * difference too.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Rigs and clicks shared by the aiming, position-note and stage tests.</summary>
static class Aim
{
    /// <summary>
    /// Each tuple becomes one fixture whose label equals its id. The par type has four channels and
    /// the head six, so ("a","par",1) and ("b","par",5) use channels 1–4 and 5–8 without overlap.
    /// Ids and types go into the JSON unescaped, so they must not hold quotes or backslashes.
    /// </summary>
    public static string Rig(params (string id, string type, int dmx)[] f) =>
        "{\"revision\":1,\"library\":[{\"typeId\":\"par\",\"channels\":[\"dimmer\",\"r\",\"g\",\"b\"]}," +
        "{\"typeId\":\"mh\",\"category\":\"Moving\",\"channels\":[\"pan\",\"pan_fine\",\"tilt\",\"tilt_fine\",\"speed\",\"dimmer\"]}],\"fixtures\":[" +
        string.Join(",", f.Select(x => $"{{\"id\":\"{x.id}\",\"typeId\":\"{x.type}\",\"label\":\"{x.id}\",\"dmxStartChannel\":{x.dmx}}}")) + "]}";

    /// <summary>
    /// Gives null until a lamp with that fixture id exists, which is why callers wait for it with
    /// RunUntil.
    /// </summary>
    public static DmxLamp Lamp(string id) => Object.FindObjectsByType<DmxLamp>().FirstOrDefault(l => l.fixtureId == id);

    /// <summary>How far apart two rotations are, in degrees (forward and up together).</summary>
    public static float Turn(Quaternion a, Quaternion b) =>
        Vector3.Angle(a * Vector3.forward, b * Vector3.forward) + Vector3.Angle(a * Vector3.up, b * Vector3.up);

    public static Transform Beam(DmxLamp l) => l.targetLight.transform;

    /// <summary>Clicks the screen point where the world point is seen, and lets two frames pass.</summary>
    public static void ClickAt(Vector3 world)
    {
        // WorldToScreenPoint counts y from the bottom, while Host.Click takes pixels from the top,
        // hence the flip.
        var s = Camera.main.WorldToScreenPoint(world);
        Host.Click(s.x, Screen.height - s.y);
        // Host.Click presses now and queues the release to run after the next frame. The first
        // Step therefore sees the press and the second sees the release.
        Host.Step();
        Host.Step();
    }

    public static void Key(KeyCode key, bool shift = false, bool alt = false, bool ctrl = false)
    {
        Host.Press(key, shift, alt, ctrl);
        // Same two frames as ClickAt: Host.Press queues the key-up to run after the first of them.
        Host.Step();
        Host.Step();
    }
}

public class AimTests : SceneTest
{
    /// <summary>
    /// Pitch is the beam's elevation in degrees, positive when it points up. Yaw is its heading
    /// around y: 0 along +z and 90 along +x.
    /// </summary>
    static float Pitch(DmxLamp l) => Mathf.Asin(Aim.Beam(l).forward.y) * Mathf.Rad2Deg;
    static float Yaw(DmxLamp l) => Mathf.Atan2(Aim.Beam(l).forward.x, Aim.Beam(l).forward.z) * Mathf.Rad2Deg;
    /// <summary>
    /// The signed change from one heading to another, folded into -180..180. C#'s % keeps the sign
    /// of its left side, so 540 is added before the second %. For example, 179 to -179 gives (-358
    /// % 360 + 540) % 360 - 180 = 2.
    /// </summary>
    static float Turned(float from, float to) => ((to - from) % 360f + 540f) % 360f - 180f;

    /// <summary>The simulator with two pars from the rig, light 1 selected on the Aim tab.</summary>
    (DmxLamp, DmxLamp) SelectFirstOfTwo()
    {
        // The rig is sent to the first port; the second free port is only handed to
        // Scenes.Simulator.
        int port = FreePort();
        Scenes.Simulator(port, FreePort());
        SendRig(port, Aim.Rig(("a", "par", 1), ("b", "par", 5)));
        DmxLamp a = null, b = null;
        // The lambdas store each lamp as it appears, so both locals are set once RunUntil returns
        // true.
        Assert.True(RunUntil(() => (a = Aim.Lamp("a")) != null && (b = Aim.Lamp("b")) != null));
        Click("Aim / Move");
        Click("1");
        return (a, b);
    }

    [Fact]
    public void ClickInTheRoomAimsTheSelectedLightAndSavesIt()
    {
        var (a, b) = SelectFirstOfTwo();
        Assert.True(a.previewWhite);
        Assert.False(b.previewWhite);

        var spot = new Vector3(2f, -5.86f, 8f);
        Aim.ClickAt(spot);
        Assert.InRange(Vector3.Angle(Aim.Beam(a).forward, spot - Aim.Beam(a).position), 0f, 0.3f);
        // Run(0.6f) is 36 frames at 1/60 s. That is past the delay the last test measures, when a
        // save lands between 0.3 and 0.6 s after an aim.
        Host.Run(0.6f);
        Assert.True(File.Exists(Path.Combine(DataFolder, "lamp_aim_simulator.json")));
    }

    [Fact]
    public void KeysUndoResetMoveAllBackAndWhite()
    {
        var (a, b) = SelectFirstOfTwo();
        Vector3 home = a.transform.position;
        Quaternion homeRot = a.transform.rotation;

        // Up tilts by 5° with shift, 0.2° with alt; Right pans 1° toward screen right (-x), also when the beam faces the camera
        float pitch = Pitch(a), yaw = Yaw(a);
        Aim.Key(KeyCode.UpArrow, shift: true);
        Aim.Key(KeyCode.UpArrow, alt: true);
        // The shift and alt steps add up: 5 + 0.2 = 5.2 degrees of pitch.
        Assert.Equal(pitch + 5.2f, Pitch(a), 0.01f);
        Aim.Key(KeyCode.RightArrow);
        Assert.Equal(1f, Turned(yaw, Yaw(a)), 0.01f);
        Aim.ClickAt(new Vector3(2f, -5.86f, 8f));
        yaw = Yaw(a);
        var beforeRight = a.transform.rotation;
        Aim.Key(KeyCode.RightArrow);
        // The same key now reads as -1 in Yaw. The click left the beam facing another way, and the
        // pan follows the screen rather than the sign of Yaw.
        Assert.Equal(-1f, Turned(yaw, Yaw(a)), 0.01f);
        // Ctrl+Z undoes only the last pan, so the rotation from just before it comes back.
        Aim.Key(KeyCode.Z, ctrl: true);
        Assert.InRange(Aim.Turn(beforeRight, a.transform.rotation), 0f, 0.01f);
        // Reset goes back to the rotation the lamp had in the scene, dropping the click and both
        // key turns.
        Click("Reset");
        Assert.InRange(Aim.Turn(homeRot, a.transform.rotation), 0f, 0.01f);

        // Move: a par sits 0.3 m off the surface and keeps its aim
        Aim.Key(KeyCode.M);
        var place = new Vector3(-3f, -5.86f, 9f);
        Aim.ClickAt(place);
        // The par ends 0.3 m above the clicked point. Its rotation is still the scene rotation
        // that Reset restored.
        Assert.InRange(Vector3.Distance(place + Vector3.up * 0.3f, a.transform.position), 0f, 0.01f);
        Assert.InRange(Aim.Turn(homeRot, a.transform.rotation), 0f, 0.01f);

        // Escape ends the selection, so a stops shining white.
        Aim.Key(KeyCode.Escape);
        Assert.False(a.previewWhite);
        Click("[ ] All lights shine white", "toggle");
        Assert.True(a.previewWhite && b.previewWhite);
        Click("All back to scene");
        Assert.Equal(home, a.transform.position);

        Click("Aim / Move");   // the tab closed: nothing shines white, no numbers
        Assert.False(a.previewWhite || b.previewWhite);
        Assert.Null(Control("1"));
    }

    [Fact]
    public void AHungHeadMovedAlongTheCeilingKeepsItsTurn()
    {
        int port = FreePort();
        Scenes.Simulator(port, FreePort());
        SendRig(port, Aim.Rig(("h", "mh", 1)));
        DmxLamp h = null;
        Assert.True(RunUntil(() => (h = Aim.Lamp("h")) != null));
        Click("Aim / Move");
        Click("1");
        var hung = h.transform.rotation;
        // For the head, the clicked point is on the ceiling. It ends 0.01 m below that point,
        // where the par ended 0.3 m above, and it keeps the rotation it was hung with.
        var spot = new Vector3(2f, 2.2f, -1f);
        Aim.ClickAt(spot);
        Assert.InRange(Vector3.Distance(spot + Vector3.down * 0.01f, h.transform.position), 0f, 0.01f);
        Assert.InRange(Aim.Turn(hung, h.transform.rotation), 0f, 0.01f);
    }

    [Fact]
    public void PlacementSavedAfterHalfASecondLoadedNextStartOldSaveCopiedOnce()
    {
        // The new save folder and the older one both sit under DataFolder. The test expects the
        // old file to be copied to the new place on the first load and never again.
        string data = Path.Combine(DataFolder, "unity3d", "Co", "Sim");
        string save = Path.Combine(data, "lamp_aim_bar.json");
        string old = Path.Combine(DataFolder, "unity3d", "DefaultCompany", "Light", "lamp_aim_bar.json");
        Host.SetDataFolder(data);
        Directory.CreateDirectory(Path.GetDirectoryName(old));
        // An older save with one lamp at (x, 3, 0); the x tells which copy of the old file was
        // read.
        string Old(int x) => "{\"lamps\":[{\"path\":\"Lamp Bar/Lamp 1\",\"rotation\":{\"x\":0.7071068,\"y\":0,\"z\":0,\"w\":0.7071068}," +
                             $"\"hasPosition\":true,\"position\":{{\"x\":{x},\"y\":3,\"z\":0}}}}]}}";
        File.WriteAllText(old, Old(1));

        DmxLamp LoadBar()
        {
            // Builds only what the lamp bar needs, with a fresh port for the receiver. One Step
            // lets the scene start before Lamp 1 is looked up.
            Host.Load("bar", () =>
            {
                new GameObject("Main Camera").AddComponent<Camera>();
                new GameObject("DMX Receiver").AddComponent<DmxUdpReceiver>().port = FreePort();
                new GameObject("Lamp Bar").AddComponent<DmxLightRig>();
                var room = new GameObject("Room");
                room.AddComponent<HouseLights>();
                room.AddComponent<LampAimer>();
            });
            Host.Step();
            return Object.FindObjectsByType<DmxLamp>().First(l => l.name == "Lamp 1");
        }

        var lamp = LoadBar();
        // x = 1 shows the old save was read, and the new file exists right after loading.
        Assert.Equal(new Vector3(1f, 3f, 0f), lamp.transform.position);
        Assert.True(File.Exists(save));

        Assert.Null(Control("1"));     // no aiming while the room lights are off
        Aim.Key(KeyCode.L);
        Click("1");
        var spot = new Vector3(2f, 0f, 2f);
        Aim.ClickAt(spot);
        var aimed = lamp.transform.rotation;
        string before = File.ReadAllText(save);
        // Run(0.3f) is 18 frames and leaves the file unchanged; 0.3 s more changes it. The save
        // therefore lands between about 0.3 and 0.6 s after the aim.
        Host.Run(0.3f);
        Assert.Equal(before, File.ReadAllText(save));
        Host.Run(0.3f);
        Assert.NotEqual(before, File.ReadAllText(save));

        // The old save now says x = 9. After a reload the lamp is still at x = 1 and keeps the new
        // aim, so the new save is used and the old file is not copied over it again.
        File.WriteAllText(old, Old(9));
        Host.Clear();
        lamp = LoadBar();
        Assert.Equal(new Vector3(1f, 3f, 0f), lamp.transform.position);
        Assert.InRange(Aim.Turn(aimed, lamp.transform.rotation), 0f, 0.01f);
    }
}
