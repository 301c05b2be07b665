// Stand-in for the Unity engine's object model: objects, game objects, components, transforms, scripts and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        internal static readonly List<(Object target, float due)> pending = new List<(Object, float)>();
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public Object() { live.Add(this); }
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        internal static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => name;
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) pending.Add((obj, Time.time + t)); }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var component in go.components.ToArray()) if (!(component is Transform)) DestroyNow(component);
                go.transform.Detach();
                go.transform.Forget();
            }
            else if (obj is Component component)
            {
                // Destroying a Transform is silently skipped here, while Unity refuses it and logs
                // an error telling the caller to destroy the game object instead.
                if (component is Transform) return;
                component.go.components.Remove(component);
                if (component is MonoBehaviour script && script.awoken) script.Send("OnDestroy");
            }
            obj.Forget();
        }

        internal void Forget() { destroyed = true; live.Remove(this); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = Clone(source, false, c => { c.transform.position = position; c.transform.rotation = rotation; });
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.components[source.components.IndexOf((Component)(Object)original)];
        }

        /// <summary>Clones a hierarchy as the engine does; place runs before the copy wakes.</summary>
        internal static GameObject Clone(GameObject original, bool asset, Action<GameObject> place = null)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(original, null, map);
            copy.name = original.name + "(Clone)";
            copy.asset = asset;
            place?.Invoke(copy);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            GameObject.Wake(copy);
            return copy;
        }

        private static GameObject CloneTree(GameObject from, Transform parent, Dictionary<Object, Object> map)
        {
            var to = new GameObject(from.name, parent) { active = from.activeSelf };
            to.transform.localPosition = from.transform.localPosition; to.transform.localRotation = from.transform.localRotation; to.transform.localScale = from.transform.localScale;
            map[from] = to; map[from.transform] = to.transform;
            foreach (var component in from.components)
                if (!(component is Transform)) map[component] = to.Attach((Component)Activator.CreateInstance(component.GetType(), true));
            foreach (var child in from.transform.children) CloneTree(child.gameObject, to.transform, map);
            return to;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) continue;
                var engine = type.Namespace == "UnityEngine";
                // This copies every field of engine types but only the public fields of game
                // types. A private field marked SerializeField therefore keeps its constructor
                // value, and a public NonSerialized field is copied anyway, the reverse of Unity's
                // serialization rules.
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((engine || field.IsPublic) && !field.IsInitOnly) field.SetValue(to, CopyValue(field.GetValue(from), map));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var copy = (Array)array.Clone();
                    for (var i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            var type = value.GetType();
            // A generic collection such as a Dictionary is copied entry by entry here. Unity does
            // not serialize such a field, so the new instance keeps whatever its own initializers
            // give.
            if (type.IsGenericType && type.Namespace == "System.Collections.Generic") return Activator.CreateInstance(type, value);
            if (!type.IsClass || type.Assembly == typeof(object).Assembly || !Attribute.IsDefined(type, typeof(SerializableAttribute))) return value;
            var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(clone, CopyValue(field.GetValue(value), map));
            return clone;
        }

        /// <summary>
        /// Only components pass this filter, so asking for GameObject always gives an empty array
        /// here, while Unity returns the active game objects of the scene.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            live.OfType<T>().Where(o => o is Component c && c.go.InScene && c.go.activeInHierarchy).ToArray();
    }

    public enum PrimitiveType { Sphere, Cube }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, asset;
        public Transform transform { get; }
        public GameObject(string name) : this(name, null) { }
        internal GameObject(string name, Transform parent)
        {
            this.name = name;
            transform = Attach(new Transform());
            if (parent != null) transform.SetParent(parent, false);
        }
        internal bool InScene { get { var t = transform; while (t.parent != null) t = t.parent; return !t.gameObject.asset; } }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Activation only runs Awake on scripts not yet awoken. Unity also sends OnEnable, and
        /// OnDisable on deactivation, and nothing here ever sends either.
        /// </summary>
        public void SetActive(bool value) { active = value; Wake(this); }

        internal T Attach<T>(T component) where T : Component { component.go = this; components.Add(component); return component; }

        /// <summary>Runs Awake once on every script of an active hierarchy in the scene.</summary>
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy || !go.InScene) return;
            foreach (var script in go.components.OfType<MonoBehaviour>().ToArray()) script.Wake();
            foreach (var child in go.transform.children.ToArray()) Wake(child.gameObject);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            if (component is ParticleSystem) Attach(new ParticleSystemRenderer());
            if (component is MonoBehaviour script && activeInHierarchy && InScene) script.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) if (includeInactive || child.gameObject.active) Collect(child.gameObject, includeInactive, found);
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive gets a BoxCollider here, including a sphere, while Unity gives a
            // sphere a SphereCollider.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentsInParent<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive) => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        internal bool awoken;

        internal void Wake()
        {
            if (awoken) return;
            awoken = true; scripts.Add(this);
            Send("Awake");
        }

        /// <summary>Calls a script message such as Update by name, private included.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine(message + " of " + name + " failed: " + ex.InnerException); }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is made with new and no message is sent, while Unity calls Awake and
        /// OnEnable on a ScriptableObject it creates.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component, IEnumerable
    {
        private Vector3 localPos, localScl = Vector3.one;
        private Quaternion localRot = Quaternion.identity;
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform() { }
        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);
        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.TransformPoint(localPos);
            set => localPos = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        internal Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        internal Vector3 InverseTransformPoint(Vector3 point) => Vector3.Divide(Quaternion.Inverse(rotation) * (point - position), lossyScale);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale; var worldRotation = rotation;
            Detach();
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition; rotation = worldRotation;
                localScale = newParent == null ? worldScale : Vector3.Divide(worldScale, newParent.lossyScale);
            }
            GameObject.Wake(gameObject);
        }
        internal void Detach() { parentTransform?.children.Remove(this); parentTransform = null; }
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parentTransform) if (t == other) return true; return false; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public static class Input
    {
        internal static int pressedFrame = -1;
        public static bool GetMouseButtonDown(int button) => button == 0 && pressedFrame == Time.frameCount;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This takes the first enabled, active camera whatever its tag, while Unity looks only for
        /// a camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.go.InScene && c.go.activeInHierarchy);
    }

    /// <summary>Host: what the engine does around the scripts, one frame at a time.</summary>
    public static class Host
    {
        /// <summary>Runs one frame: time advances, every Update, every LateUpdate, then the destroys that are due.</summary>
        public static void Frame(float dt)
        {
            Time.frameCount++; Time.deltaTime = dt; Time.time += dt;
            // Only Update and LateUpdate are sent. Unity would also call Start before a script's
            // first Update and run FixedUpdate, and neither happens in this loop.
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var script in MonoBehaviour.scripts.ToArray())
                    if (!script.destroyed && script.enabled && script.go.activeInHierarchy && script.go.InScene) script.Send(message);
            foreach (var (target, due) in Object.pending.ToArray())
                if (due <= Time.time) { Object.pending.Remove((target, due)); Object.DestroyNow(target); }
            MonoBehaviour.scripts.RemoveAll(s => s.destroyed);
        }

        /// <summary>Holds mouse button 0 down for the next frame.</summary>
        public static void PressMouse() => Input.pressedFrame = Time.frameCount + 1;

        /// <summary>Destroys every object at once, running OnDestroy, and clears the engine's state.</summary>
        public static void Reset()
        {
            foreach (var obj in Object.live.ToArray()) if (!(obj is Component)) Object.DestroyNow(obj);
            foreach (var obj in Object.live.ToArray()) Object.DestroyNow(obj);
            Object.pending.Clear(); MonoBehaviour.scripts.Clear();
            RenderTexture.active = null; EventSystems.EventSystem.current = null; Input.pressedFrame = -1;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public bool pointerOverGameObject;
        /// <summary>
        /// The EventSystem never makes itself current here. IsPointerOverGameObject returns a field
        /// the caller sets, instead of testing the pointer against UI raycasts as Unity does.
        /// </summary>
        public bool IsPointerOverGameObject() => pointerOverGameObject;
    }
}
