/*
 * Adds a hidden level flow on top of the game's level 7-1 as a BepInEx plugin. Awake sets up the
 * shared statics, the per-difficulty progress file, the Harmony patches and a scene-load hook.
 * Each full scene load resets the run flags, adds the menu button on the main menu, and on 7-1
 * either builds the P-T setup or spawns the secret wall. The static flags SecretRun and
 * PirateActive are the shared state: the patches read them to block saves and leaderboard submits,
 * reroute the win screen, rename the title card and record earned tokens in Progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PirateToken
{
    /// <summary>
    /// The Guid also names the Harmony instance in Awake, so every patch in this assembly is
    /// registered under that same id.
    /// </summary>
    [BepInPlugin(Guid, "Pirate Token", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.piratetoken";
        public const string Version = "1.0.0";
        public const string Scene71 = "Level 7-1";

        /// <summary>
        /// Log is used by every static helper and patch below, so none of them may run before Awake
        /// has assigned it.
        /// </summary>
        internal static Plugin Inst;
        internal static ManualLogSource Log;

        internal static bool SecretRun;    // set when the 7-1 exit room is entered; True Ending → P-T
        internal static bool PirateActive; // set by the token + play, survives fail/restart until finished
        /// <summary>
        /// Reset on every full scene load in AfterLoad, and read only by EarnToken together with
        /// PirateActive.
        /// </summary>
        internal static bool TokenWonThisRun;

        internal const int TokenOdds = 137500;
        internal const float ChestScale = 1.7f;
        internal const int ChestsPerChunk = 3;

        /// <summary>
        /// Read by the three save-blocking prefixes, so an in-progress secret exit or P-T run never
        /// writes progress, crates or leaderboard scores.
        /// </summary>
        internal static bool BlockSaves => SecretRun || PirateActive;

        private void Awake()
        {
            Inst = this;
            // Log has to be set before Progress.Init, which writes its expiry messages through
            // Plugin.Log.
            Log = Logger;
            Progress.Init();

            gameObject.AddComponent<TokenEffect>();

            // PatchAll picks up every [HarmonyPatch] class in this assembly, including all the
            // patch classes further down.
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());

            SceneManager.sceneLoaded += OnSceneLoaded;

            // The sound loads in the background; if the file is missing or fails to load,
            // TokenSound stays null.
            StartCoroutine(LoadSound());

            Log.LogInfo("Pirate Token loaded.");
        }

        internal static AudioClip TokenSound;

        // The sound travels as an .mp3 next to the DLL.
        private IEnumerator LoadSound()
        {
            var path = Path.Combine(Path.GetDirectoryName(Info.Location), "PirateTokenSound.mp3");
            if (!File.Exists(path))
            {
                Log.LogWarning("No PirateTokenSound.mp3 next to the DLL; using a game sound instead.");
                yield break;
            }
            using (var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Log.LogWarning("Sound load failed: " + req.error);
                    yield break;
                }
                TokenSound = DownloadHandlerAudioClip.GetContent(req);
                Log.LogInfo("Pirate token sound loaded (" + (TokenSound != null ? TokenSound.length.ToString("F1") : "?") + " s).");
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are ignored, so only full scene changes reset the flags or spawn
            // anything.
            if (mode != LoadSceneMode.Single) return;
            StartCoroutine(AfterLoad(scene));
        }

        private IEnumerator AfterLoad(Scene scene)
        {
            yield return null; // let the level init first
            string cur = null;
            // SceneHelper.CurrentScene may throw or come back empty early on; in either case
            // Unity's own scene name is used.
            try { cur = SceneHelper.CurrentScene; } catch { }
            if (string.IsNullOrEmpty(cur)) cur = scene.name;
            Log.LogInfo("Scene loaded: " + cur + " [" + scene.name + "] (secretRun=" + SecretRun + ", pirate=" + PirateActive + ")");
            // Cleared on every full load, so a token has to be won again on each new attempt.
            TokenWonThisRun = false;

            if (cur == "Main Menu")
            {
                new GameObject("PRankTokenMenu").AddComponent<MenuButton>();
            }

            if (cur == Scene71)
            {
                SecretRun = false; // a fresh 7-1 attempt; PirateActive stays until it's finished
                if (PirateActive)
                {
                    StartCoroutine(PirateLevel.Setup());
                }
                else
                {
                    StartCoroutine(SecretWall.SpawnWhenReady());
                }
            }
            else
            {
                // Any scene other than 7-1 cancels both runs, so leaving mid-run turns save
                // blocking back off.
                SecretRun = false;
                PirateActive = false;
            }
        }

        /// <summary>
        /// PirateActive is set before LoadScene so the following AfterLoad sees it on 7-1 and runs
        /// PirateLevel.Setup instead of the secret wall; BlockSaves stays true across the switch.
        /// </summary>
        internal static void StartPirateLevel()
        {
            SecretRun = false;
            PirateActive = true;
            SceneHelper.LoadScene(Scene71);
        }

        // Through the 7-1 exit room: the game's own secret exit room prefab
        // is loaded far off in empty space and the player is dropped into it.
        internal static void FinishSecretLevel()
        {
            // The end-screen conversion sits in its own try so that a failure there still lets the
            // room or the final pit finish the level.
            try
            {
                MakeSecretEndScreen();
            }
            catch (Exception ex)
            {
                Log.LogWarning("secret end screen: " + ex);
            }
            GameObject room = null;
            FinalRoom roomComp = null;
            try
            {
                var prefab = A.Load<GameObject>("Assets/Prefabs/Levels/Special Rooms/FinalRoom SecretExit.prefab");
                if (prefab != null)
                {
                    room = UnityEngine.Object.Instantiate(prefab);
                    room.transform.position = new Vector3(50000f, -1000f, 50000f);
                    roomComp = room.GetComponentInChildren<FinalRoom>(true);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Secret exit room failed: " + ex.Message);
            }

            // Also covers a null prefab and an exception during instantiation, since roomComp is
            // then still null.
            if (roomComp == null || roomComp.dropPoint == null)
            {
                // No room to drop you from — the regular final pit is the
                // same ending, just less stately.
                Log.LogWarning("No secret exit room; using the regular final pit.");
                if (room != null) UnityEngine.Object.Destroy(room);
                SceneHelper.SpawnFinalPitAndFinish();
                return;
            }

            if (roomComp.doorOpener != null) roomComp.doorOpener.SetActive(true);
            if (MonoSingleton<NewMovement>.TryGetInstance(out var nm))
            {
                // The player is moved onto the room's drop point with zero velocity, so no
                // momentum from the level carries into the drop.
                nm.transform.position = roomComp.dropPoint.position;
                var rb = nm.GetComponent<Rigidbody>();
                if (rb != null) rb.velocity = Vector3.zero;
            }
            Log.LogInfo("P-T finished through the secret exit room.");
        }

        // Turns the game's end screen (FinalRank) into its casual version:
        // a "MISSION:" box and a "COMPLETE" box side by side, no rank.
        internal static void MakeSecretEndScreen()
        {
            StatsManager sm;
            FinalRank frank = null;
            // StatsManager's own reference is tried first; otherwise the scene is searched,
            // inactive objects included.
            if (MonoSingleton<StatsManager>.TryGetInstance(out sm) && sm != null) frank = sm.fr;
            if (frank == null) frank = UnityEngine.Object.FindObjectOfType<FinalRank>(true);
            if (frank == null) { Log.LogWarning("No end screen found to convert."); return; }

            var root = frank.transform;
            var title = root.Find("Title");                    // MISSION:
            var ff = root.Find("ff");                          // COMPLETE
            if (title == null || ff == null)
            { Log.LogWarning("End screen layout not recognised; leaving it as is."); return; }

            frank.casual = true;
            // Every child is hidden here; the toAppear lists set below name only the boxes this
            // layout uses.
            foreach (Transform child in root) child.gameObject.SetActive(false);
            // The game keeps rewriting and hiding the texts; they are pinned
            // back every frame.
            var keep = root.gameObject.AddComponent<KeepTexts>();

            // A non-RectTransform child throws an InvalidCastException here, which the try in
            // FinishSecretLevel catches and logs.
            var titleR = (RectTransform)title;
            var ffR = (RectTransform)ff;
            var tr = LocalRect(titleR);
            var ffr = LocalRect(ffR);
            float h = ffr.height;
            // E.g. a row 600 wide gives gap 72 and colW 264, so the boxes centred at cx-168 and
            // cx+168 span cx-300..cx-36 and cx+36..cx+300, the row's full width.
            float gap = ffr.width * 0.12f;       // the gap between the two boxes
            float colW = (ffr.width - gap) / 2f; // each box's width
            float cx = tr.center.x;              // both boxes centred on the title's line
            float rowY = ffr.center.y;           // and at the row's height
            Log.LogInfo("End screen layout: title " + tr + ", row " + ffr);

            // The first text is the "MISSION:" heading; the rest of the row's
            // texts are switched off.
            var texts = ff.GetComponentsInChildren<TMP_Text>(true);
            // Only the first text in hierarchy order stays visible, as the heading.
            for (int i = 1; i < texts.Length; i++) texts[i].gameObject.SetActive(false);
            // The heading's size, or 36 if the row has no text, later caps the auto-sized value
            // text.
            float fontSize = texts.Length > 0 ? texts[0].fontSize : 36f;

            var panels = root.Find("Time - Rank") as RectTransform;
            // Without a "Time - Rank" child, the row's second text is switched back on and reused
            // as "COMPLETE".
            if (panels == null)
            {
                // No ladder — the bare "MISSION:" + "COMPLETE" pair.
                if (texts.Length > 0) keep.Add(texts[0], "MISSION:");
                if (texts.Length > 1) { texts[1].gameObject.SetActive(true); keep.Add(texts[1], "COMPLETE"); }
                frank.toAppear = new[] { ff.gameObject };
                Log.LogInfo("End screen switched to the secret-level version (single box).");
                return;
            }

            Place(ffR, new Vector2(cx - (colW + gap) / 2f, rowY), new Vector2(colW, h));
            Place(panels, new Vector2(cx + (colW + gap) / 2f, rowY), new Vector2(colW, h));
            if (texts.Length > 0)
            {
                // The heading is stretched over the resized "ff" box and centred in it.
                Fill(texts[0].rectTransform);
                texts[0].alignment = TextAlignmentOptions.Center;
                keep.Add(texts[0], "MISSION:");
            }
            // Iterating a Transform visits only direct children; each one is stretched over the
            // right-hand box.
            foreach (var b in panels)
            {
                if (!(b is RectTransform bR)) continue;
                Fill(bR);
            }
            // The second box shows "COMPLETE", sized to fit the box.
            var value = panels.GetComponentInChildren<TMP_Text>(true);
            if (value != null)
            {
                value.enableAutoSizing = true;
                value.fontSizeMin = 8f;
                // E.g. a heading of 36 lets the value grow up to 46.8 and shrink to 8 to fit the
                // box.
                value.fontSizeMax = fontSize * 1.3f;
                value.alignment = TextAlignmentOptions.Center;
                value.color = Color.white;
                keep.Add(value, "COMPLETE");
            }
            frank.toAppear = new[] { ff.gameObject, panels.gameObject };
            Log.LogInfo("End screen switched to the secret-level version.");
        }

        // Local position + size of the rect, relative to its parent.
        static Rect LocalRect(RectTransform rt)
        {
            var size = rt.rect.size;
            // localPosition marks the pivot, so it is moved to the centre by (0.5 - pivot) × size
            // and then by half the size to the lower-left corner. E.g. pivot (0,1), size (200,50),
            // position (10,20) gives centre (110,-5) and corner (10,-30).
            return new Rect((Vector2)rt.localPosition + Vector2.Scale(new Vector2(0.5f, 0.5f) - rt.pivot, size) - size / 2f, size);
        }

        // A box at the given position and size (local to its parent).
        static void Place(RectTransform rt, Vector2 center, Vector2 size)
        {
            // Centred anchors and pivot make localPosition the box's centre and sizeDelta its
            // exact size; z is kept.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.localPosition = new Vector3(center.x, center.y, rt.localPosition.z);
        }

        // Stretch over the whole parent.
        static void Fill(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // With anchors at the parent's corners, zero offsets make the rect exactly the
            // parent's size.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        internal static void Hud(string msg)
        {
            // Without a HUD receiver nothing happens, and any exception from SendHudMessage is
            // swallowed.
            if (MonoSingleton<HudMessageReceiver>.TryGetInstance(out var hud))
            {
                try { hud.SendHudMessage(msg); } catch { }
            }
        }

        /// <summary>
        /// Parses "x,y,z" with invariant culture, so "1.5,2,-3" gives (1.5,2,-3) whatever the
        /// locale; a different part count or any unparsable part gives null, e.g. "1,5,2,3" has
        /// four parts.
        /// </summary>
        internal static Vector3? ParseVec(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var parts = s.Split(',');
            if (parts.Length != 3) return null;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return null;
            return new Vector3(x, y, z);
        }

        internal static string VecStr(Vector3 v)
        {
            // Three decimals with a dot and no spaces, e.g. (1,2.5,-3) becomes
            // "1.000,2.500,-3.000", which ParseVec reads back.
            return v.x.ToString("F3", CultureInfo.InvariantCulture) + "," +
                   v.y.ToString("F3", CultureInfo.InvariantCulture) + "," +
                   v.z.ToString("F3", CultureInfo.InvariantCulture);
        }
    }

    // Pins the end screen's texts: the game rewrites and hides them after
    // activation, so their text, visibility and alpha are restored from
    // LateUpdate every frame.
    public class KeepTexts : MonoBehaviour
    {
        /// <summary>
        /// texts and values are parallel lists that share an index; reported holds the indices
        /// whose rewrite has already been logged, so each logs once.
        /// </summary>
        private readonly List<TMP_Text> texts = new List<TMP_Text>();
        private readonly List<string> values = new List<string>();
        private readonly HashSet<int> reported = new HashSet<int>();

        public void Add(TMP_Text t, string v)
        {
            if (t == null) return;
            texts.Add(t);
            values.Add(v);
            // Applied at once when added, without logging, since this first change is the plugin's
            // own.
            Apply(texts.Count - 1, report: false);
        }

        void LateUpdate()
        {
            // LateUpdate runs after the frame's Update calls, so changes the game makes there are
            // undone before rendering.
            for (int i = 0; i < texts.Count; i++) Apply(i, report: true);
        }

        void Apply(int i, bool report)
        {
            var t = texts[i];
            // Destroyed texts are skipped but stay in the lists, so the indices stay aligned.
            if (t == null) return;
            if (t.text != values[i])
            {
                if (report && reported.Add(i))
                    Plugin.Log.LogInfo("End screen text '" + t.name + "' was changed to \"" + t.text + "\"; putting \"" + values[i] + "\" back.");
                t.text = values[i];
            }
            // A text is switched back on only while its parent is active, so it stays hidden until
            // the end screen shows its box.
            if (!t.gameObject.activeSelf && t.transform.parent != null && t.transform.parent.gameObject.activeInHierarchy)
            {
                t.gameObject.SetActive(true);
                if (report) Plugin.Log.LogInfo("End screen text '" + t.name + "' switched on.");
            }
            // Force all characters visible and the text fully opaque.
            t.maxVisibleCharacters = 99999;
            t.enabled = true;
            var c = t.color;
            if (c.a < 1f)
            {
                c.a = 1f;
                t.color = c;
            }
        }
    }

    // Every save path no-ops while a secret exit or P-T run is in progress.
    [HarmonyPatch]
    static class BlockProgressSaves
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in typeof(GameProgressSaver).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Static))
            {
                // SetSlot is left out so slot switching still works, and generic method
                // definitions are skipped.
                if (m.Name == "SetSlot" || m.IsGenericMethodDefinition) continue;
                // Every other public static method declared on GameProgressSaver whose name starts
                // with Save, Set or Add gets the prefix.
                if (m.Name.StartsWith("Save") || m.Name.StartsWith("Set") || m.Name.StartsWith("Add")) yield return m;
            }
        }

        static bool Prefix(MethodBase __originalMethod)
        {
            // Returning false skips the original save call; true lets it run normally.
            if (!Plugin.BlockSaves) return true;
            Plugin.Log.LogInfo("Blocked save: " + __originalMethod.Name);
            return false;
        }
    }

    [HarmonyPatch(typeof(LeaderboardController), nameof(LeaderboardController.SubmitLevelScore))]
    static class BlockSecretLeaderboard
    {
        static bool Prefix()
        {
            if (!Plugin.BlockSaves) return true;
            Plugin.Log.LogInfo("Blocked leaderboard submit (secret exit / P-T).");
            return false;
        }
    }

    [HarmonyPatch(typeof(CrateCounter), nameof(CrateCounter.SaveStuff))]
    static class BlockCrateSave
    {
        /// <summary>
        /// Same rule as the other prefixes: the crate save runs only while BlockSaves is false.
        /// </summary>
        static bool Prefix() => !Plugin.BlockSaves;
    }

    // True Ending clear goes to the secret level; P-T clear to the main menu.
    [HarmonyPatch(typeof(FinalRank), nameof(FinalRank.LevelChange))]
    static class WinScreenContinue
    {
        static bool Prefix()
        {
            // SecretRun is checked first; StartPirateLevel clears it and sets PirateActive, so the
            // next LevelChange, after P-T, takes the second branch.
            if (Plugin.SecretRun)
            {
                Plugin.Log.LogInfo("Secret exit complete -> P-T");
                Plugin.StartPirateLevel();
                return false;
            }
            if (Plugin.PirateActive)
            {
                Plugin.Log.LogInfo("P-T complete -> main menu");
                // Cleared before loading the menu, so saves are unblocked again; AfterLoad on the
                // main menu would clear it as well.
                Plugin.PirateActive = false;
                SceneHelper.LoadScene("Main Menu");
                return false;
            }
            return true;
        }
    }

    // Record P-T victories at the end of the win screen.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SendInfo))]
    static class EarnToken
    {
        static void Postfix()
        {
            // A token is recorded only for a won token on a P-T run, against the difficulty that
            // is active when SendInfo finishes.
            if (Plugin.PirateActive && Plugin.TokenWonThisRun)
            {
                int d = Progress.Difficulty;
                Progress.SetEarned(d);
                Plugin.Log.LogInfo("P-RANK TOKEN earned on difficulty " + d);
            }
        }
    }

    // Explosions are passed on to the secret wall.
    [HarmonyPatch(typeof(Explosion), "Start")]
    static class ExplosionBreaksWall
    {
        static void Postfix(Explosion __instance)
        {
            // Exceptions are logged here rather than thrown back into the game's Explosion.Start.
            try { SecretWall.OnExplosion(__instance); }
            catch (Exception ex) { Plugin.Log.LogWarning(ex); }
        }
    }

    // Breaks of a pirate chest go through the chest's own hit handling.
    [HarmonyPatch(typeof(Breakable), nameof(Breakable.Break), new[] { typeof(float) })]
    static class ChestBreak
    {
        static bool Prefix(Breakable __instance)
        {
            if (__instance == null || __instance.broken) return true;
            var chest = __instance.GetComponent<PirateChest>();
            if (chest == null) return true;
            // The chest's OnHit decides the outcome: true lets Break run, false skips it.
            // Already-broken objects and non-chests are left alone.
            return chest.OnHit();
        }
    }

    // Title card reads "P-T" for the secret level.
    [HarmonyPatch(typeof(LevelNamePopup), "Start")]
    static class TitleCard
    {
        static void Postfix(LevelNamePopup __instance)
        {
            if (!Plugin.PirateActive) return;
            // Traverse writes the popup's fields by name, after the original Start has run.
            var t = Traverse.Create(__instance);
            t.Field("layerString").SetValue("SECRET LEVEL");
            t.Field("nameString").SetValue(PirateLevel.LevelTitle);
        }
    }

    static class Progress
    {
        private static ConfigFile file;
        /// <summary>
        /// One slot per difficulty, 0 to 5, matching the clamp used by every accessor.
        /// </summary>
        private static readonly ConfigEntry<bool>[] earned = new ConfigEntry<bool>[6];
        private static readonly ConfigEntry<bool>[] activated = new ConfigEntry<bool>[6];

        public static void Init()
        {
            // A separate file under BepInEx's config folder; the second argument saves it as soon
            // as it is created.
            file = new ConfigFile(Path.Combine(Paths.ConfigPath, "local.piratetoken.progress.cfg"), true);
            for (int i = 0; i < 6; i++)
            {
                earned[i] = file.Bind("Difficulty " + i, "TokenEarned", false, "Got the P-RANK TOKEN and beat P-T on this difficulty.");
                activated[i] = file.Bind("Difficulty " + i, "TokenActivated", false, "Clicked the P-RANK TOKEN button on this difficulty.");
                // An activated token does not survive a game restart: it
                // expires with the session and can be earned again.
                if (activated[i].Value)
                {
                    activated[i].Value = false;
                    earned[i].Value = false;
                    Plugin.Log.LogInfo("P-RANK TOKEN on difficulty " + i + " expired (game restarted).");
                }
            }
            // Writes the bound defaults and any expiries to disk.
            file.Save();
        }

        public static int Difficulty
        {
            get
            {
                // Falls back to 2 when PrefsManager is missing or GetInt throws, then clamps, so 7
                // becomes 5 and -1 becomes 0.
                int d = 2;
                if (MonoSingleton<PrefsManager>.TryGetInstance(out var prefs))
                    try { d = prefs.GetInt("difficulty", 2); } catch { }
                return Mathf.Clamp(d, 0, 5);
            }
        }

        /// <summary>
        /// The clamp keeps any difficulty inside the six slots, so a stray value never indexes out
        /// of range.
        /// </summary>
        public static bool Earned(int d) => earned[Mathf.Clamp(d, 0, 5)].Value;
        public static bool Activated(int d) => activated[Mathf.Clamp(d, 0, 5)].Value;

        /// <summary>
        /// Each setter saves the file straight away, so the flag persists even if the game exits
        /// right after.
        /// </summary>
        public static void SetEarned(int d) { earned[Mathf.Clamp(d, 0, 5)].Value = true; file.Save(); }
        public static void SetActivated(int d) { activated[Mathf.Clamp(d, 0, 5)].Value = true; file.Save(); }
    }
}
