// Stand-in for the Unity engine (written from the project's callers, not from Unity's source):
// the player loop. Awake and OnEnable when a component joins an active object, Start before its first
// Update, FixedUpdate every 0.02 s with the physics, Update, LateUpdate, OnGUI, and the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(Object obj, float at)> _pendingDestroy = new List<(Object, float)>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        internal static bool loading;
        static readonly List<Component> _loaded = new List<Component>();
        static float _fixedAccumulator;

        // ---- messages ---------------------------------------------------------

        static MethodInfo Method(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return _methods[(type, name)] = m;
        }

        internal static bool Has(MonoBehaviour mb, string name) => Method(mb.GetType(), name) != null;

        internal static void Call(MonoBehaviour mb, string name, object arg = null)
        {
            var m = Method(mb.GetType(), name);
            if (m == null) return;
            var ps = m.GetParameters();
            object[] args = null;
            if (ps.Length == 1)
            {
                var pt = ps[0].ParameterType;
                if (arg != null && !pt.IsInstanceOfType(arg))
                    arg = Convert.ChangeType(arg, pt, CultureInfo.InvariantCulture);
                args = new[] { arg };
            }
            try
            {
                m.Invoke(mb, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        // ---- lifecycle --------------------------------------------------------

        internal static bool IsLive(Behaviour b) =>
            !b.destroyed && b.enabled && b.gameObject.activeInHierarchy && (!(b is MonoBehaviour mb) || mb.awoken);

        internal static void Added(Component c)
        {
            if (loading)
            {
                _loaded.Add(c);
                return;
            }
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy) Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken || mb.destroyed) return;
            mb.awoken = true;
            Call(mb, "Awake");
            if (IsLive(mb)) Call(mb, "OnEnable");
        }

        internal static void EndLoading()
        {
            loading = false;
            var list = _loaded.ToList();
            _loaded.Clear();
            foreach (var c in list)
                if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy)
                    Wake(mb);
        }

        internal static List<MonoBehaviour> ActiveBehaviours(GameObject go) =>
            go.GetComponentsInChildren<MonoBehaviour>(true).Where(IsLive).ToList();

        internal static void ActivationChanged(GameObject go, List<MonoBehaviour> before)
        {
            if (loading) return;
            foreach (var mb in before)
                if (!IsLive(mb))
                {
                    Call(mb, "OnDisable");
                    StopCoroutines(mb);
                }
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!mb.gameObject.activeInHierarchy) continue;
                if (!mb.awoken) Wake(mb);
                else if (!before.Contains(mb) && IsLive(mb)) Call(mb, "OnEnable");
            }
        }

        internal static void EnabledChanged(Behaviour b, bool wasLive)
        {
            if (!(b is MonoBehaviour mb) || loading) return;
            bool live = IsLive(mb);
            if (live && !wasLive) Call(mb, "OnEnable");
            else if (!live && wasLive) Call(mb, "OnDisable");
        }

        internal static void ScheduleDestroy(Object obj, float at) => _pendingDestroy.Add((obj, at));

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray())
                    DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray().Reverse())
                    DestroyComponent(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Transform) DestroyNow(c.gameObject);
                else DestroyComponent(c);
            }
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (IsLive(mb)) Call(mb, "OnDisable");
                if (mb.awoken) Call(mb, "OnDestroy");
                StopCoroutines(mb);
            }
            c.destroyed = true;
            if (!(c is Transform)) c.gameObject.components.Remove(c);
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go))
                {
                    yield return go;
                    continue;
                }
                foreach (var c in go.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c))
                        yield return c;
            }
        }

        // ---- cloning ------------------------------------------------------------

        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            bool wasLoading = loading;
            loading = true;
            var copy = CloneTree(original, parent, map);
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, (Component)pair.Value, map);
            loading = wasLoading;
            if (!wasLoading) EndLoading();
            return copy;
        }

        static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            // Only a clone made without a parent gets "(Clone)" appended in this stub; Unity's
            // Instantiate appends it to the new root object's name whether or not a parent is
            // given.
            var go = new GameObject(parent == null ? original.name + "(Clone)" : original.name);
            go.activeSelfValue = original.activeSelf;
            go.layer = original.layer;
            map[original] = go;
            map[original.transform] = go.transform;
            var t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = original.transform.localPosition;
            t.localRotation = original.transform.localRotation;
            t.localScale = original.transform.localScale;
            foreach (var c in original.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = go;
                go.components.Add(nc);
                _loaded.Add(nc);
                map[c] = nc;
            }
            foreach (var child in original.transform.children)
                CloneTree(child.gameObject, t, map);
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
            // Only generic lists get a fresh copy with remapped references. An array, or an
            // instance of a serializable class, is handed to the clone as the very instance the
            // original holds, and object references inside an array are not remapped. Unity's
            // Instantiate gives the clone its own serialized copies.
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }

        // ---- coroutines -----------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            _coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in _coroutines)
                if (co.owner == (object)owner)
                    co.stopped = true;
        }

        // Runs the coroutine to its next yield.
        static void Advance(Coroutine co)
        {
            co.waitingFor = null;
            if (!co.stopped)
            {
                bool more = false;
                try { more = co.routine.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.stopped = true;
                }
                if (more)
                {
                    co.waitingFor = co.routine.Current;
                    return;
                }
            }
            co.done = true;
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (co.stopped || co.done) continue;
                // In this stub, any yielded value other than WaitForEndOfFrame or a Coroutine
                // resumes at the next pass after Update, so a WaitForSeconds gives no delay,
                // unlike Unity. Also, a coroutine started during Update is resumed again in that
                // same frame, whereas Unity resumes it after yield null in the next frame.
                bool ready = co.waitingFor switch
                {
                    WaitForEndOfFrame _ => endOfFrame,
                    Coroutine other => !endOfFrame && (other.done || other.stopped),
                    _ => !endOfFrame,
                };
                if (ready) Advance(co);
            }
            _coroutines.RemoveAll(c => c.stopped || c.done);
        }

        // ---- the frame ----------------------------------------------------------

        static List<MonoBehaviour> Live(string message) =>
            Find(typeof(MonoBehaviour), false).Cast<MonoBehaviour>().Where(mb => IsLive(mb) && Has(mb, message)).ToList();

        internal static void Frame(float dt)
        {
            Time.Advance(dt);
            Input.BeginFrame();

            foreach (var mb in Find(typeof(MonoBehaviour), false).Cast<MonoBehaviour>().ToList())
                if (!mb.started && IsLive(mb))
                {
                    mb.started = true;
                    Call(mb, "Start");
                }

            _fixedAccumulator += dt;
            while (_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixed();
                foreach (var mb in Live("FixedUpdate"))
                    if (IsLive(mb) && mb.started) Call(mb, "FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                Time.EndFixed();
            }

            foreach (var mb in Live("Update"))
                if (IsLive(mb) && mb.started) Call(mb, "Update");
            ResumeCoroutines(false);
            foreach (var mb in Live("LateUpdate"))
                if (IsLive(mb) && mb.started) Call(mb, "LateUpdate");

            GUI.RunFrame(Live("OnGUI"));

            ResumeCoroutines(true);
            foreach (var (obj, at) in _pendingDestroy.ToArray())
                if (at <= Time.time + 1e-5f)
                {
                    _pendingDestroy.Remove((obj, at));
                    DestroyNow(obj);
                }
        }

        /// <summary>Calls OnGUI on each behaviour, with GUI.depth starting at 0; the depth it leaves is kept.</summary>
        internal static void CallOnGUI(MonoBehaviour mb)
        {
            if (!IsLive(mb)) return;
            GUI.depth = 0;
            Call(mb, "OnGUI");
            mb.guiDepth = GUI.depth;
        }

        internal static void Clear()
        {
            foreach (var go in objects.ToArray())
                if (go.transform.parent == null)
                    DestroyNow(go);
            objects.Clear();
            _pendingDestroy.Clear();
            _coroutines.Clear();
            _fixedAccumulator = 0f;
        }
    }
}
