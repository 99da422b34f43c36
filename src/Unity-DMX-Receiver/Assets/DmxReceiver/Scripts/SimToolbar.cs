/*
 * Draws the top toolbar with immediate-mode GUI on every OnGUI pass and handles the global F key
 * for show mode. Awake sets SimUI.HasToolbar, makes sure a Piano component sits on the same
 * object, and looks up HouseLights and SimAtmosphere when they are not assigned; OnDestroy clears
 * the flag. UI state is kept in SimUI's static fields (ShowMode, ActiveTab, PianoOpen), which this
 * toolbar writes. The right-hand controls are placed by moving a cursor leftwards from the screen
 * edge, so a missing atmosphere or house-lights object just drops its controls and leaves no gap.
 */
using UnityEngine;

/// <summary>
/// One dark toolbar across the top of the screen: input status on the left, the mode buttons in the
/// middle, show mode, haze and room lights on the right.
/// </summary>
public class SimToolbar : MonoBehaviour
{
    public HouseLights houseLights;
    public SimAtmosphere atmosphere;
    public float height = 40f;

    float _showHintUntil;

    void Awake()
    {
        SimUI.HasToolbar = true;
        if (GetComponent<Piano>() == null) gameObject.AddComponent<Piano>();
        if (houseLights == null) houseLights = FindAnyObjectByType<HouseLights>();
        if (atmosphere == null) atmosphere = FindAnyObjectByType<SimAtmosphere>();
    }

    void OnDestroy() => SimUI.HasToolbar = false;

    void OnGUI()
    {
        SimUI.Begin();
        // Lower GUI.depth values draw above higher ones, so this sets the toolbar's order relative
        // to other OnGUI scripts.
        GUI.depth = 0;

        // Global keys, anywhere on screen
        var e = Event.current;
        // Only reacts when no control has keyboard focus, so typing F into a text field does not
        // flip show mode; Use() stops other windows from seeing the key.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.F && GUIUtility.keyboardControl == 0)
        {
            SimUI.ShowMode = !SimUI.ShowMode;
            // Unscaled time keeps the 3 s hint the same length under any time scale.
            if (SimUI.ShowMode) _showHintUntil = Time.unscaledTime + 3f;
            e.Use();
        }

        if (SimUI.ShowMode)
        {
            // A short hint on how to get back
            if (Time.unscaledTime < _showHintUntil)
                GUI.Label(new Rect(12, 8, 300, 20), "Show mode  ·  F = show menus", SimUI.Small);

            // In show mode the rest of the toolbar is skipped entirely.
            return;
        }

        // Toolbar
        float w = SimUI.Width;
        float h = height;
        // The panel overhangs the screen edges by 6 points so its rounded corners and rim on the
        // top and sides fall off screen.
        SimUI.Panel(new Rect(-6, -6, w + 12, h + 6));

        const float pad = 14f;
        // Centres the 26-point-high controls vertically; with the default height of 40, cy = 7.
        float cy = (h - 26f) / 2f;

        // Left: the logo, then the input status
        SimUI.Logo(pad, cy, 24f, "PULSYN");
        var receiver = DmxUdpReceiver.Instance;
        string status = "No DMX receiver in the scene";
        Color dot = SimUI.Bad;
        // Without a receiver, the "no receiver" text and the Bad colour stay.
        if (receiver != null) receiver.GetStatus(out status, out dot);
        var dotStyle = new GUIStyle(SimUI.Title) { fontSize = 16 };
        dotStyle.normal.textColor = dot;
        float statusX = 170f;
        GUI.Label(new Rect(statusX, cy + 1, 20, 24), "●", dotStyle);
        // The status width is half the screen minus 360, at least 100, so the text stops before
        // the centred buttons.
        GUI.Label(new Rect(statusX + 18, cy + 4, Mathf.Max(100, w * 0.5f - 360f), 20), status, SimUI.Small);

        // Middle: the three buttons, kept clear of the status and the right side
        const float tw = 120f, iw = 92f;
        // The buttons take 120 + 120 + 92 plus two 6-point gaps = 344 points; on a 1536-point-wide
        // layout mx = 768 − 172 = 596.
        float midW = tw * 2 + iw + 12;
        float mx = w * 0.5f - midW / 2f;
        // Clicking the tab that is already open closes it (see Toggle).
        if (Tab(new Rect(mx, cy, tw, 26), "Rig",       SimUI.Tab.Rig)) Toggle(SimUI.Tab.Rig);
        if (Tab(new Rect(mx + tw + 6, cy, tw, 26), "Aim / Move", SimUI.Tab.Aim)) Toggle(SimUI.Tab.Aim);
        if (GUI.Button(new Rect(mx + tw * 2 + 12, cy, iw, 26), "Piano  (K)", SimUI.PianoOpen ? SimUI.AccentButton : GUI.skin.button))
            SimUI.PianoOpen = !SimUI.PianoOpen;

        // Right: Show mode
        float rx = w - 12f;
        rx -= 112;
        if (GUI.Button(new Rect(rx, cy, 112, 26), "Show mode  (F)"))
        { SimUI.ShowMode = true; _showHintUntil = Time.unscaledTime + 3f; }

        // Right: haze and room lights
        if (atmosphere != null)
        {
            rx -= 92;
            float nh = GUI.HorizontalSlider(new Rect(rx, cy + 10, 84, 14), atmosphere.Haze01, 0f, 1f);
            // Writes back only on a real change, because the setter saves to PlayerPrefs and
            // reapplies the whole volume.
            if (Mathf.Abs(nh - atmosphere.Haze01) > 0.001f) atmosphere.Haze01 = nh;
            rx -= 34;
            GUI.Label(new Rect(rx, cy + 4, 32, 20), "Haze", SimUI.Small);
            rx -= 10;
        }

        if (houseLights != null)
        {
            bool on = houseLights.IsOn;
            // The brightness slider is shown only while the room lights are on, and it takes its
            // space left of the haze controls.
            if (on)
            {
                rx -= 110;
                float nb = GUI.HorizontalSlider(new Rect(rx, cy + 10, 100, 14), houseLights.brightness, 0f, 100f);
                // Approximately filters out float noise so SetBrightness runs only when the slider
                // actually moved.
                if (!Mathf.Approximately(nb, houseLights.brightness)) houseLights.SetBrightness(nb);
            }
            rx -= 128;
            if (GUI.Button(new Rect(rx, cy, 120, 26),
                on ? "Room lights off (L)" : "Room lights on (L)", on ? SimUI.AccentButton : GUI.skin.button)) houseLights.Toggle();
        }
    }

    static bool Tab(Rect r, string text, SimUI.Tab tab) =>
        GUI.Button(r, text, SimUI.ActiveTab == tab ? SimUI.AccentButton : GUI.skin.button);

    /// <summary>
    /// Selecting the open tab gives None; any other choice switches to that tab, e.g. Aim while Rig
    /// is open gives Aim.
    /// </summary>
    static void Toggle(SimUI.Tab tab) => SimUI.ActiveTab = SimUI.ActiveTab == tab ? SimUI.Tab.None : tab;
}
