// Stand-in for Unity's clock, scenes, Resources and player loop. PlayerLoop.Step is the host's
// frame step: it advances Time, runs Start once and then Update on enabled behaviours of active
// objects, and resumes coroutines.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and templates included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Alive.Where(type.IsInstanceOfType).ToArray();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Alive.OfType<T>().ToArray();
    }

    public static class PlayerLoop
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        /// <summary>One frame of deltaSeconds of unscaled time.</summary>
        public static void Step(float deltaSeconds = 1f / 60f)
        {
            Time.unscaledTime += deltaSeconds;
            Time.frameCount++;
            var behaviours = Object.Alive.OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours)
            {
                if (b.Started || !Runs(b)) continue;
                b.Started = true;
                Component.Message(b, "Start");
            }
            foreach (var b in behaviours)
                if (b.Started && Runs(b)) Component.Message(b, "Update");
            foreach (var co in Running.ToArray())
            {
                // Coroutines here stop only when their owner is destroyed; Unity also stops them
                // when the owner's GameObject is deactivated.
                if (!co.Owner) { Running.Remove(co); continue; }
                if (Time.frameCount >= co.ResumeFrame && Time.unscaledTime >= co.ResumeAt) Advance(co);
            }
        }

        /// <summary>Steps frames until seconds of unscaled time have passed.</summary>
        public static void Run(float seconds, float deltaSeconds = 1f / 60f)
        {
            float end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end) Step(deltaSeconds);
        }

        private static bool Runs(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Advance(Coroutine co)
        {
            Running.Remove(co);
            bool more;
            try { more = co.Routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine("[Error  :Unity] coroutine threw: " + e); return; }
            if (!more) return;
            co.ResumeFrame = Time.frameCount + 1;
            co.ResumeAt = co.Routine.Current is WaitForSecondsRealtime w ? Time.unscaledTime + w.waitTime : 0f;
            Running.Add(co);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int Handle;
        internal string Name;

        public string name => Name;
        public bool IsValid() => Handle != 0;
    }

    public static class SceneManager
    {
        private static int _nextHandle = 2;
        private static Scene _active = new Scene { Handle = 1, Name = "Init" };
        internal static readonly Scene DontDestroyOnLoadScene = new Scene { Handle = -1, Name = "DontDestroyOnLoad" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys the active scene's objects, makes a new scene active and raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            // Switches scenes at once and raises sceneLoaded before returning, whereas Unity's
            // LoadScene completes on the next frame.
            var old = _active;
            foreach (var go in Object.Alive.OfType<GameObject>().ToArray())
                if (go && go.scene.Handle == old.Handle && go.transform.parent == null) Object.Destroy(go);
            _active = new Scene { Handle = _nextHandle++, Name = sceneName };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
