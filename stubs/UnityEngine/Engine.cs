// Plain stand-in for the rest of the Unity engine that this project calls: Time, Input, KeyCode, Debug, LayerMask,
// SceneManagement and the NavMesh query. NavMesh.AddWalkableSurface and LayerMask.DeclareLayer are the stand-in's
// own: with them a level declares its walkable floor and a game its layers.
using System;
using System.Collections.Generic;
using UnityEngine.AI;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float deltaTime { get; private set; }

        internal static void Advance(float delta)
        {
            deltaTime = delta;
            time += delta;
        }

        internal static void Reset()
        {
            time = 0f;
            deltaTime = 0f;
        }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => EngineHost.s_keysDown.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   :Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning:Unity] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  :Unity] " + message);
    }

    public struct LayerMask
    {
        private static readonly string[] s_builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        private static readonly Dictionary<int, string> s_declared = new Dictionary<int, string>();

        public static void DeclareLayer(int layer, string name) => s_declared[layer] = name;

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
                if (LayerToName(i) == layerName) return i;
            return -1;
        }

        public static string LayerToName(int layer)
        {
            string name;
            if (s_declared.TryGetValue(layer, out name)) return name;
            return layer >= 0 && layer < s_builtIn.Length ? s_builtIn[layer] ?? string.Empty : string.Empty;
        }

        internal static void Reset() => s_declared.Clear();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int _handle;
        private readonly string _name;

        internal Scene(int handle, string name)
        {
            _handle = handle;
            _name = name;
        }

        public int handle => _handle;
        public string name => _name;
        public bool IsValid() => _handle != 0;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object other) => other is Scene && this == (Scene)other;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        private static int s_nextHandle = 2;
        private static Scene s_active = new Scene(1, "Empty");
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(-1, "DontDestroyOnLoad");

        public static Scene GetActiveScene() => s_active;

        /// <summary>
        /// Loads at once: every object that DontDestroyOnLoad does not keep is destroyed, and the new scene is active.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject gameObject in EngineHost.Objects())
                if (gameObject.transform.parent == null && gameObject.m_scene != DontDestroyOnLoadScene) EngineHost.DestroyNow(gameObject);
            NavMesh.s_surfaces.Clear();
            s_active = new Scene(s_nextHandle++, sceneName);
        }

        internal static void Reset()
        {
            NavMesh.s_surfaces.Clear();
            s_active = new Scene(s_nextHandle++, "Empty");
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        internal static readonly List<Bounds> s_surfaces = new List<Bounds>();

        /// <summary>
        /// The stand-in's own: the closest point of the area counts as on the NavMesh until the next scene load.
        /// </summary>
        public static void AddWalkableSurface(Bounds area) => s_surfaces.Add(area);

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            foreach (Bounds surface in s_surfaces)
            {
                Vector3 closest = surface.ClosestPoint(sourcePosition);
                float distance = Vector3.Distance(closest, sourcePosition);
                if (distance <= maxDistance && distance < hit.distance) hit = new NavMeshHit { position = closest, distance = distance, hit = true };
            }
            return hit.hit;
        }
    }
}
