/*
 * Stand-in for Unity's scene management (UnityEngine.SceneManagementModule): one active scene at a
 * time; SceneManager.LoadScene, called by a host, makes the named scene active and raises
 * sceneLoaded. The objects a host made stay alive across loads; each load wakes the active video
 * players set to play on awake (they start playing before sceneLoaded, as in Unity).
 */
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly string sceneName;
        internal Scene(string name) { sceneName = name; }
        public string name => sceneName ?? "";
        public int handle => name.GetHashCode();
        public static bool operator ==(Scene a, Scene b) { return a.name == b.name; }
        public static bool operator !=(Scene a, Scene b) { return a.name != b.name; }
        public override bool Equals(object o) { return o is Scene s && s == this; }
        public override int GetHashCode() { return name.GetHashCode(); }
    }

    public static class SceneManager
    {
        static Scene active;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() { return active; }
        public static void LoadScene(string name)
        {
            Scene old = active;
            active = new Scene(name);
            activeSceneChanged?.Invoke(old, active);
            foreach (Video.VideoPlayer v in Object.FindObjectsOfType<Video.VideoPlayer>()) if (v.playOnAwake) v.Play();
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    /// <summary>Listeners added at run time; persistent (serialized) listeners are not kept.</summary>
    public class UnityEvent
    {
        public int GetPersistentEventCount() { return 0; }
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }
        readonly System.Collections.Generic.List<UnityAction> calls = new System.Collections.Generic.List<UnityAction>();
        public void AddListener(UnityAction a) { calls.Add(a); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke() { foreach (UnityAction a in calls.ToArray()) a(); }
    }
}
