/*
 * Tests how a DmxLamp reads a typed channel layout and how DmxUdpReceiver reports its state. Each
 * test loads a scene holding only a receiver on a free port. It then sends datagrams to that port
 * and steps frames until the result shows.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

public class DmxLampTests : SceneTest
{
    /// <summary>
    /// The port is set inside the build callback, so it is in place before Host.Load ends loading
    /// and runs Awake and OnEnable.
    /// </summary>
    DmxUdpReceiver Receiver(int port)
    {
        DmxUdpReceiver rx = null;
        Host.Load("test", () => (rx = new GameObject("DMX Receiver").AddComponent<DmxUdpReceiver>()).port = port);
        return rx;
    }

    // A lamp at address 1 with a fixture type's channels; the frame's channels are "channel:value".
    [Theory]
    [InlineData("[{\"id\":\"dimmer\",\"range\":[100,200]},\"r\",\"g\",\"b\"]", "1:150 2:255", 0.5f, 0f, 0f, false)]
    [InlineData("[{\"id\":\"dimmer\",\"active\":200},\"r\",\"g\",\"b\"]", "1:200 3:255", 0f, 1f, 0f, true)]
    [InlineData("[\"dimmer\",\"r\",\"g\",\"b\",{\"id\":\"shutter\",\"open\":255,\"closed\":0,\"active\":128}]", "1:255 2:255 5:0", 0f, 0f, 0f, false)]
    [InlineData("[\"dimmer\",\"r\",\"g\",\"b\",{\"id\":\"shutter\",\"open\":255,\"closed\":0,\"active\":128}]", "1:255 2:255 5:250", 1f, 0f, 0f, false)]
    [InlineData("[\"dimmer\",\"c\",\"m\",\"y\"]", "1:255 2:255 4:51", 0f, 1f, 0.8f, false)]
    [InlineData("[\"dimmer\",{\"id\":\"color_wheel\",\"slots\":[{\"dmx\":0,\"color\":\"#ffffff\"},{\"dmx\":10,\"color\":\"#ff0000\"},{\"dmx\":40,\"color\":\"#00ff00\"}]}]", "1:255 2:33", 0f, 1f, 0f, false)]
    [InlineData("[\"dimmer\",\"r\",\"g\",\"b\",{\"id\":\"strobe\",\"default\":0}]", "1:255 4:255 5:200", 0f, 0f, 1f, true)]
    public void TypedLayoutSetsTheColour(string channels, string frame, float r, float g, float b, bool blinks)
    {
        int port = FreePort();
        var rx = Receiver(port);
        var lamp = new GameObject("Lamp").AddComponent<DmxLamp>();
        lamp.targetLight = lamp.gameObject.AddComponent<Light>();
        lamp.Init();
        lamp.ApplyChannelLayout(1, DmxRigData.ParseType(MiniJson.Parse("{\"channels\":" + channels + "}")));

        // "1:150 2:255" becomes (1,150) and (2,255): a channel number and its byte value.
        var values = frame.Split(' ').Select(s => s.Split(':')).Select(p => (int.Parse(p[0]), byte.Parse(p[1]))).ToArray();
        SendFrame(port, values);
        // IsReceiving turning true shows the frame has arrived before any colour is sampled.
        Assert.True(RunUntil(() => rx.IsReceiving));

        Color peak = Color.black;
        bool dark = false;
        // Twenty frames are sampled, keeping the brightest colour and noting whether any frame was
        // dark, so a lamp that flashes is caught.
        for (int i = 0; i < 20; i++)
        {
            Host.Step(Dt);
            var c = lamp.CurrentColor;
            if (c.r + c.g + c.b > peak.r + peak.g + peak.b) peak = c;
            dark |= c.r + c.g + c.b < 0.001f;
        }
        // Traced from the rows: 150 in a 100–200 dimmer range is half, so red is 0.5. c 255, m 0
        // and y 51 give red 0, green 1 and blue 1 - 51/255 = 0.8. A wheel value of 33 is 7 from
        // the slot at 40 and 23 from the one at 10, and the expected colour is the green of 40.
        Assert.Equal(r, peak.r, 2);
        Assert.Equal(g, peak.g, 2);
        Assert.Equal(b, peak.b, 2);
        // Blinking means some frame went dark while another was lit. A lamp that stays dark
        // throughout, as with the shutter at its closed value 0, does not count as blinking.
        Assert.Equal(blinks, dark && peak.r + peak.g + peak.b > 0f);
    }

    [Fact]
    public void StatusTellsWaitingReceivingAndRigSizeAndIgnoresShortDatagrams()
    {
        int port = FreePort();
        var rx = Receiver(port);
        Host.Step(Dt);
        rx.GetStatus(out var text, out _);
        Assert.StartsWith("Waiting for Pulsyn", text);

        // A datagram one byte short of a frame is dropped. Channel 1 stays 0 and the status still
        // says it is waiting.
        var stray = new byte[DmxUdpReceiver.FrameSize - 1];
        stray[0] = 255;
        Send(port, stray);
        Assert.False(RunUntil(() => rx.Get(1) != 0, 0.5f));
        rx.GetStatus(out text, out _);
        Assert.StartsWith("Waiting for Pulsyn", text);

        SendRig(port, "{\"revision\":1,\"fixtures\":[{\"id\":\"a\",\"typeId\":\"t\"},{\"id\":\"b\",\"typeId\":\"t\"}]}");
        // Sends 80 frames with channels 1, 7 and 512 set, sleeping 5 ms between sends so they
        // arrive spread over the steps. The status then shows a positive rate, the three nonzero
        // channels and the rig's two fixtures.
        for (int i = 0; i < 80; i++) { SendFrame(port, (1, 255), (7, 9), (512, 1)); Thread.Sleep(5); Host.Step(Dt); }
        rx.GetStatus(out text, out _);
        Assert.Matches(@"^Receiving [1-9]\d*/s  ·  3 channels lit  ·  rig: 2 lights$", text);
    }

    [Fact]
    public void StatusTellsWhenThePortIsTaken()
    {
        int port = FreePort();
        // Binding the port on loopback first makes the receiver fail to open it. The using
        // statement frees the port when the test ends.
        using var taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        var rx = Receiver(port);
        Host.Step(Dt);
        rx.GetStatus(out var text, out _);
        Assert.StartsWith("Could not open port " + port, text);
    }
}
