using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace PirateToken
{
    // The game's own assets, fetched by their Addressables path, and the small pieces built from them.
    // Every helper copes with a missing asset, since a game update may move any of them.
    internal static class A
    {
        // The layer the player walks on and shots stop at.
        public static readonly int EnvLayer = LayerMask.NameToLayer("Environment");

        // The game's asset at that path, or null when it can't be had.
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            try { return Addressables.LoadAssetAsync<T>(path).WaitForCompletion(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("No asset at " + path + ": " + e.Message);
                return null;
            }
        }

        // A tinted copy of the material, its texture tiled. A plain material stands in when the path
        // fails, since callers use the result directly.
        public static Material Tinted(string path, Color color, float tiling)
        {
            var source = Load<Material>(path);
            var m = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
            SetColor(m, color);
            m.mainTextureScale = Vector2.one * tiling;
            return m;
        }

        // Only shaders with a main colour take one.
        public static void SetColor(Material m, Color c)
        {
            if (m.HasProperty("_Color")) m.color = c;
        }

        // A primitive without a collider; callers that need one add their own. A default rotation
        // means none.
        public static GameObject Box(Transform parent, Vector3 localPosition, Vector3 localScale, Material material,
            PrimitiveType type = PrimitiveType.Cube, Quaternion rotation = default)
        {
            var go = GameObject.CreatePrimitive(type);
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = localScale;
            go.transform.localRotation = rotation.Equals(default(Quaternion)) ? Quaternion.identity : rotation;
            go.GetComponent<Renderer>().sharedMaterial = material;
            return go;
        }

        // That prefab for that long; nothing when it is missing.
        public static void Spawn(string path, Vector3 position, Quaternion rotation, Transform parent, float seconds)
        {
            var prefab = Load<GameObject>(path);
            if (prefab == null) return;
            UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(prefab, position, rotation, parent), seconds);
        }

        public static void PlayAt(string path, Vector3 position, float volume)
        {
            var clip = Load<AudioClip>(path);
            if (clip != null) AudioSource.PlayClipAtPoint(clip, position, volume);
        }

        // A grey copy of the texture, or null when its pixels can't be read.
        public static Texture2D Greyscale(Texture texture)
        {
            if (!(texture is Texture2D source)) return null;
            try
            {
                var px = source.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    float l = px[i].r * .3f + px[i].g * .59f + px[i].b * .11f;
                    px[i] = new Color(l, l, l, px[i].a);
                }
                var grey = new Texture2D(source.width, source.height) { name = source.name };
                grey.SetPixels(px);
                grey.Apply();
                return grey;
            }
            catch (UnityException) { return null; }
        }
    }
}
