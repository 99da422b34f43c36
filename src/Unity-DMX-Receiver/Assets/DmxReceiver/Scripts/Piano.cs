using UnityEngine;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// A small keyboard along the bottom of the screen (K): plays notes for one group
/// through the Pulsyn plugin, so lights can be tried without the DAW playing.
/// Notes go by UDP to the plugin's edit port, as RigEditor sends its edits.
/// </summary>
public class Piano : MonoBehaviour
{
    const float PanelH = 64f;
    const float TapLength = 0.25f;   // seconds between note on and note off
    const int DefaultPort = 5058;   // RigEditor's pluginEditPort when there is no RigEditor

    static readonly string[] NoteNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

    struct PendingOff
    {
        public int group, note;
        public float at;
    }

    int _group = 1;
    int _octave = 3;
    UdpClient _udp;
    readonly List<PendingOff> _offs = new List<PendingOff>();

    // The area the panel covers on screen; empty while it is hidden.
    public static Rect PanelRect { get; private set; }

    static Piano _instance;

    void Awake()
    {
        _instance = this;
    }

    void OnDestroy()
    {
        if (_instance == this) _instance = null;
        PanelRect = Rect.zero;
        SimUI.BottomInset = 0f;
        _udp?.Close();
    }

    void Update()
    {
        // note offs that are due
        for (int i = _offs.Count - 1; i >= 0; i--)
        {
            if (Time.unscaledTime < _offs[i].at) continue;
            Send(_offs[i].group, _offs[i].note, false);
            _offs.RemoveAt(i);
        }
    }

    /// <summary>Plays a note briefly: note on now, note off a moment later.</summary>
    public static void Tap(int group, int note)
    {
        if (_instance == null) return;
        _instance.Send(group, note, true);
        _instance._offs.Add(new PendingOff { group = group, note = note, at = Time.unscaledTime + TapLength });
    }

    void Send(int group, int note, bool on)
    {
        var receiver = DmxUdpReceiver.Instance;
        if (receiver == null || receiver.PluginAddress == null) return;   // no rig has come yet

        int port = RigEditor.Instance != null ? RigEditor.Instance.pluginEditPort : DefaultPort;
        string msg = "LIGHNOTE1\n{\"group\":" + group + ",\"note\":" + note + ",\"on\":" + (on ? "true" : "false") + "}";

        try
        {
            if (_udp == null) _udp = new UdpClient();
            byte[] data = Encoding.UTF8.GetBytes(msg);
            _udp.Send(data, data.Length, new IPEndPoint(receiver.PluginAddress, port));
        }
        catch (Exception e)
        {
            Debug.LogWarning("Piano: could not send to the plugin: " + e.Message);
        }
    }

    // ---- drawing ----------------------------------------------------------

    void OnGUI()
    {
        var e = Event.current;
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.K && GUIUtility.keyboardControl == 0)
        {
            SimUI.PianoOpen = !SimUI.PianoOpen;
            e.Use();
        }

        if (!SimUI.PianoOpen || SimUI.ShowMode)
        {
            PanelRect = Rect.zero;
            SimUI.BottomInset = 0f;
            return;
        }

        SimUI.Begin();
        GUI.depth = 5;

        float w = SimUI.Width;
        float top = SimUI.Height - PanelH;
        var rect = new Rect(-6f, top, w + 12f, PanelH + 6f);
        PanelRect = rect;
        SimUI.BottomInset = PanelH;
        SimUI.Panel(rect);

        float x = 14f;
        float y = top + 10f;

        GUI.Label(new Rect(x, y + 2f, 60f, 22f), "Piano", SimUI.Title);
        x += 64f;

        // Group, 1 to 16, and octave, 0 to 7 (note = 24 + octave * 12 + key)
        x = Stepper(x, y, "Group", ref _group, 1, 16) + 82f;
        x = Stepper(x, y, "Octave", ref _octave, 0, 7) + 90f;

        // The twelve keys: the note plays on the mouse press
        const float keyW = 40f, keyH = 40f;
        float ky = top + (PanelH - keyH) / 2f;
        for (int k = 0; k < 12; k++)
        {
            var r = new Rect(x + k * (keyW + 4f), ky, keyW, keyH);
            int note = 24 + _octave * 12 + k;
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                Tap(_group, note);
                e.Use();
            }
            GUI.Button(r, NoteNames[k]);
        }
        x += 12 * (keyW + 4f) + 10f;

        var receiver = DmxUdpReceiver.Instance;
        if (receiver == null || receiver.PluginAddress == null)
            GUI.Label(new Rect(x, y + 3f, Mathf.Max(100f, w - x - 10f), 20f), "Waiting for the Pulsyn plugin: notes are not sent yet", SimUI.Small);
    }

    // A label with - and + around the value; returns x after the label.
    static float Stepper(float x, float y, string label, ref int value, int min, int max)
    {
        GUI.Label(new Rect(x, y + 3f, 46f, 20f), label, SimUI.Small);
        x += 46f;
        if (GUI.Button(new Rect(x, y, 20f, 22f), "-", SimUI.TinyButton) && value > min) value--;
        GUI.Label(new Rect(x + 24f, y + 2f, 22f, 20f), value.ToString());
        if (GUI.Button(new Rect(x + 46f, y, 20f, 22f), "+", SimUI.TinyButton) && value < max) value++;
        return x;
    }
}
