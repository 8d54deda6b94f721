// Stand-in for the Unity engine's object model: live objects, destruction with Unity's "fake
// null" comparison, components with coroutines, Resources and the engine's clocks and settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new();
        private bool _destroyed;

        public Object()
        {
            lock (Live) Live.Add(this);
        }

        public string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj._destroyed = true;
            lock (Live) Live.Remove(obj);
        }

        /// <summary>Destroys every live object, as when the player quits.</summary>
        public static void DestroyAll()
        {
            foreach (var obj in FindLive<Object>()) Destroy(obj);
        }

        internal static T[] FindLive<T>() where T : Object
        {
            lock (Live) return Live.OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b) =>
            a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj != null;
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => base.GetHashCode();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindLive<T>();
    }

    public class YieldInstruction
    {
    }

    public class Coroutine : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>The stand-in loads at once, so a request is done when it is returned.</summary>
        public bool isDone => true;
    }

    public class MonoBehaviour : Object
    {
        private readonly List<IEnumerator> _coroutines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            _coroutines.Add(routine);
            return new Coroutine();
        }

        /// <summary>
        /// The engine's part of a frame: each routine runs to its next yield. null waits a frame, an
        /// AsyncOperation waits until done, and a finished routine is dropped.
        /// </summary>
        public void StepCoroutines()
        {
            foreach (var routine in _coroutines.ToArray())
            {
                if (routine.Current is AsyncOperation { isDone: false }) continue;
                if (!routine.MoveNext()) _coroutines.Remove(routine);
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Set by the host at the start of each frame.</summary>
        public static float unscaledTime { get; set; }

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        /// <summary>Set by the host to the game's StreamingAssets folder.</summary>
        public static string streamingAssetsPath { get; set; } = "";
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
        public static int maxTextureSize { get; set; } = 16384;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLCore = 17,
        Direct3D11 = 2,
        Null = 4,
        Vulkan = 21,
    }
}
