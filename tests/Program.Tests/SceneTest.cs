using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine stand-in is one world: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A test on a scene of its own: the stand-in's host stepped with a fixed time step, a temporary data
/// folder, and loopback UDP on free ports.
/// </summary>
public abstract class SceneTest : IDisposable
{
    /// <summary>
    /// Fixed step of 1/60 s. All timings in the tests count in these frames.
    /// </summary>
    protected const float Dt = 1f / 60f;
    protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "lightsim-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// UI and ability flags are static and outlive a test, so each test resets them before loading
    /// a scene.
    /// </summary>
    protected SceneTest()
    {
        Host.Clear();
        SimUI.ActiveTab = SimUI.Tab.None;
        SimUI.ShowMode = SimUI.HasToolbar = SimUI.PianoOpen = false;
        SimUI.BottomInset = 0f;
        PlayerAbilities.dash = PlayerAbilities.wallJump = false;
        Host.SetScreenSize(1600, 900);
        Host.SetDataFolder(DataFolder);
    }

    public void Dispose()
    {
        Host.Clear();
        if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
    }

    protected static int FreePort()
    {
        // Port 0 lets the OS pick a free port. The probe closes on return, so the port is free but
        // not reserved.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }

    protected static void Send(int port, byte[] data)
    {
        using var udp = new UdpClient();
        udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    /// <summary>A 512-byte DMX frame with the given channels (1-based) set.</summary>
    protected static void SendFrame(int port, params (int channel, byte value)[] values)
    {
        var frame = new byte[DmxUdpReceiver.FrameSize];
        // Channels are 1-based, so channel n goes at index n−1. Channel 0 or one past FrameSize
        // throws.
        foreach (var (channel, value) in values) frame[channel - 1] = value;
        Send(port, frame);
    }

    /// <summary>
    /// A rig packet is UTF-8 JSON after a header line, sent to the same port as DMX frames.
    /// </summary>
    protected static void SendRig(int port, string json) => Send(port, Encoding.UTF8.GetBytes("LIGHRIG2\n" + json));

    /// <summary>Steps frames (in real time, so the receiver's thread keeps up) until the condition holds.</summary>
    protected static bool RunUntil(Func<bool> condition, float maxSeconds = 3f)
    {
        // The limit counts stepped time, not wall time: 3 s is 180 steps, with 2 ms sleeps between
        // them.
        for (float t = 0f; t < maxSeconds; t += Dt)
        {
            Host.Step(Dt);
            if (condition()) return true;
            Thread.Sleep(2);
        }
        return false;
    }

    protected static GUIControl Control(string text, string kind = null) =>
        Host.Controls.LastOrDefault(c => c.text == text && (kind == null || c.kind == kind));

    /// <summary>Clicks the middle of the control showing the text, and lets two frames pass.</summary>
    protected static void Click(string text, string kind = "button")
    {
        var c = Control(text, kind) ?? throw new InvalidOperationException("nothing on screen shows " + text);
        Host.Click(c.rect.x + c.rect.width / 2f, c.rect.y + c.rect.height / 2f);
        Host.Step(Dt);
        Host.Step(Dt);
    }
}
