/*
 * Tests the lamp bar scene. The first test checks the lamp layout, the single UDP receiver on port
 * 5052, the HUD colour readout and moving a lamp with the aimer. The second test builds a scene in
 * code with its own receiver and a light template, and checks that the rig keeps that receiver and
 * copies the template per lamp. Shows passes if any HUD control's text starts with the given
 * prefix.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class LampBarTests : SceneTest
{
    static bool Shows(string start) => Host.Controls.Any(c => c.text.StartsWith(start));

    [Fact]
    public void LampBarBuildsLampsAndReceiverAndShowsTheirColours()
    {
        Scenes.LampBar();
        var rig = Object.FindAnyObjectByType<DmxLightRig>().transform;
        var lamps = rig.GetComponentsInChildren<DmxLamp>();
        // Eight lamps six channels apart, starting at address 1.
        Assert.Equal(new[] { 1, 7, 13, 19, 25, 31, 37, 43 }, lamps.Select(l => l.startAddress));
        Assert.NotNull(rig.Find("Floor"));
        Assert.Equal(5052, Assert.Single(Object.FindObjectsByType<DmxUdpReceiver>()).port);

        // sent again each frame, as another sender on 5052 may be sending too
        Assert.True(RunUntil(() =>
        {
            // Lamp 2 starts at address 7, so channel 9 is its third channel and shows up as B64.
            SendFrame(5052, (1, 255), (2, 128), (9, 64));
            return Shows("Lamp 1  @1   R255 G128 B0") && Shows("Lamp 2  @7   R0 G0 B64");
        }), "the HUD does not show the lamps' colours");
        Assert.True(Shows("DMX: receiving from bridge"));
        Assert.Contains(Host.Controls, c => c.text.StartsWith("IP for the bridge: ") && c.text.Contains("(port 5052;"));

        Aim.Key(KeyCode.L);   // the room lights on: the aimer moves lamp 1 onto the bar's floor
        Click("1");
        Aim.Key(KeyCode.M);
        var place = new Vector3(-2f, 0f, -3f);
        Aim.ClickAt(place);
        // The lamp has to end up 0.3 m above the clicked floor point, within 1 cm.
        Assert.InRange(Vector3.Distance(place + Vector3.up * 0.3f, lamps[0].transform.position), 0f, 0.01f);
    }

    [Fact]
    public void LampTemplateIsCopiedAndASceneReceiverKept()
    {
        int port = FreePort();
        Host.Load("lampbar", () =>
        {
            // The scene's own receiver, on a free port, is the one the rig must keep.
            new GameObject("DMX Receiver").AddComponent<DmxUdpReceiver>().port = port;
            var template = new GameObject("Template");
            new GameObject("Spot").AddComponent<Light>().transform.SetParent(template.transform);
            // The template is inactive, yet the copies are checked to be active.
            template.SetActive(false);
            var bar = new GameObject("Lamp Bar").AddComponent<DmxLightRig>();
            bar.lampPrefab = template;
            bar.lampCount = 3;
            bar.firstAddress = 10;
            bar.channelsPerLamp = 4;
        });
        Host.Step();

        Assert.Single(Object.FindObjectsByType<DmxUdpReceiver>());
        var lamps = Object.FindAnyObjectByType<DmxLightRig>().GetComponentsInChildren<DmxLamp>();
        // The addresses are firstAddress plus multiples of channelsPerLamp: 10, 10+4, 10+8.
        Assert.Equal(new[] { 10, 14, 18 }, lamps.Select(l => l.startAddress));
        Assert.All(lamps, l => Assert.True(l.gameObject.activeSelf && l.targetLight.transform.IsChildOf(l.transform)));
        Assert.Equal(3, Object.FindObjectsByType<Renderer>().Count(r => r.name.StartsWith("Lens Lamp ")));   // no renderer in the template: a lens each

        // Channel 14 is the first channel of lamp 2, so it shows as R200.
        SendFrame(port, (14, 200));
        Assert.True(RunUntil(() => Shows("Lamp 2  @14   R200 G0 B0")));
    }
}
