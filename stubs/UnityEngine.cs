// Stand-in for the Unity engine (UnityEngine, .Audio, .Events, .SceneManagement): only the members
// the plug-in and the game stand-in use, over a small working object model. GameObjects hold
// components; AddComponent runs Awake on an active object; EngineLoop.Step is one frame: a pending
// scene activates, then Start, Update, coroutines (resumed once a frame after their last step),
// LateUpdate and the end-of-frame Destroy queue run, and Time advances. Input's keys and mouse are
// set by the host. Nothing is rendered and no sound is heard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;
        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return base.Equals(other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Objects and components go at the end of the frame; other assets at once.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            // Assets other than objects and components read as destroyed at once here, while Unity
            // delays all Destroy calls until after the current Update loop.
            if (obj is GameObject || obj is Component) EngineLoop.destroyQueue.Add(obj); else obj.destroyed = true;
        }
        public static void DontDestroyOnLoad(Object target)
        {
            var gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject == null) return;
            var root = gameObject.transform;
            while (root.parent != null) root = root.parent;
            root.gameObject.persistent = true;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return EngineLoop.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        }
    }

    public enum FindObjectsSortMode { None }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            EngineLoop.objects.Add(this);
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        /// <summary>
        /// Only Awake is sent when an object turns active; Unity also sends OnEnable and OnDisable
        /// as objects and components turn on and off, and this stub never sends either.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; if (activeInHierarchy) Wake(); }
        void Wake()
        {
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray()) behaviour.DoAwake();
            foreach (var child in transform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.DoAwake();
            return component;
        }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;
        /// <summary>
        /// Always (0, 0, 1) here, whatever the rotation, whereas Unity turns the forward axis with
        /// the transform.
        /// </summary>
        public Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        /// <summary>
        /// worldPositionStays is ignored and position is never recomputed, unlike Unity, which
        /// adjusts the local position to keep the world position when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition;
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal void DoAwake() { if (awoken) return; awoken = true; Send("Awake"); }

        /// <summary>Calls a Unity message such as Update if this class declares it; errors are logged, as Unity does.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine("[Exception] " + ex.InnerException); }
        }

        /// <summary>Runs the routine to its first yield now; EngineLoop resumes it once in each later frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Whatever the routine yields is ignored, so every yield, a WaitForSeconds or a nested
            // routine included, waits exactly one frame; Unity honours those waits and runs nested
            // routines to their end.
            if (routine.MoveNext()) EngineLoop.routines.Add(new EngineLoop.Routine { owner = this, body = routine, frame = Time.frameCount });
        }
    }

    /// <summary>The host's frame loop; the example and the tests call Step once per frame.</summary>
    public static class EngineLoop
    {
        internal sealed class Routine { internal MonoBehaviour owner; internal IEnumerator body; internal int frame; }
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Routine> routines = new List<Routine>();

        static IEnumerable<MonoBehaviour> Live()
        {
            foreach (var gameObject in objects.ToArray())
                foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray())
                    if (behaviour != null && behaviour.enabled && behaviour.awoken && gameObject.activeInHierarchy) yield return behaviour;
        }

        public static void Step()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.unscaledDeltaTime;
            SceneManager.ActivatePending();
            foreach (var behaviour in Live()) if (!behaviour.started) { behaviour.started = true; behaviour.Send("Start"); }
            foreach (var behaviour in Live()) if (behaviour.started) behaviour.Send("Update");
            foreach (var routine in routines.ToArray())
            {
                if (routine.frame >= Time.frameCount) continue;
                routine.frame = Time.frameCount;
                bool more = false;
                if (routine.owner != null && routine.owner.gameObject.activeInHierarchy)
                {
                    try { more = routine.body.MoveNext(); }
                    catch (Exception ex) { Console.Error.WriteLine("[Exception] " + ex); }
                }
                if (!more) routines.Remove(routine);
            }
            foreach (var behaviour in Live()) if (behaviour.started) behaviour.Send("LateUpdate");
            foreach (var obj in destroyQueue.ToArray()) DestroyNow(obj);
            destroyQueue.Clear();
            Input.EndFrame();
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) DestroyNow(component);
                gameObject.transform.SetParent(null, false);
                objects.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken) behaviour.Send("OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        /// <summary>Destroys every object and puts the clock, input and scene state back to the start.</summary>
        public static void Reset()
        {
            foreach (var gameObject in objects.Where(o => o.transform.parent == null).ToArray()) DestroyNow(gameObject);
            objects.Clear(); destroyQueue.Clear(); routines.Clear();
            Time.frameCount = 0; Time.time = 0f; Time.unscaledTime = 0f;
            Input.mousePosition = Vector3.zero; Input.held.Clear(); Input.EndFrame();
            SceneManager.Reset();
            EventSystems.EventSystem.current = null;
            TMPro.TMP_Settings.defaultFontAsset = null;
            Cursor.lockState = CursorLockMode.None;
        }

        internal static void DestroyScene()
        {
            foreach (var gameObject in objects.Where(o => o.transform.parent == null && !o.persistent).ToArray()) DestroyNow(gameObject);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Fixed at one sixtieth of a second each frame, while Unity measures the real frame time
        /// and scales deltaTime by timeScale.
        /// </summary>
        public static float deltaTime { get { return 1f / 60f; } }
        public static float unscaledDeltaTime { get { return 1f / 60f; } }
    }

    /// <summary>
    /// These members get the enum's default numbering from zero, so their integer values differ
    /// from Unity's KeyCode, where, for example, Backspace is 8.
    /// </summary>
    public enum KeyCode { None, Backspace, Tab, Return, Escape, Alpha1, Alpha2, LeftShift, RightShift }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
        /// <summary>Host side: a key pressed now reads as down until the end of the next frame.</summary>
        public static void SetKey(KeyCode key, bool down) { if (!down) held.Remove(key); else if (held.Add(key)) pressed.Add(key); }
        internal static void EndFrame() { pressed.Clear(); }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor { public static CursorLockMode lockState { get; set; } }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 operator *(Vector2 v, float f) { return new Vector2(v.x * f, v.y * f); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color yellow { get { return new Color(1f, 0.92f, 0.016f, 1f); } }
        public static Color red { get { return new Color(1f, 0f, 0f, 1f); } }
        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
        public static float Exp(float power) { return (float)Math.Exp(power); }
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = t * t * (3f - 2f * t); return from + (to - from) * t; }
        public static float MoveTowards(float current, float target, float maxDelta) { return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta; }
    }

    public sealed class Material : Object { }
    public class Camera : Behaviour { }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }

    public sealed class AudioClip : Object
    {
        float[] samples;
        int channels, frequency;
        public float length { get { return samples.Length / (float)channels / frequency; } }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > samples.Length) return false;
            Array.Copy(data, 0, samples, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float startedAt;
        bool playing;
        public AudioClip clip;
        /// <summary>
        /// playOnAwake starts nothing here, because an AudioSource never receives Awake; in Unity,
        /// a source with this set and a clip plays when it awakes.
        /// </summary>
        public bool playOnAwake = true, loop, ignoreListenerPause, bypassReverbZones;
        public float spatialBlend, volume = 1f, pitch = 1f, reverbZoneMix = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        /// <summary>True from Play until the clip's length has passed.</summary>
        public bool isPlaying { get { return playing && clip != null && Time.unscaledTime - startedAt < clip.length; } }
        /// <summary>
        /// loop and pitch are not read, so isPlaying turns false after one clip length even on a
        /// looping source, while Unity keeps a looping source playing until Stop.
        /// </summary>
        public void Play() { playing = true; startedAt = Time.unscaledTime; }
        public void Stop() { playing = false; }
    }

    public sealed class AsyncOperation
    {
        public bool allowSceneActivation = true;
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static string pendingScene;
        static AsyncOperation pending;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The load waits for the next frame, and for allowSceneActivation, before it replaces the scene.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            pendingScene = sceneName;
            return pending = new AsyncOperation();
        }

        internal static void ActivatePending()
        {
            if (pending == null || !pending.allowSceneActivation) return;
            var operation = pending;
            pending = null;
            EngineLoop.DestroyScene();
            operation.isDone = true;
            sceneLoaded?.Invoke(new Scene { name = pendingScene }, LoadSceneMode.Single);
        }

        internal static void Reset() { pending = null; pendingScene = null; sceneLoaded = null; }
    }
}
