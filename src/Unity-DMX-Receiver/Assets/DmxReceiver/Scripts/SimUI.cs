/*
 * Holds the shared look of the simulator windows: a GUISkin and extra styles built lazily from
 * small rounded textures drawn in code, plus the palette colours. Windows call Begin at the start
 * of OnGUI to install the skin and a scale matrix, then lay out in points, whose screen size is
 * given by Width and Height. Every style getter, Logo and Panel calls Build first, so any entry
 * point builds the theme, and a null _skin is the only sign that it has not been built yet. The
 * static fields also carry window state shared between scripts: open tab, show mode, toolbar
 * presence and piano.
 */
using UnityEngine;

/// <summary>
/// Shared look for the standalone simulator windows: a dark rounded theme with one violet accent,
/// plus a toggle for auto-hiding them in show mode.
/// </summary>
public static class SimUI
{
    public enum Tab { None, Rig, Aim }

    public static Tab  ActiveTab = Tab.None;
    public static bool ShowMode;
    public static bool HasToolbar;     // SimToolbar present
    public static bool PianoOpen;

    public static float BottomInset;

    public static readonly Color Accent  = new Color(0.69f, 0.36f, 1.00f);   // #B05CFF
    /// <summary>
    /// One colour per logo bar, used in order from the shortest bar to the tallest.
    /// </summary>
    public static readonly Color[] Brand = { new Color(0.18f, 0.86f, 1.00f), new Color(0.25f, 0.47f, 1.00f), new Color(0.49f, 0.28f, 1.00f), new Color(0.88f, 0.31f, 0.98f) };
    public static readonly Color Text    = new Color(0.90f, 0.91f, 0.95f);
    public static readonly Color TextDim = new Color(0.60f, 0.62f, 0.70f);
    public static readonly Color Good    = new Color(0.45f, 0.85f, 0.50f);
    public static readonly Color Warn    = new Color(1.00f, 0.78f, 0.30f);
    public static readonly Color Bad     = new Color(1.00f, 0.45f, 0.42f);

    static GUISkin   _skin;
    /// <summary>
    /// Extra styles beyond the skin's standard ones; all are filled in Build and read through the
    /// getters below.
    /// </summary>
    static GUIStyle  _panel, _muted, _title, _accentButton, _small, _tiny, _swatch;
    static readonly Texture2D[] _brandBars = new Texture2D[4];

    /// <summary>The themed skin, built on first use.</summary>
    public static GUISkin Skin
    {
        get { Build(); return _skin; }
    }

    /// <summary>
    /// Interface scale applied in Begin(). Stepped in quarters (1.0, 1.25, 1.5...) from the window
    /// height, between 1 and 3.
    /// </summary>
    public static float Scale => Mathf.Clamp(Mathf.Round(Screen.height / 900f * 4f) / 4f, 1f, 3f);

    /// <summary>Size of the layout in points, after Scale.</summary>
    public static float Width  => Screen.width / Scale;
    /// <summary>
    /// A 1920×1080 window gives Scale 1.25 (1080 / 900 × 4 = 4.8, rounded to 5, divided by 4), so
    /// Width is 1536 and Height 864 points.
    /// </summary>
    public static float Height => Screen.height / Scale;

    /// <summary>
    /// Call first in OnGUI of every window: applies our skin and scales the GUI to the window height,
    /// so the same layout reads the same from 1000 px to 4K.
    /// </summary>
    public static void Begin()
    {
        // Goes through the Skin getter, so the first Begin also builds the theme.
        GUI.skin = Skin;
        float s = Scale;
        // Scales x and y only; every rect passed to GUI calls afterwards is in points and is
        // multiplied by s on screen.
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
    }

    /// <summary>Convert a point in the scaled GUI plane to screen pixels (bottom-left origin).</summary>
    public static Vector3 ToScreen(Vector2 gui) => new Vector3(gui.x * Scale, Screen.height - gui.y * Scale, 0);

    /// <summary>
    /// Each getter builds first, so a style can be read before any Begin call.
    /// </summary>
    public static GUIStyle Muted    { get { Build(); return _muted; } }
    public static GUIStyle Title    { get { Build(); return _title; } }
    public static GUIStyle Small    { get { Build(); return _small; } }
    public static GUIStyle TinyButton   { get { Build(); return _tiny; } }
    public static GUIStyle AccentButton { get { Build(); return _accentButton; } }
    public static GUIStyle Swatch       { get { Build(); return _swatch; } }

