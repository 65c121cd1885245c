/*
 * Builds and plays a full-screen announcement of P-rank level access entirely from code. Show is a
 * coroutine that creates its own overlay canvas and lays out a glow, text, a rank icon, chevrons
 * and 120 confetti pieces through the Rect, Img and Txt helpers. It then animates them every frame
 * on unscaled time for 4.2 seconds and destroys the canvas. PRankIcon tries the game's rank icon
 * prefab first and otherwise draws a token from Art. Show must be run as a coroutine, since it
 * yields once per frame.
 */
namespace PirateToken;

using System;
using System.Collections;
using System.Collections.Generic;
using static PirateToken.Art;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public static class Banner
{
	// The game's rank icon prefab; falls back to the drawn
	// token when the prefab can't be loaded or has no graphic.
	static Graphic PRankIcon(Transform parent, Vector2 pos, float size)
	{
		var prefab = A.Load<GameObject>("Assets/Prefabs/UI/Rank Icon.prefab");
		if (prefab != null) try
		{
			var host = Rect(parent, "PRankIcon", pos, new Vector2(size, size));
			var inst = UnityEngine.Object.Instantiate(prefab, host, false);
			if (inst.transform is RectTransform art)
			{
				art.anchorMin = art.anchorMax = new Vector2(0.5f, 0.5f);
				art.anchoredPosition = Vector2.zero;
				// Scales the prefab so its longer side equals size; for example, a 460-wide prefab
				// at size 230 gets scale 0.5. The floor of 1 avoids dividing by zero on an empty
				// rect.
				float longest = Mathf.Max(1f, Mathf.Max(art.rect.width, art.rect.height));
				art.localScale = Vector3.one * (size / longest);
			}
			var icon = inst.GetComponent<RankIcon>() ?? inst.GetComponentInChildren<RankIcon>(true);
			if (icon != null) icon.SetRank(12);
			var graphic = inst.GetComponentInChildren<Graphic>(true);
			if (graphic != null) return graphic;
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning("rank icon: " + e.Message);
		}
		// Its own holder, as the prefab has, so the wobble turns the token and not the card.
		return Img(Rect(parent, "PRankIcon", pos, new Vector2(size, size)), "Token", Vector2.zero,
			new Vector2(size, size), Art.ToSprite(Art.Token()), Color.white);
	}

	/// <summary>
	/// Center anchors make pos an offset from the parent's center and make sizeDelta the full size
	/// of the rect.
	/// </summary>
	static RectTransform Rect(Transform parent, string n, Vector2 pos, Vector2 size)
	{
		var go = new GameObject(n, typeof(RectTransform));
		var t = (RectTransform) go.transform;
		t.SetParent(parent, false);
		var a = new Vector2(0.5f, 0.5f);
		t.anchorMax = a; t.anchorMin = a; t.anchoredPosition = pos; t.sizeDelta = size;
		return t;
	}

	internal static Image Img(Transform parent, string n, Vector2 pos, Vector2 size, Sprite s, Color c)
	{
		var img = Rect(parent, n, pos, size).gameObject.AddComponent<Image>();
		img.sprite = s; img.color = c; img.raycastTarget = false;
		return img;
	}

	internal static TextMeshProUGUI Txt(Transform parent, string n, Vector2 pos, string text,
		float size, Color c, TMP_FontAsset font)
	{
		// The 1900 width nearly spans the 1920 reference layout, and the height is 1.3 times the
		// font size, so size 190 gives a 247-unit-tall box.
		var t = Rect(parent, n, pos, new Vector2(1900f, size * 1.3f))
			.gameObject.AddComponent<TextMeshProUGUI>();
		if (font != null) t.font = font;
		t.text = text; t.fontSize = size; t.color = c;
		t.alignment = TextAlignmentOptions.Center; t.enableWordWrapping = false;
		t.raycastTarget = false;
		return t;
	}

	// Plays the banner once, then destroys itself.
	public static IEnumerator Show()
	{
		var go = new GameObject("PirateTokenBanner");
		var canvas = go.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		// A high sorting order draws this canvas over overlay canvases with lower orders.
		canvas.sortingOrder = 900;
		var scaler = go.AddComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920f, 1080f);
		// A match of 1 scales by height alone, so the 1080-tall layout fills the screen height at
		// any aspect ratio.
		scaler.matchWidthOrHeight = 1f;

		var group = go.AddComponent<CanvasGroup>();
		// Starts invisible; the loop below fades it in.
		group.alpha = 0f;

		// Borrow the level name popup's font when available.
		TMP_FontAsset font = null;
		if (MonoSingleton<LevelNamePopup>.TryGetInstance(out var lnp) &&
		    lnp.nameText != null)
		{
			font = lnp.nameText.font;
		}

		var main = Rect(go.transform, "Main", Vector2.zero, new Vector2(1920f, 1080f));
		var glow = Img(main, "Glow", new Vector2(0f, 60f), new Vector2(1400f, 900f),
			Art.ToSprite(Art.Glow()), new Color(1f, 0.75f, 0.25f, 0.55f));
		var word = Txt(main, "Back", new Vector2(0f, 150f),
			"P-RANK LEVEL ACCESS", 190f, new Color(1f, 0.78f, 0.2f, 0.28f), font);
		// Shares the back word's position, and being created later it draws over that faint text.
		var icon = PRankIcon(main, new Vector2(0f, 150f), 230f);
		Txt(main, "YouFound", new Vector2(0f, -20f), "YOU FOUND",
			56f, Color.white, font);
		var name = Txt(main, "Name", new Vector2(0f, -110f),
			"P-RANK LEVEL ACCESS", 100f, new Color(1f, 0.82f, 0.25f), font);
		name.outlineWidth = 0.18f;
		name.outlineColor = new Color32(90, 50, 5, 255);

		// Chevrons on both sides, the left one mirrored.
		var chevron = Art.ToSprite(Art.Chevron());
		var wl = Img(main, "ChevL", new Vector2(-560f, -70f), new Vector2(300f, 225f), chevron, Color.white);
		wl.rectTransform.localScale = new Vector3(-1, 1, 1);
		Img(main, "ChevR", new Vector2(560f, -70f), new Vector2(300f, 225f), chevron, Color.white);

		var sprite = Art.ToSprite(Art.Confetti());
		var pieces = new List<Image>();
		var vel = new List<Vector2>();
		var spin = new List<float>();
		for (int i = 0; i < 120; i++)
		{
			var piece = Img(main, "c", new Vector2(UnityEngine.Random.Range(-200f, 200f),
				UnityEngine.Random.Range(0f, 200f)), Vector2.one * UnityEngine.Random.Range(14f, 30f),
				sprite, Color.Lerp(Art.Gold, Art.GoldLight, UnityEngine.Random.value));
			piece.rectTransform.localRotation = Quaternion.Euler(0, 0, UnityEngine.Random.Range(0f, 360f));
			pieces.Add(piece);
			float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
			// The vertical part is sin times 0.7 plus 0.5, so it ranges from -0.2 to 1.2 of the
			// speed and most pieces burst upward before gravity pulls them down.
			vel.Add(new Vector2(Mathf.Cos(ang), Mathf.Sin(ang) * 0.7f + 0.5f) *
			        UnityEngine.Random.Range(500f, 1500f));
			spin.Add(UnityEngine.Random.Range(-720f, 720f));
		}

		float life = 0f, total = 4.2f;
		while (life < total)
		{
			// Unscaled time keeps the banner moving even when the game's time scale is zero or
			// slowed.
			float dt = Time.unscaledDeltaTime;
			life += dt;

			// Fades in over 0.2 s, holds, then fades out over the last 0.7 s; at life 4.0 alpha is
			// 0.2 / 0.7, about 0.29.
			group.alpha = life < 0.2f ? life / 0.2f
				: life > total - 0.7f ? (total - life) / 0.7f : 1f;
			// drop-in + hold + settle
			float s = life < 0.25f ? Mathf.Lerp(1.6f, 1f, life / 0.25f) : 1f;
			main.localScale = Vector3.one * s;
			word.rectTransform.localScale = Vector3.one * (1f + life * 0.03f);
			// Rotates the icon's parent by up to 4 degrees either way, so the holder turns rather
			// than the whole card.
			icon.rectTransform.parent.localRotation =
				Quaternion.Euler(0, 0, Mathf.Sin(life * 3f) * 4f);
			glow.color = new Color(1f, 0.75f, 0.25f, 0.45f + Mathf.Sin(life * 6f) * 0.1f);

			for (int i = 0; i < pieces.Count; i++)
			{
				// Horizontal speed loses 1.2 of itself per second as drag, and gravity takes 900
				// units per second; at 60 fps x is multiplied by 0.98 each frame.
				vel[i] = new Vector2(vel[i].x * (1f - dt * 1.2f), vel[i].y - 900f * dt);
				pieces[i].rectTransform.anchoredPosition += vel[i] * dt;
				var r = pieces[i].rectTransform;
				r.localRotation = r.localRotation * Quaternion.Euler(0, 0, spin[i] * dt);
			}
			yield return null;
		}
		// Destroying the root removes the canvas and every element built under it.
		UnityEngine.Object.Destroy(go);
	}
}
