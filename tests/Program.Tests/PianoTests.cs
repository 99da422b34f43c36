/*
 * Tests the on-screen piano, whose notes reach the plugin as a "LIGHNOTE1" line followed by JSON
 * with group, note and on. Note builds that expected text. A tap sends note-on at once and
 * note-off about a quarter to half a second later. Nothing is sent before a rig has arrived.
 */
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class PianoTests : PluginTest
{
    static string Note(int group, int note, bool on) =>
        "LIGHNOTE1\n{\"group\":" + group + ",\"note\":" + note + ",\"on\":" + (on ? "true" : "false") + "}";

    [Fact]
    public void TapSendsNoteOnThenNoteOffOnceARigHasCome()
    {
        Start(null);
        Host.Step(Dt);
        Piano.Tap(1, 60);
        Assert.Null(Received(0.5f));   // no rig yet: the plugin's address is not known

        PluginSends(1, TwoPars);
        Piano.Tap(2, 61);
        float tapped = Time.unscaledTime;
        Assert.Equal(Note(2, 61, true), Take());
        Host.Run(0.2f);
        Assert.False(SpinWait.SpinUntil(() => Plugin.Available > 0, 50));   // the note still sounds
        Assert.Equal(Note(2, 61, false), Received());
        // The note-off must come between 0.25 s and 0.5 s after the tap.
        Assert.InRange(Time.unscaledTime - tapped, 0.25f, 0.5f);
    }

    [Fact]
    public void KOpensThePanelWhoseKeysPlayItsGroup()
    {
        Start(TwoPars);
        SimUI.ActiveTab = SimUI.Tab.None;
        Host.Press(KeyCode.K);
        Host.Run(2 * Dt);
        Assert.True(SimUI.PianoOpen);
        Assert.True(Piano.PanelRect.height > 0f);
        // An open panel reserves 64 px at the bottom of the screen.
        Assert.Equal(64f, SimUI.BottomInset);

        var groupPlus = Host.Controls.First(c => c.text == "+");
        // The "+" control raises the panel's group from 1 to 2, as the note that follows shows.
        Host.Click(groupPlus.rect.x + 5f, groupPlus.rect.y + 5f);
        Host.Run(2 * Dt);
        Click("E");
        Assert.Equal(Note(2, 64, true), Take());   // octave 3: 24 + 36 + 4

        Host.Press(KeyCode.K);
        Host.Run(2 * Dt);
        Assert.False(SimUI.PianoOpen);
        // Closing the panel zeroes its rect and the inset and removes its key controls.
        Assert.Equal(Rect.zero, Piano.PanelRect);
        Assert.Equal(0f, SimUI.BottomInset);
        Assert.Null(Control("E"));
    }
}
