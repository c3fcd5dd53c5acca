// Stand-in for the Unity engine (UnityEngine and its SceneManagement, EventSystems and Rendering
// namespaces): the objects, components, physics, time and scenes that the mod calls, kept as plain
// C# so that the mod runs outside the game. It is no engine: nothing renders or plays, and the
// physics step only moves bodies by their velocity. Members marked "host's" are for the host alone.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Objects sit in one static list that finds, physics queries and scene loads all walk, and
    /// destroying one only sets the flag that equality reads. Unlike Unity, nothing here calls
    /// Awake, Update, OnEnable or OnDestroy, so the host drives frames, time and physics itself.
    /// </summary>
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Cylinder, Cube }
    public enum ForceMode { VelocityChange = 2 }
    public enum LightType { Point = 2 }

    public class Object : Il2CppObjectBase
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
        public override int GetHashCode() => id;

        /// <summary>
        /// Unity defers destruction to the end of the frame, but here it happens at once, so the
        /// object compares equal to null on the very next line.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && obj is not Transform) { c.gameObject.components.Remove(c); c.destroyed = true; }
            else if (obj is not null and not Transform) obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.scene = SceneManager.DontDestroyOnLoadScene;
        }

        // Every live component of type T on an active object, in creation order.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();
        internal Scene scene = SceneManager.GetActiveScene();
        private bool activeSelf = true;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            live.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        // The first active object of that name.
        public static GameObject Find(string name) => live.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        // A primitive carries a renderer and a collider, as in Unity.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<Collider>();
            return go;
        }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());
        private T Attach<T>(T c) where T : Component { c.gameObject = this; components.Add(c); return c; }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, true);
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
            live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// Unity skips inactive objects here by default, but this walk checks every ancestor
        /// whether it is active or not.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Transform root => parent == null ? this : parent.root;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set => localPosition = parent == null ? value : Vector3.Scale(Inverse(parent.lossyScale), Quaternion.Inverse(parent.rotation) * (value - parent.position));
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        private static Vector3 Inverse(Vector3 s) => new Vector3(1f / s.x, 1f / s.y, 1f / s.z);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }

        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
    }

    public class MonoBehaviour : Component { }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }   // radians per second
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// The mode is ignored and mass plays no part, so every force and torque acts as a velocity
        /// change; in Unity only ForceMode.VelocityChange behaves that way.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += torque;
        public void WakeUp() { }
    }

    // Every collider is taken as a sphere around its object, half its largest scale across.
    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal float Radius { get { var s = transform.lossyScale; return 0.5f * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> properties;
        // Host's: a shader with the named material properties.
        public Shader(string name, params string[] properties) { this.name = name; this.properties = new HashSet<string>(properties); }
    }

    public class Texture : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        private readonly HashSet<string> keywords = new();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        public void SetColor(string property, Color color) => values[property] = color;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class Light : Component
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
    }

    /// <summary>
    /// Unity's Camera.main takes the first enabled camera tagged MainCamera, but this stub has no
    /// tags and takes any camera on an active object.
    /// </summary>
    public class Camera : Component
    {
        // The first active camera.
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>
        /// The stream flag is ignored, and every clip keeps all its samples in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> values, int offsetSamples)
        {
            Array.Copy(values.array, 0, data, offsetSamples * channels, Math.Min(values.array.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Component
    {
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        // Host's: every clip played, with its volume; nothing is heard.
        public readonly List<(AudioClip clip, float volume)> played = new();
        public void PlayOneShot(AudioClip clip, float volumeScale) => played.Add((clip, volumeScale));
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsOfType<Collider>().Where(c => Vector3.Distance(c.transform.position, position) <= radius + c.Radius).ToArray();

        /// <summary>
        /// When a collider's sphere holds the origin, the ray hits it here at distance 0, but Unity
        /// reports no hit for a collider the ray starts inside. As in Unity, hits are not sorted by
        /// distance; here they come in creation order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                var to = c.transform.position - origin;
                float along = Vector3.Dot(to, dir), miss = (to - dir * along).sqrMagnitude, r = c.Radius;
                if (miss > r * r) continue;
                float d = along - MathF.Sqrt(r * r - miss);
                if (d < 0f) d = 0f;
                if (d <= maxDistance && along + r >= 0f) hits.Add(new RaycastHit { collider = c, distance = d });
            }
            return hits.ToArray();
        }

        // Host's: one step that moves and turns every active non-kinematic body by its own
        // velocity. There are no collisions and no gravity here; the game supplies those.
        public static void Simulate(float step)
        {
            var moves = Object.FindObjectsOfType<Rigidbody>().Where(r => !r.isKinematic).Select(r =>
                (r, pos: r.position + r.velocity * step,
                 rot: Quaternion.AngleAxis(r.angularVelocity.magnitude * step * Mathf.Rad2Deg, r.angularVelocity) * r.transform.rotation)).ToList();
            foreach (var (r, pos, rot) in moves) { r.position = pos; r.transform.rotation = rot; }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        // Host's: starts the next frame, dt seconds of real time later.
        public static void Advance(float dt)
        {
            frameCount++;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public static class Application
    {
        // Host's to set: the game's data folder, whose parent holds UserData/ and Mods/.
        public static string dataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Game_Data");
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        // Host's to set: the event system in use and the UI object it has selected.
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        internal int handle;

        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return GameObject.live.Where(g => g.transform.parent == null && g.scene.handle == self.handle && self.handle != 0).ToArray();
        }
    }

    public static class SceneManager
    {
        private static int scenes, loads;
        private static Scene active = new Scene { name = "", buildIndex = -1, handle = ++scenes };
        internal static readonly Scene DontDestroyOnLoadScene = new Scene { name = "DontDestroyOnLoad", buildIndex = -1, handle = ++scenes };

        public static Scene GetActiveScene() => active;
        public static Scene GetSceneByName(string name) => active.name == name ? active : default;

        // Host's: replaces the active scene with a new, empty one of that name, destroying every
        // object that was not kept with DontDestroyOnLoad. Build indices count the loads from 0.
        public static Scene LoadScene(string sceneName)
        {
            foreach (var g in GameObject.live.Where(g => g.transform.parent == null && g.scene.handle != DontDestroyOnLoadScene.handle).ToList())
                g.DestroyTree();
            active = new Scene { name = sceneName, buildIndex = loads++, handle = ++scenes };
            return active;
        }
    }
}
