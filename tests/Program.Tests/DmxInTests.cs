/*
 * Sends one DMX frame over UDP and checks that a lamp starting at address 10 takes red, green and
 * blue from channels 10, 11 and 12 and turns its light on.
 */
using UnityEngine;
using Xunit;

public class DmxInTests : SceneTest
{
    [Fact]
    public void FrameOverUdpLightsTheLamp()
    {
        int port = FreePort();
        Light light = null;
        DmxLamp lamp = null;
        Host.Load("test", () =>
        {
            new GameObject("DMX Receiver").AddComponent<DmxUdpReceiver>().port = port;
            var lampGo = new GameObject("Lamp");
            light = lampGo.AddComponent<Light>();
            lamp = lampGo.AddComponent<DmxLamp>();
            lamp.targetLight = light;
            lamp.startAddress = 10;
        });

        SendFrame(port, (10, 255), (11, 128), (12, 0));
        Assert.True(RunUntil(() => lamp.CurrentColor.r > 0.99f));
        Assert.Equal(128f / 255f, lamp.CurrentColor.g, 3);
        Assert.Equal(0f, lamp.CurrentColor.b, 3);
        Assert.True(light.enabled);
    }
}
