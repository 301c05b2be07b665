// Stand-in for the Unity engine's physics, rendering, animation, audio and particle components.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal RaycastHit(Collider collider, float distance, Vector3 point) { this.collider = collider; this.distance = distance; this.point = point; }
        public Collider collider { get; }
        public float distance { get; }
        public Vector3 point { get; }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, out float distance);
        public abstract Vector3 ClosestPoint(Vector3 position);
    }

    /// <summary>An oriented box: center and size in local space, scaled by the transform.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        private Vector3 ToLocal(Vector3 point) => Vector3.Divide(Quaternion.Inverse(transform.rotation) * (point - transform.position), transform.lossyScale) - center;

        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance)
        {
            var o = ToLocal(origin); var d = Vector3.Divide(Quaternion.Inverse(transform.rotation) * direction, transform.lossyScale);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (var axis = 0; axis < 3; axis++)
            {
                var half = size[axis] * .5f;
                if (Math.Abs(d[axis]) < 1e-9f) { if (Math.Abs(o[axis]) > half) { distance = 0; return false; } continue; }
                float t1 = (-half - o[axis]) / d[axis], t2 = (half - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far && near > 0;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var p = ToLocal(position); var half = size * .5f;
            var clamped = new Vector3(Mathf.Clamp(p.x, -half.x, half.x), Mathf.Clamp(p.y, -half.y, half.y), Mathf.Clamp(p.z, -half.z, half.z));
            return transform.TransformPoint(clamped + center);
        }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(bool triggers) =>
            Object.live.OfType<Collider>().Where(c => (triggers || !c.isTrigger) && c.gameObject.activeInHierarchy && c.gameObject.InScene);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized; var hits = new List<RaycastHit>();
            // The layer mask is ignored, and any value but Collide leaves triggers out, so
            // UseGlobal behaves as Ignore here. Under Unity's default queriesHitTriggers setting,
            // UseGlobal hits triggers.
            foreach (var c in Colliders(queryTriggerInteraction == QueryTriggerInteraction.Collide).ToArray())
                if (c.Raycast(origin, dir, out var distance) && distance <= maxDistance) hits.Add(new RaycastHit(c, distance, origin + dir * distance));
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            // Triggers are always skipped here, while Unity's overload with these arguments
            // follows the global setting, which hits triggers by default.
            hitInfo = RaycastAll(origin, direction, maxDistance, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Colliders(true).Where(c => Vector3.Distance(c.ClosestPoint(position), position) <= radius).ToArray();
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader object, never null, while Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; color = source.color;
            textures = new Dictionary<string, Texture>(source.textures); ints = new Dictionary<string, int>(source.ints);
        }
        public Shader shader { get; }
        public Color color { get; set; } = new Color(1, 1, 1);
        /// <summary>
        /// _Color always counts as present, and other names only after a SetTexture or SetInt,
        /// while Unity asks the material's shader.
        /// </summary>
        public bool HasProperty(string name) => name == "_Color" || textures.ContainsKey(name) || ints.ContainsKey(name);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var texture) ? texture : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void SetInt(string name, int value) => ints[name] = value;
    }

    public abstract class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// The getter hands back the shared material itself, while Unity's material getter gives
        /// this renderer its own copy the first time it is read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        internal virtual Mesh BoundsMesh => null;
        /// <summary>The world box around the mesh's bounds; a point at the transform without a mesh.</summary>
        public Bounds bounds
        {
            get
            {
                var local = BoundsMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
                Vector3 min = Vector3.one * float.PositiveInfinity, max = Vector3.one * float.NegativeInfinity;
                for (var i = 0; i < 8; i++)
                {
                    var corner = transform.TransformPoint(local.center + Vector3.Scale(local.size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    min = new Vector3(Math.Min(min.x, corner.x), Math.Min(min.y, corner.y), Math.Min(min.z, corner.z));
                    max = new Vector3(Math.Max(max.x, corner.x), Math.Max(max.y, corner.y), Math.Max(max.z, corner.z));
                }
                return new Bounds((min + max) * .5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
        /// <summary>
        /// Only the name and bounds are taken from the shared mesh, while Unity bakes the skinned
        /// vertices of the current pose into the given mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh) { mesh.name = sharedMesh.name; mesh.bounds = sharedMesh.bounds; }
    }

    public class LineRenderer : Renderer
    {
        internal Vector3[] positions = new Vector3[0];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; }
        public int numCapVertices { get; set; }
    }

    public class ParticleSystemRenderer : Renderer { }

    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }

    public class ParticleSystem : Component
    {
        internal bool loop, playOnAwake, emissionEnabled = true;
        internal float gravityModifier, startLifetime, startSize, startSpeed, radius;
        internal int maxParticles, particleCount;
        internal Color startColor;
        internal ParticleSystemShapeType shapeType;
        public MainModule main => new MainModule { system = this };
        public EmissionModule emission => new EmissionModule { system = this };
        public ShapeModule shape => new ShapeModule { system = this };
        /// <summary>
        /// Emit only raises a counter, capped at maxParticles, that nothing ever lowers because no
        /// particle ages or dies; Unity spawns particles that are simulated and expire.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(particleCount + count, maxParticles);

        public struct MinMaxCurve
        {
            internal float constant;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constant = constant };
        }
        public struct MainModule
        {
            internal ParticleSystem system;
            public bool loop { set => system.loop = value; }
            public bool playOnAwake { set => system.playOnAwake = value; }
            public int maxParticles { set => system.maxParticles = value; }
            public Color startColor { set => system.startColor = value; }
            public MinMaxCurve gravityModifier { set => system.gravityModifier = value.constant; }
            public MinMaxCurve startLifetime { set => system.startLifetime = value.constant; }
            public MinMaxCurve startSize { set => system.startSize = value.constant; }
            public MinMaxCurve startSpeed { set => system.startSpeed = value.constant; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem system;
            public bool enabled { set => system.emissionEnabled = value; }
        }
        public struct ShapeModule
        {
            internal ParticleSystem system;
            public ParticleSystemShapeType shapeType { set => system.shapeType = value; }
            public float radius { set => system.radius = value; }
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
    }

    public class Sprite : Object { }
    public class Avatar : Object { }
    public class AnimationClip : Object { }

    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        internal Color32[] uploaded = new Color32[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        /// <summary>Uploads the pixels, which is what Blit reads.</summary>
        public void Apply() => uploaded = (Color32[])pixels.Clone();
        /// <summary>Reads a block of the active render texture into the pixels.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.uploaded[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture { width = width, height = height, uploaded = new Color32[width * height] };
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Array.Copy(source.uploaded, dest.uploaded, Math.Min(source.uploaded.Length, dest.uploaded.Length));
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimatorControllerParameter
    {
        public string name { get; internal set; }
        public AnimatorControllerParameterType type { get; internal set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; internal set; } = new AnimationClip[0];
        internal string[] states = new string[0];
        internal AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    public class Animator : Behaviour
    {
        internal readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        internal readonly List<string> triggers = new List<string>();
        internal string state;
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters ?? new AnimatorControllerParameter[0];
        public static int StringToHash(string name) => name.GetHashCode();
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController != null && runtimeAnimatorController.states.Any(s => StringToHash(s) == stateID);
        /// <summary>
        /// Both calls just record the state name, whatever the layer, time or duration and whether
        /// the controller has that state. Unity blends over time and warns when the state cannot be
        /// found.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) => state = stateName;
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset) => state = stateName;
        public void SetBool(string name, bool value) => bools[name] = value;
        /// <summary>
        /// Triggers pile up in a list and are never consumed, while a Unity trigger is a single
        /// flag that a transition resets.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(name);
    }

    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        internal float[] samples;
        public float length { get; private set; }

        /// <summary>A clip that is not streamed is filled at once by calling the reader.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            var clip = new AudioClip { name = name, length = lengthSamples / (float)frequency, samples = new float[lengthSamples * channels] };
            pcmsetpositioncallback?.Invoke(0);
            for (var at = 0; at < clip.samples.Length; at += 4096)
            {
                var chunk = new float[Math.Min(4096, clip.samples.Length - at)];
                pcmreadercallback?.Invoke(chunk);
                Array.Copy(chunk, 0, clip.samples, at, chunk.Length);
            }
            return clip;
        }
    }

    public class AudioSource : Behaviour
    {
        internal readonly List<(AudioClip clip, float volume)> played = new List<(AudioClip, float)>();
        public AudioClip clip { get; internal set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        /// <summary>
        /// The clip and volume scale are only recorded in the played list, and nothing is heard.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) => played.Add((clip, volumeScale));
    }
}
