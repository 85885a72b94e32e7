// Stand-in for the Unity engine (not the engine itself): the frame loop, which the host drives,
// game time, and scene loading by builders that the game stand-in registers.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale = 1f;
    }

    // The host's hand on the engine: each Frame loads pending scenes, then sends Awake and Start
    // to new behaviours, Update and LateUpdate to every active and enabled one.
    public static class Host
    {
        public const float FrameTime = 1f / 60f;

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            Time.realtimeSinceStartup += FrameTime;
            Time.deltaTime = FrameTime * Time.timeScale;
            Time.time += Time.deltaTime;
            SceneManager.LoadPending();

            var all = new List<MonoBehaviour>();
            foreach (Object o in Object.Live) if (o is MonoBehaviour b) all.Add(b);
            foreach (MonoBehaviour b in all)
            {
                if (!b || !b.isActiveAndEnabled || b.started) continue;
                b.WakeIfActive();
                b.started = true;
                b.Send("Start");
            }
            foreach (MonoBehaviour b in all) if (b && b.started && b.isActiveAndEnabled) b.Send("Update");
            foreach (MonoBehaviour b in all) if (b && b.started && b.isActiveAndEnabled) b.Send("LateUpdate");
        }

        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--) Frame();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        // What each scene holds, by scene name: the game stand-in registers its scenes here.
        public static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();
        private static readonly List<KeyValuePair<string, LoadSceneMode>> pending = new List<KeyValuePair<string, LoadSceneMode>>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // As in Unity, the load happens at the start of the next frame.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!Builders.ContainsKey(sceneName)) throw new ArgumentException("Scene '" + sceneName + "' is not known.");
            pending.Add(new KeyValuePair<string, LoadSceneMode>(sceneName, mode));
        }

        internal static void LoadPending()
        {
            while (pending.Count > 0)
            {
                KeyValuePair<string, LoadSceneMode> load = pending[0];
                pending.RemoveAt(0);
                if (load.Value == LoadSceneMode.Single)
                    foreach (Object o in Object.Live.ToArray())
                        if (o is GameObject go && go && go.transform.parent == null && !go.kept) Object.Destroy(go);
                Builders[load.Key]();
                sceneLoaded?.Invoke(new Scene { name = load.Key }, load.Value);
            }
        }
    }
}
