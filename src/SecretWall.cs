using System.Collections;
using UnityEngine;

namespace PirateToken
{
    // The way from 7-1 into P-T: a breakable wall with a passage to the exit room behind it. An
    // explosion in reach breaks it; walking into the passage finishes 7-1 through the secret exit.
    public class SecretWall : MonoBehaviour
    {
        static SecretWall instance;
        GameObject wall;
        Bounds wallBounds, passage;
        bool entered;

        public static IEnumerator SpawnWhenReady()
        {
            NewMovement p = null;
            // Polls for the player as PirateLevel.Setup does.
            for (int i = 0; i < 600 && !MonoSingleton<NewMovement>.TryGetInstance(out p); i++) yield return null;
            yield return null; yield return null;
            if (p == null) { Plugin.Log.LogError("Secret wall: no player"); yield break; }

            var entry = Plugin.Inst.Config.Bind("Secret wall", "Position", "",
                "Where the 7-1 secret wall stands, as x,y,z. Empty or invalid: a few metres behind the player's start.");
            var pos = Plugin.ParseVec(entry.Value);
            if (pos == null)
            {
                pos = p.transform.position - Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized * 5f;
                entry.Value = Plugin.VecStr(pos.Value);
            }
            instance = new GameObject("PirateSecretWall").AddComponent<SecretWall>();
            instance.Build(pos.Value, p.transform.position);
        }

        void Build(Vector3 pos, Vector3 player)
        {
            // Facing the player: local +z points at the start, the passage runs along -z.
            var face = Vector3.ProjectOnPlane(player - pos, Vector3.up);
            transform.position = pos;
            transform.rotation = Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face : Vector3.forward);
            var mat = A.Tinted("Assets/Materials/Environment/Metal/CrackedWall.mat", new Color(.55f, .5f, .45f), 1f);
            wall = A.Box(transform, new Vector3(0f, 1.5f, 0f), new Vector3(6f, 5f, 1f), mat);
            wall.AddComponent<BoxCollider>();
            wall.layer = A.EnvLayer;
            wallBounds = wall.GetComponent<Renderer>().bounds;

            var path = new GameObject("Passage").transform;
            path.SetParent(transform, false);
            A.Box(path, new Vector3(0f, -.5f, -6f), new Vector3(4f, 1f, 10f), mat);
            A.Box(path, new Vector3(-2.2f, 1.5f, -6f), new Vector3(.4f, 5f, 10f), mat);
            A.Box(path, new Vector3(2.2f, 1.5f, -6f), new Vector3(.4f, 5f, 10f), mat);
            passage = new Bounds(transform.TransformPoint(new Vector3(0f, 1.5f, -6f)), Vector3.zero);
            foreach (var r in path.GetComponentsInChildren<Renderer>()) passage.Encapsulate(r.bounds);
            Plugin.Log.LogInfo("Secret wall at " + Plugin.VecStr(pos));
        }

        public static void OnExplosion(Explosion explosion)
        {
            // No wall in this scene, or it is already broken.
            if (instance == null || instance.wall == null) return;
            float reach = explosion.maxSize;
            if (instance.wallBounds.SqrDistance(explosion.transform.position) > reach * reach) return;
            A.Spawn("Assets/Particles/Breaks/BreakParticleCrate.prefab", instance.wallBounds.center, Quaternion.identity, null, 4f);
            Destroy(instance.wall);
            Plugin.Hud("A SECRET PASSAGE OPENS");
            Plugin.Log.LogInfo("Secret wall broken.");
        }

        // The passage is seen the way PirateLevel sees the player leave its room: its bounds against
        // the player's position, each frame, once the wall is down.
        void Update()
        {
            if (entered || wall != null || !MonoSingleton<NewMovement>.TryGetInstance(out var nm)) return;
            if (!passage.Contains(nm.transform.position)) return;
            entered = true;
            Plugin.SecretRun = true;
            Plugin.Log.LogInfo("Secret passage entered.");
            Plugin.FinishSecretLevel();
        }
    }
}