    /// <summary>
    /// The logo lockup: four rounded bars rising left to right, then the text in the title style.
    /// </summary>
    public static void Logo(float x, float y, float h, string text)
    {
        Build();

        // Bar width is 22% of h and the gap 10%; the heights rise from 45% to 99% of h in 18%
        // steps.
        float barW = h * 0.22f, gap = h * 0.1f;

        float[] heights = { h * 0.45f, h * 0.63f, h * 0.81f, h * 0.99f };

        for (int i = 0; i < 4; i++)
        {
            // Each bar is aligned to the bottom at y + h; a corner radius of half the bar width
            // rounds the ends fully, and a border width of 0 means the bar is filled.
            GUI.DrawTexture(new Rect(x, y + h - heights[i], barW, heights[i]), _brandBars[i],
                ScaleMode.StretchToFill, true, 0, Color.white, 0, barW * 0.5f);

            // With h = 24 each bar advances 5.28 + 2.4 points, so the text starts about 30.7 + 4
            // points right of x.
            x += barW + gap;
        }

        // A new style is made on each call; with h = 24 the font is 15 px.
        var style = new GUIStyle(_title) { fontSize = Mathf.RoundToInt(h * 0.62f), alignment = TextAnchor.MiddleLeft };
        GUI.Label(new Rect(x + 4, y, 300, h), text, style);
    }

    /// <summary>A dark rounded panel backing a window.</summary>
    public static void Panel(Rect r)
    {
        Build();
        GUI.Box(r, GUIContent.none, _panel);
    }

    static void Build()
    {
        // Built only once; every later call returns at once.
        if (_skin != null) return;

        // Works on a copy of whatever skin is current on the first call, so the built-in skin
        // stays unchanged.
        _skin = Object.Instantiate(GUI.skin);
        _skin.name = "SimUI";

        var panelTex   = Rounded(new Color(0.070f, 0.075f, 0.095f, 0.90f), new Color(1, 1, 1, 0.08f));
        var button     = Rounded(new Color(0.16f, 0.17f, 0.21f, 1f),       new Color(1, 1, 1, 0.07f));
        var buttonHot  = Rounded(new Color(0.22f, 0.23f, 0.29f, 1f),       new Color(1, 1, 1, 0.12f));
        var buttonOn   = Rounded(new Color(0.62f, 0.30f, 0.98f, 1f),       new Color(1, 1, 1, 0.22f));
        var fieldTex   = Rounded(new Color(0.04f, 0.045f, 0.06f, 1f),      new Color(1, 1, 1, 0.10f));
        var fieldFocus = Rounded(new Color(0.04f, 0.045f, 0.06f, 1f),      new Color(0.69f, 0.36f, 1f, 0.85f));
        var sliderTex  = Rounded(new Color(0.20f, 0.21f, 0.26f, 1f),       Color.clear);
        var thumb      = Rounded(new Color(0.69f, 0.36f, 1f, 1f),            Color.clear);

        // A 6-point border protects the rounded corners of the 16 px tile (radius 5) when the box
        // is stretched.
        _skin.box = new GUIStyle(_skin.box) { border = new RectOffset(6, 6, 6, 6) };
        _skin.box.normal.background = panelTex;

        _skin.label = new GUIStyle(_skin.label) { fontSize = 12, wordWrap = false };
        _skin.label.normal.textColor = Text;

        _skin.button = new GUIStyle(_skin.button) { border = new RectOffset(6, 6, 6, 6), fontSize = 12 };
        var b = _skin.button;
        b.normal.background = button;   b.normal.textColor = Text;
        b.hover.background  = buttonHot; b.hover.textColor  = Color.white;
        // The pressed state uses the accent fill, the same texture as AccentButton.
        b.active.background = buttonOn;  b.active.textColor = Color.white;
        b.focused.background = button;   b.focused.textColor = Text;
        b.padding = new RectOffset(8, 8, 3, 3);

        _skin.textField = new GUIStyle(_skin.textField) { border = new RectOffset(6, 6, 6, 6), fontSize = 12 };
        var tf = _skin.textField;
        tf.normal.background = fieldTex;   tf.normal.textColor = Text;
        tf.hover.background  = fieldTex;   tf.hover.textColor  = Text;
        tf.focused.background = fieldFocus; tf.focused.textColor = Color.white;
        tf.padding = new RectOffset(6, 6, 3, 3);

        _skin.toggle = new GUIStyle(_skin.toggle) { fontSize = 12 };
        var t = _skin.toggle;
        // Text colour is set in all four on/off and hover states so toggles read the same whether
        // checked or not.
        t.normal.textColor = t.hover.textColor = t.onNormal.textColor = t.onHover.textColor = Text;

        _skin.horizontalSlider = new GUIStyle(_skin.horizontalSlider)
        {
            border = new RectOffset(3, 3, 3, 3),
            fixedHeight = 6,
            margin = new RectOffset(0, 0, 7, 7)
        };
        _skin.horizontalSlider.normal.background = sliderTex;

        _skin.horizontalSliderThumb = new GUIStyle(_skin.horizontalSliderThumb)
        {
            border = new RectOffset(6, 6, 6, 6),
            fixedWidth = 14,
            fixedHeight = 14
        };
        _skin.horizontalSliderThumb.normal.background  = thumb;
        _skin.horizontalSliderThumb.hover.background   = thumb;
        _skin.horizontalSliderThumb.active.background  = thumb;

        _skin.verticalScrollbar = new GUIStyle(_skin.verticalScrollbar)
        {
            fixedWidth = 8, border = new RectOffset(3, 3, 3, 3)
        };
        _skin.verticalScrollbar.normal.background = sliderTex;
        _skin.verticalScrollbarThumb = new GUIStyle(_skin.verticalScrollbarThumb)
        {
            fixedWidth = 8, border = new RectOffset(6, 6, 6, 6)
        };
        _skin.verticalScrollbarThumb.normal.background = buttonHot;

        // Copied after the box was themed, so panels get the dark rounded fill.
        _panel = new GUIStyle(_skin.box);

        _muted = new GUIStyle(_skin.label);
        _muted.normal.textColor = TextDim;

        _small = new GUIStyle(_muted) { fontSize = 11 };

        _title = new GUIStyle(_skin.label) { fontSize = 13, fontStyle = FontStyle.Bold };

        // A compact square button for ▶/▼ disclosure arrows.
        _tiny = new GUIStyle(b) { padding = new RectOffset(0, 0, 0, 1), fontSize = 13, alignment = TextAnchor.MiddleCenter };

        // Starts from the themed button, whose pressed state is already the accent fill; only
        // normal and hover are changed to it.
        _accentButton = new GUIStyle(b);
        _accentButton.normal.background  = buttonOn;
        _accentButton.normal.textColor   = Color.white;
        _accentButton.hover.background   = buttonOn;
        _accentButton.hover.textColor    = Color.white;

        // A plain style not based on the skin: a white rounded tile with a half-transparent black
        // rim in all three states.
        _swatch = new GUIStyle { border = new RectOffset(6, 6, 6, 6) };
        _swatch.normal.background = _swatch.hover.background = _swatch.active.background = Rounded(Color.white, new Color(0, 0, 0, 0.5f));

        // The logo bars, one per brand colour, over clear so they float as marks
        for (int i = 0; i < 4; i++) _brandBars[i] = Rounded(Brand[i], Color.clear);
    }

