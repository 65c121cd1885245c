/*
 * Turns the loaded level into an endless, grey graveyard around the player's starting room. Setup
 * waits for the player and runs Build, which derives an origin and outward direction from the
 * room's door and picks a ground height and material. Build then copies prop meshes from the scene
 * into inactive templates, disables the rest of the scene, greys out the room and retitles the
 * level. After that, Update streams square chunks of ground, props and chests in a window around
 * the player, keyed by packed grid coordinates. Update also drops chunks left far behind,
 * reapplies the title text and returns the player to the origin after a long fall.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PirateToken
{
    public class PirateLevel : MonoBehaviour
    {
        /// <summary>
        /// Set by Setup as soon as the component exists, even if Build later throws.
        /// </summary>
        public static PirateLevel Instance;
        /// <summary>
        /// While true, Update does nothing at all: no streaming, renaming or fall recovery.
        /// </summary>
        public bool Finishing;

        const float ChunkSize = 40f;
        /// <summary>
        /// The player keeps a 7x7 block of 49 chunks around them. Chunks are only dropped beyond
        /// Radius + 1, so crossing a border back and forth does not rebuild the same chunks each
        /// frame.
        /// </summary>
        const int Radius = 3; // 7x7 chunks = ~280m across

        public const string LevelTitle = "P-T: P-RANK TOKEN";

        /// <summary>
        /// Centre of chunk (0,0): 4 units past the door, at ground height. All chunk positions and
        /// the respawn point are measured from here.
        /// </summary>
        Vector3 origin;
        Vector3 outDir;
        float groundY;
        /// <summary>
        /// Used for two things: keeping props out of the room's footprint, and spotting the moment
        /// the player leaves it.
        /// </summary>
        Bounds roomBounds;
        Material groundMat;
        Transform templateRoot;
        Transform worldRoot;
        NewMovement nm;
        bool titleShown;
        readonly List<GameObject> crossTemplates = new List<GameObject>();
        readonly List<GameObject> treeTemplates = new List<GameObject>();
        readonly List<GameObject> grassTemplates = new List<GameObject>();
        /// <summary>
        /// Keys come from Key(x, z), so each grid cell has at most one chunk.
        /// </summary>
        readonly Dictionary<long, GameObject> chunks = new Dictionary<long, GameObject>();

        /// <summary>
        /// Polls for the player for up to 600 frames, then waits two more frames. If no player
        /// turns up, it logs and stops without creating anything. Exceptions from Build are logged.
        /// Update stays idle in that case, because worldRoot is assigned near the end of Build.
        /// </summary>
        public static IEnumerator Setup()
        {
            NewMovement p = null;
            for (int i = 0; i < 600 && !MonoSingleton<NewMovement>.TryGetInstance(out p); i++) yield return null;
            yield return null; yield return null;
            if (p == null) { Plugin.Log.LogError("P-T: no player"); yield break; }
            var go = new GameObject("PirateTokenLevel");
            Instance = go.AddComponent<PirateLevel>();
            try { Instance.Build(p); }
            catch (System.Exception e) { Plugin.Log.LogError("P-T setup failed: " + e); }
        }

        /// <summary>
        /// The order matters. origin must exist before CollectTemplates, which logs names near it.
        /// Templates must be harvested before Prune deactivates their source objects. worldRoot is
        /// set last, so streaming only starts once everything is ready.
        /// </summary>
        void Build(NewMovement player)
        {
            nm = player;
            var room = FindObjectOfType<FirstRoomPrefab>();

            // Figure out which way is "out" of the starting room
            Transform roomT = room != null ? room.transform : null;
            // This default is used when there is no room or the room has no mainDoor.
            Vector3 door = nm.transform.position + nm.transform.forward * 10f;
            if (room != null && room.mainDoor != null) door = room.mainDoor.transform.position;
            // The direction is horizontal, from the room's pivot to the door. Without a room it
            // falls back to the player's forward.
            outDir = room != null ? Vector3.ProjectOnPlane(door - room.transform.position, Vector3.up) : nm.transform.forward;
            // Used when the door sits almost on the room's pivot (distance under 0.1), which would
            // give no usable direction.
            if (outDir.sqrMagnitude < 0.01f) outDir = Vector3.ProjectOnPlane(nm.cc.transform.forward, Vector3.up);
            outDir.Normalize();

            // Ground height: raycast below the corridor just outside the door
            var envMask = LayerMaskDefaults.Get(LMD.Environment);
            // This fallback holds when the ray, cast from 2 units above the door, finds no
            // environment within 30 units (down to 28 below the door).
            groundY = door.y - 2f;
            if (Physics.Raycast(door + Vector3.up * 2f, Vector3.down, out var gh, 30f, envMask, QueryTriggerInteraction.Ignore))
                groundY = gh.point.y;
            // Example: door at (10, 5, 0), outDir (0, 0, 1) and ground hit at y 3 give an origin
            // of (10, 3, 4).
            origin = new Vector3(door.x, groundY, door.z) + outDir * 4f;

            // Sample the corridor floor's material so the ground matches
            if (Physics.Raycast(origin + outDir * 8f + Vector3.up * 10f, Vector3.down, out var gh2, 60f, envMask, QueryTriggerInteraction.Ignore))
            {
                // The material comes from whatever the downward ray hits 8 units further out,
                // checking the hit object first and then its parents.
                var r = gh2.collider.GetComponent<Renderer>() ?? gh2.collider.GetComponentInParent<Renderer>();
                if (r != null) groundMat = r.sharedMaterial;
                Plugin.Log.LogInfo($"P-T ground from {gh2.collider.name} mat={(groundMat != null ? groundMat.name : "none")}");
            }
            // Used when nothing was hit or the hit object has no renderer.
            if (groundMat == null) groundMat = A.Tinted("Assets/Materials/Environment/Metal/CrackedWall.mat", new Color(0.85f, 0.85f, 0.85f), 10f);

            // Room bounds so we can exclude the room itself from procedural placement
            roomBounds = new Bounds(door, Vector3.one * 4f);
            if (roomT != null)
                foreach (var r in roomT.GetComponentsInChildren<Renderer>())
                    roomBounds.Encapsulate(r.bounds);
            // Bounds.Expand grows the size by 6 on each axis, which is 3 units of margin on every
            // side.
            roomBounds.Expand(6f);

            CollectTemplates();
            Prune(roomT);
            if (roomT != null) Greyify(roomT);

            worldRoot = new GameObject("PT_World").transform;
            RenameLevel();

            Plugin.Log.LogInfo($"P-T built. origin={origin} dir={outDir} crosses={crossTemplates.Count} trees={treeTemplates.Count} grass={grassTemplates.Count}");
        }

        // ------------------------------------------------------------------
        // Template harvesting: grab meshes whose names look like props from
        // anywhere else in the map.
        void CollectTemplates()
        {
            // The root is inactive, so templates never render or collide themselves. Copies are
            // switched on in Prop.
            templateRoot = new GameObject("PT_Templates").transform;
            templateRoot.gameObject.SetActive(false);
            // A mesh goes into seen only once it becomes a template. A mesh skipped for size or a
            // full bucket is tested again when it turns up on another object.
            var seen = new HashSet<Mesh>();
            var allNames = new HashSet<string>();
            foreach (var mf in FindObjectsOfType<MeshFilter>())
            {
                var m = mf.sharedMesh;
                if (m == null || seen.Contains(m)) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled) continue;
                // Mesh name and object name are joined and lowercased, so a keyword in either one
                // matches.
                string n = (m.name + " " + mf.gameObject.name).ToLowerInvariant();

                // Only feeds the log line at the end. It collects up to 400 mesh names within 250
                // units of origin, whatever their category.
                if (allNames.Count < 400 && Vector3.Distance(mf.transform.position, origin) < 250f) allNames.Add(m.name);
                List<GameObject> bucket = null;
                // Priority is cross/grave/tomb, then tree, then grass. For example, "tree_grave"
                // lands among the crosses.
                bool isCross = n.Contains("cross") || n.Contains("grave") || n.Contains("tomb");
                if (isCross) bucket = crossTemplates;
                else if (n.Contains("tree")) bucket = treeTemplates;
                else if (n.Contains("grass")) bucket = grassTemplates;
                // Each category keeps at most 6 templates, and later matches are ignored.
                if (bucket == null || bucket.Count >= 6) continue;
                // Skip anything enormous
                if (mr.bounds.size.magnitude > 60f) continue;

                seen.Add(m);
                var go = new GameObject("T_" + m.name);
                go.transform.SetParent(templateRoot, false);
                // The world scale and rotation are copied because the template root is unscaled,
                // so the copy looks like the original.
                go.transform.localScale = mf.transform.lossyScale;
                go.transform.rotation = mf.transform.rotation;
                var mf2 = go.AddComponent<MeshFilter>();
                mf2.sharedMesh = m;
                var mr2 = go.AddComponent<MeshRenderer>();
                mr2.sharedMaterials = mr.sharedMaterials;
                // Grass gets no collider, so the player walks through it. Crosses and trees get
                // mesh colliders on A.EnvLayer.
                if (bucket != grassTemplates) { go.AddComponent<MeshCollider>().sharedMesh = m; go.layer = A.EnvLayer; }
                var bo = mr.bounds;
                var info = go.AddComponent<TemplateInfo>();
                // Example: pivot at y 5 with the mesh's lowest point at y 4.2 gives 0.8. Prop
                // lifts the copy by that much so its bottom meets the ground.
                info.bottomOffset = mf.transform.position.y - bo.min.y; // how far its root sits above the mesh's lowest point
                bucket.Add(go);
            }
            Plugin.Log.LogInfo("P-T meshes near start: " + string.Join(", ", new List<string>(allNames)));
        }

        // ------------------------------------------------------------------
        // Level pruning
        //
        // Turn off every part of the scene we don't need.
        //
        // KEPT: the room the player starts in, the player and cameras, the
        // root canvases, the template root and a few scene controllers.
        // ANCESTORS of kept things are not kept wholesale. They are walked
        // instead, and only their renderer- or collider-bearing children deactivated.
        void Prune(Transform room)
        {
            // Every kept transform is skipped by PruneRec together with its whole subtree.
            var keep = new HashSet<Transform>();
            if (room != null) keep.Add(room);
            keep.Add(nm.transform);
            foreach (var cam in FindObjectsOfType<Camera>()) keep.Add(cam.transform);
            foreach (var cv in FindObjectsOfType<Canvas>())
                if (cv.isRootCanvas) keep.Add(cv.transform); // keep ONLY canvases, not the root that holds them
            keep.Add(templateRoot);

            // Scene controllers the level still needs.
            foreach (var mb in FindObjectsOfType<MonoBehaviour>())
                if (mb is StatsManager || mb is MusicManager || mb is FinalRank || mb is LevelNamePopup || mb is TimeController || mb is OptionsManager)
                    keep.Add(mb.transform);

            // Every parent of a kept object. These are walked into rather than disabled, so the
            // kept objects stay active.
            var ancestors = new HashSet<Transform>();
            foreach (var t in keep)
                for (var a = t.parent; a != null; a = a.parent) ancestors.Add(a);

            int cut = 0;
            // Only roots of the active scene are walked. Objects moved to the DontDestroyOnLoad
            // scene are untouched.
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
                cut += PruneRec(root.transform, keep, ancestors);
            Plugin.Log.LogInfo($"P-T pruned {cut} objects from 7-1.");
        }

        /// <summary>
        /// Returns how many objects it deactivated. A subtree is disabled as a whole if anything in
        /// it, active or not, has a renderer or collider. Subtrees with neither, such as pure
        /// script holders, stay active.
        /// </summary>
        int PruneRec(Transform t, HashSet<Transform> keep, HashSet<Transform> ancestors)
        {
            if (keep.Contains(t)) return 0;
            if (ancestors.Contains(t))
            {
                // A container holding kept objects: walk it, don't cut it.
                int k = 0;
                for (int i = 0; i < t.childCount; i++) k += PruneRec(t.GetChild(i), keep, ancestors);
                return k;
            }
            // Leaf content: anything that can render or collide goes.
            if (t.GetComponentInChildren<Renderer>(true) != null || t.GetComponentInChildren<Collider>(true) != null)
            {
                // Any scripts in that subtree stop running as well.
                t.gameObject.SetActive(false);
                return 1;
            }
            return 0;
        }

        // Walk the 7-1 room's renderers and turn every texture into greyscale,
        // so what remains of 7-1 sits in the colourless world.
        static void Greyify(Transform room)
        {
            foreach (var r in room.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // Renderer.materials hands back per-renderer copies, so shared material assets
                // used elsewhere, including by the templates, are not changed. The copies are
                // assigned back afterwards.
                var mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    if (m.HasProperty("_MainTex") && m.mainTexture != null)
                    {
                        var g = A.Greyscale(m.mainTexture);
                        if (g != null) m.mainTexture = g;
                    }
                    if (m.HasProperty("_Color"))
                    {
                        // Weighted luminance with alpha kept. For example, pure red (1, 0, 0)
                        // becomes grey 0.3.
                        var c = m.color; float l = c.r * .3f + c.g * .59f + c.b * .11f;
                        m.color = new Color(l, l, l, c.a);
                    }
                    // Both emission property names are tried, since different shaders use
                    // different ones.
                    foreach (var p in new[] { "_EmissiveColor", "_EmissionColor" })
                        if (m.HasProperty(p)) { var c = m.GetColor(p); float l = c.r * .3f + c.g * .59f + c.b * .11f; m.SetColor(p, new Color(l, l, l, c.a)); }
                }
                r.materials = mats;
            }
            foreach (var l in room.GetComponentsInChildren<Light>(true)) l.color = new Color(.85f, .85f, .88f);
        }

        /// <summary>
        /// Runs once from Build and every half second from Update, so title text set or reset later
        /// is caught too. After replacement the text no longer matches, so repeat calls change
        /// nothing.
        /// </summary>
        void RenameLevel()
        {
            try
            {
                var mapInfo = StockMapInfo.Instance;
                if (mapInfo != null)
                {
                    var a = mapInfo.assets;
                    a.LargeText = LevelTitle;
                    mapInfo.assets = a;
                }
                // FindObjectsOfTypeAll also returns inactive objects and assets. The scene
                // validity check limits the change to objects that live in a scene.
                foreach (var ls in Resources.FindObjectsOfTypeAll<LevelStats>())
                    if (ls != null && ls.gameObject.scene.IsValid() && ls.levelName != null && !ls.cyberGrind)
                        ls.levelName.text = LevelTitle;
                // Catch any other on-screen text that shows the original title or number
                foreach (var t in Resources.FindObjectsOfTypeAll<TMPro.TMP_Text>())
                {
                    if (t == null || !t.gameObject.scene.IsValid() || string.IsNullOrEmpty(t.text)) continue;
                    string s = t.text;
                    if (s.IndexOf("GARDEN OF FORKING", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        s.Contains("7-1"))
                    {
                        // \s* lets the two words be split by any whitespace, including a line
                        // break. For example, "Garden of Forking\nPaths" becomes "P-RANK TOKEN".
                        s = System.Text.RegularExpressions.Regex.Replace(s, "GARDEN OF FORKING\\s*PATHS", "P-RANK TOKEN", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        // Unlike the title match, this replacement is case-sensitive.
                        s = s.Replace("7-1", "P-T");
                        if (s != t.text) t.text = s;
                    }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("rename: " + e.Message); }
        }

        /// <summary>
        /// Starts at 0, so the first Update renames immediately.
        /// </summary>
        float nextRename;

        void Update()
        {
            if (nm == null || worldRoot == null || Finishing) return;
            var pos = nm.transform.position;

            // Unscaled time keeps the renaming running while the game's time scale is slowed or
            // stopped.
            if (Time.unscaledTime > nextRename) { nextRename = Time.unscaledTime + 0.5f; RenameLevel(); }

            // Show P-T's own name the moment the player steps outside the room.
            if (!titleShown && !roomBounds.Contains(pos))
            {
                titleShown = true;
                if (MonoSingleton<LevelNamePopup>.TryGetInstance(out var pop))
                    try { pop.CustomNameAppear("SECRET LEVEL", LevelTitle); } catch (System.Exception e) { Plugin.Log.LogWarning("title: " + e.Message); }
            }

            // Chunk (0,0) is centred on origin, so indices are rounded rather than floored. An
            // offset of 25 gives floor(1.125) = 1, and -19 gives floor(0.025) = 0.
            int cx = Mathf.FloorToInt((pos.x - origin.x) / ChunkSize + .5f);
            int cz = Mathf.FloorToInt((pos.z - origin.z) / ChunkSize + .5f);

            for (int x = cx - Radius; x <= cx + Radius; x++)
                for (int z = cz - Radius; z <= cz + Radius; z++)
                {
                    long k = Key(x, z);
                    if (!chunks.ContainsKey(k)) chunks[k] = MakeChunk(x, z);
                }
            var drop = new List<long>();
            foreach (var kv in chunks)
            {
                // Unpacks Key: the high half is x, and the low half is cast back to int to give z.
                // A stored 0xFFFFFFFF becomes -1.
                int x = (int)(kv.Key >> 32), z = (int)(kv.Key & 0xffffffffL);
                // Keys are gathered first because the dictionary cannot be changed while it is
                // being enumerated.
                if (Mathf.Abs(x - cx) > Radius + 1 || Mathf.Abs(z - cz) > Radius + 1) drop.Add(kv.Key);
            }
            // A chunk destroyed elsewhere compares equal to null, so only its key is removed. The
            // ground's own material copy isn't destroyed with the chunk, so it goes first.
            foreach (long k in drop) { if (chunks[k] != null) { Destroy(chunks[k].transform.Find("Ground").GetComponent<Renderer>().sharedMaterial); Destroy(chunks[k]); } chunks.Remove(k); }

            // Falling more than one chunk size (40 units) below the ground puts a live player back
            // 3 units above origin with nm.rb's velocity cleared.
            if (pos.y < groundY - ChunkSize && !nm.dead)
            {
                nm.transform.position = origin + Vector3.up * 3f;
                nm.rb.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// The cast through uint keeps a negative z from sign-extending into x's half. For example,
        /// Key(1, -1) = 0x00000001FFFFFFFF.
        /// </summary>
        static long Key(int x, int z) => ((long)x << 32) | (uint)z;

        GameObject MakeChunk(int cx, int cz)
        {
            var go = new GameObject($"PT_Chunk_{cx}_{cz}");
            go.transform.SetParent(worldRoot, false);
            // The centre sits at groundY, because origin does.
            var center = origin + new Vector3(cx * ChunkSize, 0, cz * ChunkSize);

            // Ground: a flat box per chunk
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = "Ground";
            g.transform.SetParent(go.transform, false);
            // The cube is 2 units tall and centred 1.02 down, so its top lies 0.02 below groundY.
            g.transform.position = center + Vector3.down * 1.02f; // top surface just below groundY
            // Exactly one chunk wide, so neighbouring ground boxes meet without gaps.
            g.transform.localScale = new Vector3(ChunkSize, 2f, ChunkSize);
            g.layer = A.EnvLayer;
            // Setting a tag that is not defined throws, so a failure here is ignored.
            try { g.tag = "Floor"; } catch { }
            // Give the terrain its own copy of the material so the UV offset can vary per chunk
            var gm = new Material(groundMat);
            gm.mainTextureScale = new Vector2(5, 5);
            // Five repeats per 40 units means one tile per 8 units. Chunk (1, 2) gets offset (5,
            // 10), a whole number of tiles.
            gm.mainTextureOffset = new Vector2((cx * ChunkSize) / 8f, (cz * ChunkSize) / 8f);
            g.GetComponent<Renderer>().sharedMaterial = gm;

            // Props
            var rng = new System.Random(cx * 73856093 ^ cz * 19349663 ^ 0x5EED);
            // A uniform random point inside the chunk's square, at ground height.
            System.Func<Vector3> spot = () =>
                center + new Vector3((float)(rng.NextDouble() - .5) * ChunkSize, 0, (float)(rng.NextDouble() - .5) * ChunkSize);
            // Rejects points inside the room's horizontal footprint (tested at the box's own
            // centre height) or within 10 units of origin. Rejected points are skipped, not
            // retried, so the counts below are upper limits.
            System.Func<Vector3, bool> ok = pos =>
                !roomBounds.Contains(new Vector3(pos.x, roomBounds.center.y, pos.z)) &&
                Vector3.Distance(pos, origin) > 10f;

            // 4 to 7 crosses, then 0 to 2 trees, then 10 to 17 grass clumps.
            int crosses = 4 + rng.Next(4);
            for (int i = 0; i < crosses; i++) { var p = spot(); if (ok(p)) Prop(go.transform, crossTemplates, p, rng, true); }

            int trees = rng.Next(3);
            for (int i = 0; i < trees; i++) { var p = spot(); if (ok(p)) Prop(go.transform, treeTemplates, p, rng, false); }

            // With no grass templates, grass is skipped entirely and no random numbers are drawn
            // for it.
            if (grassTemplates.Count > 0)
            {
                int clumps = 10 + rng.Next(8);
                for (int i = 0; i < clumps; i++)
                {
                    var p = spot(); if (!ok(p)) continue;
                    Prop(go.transform, grassTemplates, p, rng, false);
                }
            }

            // Chest attempts per chunk come from Plugin.ChestsPerChunk, each with a random yaw.
            for (int i = 0; i < Plugin.ChestsPerChunk; i++)
            {
                var p = spot(); if (!ok(p)) continue;
                PirateChest.Create(go.transform, p, Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0));
            }
            return go;
        }

        void Prop(Transform parent, List<GameObject> templates, Vector3 pos, System.Random rng, bool primitiveCrossFallback)
        {
            if (templates.Count == 0)
            {
                if (primitiveCrossFallback) StoneCross(parent, pos, rng);
                return;
            }
            var tpl = templates[rng.Next(templates.Count)];
            // The copy starts inactive, like its template, and is parented to the chunk, so it is
            // destroyed along with the chunk.
            var go = Object.Instantiate(tpl, parent);
            go.SetActive(true);
            var info = tpl.GetComponent<TemplateInfo>();
            float yoff = info != null ? info.bottomOffset : 0f;
            go.transform.position = pos + Vector3.up * (yoff - 0.1f); // sink slightly so roots meet the ground
            // The random yaw is applied on top of the template's original world rotation. Turning
            // about the vertical axis keeps bottomOffset valid.
            go.transform.rotation = Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0) * tpl.transform.rotation;
        }

        static Material stone;
        void StoneCross(Transform parent, Vector3 pos, System.Random rng)
        {
            if (stone == null) stone = A.Tinted("Assets/Materials/Environment/Metal/CrackedWall.mat", new Color(.7f, .7f, .7f), 1f);
            var root = new GameObject("Cross");
            root.transform.SetParent(parent, false);
            root.transform.position = pos;
            // Tilted up to ±8 degrees on the x and z axes, with any heading.
            root.transform.rotation = Quaternion.Euler((float)(rng.NextDouble() - .5) * 16f, (float)rng.NextDouble() * 360f, (float)(rng.NextDouble() - .5) * 16f);
            // Size factor from 1 to 2.5. At s = 2, the post is 8.8 tall with its base at the root,
            // and the arm is 4.8 wide at height 6.2.
            float s = 1f + (float)rng.NextDouble() * 1.5f;
            var post = A.Box(root.transform, new Vector3(0, 2.2f * s, 0), new Vector3(.5f * s, 4.4f * s, .5f * s), stone, PrimitiveType.Cube, default);
            A.Box(root.transform, new Vector3(0, 3.1f * s, 0), new Vector3(2.4f * s, .5f * s, .5f * s), stone, PrimitiveType.Cube, default);
            post.AddComponent<BoxCollider>();
            post.layer = A.EnvLayer;
        }

        /// <summary>
        /// Carries the harvested bottomOffset from CollectTemplates to every copy placed by Prop.
        /// </summary>
        class TemplateInfo : MonoBehaviour { public float bottomOffset; }
    }
}
