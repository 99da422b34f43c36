using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

public class PositionNoteTests : PluginTest
{
    readonly List<string> _got = new List<string>();

    /// <summary>The simulator with two heads, the plugin's edit port bound here; the first head selected on the Aim tab.</summary>
    DmxMovingHead Start()
    {
        Start(null);
        SendRig(Port, Aim.Rig(("h1", "mh", 11), ("h2", "mh", 21)));
        // The rig arrives over UDP and is taken up over frames, so this waits until h2's lamp and
        // points both exist.
        Assert.True(RunUntil(() => Aim.Lamp("h2") != null && RigEditor.Instance.TryGetPoints("h2", out _, out _)));
        Click("Aim / Move");
        Click("1");
        return Aim.Lamp("h1").GetComponent<DmxMovingHead>();
    }

    /// <summary>
    /// Drains every waiting datagram into _got first; unmatched ones stay for later calls.
    /// </summary>
    bool Got(Func<string, bool> match, out string msg)
    {
        while (Plugin.Available > 0) _got.Add(Take());
        msg = _got.FirstOrDefault(match);
        // Remove returns false for a null msg, so Got is true only on a match, which is then taken
        // out and not matched twice.
        return _got.Remove(msg);
    }

    /// <summary>Waits for the note (on) to reach the plugin.</summary>
    void Heard(int note) =>
        Assert.True(RunUntil(() => Got(m => m == "LIGHNOTE1\n{\"group\":1,\"note\":" + note + ",\"on\":true}", out _)), "no note " + note);

    /// <summary>Waits for the next rig edit and returns the fixture's entry.</summary>
    JsonElement Edit(string id)
    {
        string msg = null;
        Assert.True(RunUntil(() => Got(m => m.StartsWith("LIGHEDIT1\n"), out msg)), "no rig edit");
        // Skips the 10 characters of "LIGHEDIT1\n".
        return JsonDocument.Parse(msg.Substring(10)).RootElement.GetProperty("fixtures").EnumerateArray()
            .First(f => f.GetProperty("id").GetString() == id);
    }

    static Vector3 At(JsonElement p)
    {
        var at = p.GetProperty("at");
        return new Vector3(at.GetProperty("x").GetSingle(), at.GetProperty("y").GetSingle(), at.GetProperty("z").GetSingle());
    }

    [Fact]
    public void ClickInTheRoomSolvesSendsAndPlaysThePoint()
    {
        var head = Start();
        var spot = new Vector3(1f, -5.86f, 7f);
        Click("E");
        Aim.ClickAt(spot);

        Heard(28);                                   // E of the first free octave of group 1
        var h1 = Edit("h1");
        Assert.Equal(24, h1.GetProperty("pointNoteMin").GetInt32());
        var p = h1.GetProperty("points")[0];
        // n is the note's place in the octave: E is 4, so 24 + 4 = 28.
        Assert.Equal(4, p.GetProperty("n").GetInt32());
        Assert.InRange(Vector3.Distance(spot, At(p)), 0f, 0.01f);

        // the solved pan and tilt, played as DMX, point the head's beam at the spot
        int pan = (int)Math.Round(p.GetProperty("pan").GetSingle() * 65535), tilt = (int)Math.Round(p.GetProperty("tilt").GetSingle() * 65535);
        // Pan and tilt 0..1 become 16 bits, coarse byte then fine: the head at 11 uses 11/12 for
        // pan and 13/14 for tilt; 0.5 gives 32768, bytes 128 and 0.
        SendFrame(Port, (11, (byte)(pan >> 8)), (12, (byte)pan), (13, (byte)(tilt >> 8)), (14, (byte)tilt));
        var beam = Aim.Beam(head.lamp);
        // Waits until the receiver holds the frame before timing the turn.
        Assert.True(RunUntil(() => DmxUdpReceiver.Instance.Get(13) == tilt >> 8));
        Host.Run(2f);                                // turning takes at most 540° at 300°/s
        Assert.InRange(Vector3.Angle(beam.forward, spot - beam.position), 0f, 1f);
    }

    [Fact]
    public void OctaveClearCopyAndMoveSolveAgain()
    {
        var head = Start();
        var spot = new Vector3(-2f, -5.86f, 8f);
        Click("D");
        Aim.ClickAt(spot);
        Edit("h1");
        Click("+");
        var h1 = Edit("h1");
        // "+" moves the points one octave up, from 24 to 36, so D then plays 36 + 2 = 38.
        Assert.Equal(36, h1.GetProperty("pointNoteMin").GetInt32());
        Click("D");                       // unpick, pick again: the placed note plays
        Click("D");
        Heard(38);

        Click("2");                       // the second head copies the points, in a free octave
        Click("Copy from…");
        Click("h1");
        var h2 = Edit("h2");
        // h2 gets the first free octave of the group, 24.
        Assert.Equal(24, h2.GetProperty("pointNoteMin").GetInt32());
        var copied = h2.GetProperty("points")[0];
        Assert.Equal(2, copied.GetProperty("n").GetInt32());
        Assert.InRange(Vector3.Distance(spot, At(copied)), 0f, 0.01f);
        Click("D");
        Click("Clear point");
        Assert.Equal(0, Edit("h2").GetProperty("points").GetArrayLength());

        Click("1");                       // moved onto the floor: its point is solved again for the same spot
        var floor = new Vector3(3f, -5.86f, 10f);
        Aim.ClickAt(floor);
        Assert.InRange(Vector3.Distance(floor, head.transform.position), 0f, 0.02f);
        Assert.True(Vector3.Angle(Vector3.up, head.transform.up) < 0.1f, "not standing flush on the floor");
        var p = Edit("h1").GetProperty("points")[0];
        // Compared to 3 decimals: the new pan differs from the old.
        Assert.NotEqual(h1.GetProperty("points")[0].GetProperty("pan").GetSingle(), p.GetProperty("pan").GetSingle(), 3);
        Assert.InRange(Vector3.Distance(spot, At(p)), 0f, 0.01f);
    }
}
