/*
 * Sends a revolver shot off a coin into the nearest reachable gold chest when nothing else is in
 * play to take it, and builds those chests and the reveal that follows a winning hit. The Harmony
 * prefix on Coin.ReflectRevolver checks its conditions, then searches PirateChest.All for the
 * closest available chest in range with a clear line. If it finds one, it replays the ricochet
 * itself and returns false so the game's method is skipped. PirateChest.Create assembles a scaled
 * visual plus an invisible crate copy whose Breakable and collider act as the target, and each
 * chest sits in the shared All list while enabled. OnHit rolls against Plugin.TokenOdds: a miss
 * removes the chest, and a win starts a TokenReveal coroutine that stages the reveal, shows a
 * banner and finishes the level.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace PirateToken
{
    /// <summary>
    /// A coin shot with nothing else in play to hit ricochets into the
    /// nearest chest it has a line to.
    /// </summary>
    [HarmonyPatch(typeof(Coin), "ReflectRevolver")]
    static class CoinRicoshot
    {
        /// <summary>
        /// Maximum coin-to-chest distance; FindChest compares squared distances, so its search
        /// starts from Range * Range = 14400.
        /// </summary>
        private const float Range = 120f;

        /// <summary>
        /// Private Coin methods looked up once by reflection; either may be null, and Ricochet
        /// checks before invoking.
        /// </summary>
        private static readonly System.Reflection.MethodInfo spawnBeam =
            AccessTools.Method(typeof(Coin), "SpawnBeam");

        private static readonly System.Reflection.MethodInfo ricoshotPoints =
            AccessTools.Method(typeof(Coin), "RicoshotPointsCheck");

        /// <summary>
        /// Returning true lets the original ReflectRevolver run, and returning false replaces it.
        /// Any exception is logged and falls back to true, so the shot still gets the game's normal
        /// handling.
        /// </summary>
        private static bool Prefix(Coin __instance)
        {
            try
            {
                // Outside the pirate level every shot is left to the game.
                if (!Plugin.PirateActive || __instance == null) return true;
                // Traverse reads the coin's private fields by name.
                var t = Traverse.Create(__instance);

                // enemy hitscan reflected -> left to the game
                if (t.Field("shotByEnemy").GetValue<bool>()) return true;

                // alt beams (laser) never redirect
                if (t.Field("altBeam").GetValue<GameObject>() != null) return true;

                // anything else in play takes the shot instead
                if (OtherTargetsExist(__instance)) return true;

                // Null when no chest is in range or every one is blocked, and the game then
                // handles the shot.
                var chest = FindChest(__instance.transform.position);
                if (chest == null) return true;

                Ricochet(__instance, t, chest);
                // Ricochet has already drawn the beam, scored and disposed of the coin, so the
                // original must not run as well.
                return false;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("coin ricoshot: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// True if any other active revolver coin, any grenade or any cannonball exists. Coins
        /// count only when active in the hierarchy; grenades and cannonballs count for any non-null
        /// entry. A missing tracker counts as no targets.
        /// </summary>
        private static bool OtherTargetsExist(Coin self)
        {
            CoinTracker ct;
            if (MonoSingleton<CoinTracker>.TryGetInstance(out ct) &&
                ct.revolverCoinsList != null)
            {
                foreach (var c in ct.revolverCoinsList)
                {
                    // The coin being shot is skipped so it does not count as a target for itself.
                    if (c != null && c != self && c.gameObject.activeInHierarchy)
                        return true;
                }
            }
            ObjectTracker ot;
            if (MonoSingleton<ObjectTracker>.TryGetInstance(out ot))
            {
                if (ot.grenadeList != null)
                    foreach (var g in ot.grenadeList)
                        if (g != null) return true;
                if (ot.cannonballList != null)
                    foreach (var c in ot.cannonballList)
                        if (c != null) return true;
            }
            return false;
        }

        /// <summary>The nearest live chest the shot has a line to.</summary>
        private static PirateChest FindChest(Vector3 from)
        {
            PirateChest best = null;
            // Starting at the squared range both caps the distance and lets each accepted chest
            // tighten the bar. For chests at 30 and 50 units, 900 < 14400 is accepted, then 2500
            // >= 900 is skipped.
            float bestSq = Range * Range;
            // Only environment geometry can block the line; triggers are ignored.
            int mask = LayerMaskDefaults.Get(LMD.Environment);
            foreach (var c in PirateChest.All)
            {
                // Skips destroyed entries, chests mid-reveal and disabled ones.
                if (c == null || !c.Available) continue;
                Vector3 at = c.Center;
                float d = (at - from).sqrMagnitude;
                // The distance test comes first so the linecast only runs for chests that would be
                // nearer.
                if (d >= bestSq) continue;
                RaycastHit hit;
                // A hit on part of this chest's own hierarchy does not block it; only other
                // geometry in the way does.
                if (Physics.Linecast(from, at, out hit, mask, QueryTriggerInteraction.Ignore)
                    && !hit.transform.IsChildOf(c.Root))
                    continue;
                best = c;
                bestSq = d;
            }
            return best;
        }

        /// <summary>
        /// Acts the shot as if it had struck an enemy: a beam to the chest,
        /// the style points, the hit sounds, and the coin gone. Reimplements
        /// Coin.ReflectRevolver with the target swapped.
        /// </summary>
        private static void Ricochet(Coin coin, Traverse t, PirateChest chest)
        {
            // A zero hitPoint is treated as unset, and the beam then starts at the coin.
            Vector3 start = coin.transform.position;
            Vector3 hit = t.Field("hitPoint").GetValue<Vector3>();
            if (hit != Vector3.zero) start = hit;

            Vector3 at = chest.Center;

            // the beam
            var beamObj = spawnBeam != null
                ? spawnBeam.Invoke(coin, null) as GameObject
                : null;
            // The spawned beam is bent to run from the shot point to the chest's Center.
            if (beamObj != null)
            {
                var line = beamObj.GetComponent<LineRenderer>();
                if (line != null)
                {
                    line.SetPosition(0, start);
                    line.SetPosition(1, at);
                }
                float power = t.Field("power").GetValue<float>();
                // Power above 2 raises the pitch by a fifth per extra point, so power 4.5 gives 1
                // + 2.5/5 = 1.5.
                if (power > 2f)
                {
                    foreach (var a in beamObj.GetComponents<AudioSource>())
                    {
                        a.pitch = 1f + (power - 2f) / 5f;
                        a.Play();
                    }
                }
            }

            // the style points, as for an enemy hit
            try { if (ricoshotPoints != null) ricoshotPoints.Invoke(coin, null); }
            catch { }

            // smash it
            var breakable = chest.GetComponent<Breakable>();
            // The crate's Breakable was set weak with zero durability in Create.
            if (breakable != null) breakable.Break(10f);

            // Coin teardown: it is untracked first and its pending GetDeleted is cancelled. It is
            // then hidden at once and destroyed a tenth of a second later.
            coin.UntrackCoin();
            coin.CancelInvoke("GetDeleted");
            coin.gameObject.SetActive(false);
            Object.Destroy(coin.gameObject, 0.1f);
        }
    }

    /// <summary>
    /// The gold chest. 1-in-137,500 to be the token; otherwise harmless and
    /// crumbles when broken.
    /// </summary>
    public class PirateChest : MonoBehaviour
    {
        /// <summary>
        /// Registry of currently enabled chests that FindChest reads. Entries are added in OnEnable
        /// and removed on disable or destroy.
        /// </summary>
        public static readonly List<PirateChest> All = new List<PirateChest>();

        public Transform Root { get { return root; } }

        /// <summary>
        /// False once the reveal starts, once root is gone, or while the component is inactive.
        /// </summary>
        public bool Available
        {
            get { return !revealing && root != null && isActiveAndEnabled; }
        }

        /// <summary>Where a shot aims: over the lid, at the lock.</summary>
        public Vector3 Center
        {
            // 0.65 × 1.7 = 1.105 above the root, matching where Create centres the crate collider.
            get { return root.position + Vector3.up * 0.65f * Plugin.ChestScale; }
        }

        /// <summary>
        /// The outer PirateChest object. The component itself sits on the hidden crate below it, so
        /// callers reach the whole chest through Root.
        /// </summary>
        private Transform root;
        /// <summary>
        /// Set when the token is won; it blocks further hits and targeting.
        /// </summary>
        private bool revealing;

        /// <summary>
        /// Shared by all chests and built on the first Create call; wood being null is the only
        /// check for whether the materials are built yet.
        /// </summary>
        private static Material wood, iron, gold;
        private static GameObject cratePrefab;

        private void OnEnable()
        {
            // The Contains check keeps a re-enabled chest from being listed twice.
            if (!All.Contains(this)) All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Builds one chest under parent at pos and rot. If the crate prefab cannot load, the chest
        /// stays visual only and gets no PirateChest component, so it never enters All.
        /// </summary>
        public static void Create(Transform parent, Vector3 pos, Quaternion rot)
        {
            if (wood == null)
            {
                wood = A.Tinted("Assets/Materials/Dev/Wood/Crate.mat",
                    new Color(0.45f, 0.30f, 0.2f), 1f);
                iron = A.Tinted("Assets/Materials/Dev/Wood/Crate.mat",
                    new Color(0.16f, 0.16f, 0.18f), 1f);
                var coin = A.Load<Material>("Assets/Models/Objects/Coin.mat");
                // Uses a copy of the coin material when it loads, and otherwise a crate material
                // tinted with Art.Gold.
                gold = coin != null ? new Material(coin) :
                    A.Tinted("Assets/Materials/Dev/Wood/Crate.mat", Art.Gold, 1f);
            }

            var go = new GameObject("PirateChest");
            var root = go.transform;
            root.SetParent(parent, false);
            root.position = pos;
            root.rotation = rot;

            var vis = new GameObject("Visual").transform;
            vis.SetParent(root, false);
            // All box offsets below are unscaled; this scale sizes the whole visual.
            vis.localScale = Vector3.one * Plugin.ChestScale;

            // body
            A.Box(vis, new Vector3(0, 0.47f, 0), new Vector3(1.6f, 0.84f, 1f), wood, PrimitiveType.Cube);
            // A cylinder turned 90 degrees about Z lies along X, forming the rounded lid.
            A.Box(vis, new Vector3(0, 0.9f, 0), new Vector3(0.72f, 0.8f, 1f), wood, PrimitiveType.Cylinder, Quaternion.Euler(0, 0, 90));

            // iron bands
            foreach (float x in new float[] { -0.55f, 0.55f })
            {
                A.Box(vis, new Vector3(x, 0.47f, 0), new Vector3(0.12f, 0.86f, 1.04f), iron, PrimitiveType.Cube);
                A.Box(vis, new Vector3(x, 0.9f, 0), new Vector3(0.75f, 0.065f, 1.04f), iron, PrimitiveType.Cylinder, Quaternion.Euler(0, 0, 90));
            }
            // corner studs
            foreach (float sx in new float[] { -0.78f, 0.78f })
                foreach (float sz in new float[] { -0.48f, 0.48f })
                    A.Box(vis, new Vector3(sx, 0.47f, sz), new Vector3(0.1f, 0.9f, 0.1f), gold);
            // gold trim
            A.Box(vis, new Vector3(0, 0.06f, 0), new Vector3(1.68f, 0.12f, 1.08f), gold);
            A.Box(vis, new Vector3(0, 0.88f, 0), new Vector3(1.64f, 0.06f, 1.04f), gold);
            // lock
            A.Box(vis, new Vector3(0, 0.78f, -0.52f), new Vector3(0.3f, 0.34f, 0.06f), gold);
            A.Box(vis, new Vector3(0, 0.74f, -0.555f), new Vector3(0.06f, 0.12f, 0.02f), iron);

            // target: a real crate's Breakable. Its prefab stays a template.
            if (cratePrefab == null)
                cratePrefab = A.Load<GameObject>("Assets/Prefabs/Levels/Interactive/Crate.prefab");
            if (cratePrefab == null)
            {
                Plugin.Log.LogWarning("No crate prefab; chest can't be hit.");
                return;
            }

            // every knob set while inactive, so Awake/Start already see it
            // -- coins gone, weak on
            var holder = new GameObject("h");
            // Instantiating under an inactive parent leaves the copy inactive until it is moved
            // under root.
            holder.SetActive(false);
            var crate = Object.Instantiate(cratePrefab, holder.transform);
            // The Breakable may be on the crate's root or on a child.
            var cb = crate.GetComponent<Breakable>() ?? crate.GetComponentInChildren<Breakable>();
            if (cb != null)
            {
                cb.crate = false;
                cb.coinAmount = 0;
                cb.crateCoin = null;
                cb.unbreakable = false;
                cb.weak = true;
                cb.precisionOnly = false;
                cb.specialCaseOnly = false;
                cb.playerOnly = false;
                cb.durability = 0;
            }
            // Hidden, including inactive renderers, so the crate adds only its collider and
            // Breakable.
            foreach (var r in crate.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            // its collider parks it on the floor; the shot wants the middle
            var col = crate.GetComponentInChildren<Collider>(true);
            crate.transform.SetParent(root, false);
            crate.transform.localPosition = Vector3.zero;
            crate.transform.localRotation = Quaternion.identity;
            if (col != null)
            {
                // World bounds run along the world's axes, so the yaw is undone while they are
                // measured.
                root.rotation = Quaternion.identity;
                // Each axis is scaled by wanted size over current bounds. For a 1 x 1 x 1 collider
                // and a ChestScale of 1.7, the result is 2.856 x 2.21 x 1.836.
                var cs = col.bounds.size;
                var want = new Vector3(1.68f, 1.3f, 1.08f) * Plugin.ChestScale;
                var ls = crate.transform.localScale;
                // Guards against dividing by a near-zero bound.
                if (cs.x > 0.01f && cs.y > 0.01f && cs.z > 0.01f)
                    crate.transform.localScale = new Vector3(
                        ls.x * want.x / cs.x, ls.y * want.y / cs.y, ls.z * want.z / cs.z);
                // The pivot-to-collider offset, turned into root's local space, is subtracted so
                // the collider centre lands 0.65 × ChestScale above root.
                var cc = col.bounds.center;
                crate.transform.localPosition = new Vector3(0, 0.65f * Plugin.ChestScale, 0)
                    - root.InverseTransformVector(cc - crate.transform.position);
                // Restores the yaw that was cleared for measuring.
                root.rotation = rot;
            }
            // The holder is empty by now.
            Object.Destroy(holder);

            (cb != null ? cb.gameObject : crate).AddComponent<PirateChest>().root = root;
        }

        /// <summary>Called when a shot hits it. True to break.</summary>
        public bool OnHit()
        {
            // While revealing, further hits neither break the chest nor roll again.
            if (revealing) return false;

            // 1 in 137,500
            if (Random.Range(0, Plugin.TokenOdds) != 0)
            {
                // The whole chest is removed just after, and true lets the break go ahead.
                if (root != null) Object.Destroy(root.gameObject, 0.01f);
                return true;
            }

            // Set first so Available turns false and FindChest and later OnHit calls skip this
            // chest.
            revealing = true;
            Plugin.Log.LogInfo("P-RANK TOKEN rolled!");
            var go = new GameObject("PirateTokenReveal");
            // The reveal runs on its own object, so destroying the chest does not stop the
            // coroutine.
            go.AddComponent<TokenReveal>().Begin(root);

            // hold the break for the reveal
            return false;
        }
    }

    /// <summary>
    /// The hold between cracking and shattering: light builds, the chest
    /// flashes coin-bright with sparkles, then it breaks and the token
    /// floats up. Ends the run.
    /// </summary>
    public class TokenReveal : MonoBehaviour
    {
        private Transform chest;

        public void Begin(Transform chestRoot)
        {
            chest = chestRoot;
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            // Held false during the reveal and set true at the end, just before FinishSecretLevel.
            if (PirateLevel.Instance != null) PirateLevel.Instance.Finishing = false;

            NewMovement nm;
            // nm may remain null, and each later use checks for that.
            MonoSingleton<NewMovement>.TryGetInstance(out nm);

            // The reveal centre is 1.1 × ChestScale above the chest root.
            Vector3 center = chest.position + Vector3.up * 1.1f * Plugin.ChestScale;

            // flat so the mixer's reverb doesn't swallow it
            var aud = gameObject.AddComponent<AudioSource>();
            aud.spatialBlend = 0f;
            aud.volume = 1f;
            aud.priority = 0;
            // Borrows the first mixer group found on the player's audio sources.
            if (nm != null)
                foreach (var src in nm.GetComponentsInChildren<AudioSource>(true))
                    if (src.outputAudioMixerGroup != null)
                    {
                        aud.outputAudioMixerGroup = src.outputAudioMixerGroup;
                        break;
                    }

            if (Plugin.TokenSound != null)
            {
                aud.clip = Plugin.TokenSound;
                aud.Play();
            }
            else
            {
                A.PlayAt("Assets/Sounds/Environment/BellBig.ogg", center, 1f);
                A.PlayAt("Assets/Sounds/Enemies/FerrymanChimes.wav", center, 1f);
            }

            // glow
            var lightGo = new GameObject("ChestGlow");
            lightGo.transform.position = center;
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Art.Gold;
            light.range = 14f;
            light.intensity = 0f;

            // the coin's own glowing material, swapped in for the flash
            var glowMat = A.Load<Material>("Assets/Models/Objects/CoinUnlit.mat");
            // Only renderers enabled now are kept, which excludes the hidden crate's. Their
            // original materials are stored so the strobe can restore them.
            var renderers = new List<Renderer>();
            foreach (var r in chest.GetComponentsInChildren<Renderer>())
                if (r.enabled) renderers.Add(r);
            var original = new Dictionary<Renderer, Material[]>();
            foreach (var r in renderers) original[r] = r.sharedMaterials;

            // the coin-charge buildup, aimed at the chest
            A.Spawn("Assets/Particles/CoinCharge.prefab", center, Quaternion.identity, null, 3f);

            // the hold: strobe and build (1.6s)
            float t = 0f;
            while (t < 1.6f)
            {
                t += Time.deltaTime;

                // strobes early, then holds solid gold
                bool gold = t > 0.9f || Mathf.Repeat(t * 6f, 1f) < 0.5f;
                foreach (var r in renderers)
                {
                    if (r == null) continue;
                    if (gold && glowMat != null)
                    {
                        // One glow material for each material slot the renderer has.
                        var m = new Material[r.sharedMaterials.Length];
                        for (int i = 0; i < m.Length; i++) m[i] = glowMat;
                        r.sharedMaterials = m;
                    }
                    else
                    {
                        r.sharedMaterials = original[r];
                    }
                }

                // The light ramps from 0 to 6 over the 1.6 s hold.
                light.intensity = Mathf.Lerp(0f, 6f, t / 1.6f);

                // The offset is added every frame, so the jitter accumulates and grows with
                // progress.
                chest.position += Random.insideUnitSphere * 0.02f * (t / 1.6f);

                if (Random.value < 0.25f)
                    A.Spawn("Assets/Particles/Flashes/CoinFlash.prefab",
                        center + Random.insideUnitSphere * 1.2f, Quaternion.identity, null, 1f);

                yield return null;
            }

            // the break
            A.Spawn("Assets/Particles/Breaks/BreakParticleCrate.prefab", center,
                Quaternion.identity, null, 4f);
            A.Spawn("Assets/Particles/CoinGet.prefab", center, Quaternion.identity, null, 3f);
            if (nm != null && nm.cc != null) nm.cc.CameraShake(1.2f);
            // Removes the chest root now that the hold loop is done with its renderers.
            Object.Destroy(chest.gameObject);

            // the token, drifting up gold-bright: a thin slab textured with
            // the token art at the chest's spot
            var token = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Removed so the token blocks nothing.
            Object.Destroy(token.GetComponent<Collider>());
            token.transform.position = center;
            // spins down and turns full to the camera as it rises
            token.transform.localScale = new Vector3(1.3f, 1.3f, 0.14f);
            // A copy, so setting the token texture does not change the shared coin material;
            // Sprites/Default is the fallback shader.
            Material tm = glowMat != null ? new Material(glowMat) : new Material(Shader.Find("Sprites/Default"));
            tm.mainTexture = Art.Token();
            A.SetColor(tm, Color.white);
            token.GetComponent<Renderer>().sharedMaterial = tm;
            // The glow light follows the token while keeping its world position.
            lightGo.transform.SetParent(token.transform, true);

            t = 0f;
            while (t < 1.2f)
            {
                t += Time.deltaTime;
                // Cubic ease-out: at t = 0.6, u = 1 - 0.5³ = 0.875, so the token sits 2.275 units
                // up.
                float u = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / 1.2f), 3f);
                token.transform.position = center + Vector3.up * (2.6f * u);

                // faces the player once the spin settles
                float yaw = nm != null && nm.cc != null
                    ? Quaternion.LookRotation(token.transform.position - nm.cc.transform.position).eulerAngles.y : 0f;
                // The extra spin of 720 × (1 - u) degrees fades to zero as u reaches 1.
                token.transform.rotation = Quaternion.Euler(0f, yaw + (1f - u) * 720f, 0f);
                // The pulse varies the size by up to 5 percent either way.
                token.transform.localScale = new Vector3(1.3f, 1.3f, 0.14f) * (1f + Mathf.Sin(t * 12f) * 0.05f);
                light.intensity = 6f + Mathf.Sin(t * 20f) * 2f;
                yield return null;
            }

            A.PlayAt("Assets/Sounds/UI/CleanSuccessBig.wav", center, 0.8f);

            // the banner while it holds up there, then the level closes
            yield return Banner.Show();
            // The token is removed only after the banner coroutine finishes.
            Object.Destroy(token);

            if (PirateLevel.Instance != null) PirateLevel.Instance.Finishing = true;
            // The win is recorded before the level is finished.
            Plugin.TokenWonThisRun = true;
            Plugin.FinishSecretLevel();
            // The reveal object itself is removed two seconds later.
            Object.Destroy(gameObject, 2f);
        }
    }
}
