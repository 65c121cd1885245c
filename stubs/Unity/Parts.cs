// Stand-in for the Unity engine's components and assets (UnityEngine, UnityEngine.Audio,
// UnityEngine.Networking): Transform and RectTransform, renderers, meshes, materials, textures, sprites,
// colliders, lights, audio and UnityWebRequest for local files. Plain: nothing is drawn or heard (a
// played sound is printed), and every physics query answers "no hit".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform() { }

        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Reparent(p, worldPositionStays);
            Engine.Refresh(gameObject);
        }
        internal void Reparent(Transform p, bool worldPositionStays)
        {
            var (pos, rot, scale) = (position, rotation, lossyScale);
            if (parentT != null) { gameObject.sceneHandle = root.gameObject.sceneHandle; parentT.children.Remove(this); }
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            localScale = p == null ? scale : Div(scale, p.lossyScale);
        }
        internal virtual void CopyFrom(Transform t) => (localPosition, localRotation, localScale) = (t.localPosition, t.localRotation, t.localScale);

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        /// <summary>
        /// Scales are multiplied component by component here, ignoring rotation, while Unity's
        /// lossyScale takes a rotated parent's scale into account.
        /// </summary>
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformVector(Vector3 v)
        {
            var q = localRotation * Vector3.Scale(localScale, v);
            return parentT == null ? q : parentT.TransformVector(q);
        }
        public Vector3 TransformPoint(Vector3 p) => position + TransformVector(p);
        public Vector3 InverseTransformVector(Vector3 v) =>
            Div(Quaternion.Inverse(localRotation) * (parentT == null ? v : parentT.InverseTransformVector(v)), localScale);
        public Vector3 InverseTransformPoint(Vector3 p) => InverseTransformVector(p - position);

        static Vector3 Div(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        // The world box round a local box.
        internal Bounds WorldBounds(Bounds local)
        {
            var b = new Bounds(TransformPoint(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(TransformPoint(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 sizeDelta = new Vector2(100, 100);
        /// <summary>
        /// This is always the x and y of localPosition here. In Unity it is measured from the
        /// anchor point, so it matches localPosition only when the anchors sit at the parent's
        /// pivot.
        /// </summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Rect rect
        {
            get
            {
                var parentSize = parentT is RectTransform p ? p.rect.size : Vector2.zero;
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(Vector2.zero - Vector2.Scale(pivot, size), size);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }
        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            var r = (RectTransform)t;
            (anchorMin, anchorMax, pivot, sizeDelta) = (r.anchorMin, r.anchorMax, r.pivot, r.sizeDelta);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Mesh : Object
    {
        public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();
        internal static Mesh Primitive(PrimitiveType t)
        {
            if (!primitives.TryGetValue(t, out var m))
                primitives[t] = m = new Mesh { name = t.ToString(), bounds = new Bounds(Vector3.zero, t == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one) };
            return m;
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        // Unity gives the renderer its own copies on first access.
        public Material[] materials
        {
            get
            {
                // Every read copies the materials again here, so materials from an earlier read
                // are no longer the renderer's. Unity copies only on the first read and returns
                // those same copies afterwards.
                sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
                return (Material[])sharedMaterials.Clone();
            }
            set => sharedMaterials = value;
        }
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return transform.WorldBounds(mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one));
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        public readonly Vector3[] positions = new Vector3[2];
        public void SetPosition(int index, Vector3 p) => positions[index] = p;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        /// <summary>
        /// enabled is ignored here, while Unity gives empty bounds for a disabled collider.
        /// </summary>
        public Bounds bounds => transform.WorldBounds(Local());
        internal virtual Bounds Local() => new Bounds(Vector3.zero, Vector3.one);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds Local() => new Bounds(center, size);
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds Local() => sharedMesh != null ? sharedMesh.bounds : base.Local();
    }
    public class Rigidbody : Component { public Vector3 velocity; }
    public class Camera : Behaviour { }

    public enum LightType { Spot, Directional, Point }
    public class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props;
        public Shader shader;
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
            props = new Dictionary<string, object> { ["_Color"] = Color.white, ["_MainTex"] = null };
        }
        public Material(Material source)
        {
            (shader, name, mainTextureScale, mainTextureOffset) = (source.shader, source.name, source.mainTextureScale, source.mainTextureOffset);
            props = new Dictionary<string, object>(source.props);
        }
        /// <summary>
        /// This is true only for _Color, _MainTex and names set with SetColor, whatever the shader,
        /// while in Unity the shader's properties decide.
        /// </summary>
        public bool HasProperty(string n) => props.ContainsKey(n);
        public Color GetColor(string n) => props.TryGetValue(n, out var c) && c is Color k ? k : default;
        public void SetColor(string n, Color c) => props[n] = c;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => props.TryGetValue("_MainTex", out var t) ? t as Texture : null; set => props["_MainTex"] = value; }
    }

    public class UnityException : Exception { }

    public class Texture : Object { public int width, height; }
    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// An array of any length is taken here, while Unity rejects one shorter than width times
        /// height.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { }
    }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped here, while a Unity sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }
    public class AudioClip : Object
    {
        public float length { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public int priority = 128;
        public AudioMixerGroup outputAudioMixerGroup;
        public void Play() => Console.WriteLine("[Audio] " + name + " plays " + (clip != null ? clip.name + " (" + clip.length.ToString("F1") + " s)" : "nothing"));
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) =>
            Console.WriteLine("[Audio] plays " + clip.name + " at " + position);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }
    // No physics here: every query misses.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        { hit = default; return false; }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q)
        { hit = default; return false; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
    }
    public class CanvasGroup : Component { public float alpha = 1f; }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public Result result { get; private set; }
        public string error { get; private set; }
        internal string url;
        internal AudioClip clip;

        // Only local files: the clip's length is read with NLayer.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var path = url.StartsWith("file:///") ? url.Substring("file:///".Length) : url;
            try
            {
                using (var mp3 = new NLayer.MpegFile(path))
                    clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), (int)(mp3.Duration.TotalSeconds * mp3.SampleRate), mp3.Channels, mp3.SampleRate, false);
                result = Result.Success;
            }
            catch (FileNotFoundException) { (result, error) = (Result.ConnectionError, "Cannot connect to destination host"); }
            catch (Exception e) { (result, error) = (Result.DataProcessingError, "Failed to decode audio: " + e.Message); }
            return new UnityWebRequestAsyncOperation();
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored here, and SendWebRequest reads every file as MPEG.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { url = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
