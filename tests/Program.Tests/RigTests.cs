/*
 * Builds rigs in the simulator from LIGHRIG2 datagrams and checks the lamps the scene makes of
 * them: one per fixture whose type is known, shaped by the type's category, hung along the truss,
 * and matched by id when a later revision arrives. The constructor starts a simulator on port for
 * each test; Rig composes the JSON from a shared five-type library and Fx fixture strings, and
 * Lamp finds a DmxLamp by fixture id, inactive ones included. The moving-head tests then send raw
 * DMX frames to the same port and step frames to follow the head's pan, tilt and beam.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class RigTests : SceneTest
{
    /// <summary>
    /// One type per category, so each category's build can be checked; a head at channel 1 has pan
    /// on 2 and 3, tilt on 4 and 5 and speed on 6.
    /// </summary>
    const string Types =
        "{\"typeId\":\"par\",\"category\":\"Static\",\"channels\":[\"dimmer\",\"r\",\"g\",\"b\"]}," +
        "{\"typeId\":\"head\",\"category\":\"Moving\",\"channels\":[\"dimmer\",\"pan\",\"pan_fine\",\"tilt\",\"tilt_fine\",\"speed\"]}," +
        "{\"typeId\":\"bar\",\"category\":\"Strip\",\"channels\":[\"r\",\"g\",\"b\"]}," +
        "{\"typeId\":\"strobe\",\"category\":\"Effect\",\"channels\":[\"dimmer\",\"strobe\"]}," +
        "{\"typeId\":\"hazer\",\"category\":\"Fog\",\"channels\":[\"fog\"]}";

    readonly int port = FreePort();

    /// <summary>
    /// The second free port goes to the simulator but is never read by these tests.
    /// </summary>
    public RigTests() => Scenes.Simulator(port, FreePort());

    /// <summary>
    /// Doubled braces are literal braces in the interpolated string; the label repeats the id, and
    /// enabled is written as JSON true or false.
    /// </summary>
    static string Fx(string id, string type, int dmx, bool enabled = true) =>
        $"{{\"id\":\"{id}\",\"typeId\":\"{type}\",\"label\":\"{id}\",\"dmxStartChannel\":{dmx},\"enabled\":{(enabled ? "true" : "false")}}}";

    void Rig(int revision, params string[] fixtures) =>
        SendRig(port, $"{{\"revision\":{revision},\"library\":[{Types}],\"fixtures\":[{string.Join(",", fixtures)}]}}");

    /// <summary>
    /// Including inactive objects lets hidden and switched-off lamps be found; returns null when no
    /// lamp has the id.
    /// </summary>
    static DmxLamp Lamp(string id) =>
        Object.FindObjectsByType<DmxLamp>(FindObjectsInactive.Include).FirstOrDefault(l => l.fixtureId == id);

    [Fact]
    public void RigBuildsEachCategoryHungOnTheTruss()
    {
        // Addresses ten apart, so no two fixtures share channels.
        Rig(1, Fx("p", "par", 1), Fx("h", "head", 11), Fx("s", "bar", 21), Fx("e", "strobe", 31), Fx("f", "hazer", 41));
        // The hazer is last in the rig, so its lamp stands for the whole rig being built.
        Assert.True(RunUntil(() => Lamp("f") != null));

        var ids = new[] { "p", "h", "s", "e", "f" };
        Assert.Equal(new[] { 1, 11, 21, 31, 41 }, ids.Select(id => Lamp(id).startAddress));
        Assert.Equal(new[] { false, true, false, false, false }, ids.Select(id => Lamp(id).GetComponent<DmxMovingHead>() != null));
        Assert.Equal(new[] { false, false, false, false, true }, ids.Select(id => Lamp(id).GetComponent<DmxFogMachine>() != null));
        // The hazer has no target light, so its spot angle reads as null.
        Assert.Equal(new float?[] { 25f, 25f, 40f, 60f, null }, ids.Select(id => Lamp(id).targetLight?.spotAngle));

        var stage = StageSet.Instance;
        foreach (var id in ids)
        {
            var at = Lamp(id).transform.position;
            Assert.Equal(stage.HangPoint(0f).y, at.y, 3);
            Assert.Equal(stage.TrussZ, at.z, 3);
            Assert.InRange(at.x, stage.trussLeftX, stage.trussRightX);
        }
        // Five distinct x positions: no two lamps hang at the same spot.
        Assert.Equal(5, ids.Select(id => Lamp(id).transform.position.x).Distinct().Count());
    }

    [Fact]
    public void NextRigMatchesByIdRemovesRebuildsHidesAndSkipsUnknownTypes()
    {
        // A lamp built in the scene rather than from a rig, given the id hand so that the rig's
        // entry updates it in place.
        var hand = new GameObject("Hand-built lamp").AddComponent<DmxLamp>();
        hand.targetLight = hand.gameObject.AddComponent<Light>();
        hand.fixtureId = "hand";
        // A lamp with no Light and no head parts, carrying the id of the head m.
        var board = new GameObject("Lamp board").AddComponent<DmxLamp>();
        board.fixtureId = "m";
        // Type nope is not in the library, so x gets no lamp and the test checks that.
        Rig(1, Fx("x", "nope", 1), Fx("a", "par", 1), Fx("b", "par", 10), Fx("c", "head", 20), Fx("hand", "par", 30), Fx("m", "head", 60));
        Assert.True(RunUntil(() => Lamp("c") != null));
        Assert.Null(Lamp("x"));
        Assert.Equal(30, hand.startAddress);
        DmxLamp a = Lamp("a"), b = Lamp("b"), c = Lamp("c");
        Assert.NotNull(b);
        c.transform.position += Vector3.right;                   // moved by the user
        var cAt = c.transform.position;

        // Revision 2: a moves to 5, b and hand are gone, c turns from head to par, d is new and
        // disabled, m is unchanged.
        Rig(2, Fx("a", "par", 5), Fx("c", "par", 20), Fx("d", "par", 40, false), Fx("m", "head", 60));
        Assert.True(RunUntil(() => Lamp("d") != null));
        // Same object: a matching id updates the lamp instead of rebuilding it.
        Assert.Same(a, Lamp("a"));
        Assert.Equal(5, a.startAddress);
        // Unity's == reports a destroyed object as null though the reference is still held.
        Assert.True(b == null);                                   // spawned, gone from the rig: removed
        Assert.False(hand.gameObject.activeSelf);                 // hand-built, gone: switched off
        Assert.True(hand != null);
        Assert.True(c == null);                                   // Moving -> Static: rebuilt in place
        Assert.Null(Lamp("c").GetComponent<DmxMovingHead>());
        Assert.Equal(cAt, Lamp("c").transform.position);
        Assert.False(Lamp("d").gameObject.activeSelf);            // disabled: hidden
        Assert.True(Lamp("a").gameObject.activeSelf);
        Assert.False(board.gameObject.activeSelf);                // can't pan/tilt: switched off for a head
        Assert.Single(Object.FindObjectsByType<DmxMovingHead>(), h => h.lamp.fixtureId == "m");  // not one more each rig
    }

    /// <summary>
    /// A one-head rig at channel 1, so PanStep's channels 2, 3 and 6 are pan coarse, pan fine and
    /// speed.
    /// </summary>
    DmxMovingHead Head()
    {
        Rig(1, Fx("h", "head", 1));
        Assert.True(RunUntil(() => Lamp("h") != null));
        return Lamp("h").GetComponent<DmxMovingHead>();
    }

    float PanStep(DmxMovingHead head, byte speed)
    {
        // Pan 0xC0FF over the coarse and fine channels, speed as given; every other channel stays
        // zero.
        SendFrame(port, (2, 0xC0), (3, 0xFF), (6, speed));
        // Waits until the receiver holds this frame, so the step measures the new speed.
        Assert.True(RunUntil(() => DmxUdpReceiver.Instance.Get(6) == speed && DmxUdpReceiver.Instance.Get(2) == 0xC0));
        float before = head.CurrentPan;
        Host.Step(Dt);
        // Degrees moved in one frame of Dt.
        return head.CurrentPan - before;
    }

    [Fact]
    public void MovingHeadFollowsSixteenBitPanAtTheSpeedChannelsRate()
    {
        var head = Head();
        // Speed 255 moves 25 degrees a second and speed 0 moves 300, so one 1/60 s frame gives
        // about 0.417 and 5 degrees.
        Assert.Equal(25f * Dt, PanStep(head, 255), 3);            // slowest
        Assert.Equal(300f * Dt, PanStep(head, 0), 3);             // fastest
        // 0xC0FF is 49407; over 65535 that is about 0.754, minus 0.5 is 0.254, times 540 is about
        // 137.1 degrees.
        float target = (0xC0FF / 65535f - 0.5f) * 540f;           // coarse and fine byte
        Assert.True(RunUntil(() => Mathf.Abs(head.CurrentPan - target) < 0.001f));
        // eulerAngles gives 0..360, which this positive target can be compared against directly.
        Assert.Equal(target, head.yoke.localRotation.eulerAngles.y, 1);
    }

    [Fact]
    public void SolvedPanAndTiltPointTheHeadAtTheTarget()
    {
        var head = Head();
        var beam = head.lamp.targetLight.transform;
        var target = head.head.position + new Vector3(2f, -5f, 3f);
        // Solve gives pan and tilt as fractions of the full range, scaled to sixteen bits on the
        // next line.
        Assert.True(head.Solve(target, out float pan, out float tilt));
        int p = Mathf.RoundToInt(pan * 65535f), t = Mathf.RoundToInt(tilt * 65535f);
        // Each value goes out as high byte, then low byte; the byte cast keeps only the low eight
        // bits.
        SendFrame(port, (2, (byte)(p >> 8)), (3, (byte)p), (4, (byte)(t >> 8)), (5, (byte)t));
        // The beam must point within 0.2 degrees of the target.
        Assert.True(RunUntil(() => Vector3.Angle(beam.forward, target - beam.position) < 0.2f));

        Assert.False(head.Solve(head.head.position + Vector3.up * 3f, out _, out _));   // beyond the tilt range
    }
}
