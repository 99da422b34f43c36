/*
 * Checks the house lights, a ceiling grid that the L key or a button fades on and off, with a
 * slider for brightness. The first test runs the full simulator, where the slider sits in the
 * toolbar. The second loads only the house lights and a rig editor, where the house lights draw
 * their own button and Level slider and the rig editor shows only while they are on.
 */
using UnityEngine;
using Xunit;

public class RoomLightsTests : SceneTest
{
    [Fact]
    public void LFadesTheCeilingGridInAndTheToolbarSliderSetsBrightness()
    {
        Scenes.Simulator(FreePort(), FreePort());
        Host.Step(Dt);
        var lights = Object.FindAnyObjectByType<HouseLights>().GetComponentsInChildren<Light>();
        // 27 m × 19.23 m at 6 m spacing: 4 × 3 lights, 0.4 m under the ceiling
        Assert.Equal(12, lights.Length);
        // Corner lights of the grid: the first at the low x and z end, the last at the high end.
        Assert.True(Vector3.Distance(new Vector3(-10.625f, 1.8f, -0.025f), lights[0].transform.position) < 0.01f);
        Assert.True(Vector3.Distance(new Vector3(9.625f, 1.8f, 12.795f), lights[11].transform.position) < 0.01f);
        Assert.All(lights, l => Assert.False(l.enabled));

        // Full intensity at the default level 25: 25 × 6.75 × (19.23 / 3) × 2.2, about 2379.7.
        float full = 25f * 6.75f * (19.23f / 3f) * 2.2f;
        Host.Press(KeyCode.L);
        Host.Run(0.1f);
        // After 0.1 s the lights are on but still below half.
        Assert.InRange(lights[0].intensity, 1f, full * 0.5f);   // fading in, not on at once
        Host.Run(0.4f);
        Assert.All(lights, l => Assert.True(l.enabled));
        Assert.Equal(full, lights[5].intensity, 0);

        var slider = Control("25", "slider");
        // Clicking three quarters along sets the level to 75, three times the default 25, so
        // intensity triples.
        Host.Click(slider.rect.x + slider.rect.width * 0.75f, slider.rect.y + 5f);
        Host.Step(Dt);
        Assert.Equal(full * 3f, lights[5].intensity, 0);

        Host.Press(KeyCode.L);
        Host.Run(0.5f);
        Assert.All(lights, l => Assert.False(l.enabled));
    }

    [Fact]
    public void WithoutToolbarItDrawsItsOwnButtonAndLevelSlider()
    {
        HouseLights house = null;
        Host.Load("room", () =>
        {
            // A scene with only these two objects and no toolbar.
            house = new GameObject("Room").AddComponent<HouseLights>();
            new GameObject("Rig Editor").AddComponent<RigEditor>();
        });
        Host.Step(Dt);
        Assert.Null(Control("Level", "label"));
        Assert.Null(Control("Rig  ·  0 lights", "label"));   // the rig editor shows while the lights are on

        Click("Room lights on  (L)");
        Assert.True(house.IsOn);
        var slider = Control("25", "slider");
        Assert.NotNull(Control("Level", "label"));
        Assert.NotNull(Control("Rig  ·  0 lights", "label"));
        // The slider's midpoint sets the level to 50, so its range is 0 to 100.
        Host.Click(slider.rect.x + slider.rect.width / 2f, slider.rect.y + 5f);
        Host.Step(Dt);
        Assert.Equal(50f, house.brightness, 1);

        Host.Press(KeyCode.L);
        Host.Run(0.5f);
        Assert.False(house.IsOn);
        Assert.NotNull(Control("Room lights on  (L)"));
        Assert.Null(Control("Level", "label"));
        Assert.Null(Control("Rig  ·  0 lights", "label"));
        Assert.All(house.GetComponentsInChildren<Light>(), l => Assert.False(l.enabled));
    }
}
