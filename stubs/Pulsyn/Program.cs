// Stand-in for the Pulsyn DAW plugin, for working on the simulator without a DAW.
// Sends the rig (LIGHRIG2) at start and every second and the 512-byte DMX frame
// about 30 times a second; takes rig edits (LIGHEDIT1) and notes (LIGHNOTE1) from
// the simulator, and ch/rig/quit lines on standard input.
//
//   dotnet run --project stubs/Pulsyn -- [--rig FILE] [--to HOST:PORT] [--listen PORT]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

static class Program
{
    const string RigHeader = "LIGHRIG2\n";
    const string EditHeader = "LIGHEDIT1\n";
    const string NoteHeader = "LIGHNOTE1\n";

    static readonly ManualResetEventSlim Quit = new ManualResetEventSlim();
    static readonly object SendLock = new object();
    static Rig _rig;
    static UdpClient _udp;
    static IPEndPoint _to;

    static int Main(string[] args)
    {
        string rigPath = Path.Combine(AppContext.BaseDirectory, "rig.json");
        string to = "127.0.0.1:5052";
        int listen = 5058;
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            if (args[i] == "--rig" && value != null)
            {
                rigPath = value;
            }
            else if (args[i] == "--to" && value != null)
            {
                to = value;
            }
            else if (args[i] == "--listen" && value != null && int.TryParse(value, out int port))
            {
                listen = port;
            }
            else
            {
                Console.Error.WriteLine("usage: Pulsyn [--rig FILE] [--to HOST:PORT] [--listen PORT]");
                return 2;
            }
            i++;
        }

        if (!IPEndPoint.TryParse(to.Replace("localhost", "127.0.0.1"), out _to) || _to.Port == 0)
        {
            Console.Error.WriteLine($"--to {to}: give an address and port, e.g. 127.0.0.1:5052");
            return 2;
        }
        try
        {
            _rig = Rig.Load(rigPath);
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, listen));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"cannot start: {e.Message}");
            return 1;
        }

        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            Quit.Set();
        };
        Console.WriteLine($"Pulsyn stand-in: rig \"{_rig.Name}\" ({_rig.FixtureCount} fixtures, revision {_rig.Revision}) from {rigPath}");
        Console.WriteLine($"sending to {_to}, listening on 127.0.0.1:{listen}. Commands: ch N V [N V ...], rig, quit");
        Start(ReceiveLoop, "receive");
        Start(SendLoop, "send");
        Start(InputLoop, "input");

        Quit.Wait();
        _udp.Close();
        Console.WriteLine("bye");
        return 0;
    }

    static void Start(ThreadStart loop, string name)
    {
        new Thread(loop) { IsBackground = true, Name = name }.Start();
    }

    // ---- to the simulator ----

    static void SendLoop()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double nextFrame = 0, nextRig = 0;
        while (!Quit.IsSet)
        {
            double now = clock.Elapsed.TotalMilliseconds;
            if (now >= nextRig)
            {
                SendRig();
                nextRig = now + 1000;
            }
            if (now >= nextFrame)
            {
                SendFrame();
                nextFrame = Math.Max(nextFrame + 1000.0 / 30, now - 100); // keep the pace, but don't catch up after a stall
            }
            Quit.Wait(TimeSpan.FromMilliseconds(Math.Max(1, Math.Min(nextFrame, nextRig) - clock.Elapsed.TotalMilliseconds)));
        }
    }

    static void SendRig()
    {
        string json;
        lock (_rig)
        {
            json = _rig.Json(false);
        }
        byte[] data = Encoding.UTF8.GetBytes(RigHeader + json);
        if (data.Length == 512)
        {
            data = Encoding.UTF8.GetBytes(RigHeader + json + "\n"); // exactly 512 bytes would read as a DMX frame
        }
        Send(data);
    }

    static void SendFrame()
    {
        byte[] frame;
        lock (_rig)
        {
            frame = _rig.Frame();
        }
        Send(frame);
    }

    static void Send(byte[] data)
    {
        lock (SendLock)
        {
            try
            {
                _udp.Send(data, data.Length, _to);
            }
            catch (SocketException)
            {
                // nobody listening yet; the next send tries again
            }
            catch (ObjectDisposedException)
            {
                // quitting
            }
        }
    }

    // ---- from the simulator ----

    static void ReceiveLoop()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (!Quit.IsSet)
        {
            byte[] data;
            try
            {
                data = _udp.Receive(ref from);
            }
            catch (SocketException)
            {
                continue; // e.g. Windows reports an earlier send nobody took
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            if (Quit.IsSet)
            {
                break; // the socket was closed under Receive
            }
            string text = Encoding.UTF8.GetString(data);
            try
            {
                if (text.StartsWith(EditHeader, StringComparison.Ordinal))
                {
                    var edit = (JsonObject)JsonNode.Parse(text.Substring(EditHeader.Length));
                    string line;
                    lock (_rig)
                    {
                        line = _rig.ApplyEdit(edit);
                    }
                    SendRig();
                    SendFrame();
                    Console.WriteLine(line);
                }
                else if (text.StartsWith(NoteHeader, StringComparison.Ordinal))
                {
                    var note = (JsonObject)JsonNode.Parse(text.Substring(NoteHeader.Length));
                    string line;
                    lock (_rig)
                    {
                        line = _rig.Note((int)note["group"], (int)note["note"], (bool)note["on"]);
                    }
                    SendFrame();
                    Console.WriteLine(line);
                }
                else
                {
                    Console.WriteLine($"ignored a datagram of {data.Length} bytes from {from}");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"ignored a bad message from {from}: {e.Message}");
            }
        }
    }

    // ---- standard input ----

    static void InputLoop()
    {
        string line;
        while ((line = Console.ReadLine()) != null) // end of input: keep running
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            if (words[0] == "quit")
            {
                Quit.Set();
                return;
            }
            if (words[0] == "rig")
            {
                lock (_rig)
                {
                    Console.WriteLine(_rig.Json(true));
                }
            }
            else if (words[0] == "ch" && words.Length >= 3 && words.Length % 2 == 1)
            {
                SetChannels(words);
            }
            else
            {
                Console.WriteLine("commands: ch N V [N V ...] (channel 1..512, value 0..255), rig, quit");
            }
        }
    }

    static void SetChannels(string[] words)
    {
        for (int i = 1; i < words.Length; i += 2)
        {
            if (!int.TryParse(words[i], out int channel) || channel < 1 || channel > 512
                || !int.TryParse(words[i + 1], out int value) || value < 0 || value > 255)
            {
                Console.WriteLine($"ch: {words[i]} {words[i + 1]} is not channel 1..512 and value 0..255; nothing set");
                return;
            }
        }
        var set = new StringBuilder("ch:");
        lock (_rig)
        {
            for (int i = 1; i < words.Length; i += 2)
            {
                _rig.SetChannel(int.Parse(words[i]), int.Parse(words[i + 1]));
                set.Append(' ').Append(words[i]).Append('=').Append(words[i + 1]);
            }
        }
        Console.WriteLine(set);
    }
}
