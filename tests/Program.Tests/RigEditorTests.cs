/*
 * Drives the rig editor end to end, with a loopback UDP socket bound to the simulator's edit port
 * acting as the plugin. PluginTest starts the simulator, opens the Rig tab and pushes a rig as a
 * LIGHRIG2 datagram through PluginSends, which waits until the receiver holds that revision before
 * a test acts. Edits the editor sends come back on the socket and are read through Received, Take
 * and Edit; Edit strips the LIGHEDIT1 header and parses the JSON. RigEditorTests clicks through
 * the UI, then checks the sent edits and what the screen shows once the plugin answers with a
 * newer revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>The simulator with a socket on its edit port standing for the plugin.</summary>
public abstract class PluginTest : SceneTest, IDisposable
{
    /// <summary>
    /// Port is where the simulator takes rigs and frames (SendRig goes there); EditPort is where
    /// the Plugin socket binds and so receives the editor's edits.
    /// </summary>
    protected readonly int Port = FreePort(), EditPort = FreePort();
    /// <summary>
    /// Null until Start runs; Dispose tolerates that through the null-conditional call.
    /// </summary>
    protected UdpClient Plugin;

    // Two 5-channel pars: "A" at 1 with octave 0 of group 1, "B" at 11 with its positions on octave 1.
    protected const string TwoPars = "'library':[{'typeId':'par','label':'Par','channels':['dimmer','r','g','b','strobe']}]," +
        "'fixtures':[{'id':'a','typeId':'par','label':'A','dmxStartChannel':1}," +
        "{'id':'b','typeId':'par','label':'B','dmxStartChannel':11,'pointNoteMin':36}]," +
        "'midiMappings':[{'fixtureId':'a','noteRangeMin':24,'noteRangeMax':35}]";

    /// <summary>
    /// Must run before the other helpers, since they all read Plugin; passing null starts the
    /// editor with no rig sent.
    /// </summary>
    protected void Start(string rig)
    {
        Scenes.Simulator(Port, EditPort);
        Plugin = new UdpClient(new IPEndPoint(IPAddress.Loopback, EditPort));
        // With this timeout, a Receive with nothing queued throws a SocketException after two
        // seconds instead of blocking the test forever.
        Plugin.Client.ReceiveTimeout = 2000;
        SimUI.ActiveTab = SimUI.Tab.Rig;
        // PluginSends detects arrival by matching the revision, so each later call in a test uses
        // a new number.
        if (rig != null) PluginSends(1, rig);
    }

    protected void PluginSends(int revision, string body)
    {
        // Bodies are written with single quotes and every ' becomes ", so a body cannot hold a
        // literal single quote; revision 2 with body 'x':1 becomes {"revision":2,"x":1}.
        SendRig(Port, ("{'revision':" + revision + "," + body + "}").Replace('\'', '"'));
        // Fails the test if the receiver has not parsed a rig with exactly this revision within
        // RunUntil's three seconds of frames.
        Assert.True(RunUntil(() => DmxUdpReceiver.Instance.Rig?.revision == revision));
        // One more frame after the rig is seen, before the test looks at the screen.
        Host.Step(Dt);
    }

    /// <summary>The next datagram the plugin gets while frames run, or null when none comes within the time.</summary>
    protected string Received(float seconds = 2f) => RunUntil(() => Plugin.Available > 0, seconds) ? Take() : null;

    /// <summary>The next datagram, waited for without running frames.</summary>
    protected string Take()
    {
        // Any with port 0 only fills the out slot; Receive overwrites it with the sender's
        // address.
        var from = new IPEndPoint(IPAddress.Any, 0);
        return Encoding.UTF8.GetString(Plugin.Receive(ref from));
    }

    /// <summary>The JSON of the next LIGHEDIT1 edit.</summary>
    protected object Edit()
    {
        // Received gives null on timeout, and StartsWith then fails instead of the test reading
        // nothing.
        string edit = Received();
        Assert.StartsWith("LIGHEDIT1\n", edit);
        // 10 is the length of "LIGHEDIT1\n", nine characters and the newline, so parsing starts at
        // the JSON.
        return MiniJson.Parse(edit.Substring(10));
    }

    /// <summary>
    /// The array under key in the next edit; EditOf("fixtures") is the whole fixture list the
    /// editor sends.
    /// </summary>
    protected List<object> EditOf(string key) => MiniJson.Arr(Edit(), key);

    protected static void ClickInRow(string rowText, string button)
    {
        // Throws if no control shows the row text, so a missing row fails at once.
        var row = Host.Controls.Last(c => c.text == rowText);
        // The button must share the row's vertical position within two pixels, so the same label
        // in another row is not picked.
        var b = Host.Controls.Last(c => c.text == button && Math.Abs(c.rect.y - row.rect.y) < 2f);
        Host.Click(b.rect.x + b.rect.width / 2f, b.rect.y + b.rect.height / 2f);
        Host.Run(2 * Dt);
    }

    /// <summary>
    /// Because PluginTest lists IDisposable again, disposal calls this method, not the base one; it
    /// closes the socket, then runs the base cleanup.
    /// </summary>
    public new void Dispose()
    {
        Plugin?.Dispose();
        base.Dispose();
    }
}

public class RigEditorTests : PluginTest
{
    [Fact]
    public void AddedLightGoesToAFreeAddressAndSlotAndThePluginsRevisionIsShown()
    {
        // TwoPars puts A on channels 1..5 and B on 11..15.
        Start(TwoPars);
        Click("+ Add light");
        var cancel = Control("Cancel");   // the picker lies in the panel: clicks there don't reach the aimer
        // The point one pixel above Cancel's bottom edge must lie inside the editor panel.
        Assert.True(RigEditor.PanelRect.Contains(new Vector2(cancel.rect.x, cancel.rect.yMax - 1f)));
        Click("Par   (5 channels)");

        // Index 2: the edit carries the whole rig, the two existing pars first, then the new
        // light.
        var added = EditOf("fixtures")[2];
        Assert.Equal("par", MiniJson.Str(added, "typeId"));
        Assert.Equal(6f, MiniJson.Num(added, "dmxStart"));     // 6..10 lies between A and B
        Assert.Equal(1f, MiniJson.Num(added, "group"));
        Assert.Equal(48f, MiniJson.Num(added, "noteMin"));     // octave 2: A has 0, B's positions 1
        // 48 to 59 is twelve notes, one octave.
        Assert.Equal(59f, MiniJson.Num(added, "noteMax"));

        // The plugin answers with revision 2, B renamed Back; the editor now shows the project's
        // label.
        PluginSends(2, TwoPars.Replace("'label':'B','dmxStartChannel':11", "'label':'Back','dmxStartChannel':11"));
        Assert.NotNull(Control("Back", "field"));
        // Two lights, not three: the count follows the project's rig, which still lists only A and
        // B.
        Assert.NotNull(Control("Rig  ·  2 lights", "label"));
        Assert.NotNull(Control("Saved in the DAW project", "label"));
    }

    [Fact]
    public void RemovingTakesASecondClickAndAnUnansweredEditIsReported()
    {
        Start(TwoPars);
        // The first click only arms the removal: nothing is sent and the cross becomes a ? button.
        ClickInRow("B", "✕");
        Assert.Null(Received(0.5f));
        Assert.NotNull(Control("Rig  ·  2 lights", "label"));

        ClickInRow("B", "?");
        // Marks the send time to check how long the editor waits for an answer.
        float sent = Time.unscaledTime;
        // The edit lists one fixture: B is gone, A remains.
        Assert.Single(EditOf("fixtures"));
        Assert.NotNull(Control("Sending to Pulsyn…", "label"));

        // No new revision ever arrives, so the editor reports the refusal and falls back.
        Assert.True(RunUntil(() => Control("Pulsyn did not accept the change (newer version needed?)", "label") != null, 4f));
        // The report comes no sooner than three seconds after the send.
        Assert.True(Time.unscaledTime - sent >= 3f);
        Assert.NotNull(Control("B", "field"));   // the project's copy again
    }

    [Fact]
    public void SharedChannelsAreWarnedAndATypedAddressIsSent()
    {
        const string warning = "Lights 1 and 2 use the same DMX channels";
        // B moves to 3, so its 3..7 overlaps A's 1..5.
        Start(TwoPars.Replace("'dmxStartChannel':11", "'dmxStartChannel':3"));
        Assert.NotNull(Control(warning, "label"));

        Click("3", "field");
        // The field held 3, so typing 1 makes 31.
        Host.Type("1");
        // Each keystroke sends an edit; at 31..35 B no longer overlaps A, and the warning goes.
        Assert.Equal(31f, MiniJson.Num(EditOf("fixtures")[1], "dmxStart"));
        Assert.Null(Control(warning, "label"));

        // Backspace returns the address to 3 and the overlap with it.
        Host.Press(KeyCode.Backspace);
        Assert.Equal(3f, MiniJson.Num(EditOf("fixtures")[1], "dmxStart"));
        Assert.NotNull(Control(warning, "label"));
    }

    [Fact]
    public void AnOctaveForColoursAndPositionsIsWarned()
    {
        // A's colours and B's positions both on octave 0 of group 1
        Start(TwoPars.Replace("'pointNoteMin':36", "'pointNoteMin':24"));
        Assert.NotNull(Control("Lights 1 and 2: octave 0 is both colours and positions", "label"));
    }

    [Fact]
    public void AModeFromTheFixtureBankGoesAlongWithTheEdit()
    {
        Start(TwoPars);
        Click("+ Add light");
        // The search needs the fixture bank, so the test waits until it reports Ready.
        Assert.True(RunUntil(() => FixtureBank.Ready));
        Host.Type("slimpar 7");
        Host.Step(Dt);
        Click("Chauvet DJ  SlimPAR 56", "label");

        // The chosen mode is not in the project, so the edit carries its definition under
        // fixtureTypes alongside the fixtures.
        var root = Edit();
        const string id = "bank_chauvet_dj_slimpar_56_7_channel";
        // The new light is third; the 6..10 gap between A and B holds only five channels, so seven
        // go after B.
        Assert.Equal(id, MiniJson.Str(MiniJson.Arr(root, "fixtures")[2], "typeId"));
        Assert.Equal(16f, MiniJson.Num(MiniJson.Arr(root, "fixtures")[2], "dmxStart"));   // 7 channels fit first at 16
        var type = Assert.Single(MiniJson.Arr(root, "fixtureTypes"));
        Assert.Equal(id, MiniJson.Str(type, "typeId"));
        Assert.Equal(7, MiniJson.Arr(type, "channels").Count);
    }
}
