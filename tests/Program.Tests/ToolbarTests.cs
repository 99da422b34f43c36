/*
 * Checks the simulator's toolbar: F toggles show mode, which hides the menus behind a hint that
 * itself disappears; tabs and buttons switch SimUI's tab, the piano and the house lights; and
 * while a text field has focus, F, L and K act on none of those. Each test starts a full simulator
 * and runs a tenth of a second so the toolbar is drawn before clicks.
 */
using UnityEngine;
using Xunit;

public class ToolbarTests : SceneTest
{
    const string Hint = "Show mode  ·  F = show menus";

    [Fact]
    public void FHidesTheMenusBehindAShortHintAndBringsThemBack()
    {
        Scenes.Simulator(FreePort(), FreePort());
        Host.Run(0.1f);
        Assert.NotNull(Control("Rig"));

        Host.Press(KeyCode.F);
        Host.Run(0.1f);
        Assert.True(SimUI.ShowMode);
        Assert.Null(Control("Rig"));
        Assert.NotNull(Control(Hint, "label"));
        // Three seconds later the hint too is gone and nothing is drawn at all.
        Host.Run(3f);
        Assert.Empty(Host.Controls);

        Host.Press(KeyCode.F);
        Host.Run(0.1f);
        Assert.False(SimUI.ShowMode);
        Assert.NotNull(Control("Rig"));
        Assert.Null(Control(Hint, "label"));

        Click("Show mode  (F)");
        Assert.True(SimUI.ShowMode);
        Assert.NotNull(Control(Hint, "label"));
    }

    [Fact]
    public void TabsAndButtonsSwitchTheirModes()
    {
        Scenes.Simulator(FreePort(), FreePort());
        Host.Run(0.1f);

        Click("Rig");
        Assert.Equal(SimUI.Tab.Rig, SimUI.ActiveTab);
        Click("Aim / Move");
        Assert.Equal(SimUI.Tab.Aim, SimUI.ActiveTab);
        // Clicking the open tab again closes it, back to no tab.
        Click("Aim / Move");
        Assert.Equal(SimUI.Tab.None, SimUI.ActiveTab);

        Click("Piano  (K)");
        Assert.True(SimUI.PianoOpen);

        // The toolbar's label has one space before (L), unlike the house lights' own button.
        Click("Room lights on (L)");
        Assert.True(Object.FindAnyObjectByType<HouseLights>().IsOn);
        Assert.NotNull(Control("Room lights off (L)"));
    }

    [Fact]
    public void KeysAreTextWhileAFieldHasFocus()
    {
        int port = FreePort();
        Scenes.Simulator(port, FreePort());
        // A rig with no library; the fixture only needs a label to show as a field.
        SendRig(port, "{\"revision\":1,\"fixtures\":[{\"id\":\"a\",\"label\":\"Front\",\"dmxStartChannel\":1}]}");
        SimUI.ActiveTab = SimUI.Tab.Rig;
        Assert.True(RunUntil(() => Control("Front", "field") != null));

        Click("Front", "field");
        foreach (var key in new[] { KeyCode.F, KeyCode.L, KeyCode.K })
        {
            Host.Press(key);
            Host.Run(0.1f);
        }
        // The field keeps focus (kind field*) and none of the three shortcuts acted.
        Assert.NotNull(Control("Front", "field*"));
        Assert.False(SimUI.ShowMode);
        Assert.False(SimUI.PianoOpen);
        Assert.False(Object.FindAnyObjectByType<HouseLights>().IsOn);
    }
}
