// Stand-in for Unity's UI (UnityEngine.UI), TextMeshPro (TMPro) and Addressables: components that hold
// what they are given, a Button whose onClick the host can press, and an asset catalogue filled by the
// game's stand-in. Nothing is drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class Image : Graphic { public Sprite sprite; }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Left, Center, Right }
    public class TMP_FontAsset : Object { }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize = 36f, fontSizeMin, fontSizeMax, outlineWidth;
        public TMP_FontAsset font;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing, enableWordWrapping = true;
        public int maxVisibleCharacters = 99999;
        public Color32 outlineColor;
    }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; internal set; }
        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        // The stand-in's catalogue: the game's stand-in serves each asset by its path.
        public static Func<string, Object> Catalog = key => null;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            var asset = Catalog(key as string);
            if (!(asset is T)) Debug.Log("Addressables: no " + typeof(T).Name + " at '" + key + "'");
            return new AsyncOperationHandle<T> { Result = asset is T t ? t : default };
        }
    }
}