    /// <summary>Small rounded tile with a 1 px rim, used as a box/button/field background.</summary>
    static Texture2D Rounded(Color fill, Color edge)
    {
        // 16×16 pixels with a corner radius of 5; the inner square [5,11] is where the fill is
        // flat.
        const int S = 16, r = 5;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave
        };

        for (int y = 0; y < S; y++)
        for (int x = 0; x < S; x++)
        {
            // Clamping finds the nearest point of the inner square; the distance from it minus r
            // is a signed distance to the rounded outline, for example −5 in the middle and about
            // +3.1 at a corner pixel.
            float cx = Mathf.Clamp(x + 0.5f, r, S - r), cy = Mathf.Clamp(y + 0.5f, r, S - r);
            float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy)) - r;
            // Alpha is 1 for d ≤ −0.5, 0 for d ≥ 0.5 and linear in between, which gives a
            // one-pixel soft edge.
            float a = Mathf.Clamp01(0.5f - d);      // antialiased edge
            // Pixels within 1.2 of the outline form the rim: the fill is moved toward the edge
            // colour by the edge's alpha, e.g. 8% for an alpha of 0.08. A clear edge leaves the
            // fill colour unchanged.
            Color c = d > -1.2f ? Color.Lerp(fill, edge, edge.a) : fill;
            // Rim pixels take the larger of the two alphas (0.90 for the panel) before the edge
            // falloff is applied.
            c.a = (d > -1.2f ? Mathf.Max(fill.a, edge.a) : fill.a) * a;
            tex.SetPixel(x, y, c);
        }

        // Uploads the SetPixel changes to the GPU; without this the texture would not show them.
        tex.Apply();
        return tex;
    }
}
