/*
 * Stand-in for the Unity player loop, driven by a host program instead of the engine: Frame()
 * advances Time, starts new behaviours, and calls Update, coroutines, LateUpdate and OnGUI of the
 * live behaviours; Press() holds a key down for the next frame, Quit() sends OnApplicationQuit and
 * OnDestroy. It is not part of Unity's API: it is the host's handle on this stand-in engine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<float, Action>> later = new List<KeyValuePair<float, Action>>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        /// <summary>Seconds that one frame advances Time by.</summary>
        public static float FrameSeconds = 1f / 60f;

        public static void Press(KeyCode key) { Down.Add(key); }

        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            Time.time += FrameSeconds * Time.timeScale;
            Held.UnionWith(Down);
            foreach (MonoBehaviour b in Running()) if (!b.started) { b.started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in Running()) b.Call("Update");
            foreach (var l in later.Where(l => l.Key <= Time.time).ToList()) { later.Remove(l); l.Value(); }
            foreach (Coroutine c in Coroutines.ToList()) if (c.WaitUntil <= Time.unscaledTime) Step(c);
            foreach (MonoBehaviour b in Running()) b.Call("LateUpdate");
            GUI.BeginFrame();
            foreach (MonoBehaviour b in Running()) b.Call("OnGUI");
            GUI.EndFrame();
            Down.Clear(); Held.Clear();
            Input.mouseScrollDelta = Vector2.zero;
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in Running()) b.Call("OnApplicationQuit");
            foreach (MonoBehaviour b in Object.All<MonoBehaviour>()) Object.Destroy(b);
        }

        static List<MonoBehaviour> Running() { return Object.All<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList(); }

        internal static void Later(float at, Action a) { later.Add(new KeyValuePair<float, Action>(at, a)); }

        /// <summary>Runs a coroutine up to its next wait; nested routines run inside it.</summary>
        internal static void Step(Coroutine c)
        {
            while (!c.Finished && c.Stack.Count > 0)
            {
                if (c.Owner == null || !c.Owner.gameObject.activeInHierarchy) { c.Finished = true; break; }
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); c.Finished = true; break; }
                if (!more) { c.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator inner) { c.Stack.Push(inner); continue; }
                if (y is Coroutine other) { if (other.Finished) continue; c.Stack.Push(WaitFor(other)); return; }
                if (y is WaitForSeconds s) c.WaitUntil = Time.unscaledTime + s.Seconds;
                else if (y is WaitForSecondsRealtime r) c.WaitUntil = Time.unscaledTime + r.Seconds;
                return;
            }
            c.Finished = true;
            Coroutines.Remove(c);
        }

        static IEnumerator WaitFor(Coroutine other) { while (!other.Finished) yield return null; }
    }
}
