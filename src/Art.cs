using System;
using UnityEngine;

namespace PirateToken
{
    // The plug-in's own pictures, drawn in code so that nothing but the sound ships beside the DLL.
    internal static class Art
    {
        public static readonly Color Gold = new Color(1f, 0.76f, 0.18f);
        public static readonly Color GoldLight = new Color(1f, 0.93f, 0.55f);

        // A size × size texture, each pixel painted from its position in -1..1 (y up).
        static Texture2D Draw(int size, Func<float, float, Color> paint)
        {
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    px[y * size + x] = paint((x + .5f) / size * 2f - 1f, (y + .5f) / size * 2f - 1f);
            var t = new Texture2D(size, size);
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        static Color Shade(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        // The token: a gold P-rank coin with a darker rim and a light P.
        public static Texture2D Token() => Draw(128, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            if (r > 1f) return Color.clear;
            if (r > .86f) return Shade(Gold, .7f);
            bool stem = x > -.4f && x < -.2f && y > -.55f && y < .55f;
            float bowl = Mathf.Sqrt((x + .1f) * (x + .1f) + (y - .25f) * (y - .25f));
            bool p = stem || (x > -.2f && bowl > .12f && bowl < .3f);
            return p ? GoldLight : Gold;
        });

        // A soft round glow, white so the image's colour tints it.
        public static Texture2D Glow() => Draw(64, (x, y) =>
        {
            float a = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y));
            return new Color(1f, 1f, 1f, a * a);
        });

        // A chevron pointing right; the banner mirrors it for the left side.
        public static Texture2D Chevron() => Draw(64, (x, y) =>
            Mathf.Abs(y) < .8f && Mathf.Abs(x - (.4f - Mathf.Abs(y))) < .2f ? Color.white : Color.clear);

        // A plain white piece, tinted per piece.
        public static Texture2D Confetti() => Draw(8, (x, y) => Color.white);

        public static Sprite ToSprite(Texture2D t) =>
            Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f));
    }
}
