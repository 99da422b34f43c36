// Stand-in for the Unity engine, its own part: what the host (example/ and the tests) uses to load a
// scene, step frames, feed the user's input and read what the windows show.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Host
    {
        static readonly List<Action> _afterNextFrame = new List<Action>();

        /// <summary>Name of the scene being built (GameObject.scene.name).</summary>
        public static string SceneName { get; set; } = "SampleScene";

        /// <summary>Builds a scene: components get Awake and OnEnable once everything is in place, as when Unity loads it.</summary>
        public static void Load(string sceneName, Action build)
        {
            SceneName = sceneName;
            Engine.loading = true;
            try { build(); }
            finally { Engine.EndLoading(); }
        }

        /// <summary>Destroys every object and forgets the input and the GUI state.</summary>
        public static void Clear()
        {
            Engine.Clear();
            Input.Clear();
            GUI.Reset();
            _afterNextFrame.Clear();
        }

        /// <summary>One frame of dt seconds: input, Start, FixedUpdate and physics, Update, LateUpdate, OnGUI, end of frame.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            var later = _afterNextFrame.ToArray();
            _afterNextFrame.Clear();
            Engine.Frame(dt);
            foreach (var a in later) a();
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        public static void SetScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        public static void SetDataFolder(string path) => Application.persistentDataPath = path;

        /// <summary>What the windows showed in the last repaint, one control a line: x y kind text.</summary>
        public static IReadOnlyList<GUIControl> Controls => GUI.recorded;

        // ---- input -----------------------------------------------------------------

        public static void KeyDown(KeyCode key, bool shift = false, bool alt = false, bool ctrl = false)
        {
            Input.pressNext.Add(key);
            GUI.queue.Add(new Event(EventType.KeyDown) { keyCode = key, shift = shift, alt = alt, control = ctrl, screenPosition = Mouse });
        }

        public static void KeyUp(KeyCode key)
        {
            Input.releaseNext.Add(key);
            GUI.queue.Add(new Event(EventType.KeyUp) { keyCode = key, screenPosition = Mouse });
        }

        /// <summary>Presses the key now and lets it go a frame later.</summary>
        public static void Press(KeyCode key, bool shift = false, bool alt = false, bool ctrl = false)
        {
            KeyDown(key, shift, alt, ctrl);
            _afterNextFrame.Add(() => KeyUp(key));
        }

        /// <summary>Characters typed into the focused text field.</summary>
        public static void Type(string text)
        {
            foreach (char c in text)
                GUI.queue.Add(new Event(EventType.KeyDown) { character = c, screenPosition = Mouse });
        }

        static Vector2 Mouse => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

        static void MouseEvent(EventType type, float x, float y)
        {
            Input.mousePosition = new Vector3(x, Screen.height - y, 0f);
            GUI.queue.Add(new Event(type) { screenPosition = new Vector2(x, y) });
        }

        /// <summary>Left mouse at a screen point (pixels, top-left origin).</summary>
        public static void MouseDown(float x, float y) => MouseEvent(EventType.MouseDown, x, y);
        public static void MouseDrag(float x, float y) => MouseEvent(EventType.MouseDrag, x, y);
        public static void MouseUp(float x, float y) => MouseEvent(EventType.MouseUp, x, y);

        /// <summary>Mouse down now, up a frame later.</summary>
        public static void Click(float x, float y)
        {
            MouseDown(x, y);
            _afterNextFrame.Add(() => MouseUp(x, y));
        }

        /// <summary>Moves the mouse by pixels during the next frame (looking around).</summary>
        public static void MoveMouse(float dx, float dy) => Input.mouseDeltaNext += new Vector2(dx, dy);
    }
}
