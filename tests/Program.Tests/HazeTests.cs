/*
 * Tests that a fog-machine fixture driven over DMX spawns local fog puffs and thickens the scene's
 * global fog, and that the Haze slider sets the haze and keeps it across a fresh simulator. The
 * helpers read live scene state rather than cached references. Atmosphere and Puffs look up
 * objects afresh on each call, and Setting reads a component from the first Volume's profile.
 * Hazer sends one DMX value and waits until the receiver holds it, so each timed run starts with
 * the fog value already in place.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

public class HazeTests : SceneTest
{
    static SimAtmosphere Atmosphere => Object.FindAnyObjectByType<SimAtmosphere>();

    /// <summary>
    /// Returns null when the profile holds no component of that type, because TryGet leaves its out
    /// value at default.
    /// </summary>
    static T Setting<T>() where T : VolumeComponent
    {
        Object.FindAnyObjectByType<Volume>().profile.TryGet<T>(out var c);
        return c;
    }

    static int Puffs => Object.FindObjectsByType<LocalVolumetricFog>().Length;

    /// <summary>
    /// Waiting on the receiver's channel 1 matters because the fixture starts at address 1, so
    /// channel 1 is its first listed channel, "fog".
    /// </summary>
    static void Hazer(int port, byte output)
    {
        SendFrame(port, (1, output));
        Assert.True(RunUntil(() => DmxUdpReceiver.Instance.Get(1) == output));
    }

    [Fact]
    public void HazerBlowsPuffsAndThickensTheFogUntilItStops()
    {
        int port = FreePort();
        Scenes.Simulator(port, FreePort());
        // One type in the Fog category with channels fog and fan, and one fixture of it at address
        // 1.
        string rig = "{\"revision\":1,\"library\":[{\"typeId\":\"hz\",\"category\":\"Fog\",\"channels\":[\"fog\",\"fan\"]}]," +
                     "\"fixtures\":[{\"id\":\"hz1\",\"typeId\":\"hz\",\"dmxStartChannel\":1}]}";
        SendRig(port, rig);
        Assert.True(RunUntil(() => Object.FindAnyObjectByType<DmxFogMachine>() != null));
        // Baseline with no machine output; the hazy reading later has to be more than 0.5 below
        // this.
        float clear = Setting<Fog>().meanFreePath.value;
        Assert.Equal(0, Puffs);

        Hazer(port, 255);
        Host.Run(10f, 0.1f);
        // Ten seconds at full output must leave at least 2 puffs alive, and no more than 40.
        Assert.InRange(Puffs, 2, 40);
        float densest = Object.FindObjectsByType<LocalVolumetricFog>().Min(f => f.parameters.meanFreePath);
        Assert.True(densest < 0.15f, "fresh puff " + densest);   // about denseMeanFreePath (0.08) at full output
        float thick = Atmosphere.MachineHaze01, hazy = Setting<Fog>().meanFreePath.value;
        Assert.True(thick > 0.1f, "machine haze " + thick);
        Assert.True(hazy < clear - 0.5f, "fog " + hazy);

        Hazer(port, 0);
        Host.Run(13f, 0.5f);                                      // longer than a puff lives
        Assert.Equal(0, Puffs);
        // Once output is 0, the machine haze has to fall at least 5% below its peak.
        Assert.True(Atmosphere.MachineHaze01 < thick * 0.95f);
        Assert.True(Setting<Fog>().meanFreePath.value > hazy);

        Hazer(port, 255);
        Host.Run(1f, 0.1f);
        // The pattern "1}]}" only occurs at the end of the fixture entry, so the Replace adds
        // "enabled":false to hz1 alone.
        SendRig(port, rig.Replace("1}]}", "1,\"enabled\":false}]}"));   // switched off in the rig: its puffs go too
        Assert.True(RunUntil(() => Puffs == 0));

        // The profile's post-processing values are still checked after the rig changes: bloom
        // 0.35, ACES tonemapping, and screen-space reflection overridden to off.
        Assert.Equal(0.35f, Setting<Bloom>().intensity.value);
        Assert.Equal(TonemappingMode.ACES, Setting<Tonemapping>().mode.value);
        Assert.True(Setting<ScreenSpaceReflection>().enabled.overrideState);
        Assert.False(Setting<ScreenSpaceReflection>().enabled.value);
    }

    [Fact]
    public void HazeSliderSetsTheHazeAndIsRememberedNextRun()
    {
        Scenes.Simulator(FreePort(), FreePort());
        Host.Step(Dt);
        var label = Control("Haze", "label");
        // The slider is the first slider control found to the right of the Haze label.
        var slider = Host.Controls.First(c => c.kind == "slider" && c.rect.x > label.rect.x);
        // Clicks a quarter of the way along the track at its vertical middle, so the haze should
        // read 0.25.
        Host.Click(slider.rect.x + slider.rect.width * 0.25f, slider.rect.y + slider.rect.height / 2f);
        Host.Step(Dt);
        Host.Step(Dt);
        Assert.Equal(0.25f, Atmosphere.Haze01, 2);
        float fog = Setting<Fog>().meanFreePath.value;
        // Fog distance goes from 70 at no haze to 5 at full haze: Lerp(70, 5, 0.25) = 70 − 65 ×
        // 0.25 = 53.75.
        Assert.Equal(Mathf.Lerp(70f, 5f, 0.25f), fog, 1);

        // Clears the host and builds the simulator again, so the values read next can only come
        // from what was remembered.
        Host.Clear();
        Scenes.Simulator(FreePort(), FreePort());
        Host.Step(Dt);
        Assert.Equal(0.25f, Atmosphere.Haze01, 2);
        Assert.Equal(fog, Setting<Fog>().meanFreePath.value, 1);
    }
}
