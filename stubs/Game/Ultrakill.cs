// Stand-in for ULTRAKILL's own classes that src/ names, plain: a "Main Menu" and a "Level 7-1" built in
// code, the assets that the plug-in loads by path, and a final pit that ends a level (StatsManager.SendInfo,
// then the end screen through FinalRank.toAppear). Each save, the leaderboard submission and the crate
// save print a line when they run, so a blocked call can be told from one that ran.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    static T instance;
    public static T Instance => instance != null ? instance : (instance = FindObjectOfType<T>());
    public static bool TryGetInstance(out T inst) => (inst = Instance) != null;
}

static class Game
{
    internal static void Log(string m) => Console.WriteLine("[Game] " + m);
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public bool dead;
    public Rigidbody rb;
    public CameraController cc;
}
/// <summary>
/// CameraShake does nothing in this stub, whereas the game shakes the player's camera by the amount
/// given.
/// </summary>
public class CameraController : MonoSingleton<CameraController> { public void CameraShake(float amount) { } }

/// <summary>
/// Values live only in this dictionary, so they last only while the process runs; the game's
/// PrefsManager keeps its prefs on disk.
/// </summary>
public class PrefsManager : MonoSingleton<PrefsManager>
{
    readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    public int GetInt(string key, int fallback) => ints.TryGetValue(key, out var v) ? v : fallback;
    public void SetInt(string key, int value) => ints[key] = value;
}

public class HudMessageReceiver : MonoSingleton<HudMessageReceiver>
{
    /// <summary>
    /// The message is only logged here; the game shows it on the player's HUD.
    /// </summary>
    public void SendHudMessage(string message) => Game.Log("HUD: " + message);
}

public class CoinTracker : MonoSingleton<CoinTracker> { public List<Coin> revolverCoinsList = new List<Coin>(); }
public class ObjectTracker : MonoSingleton<ObjectTracker>
{
    public List<Grenade> grenadeList = new List<Grenade>();
    public List<Cannonball> cannonballList = new List<Cannonball>();
}
public class Grenade : MonoBehaviour { }
public class Cannonball : MonoBehaviour { }
public class MusicManager : MonoBehaviour { }
public class TimeController : MonoBehaviour { }
public class OptionsManager : MonoBehaviour { }
/// <summary>
/// SetRank does nothing in this stub, whereas the game's rank icon changes to show the rank given.
/// </summary>
public class RankIcon : MonoBehaviour { public void SetRank(int rank) { } }
public class FirstRoomPrefab : MonoBehaviour { public GameObject mainDoor; }
public class LevelStats : MonoBehaviour { public TMP_Text levelName; public bool cyberGrind; }

public enum LMD { Environment }
public static class LayerMaskDefaults
{
    public static LayerMask Get(LMD mask) => 1 << 8 | 1 << 24;
}

public struct SceneAssets { public string LayerName, LargeText; }
public class StockMapInfo : MonoBehaviour
{
    public static StockMapInfo Instance;
    public SceneAssets assets;
    void Awake() => Instance = this;
}

public static class GameProgressSaver
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static void SaveRank() => Game.Log("GameProgressSaver.SaveRank");
    [MethodImpl(MethodImplOptions.NoInlining)] public static void SaveProgress(int level) => Game.Log("GameProgressSaver.SaveProgress");
    [MethodImpl(MethodImplOptions.NoInlining)] public static void AddMoney(int amount) => Game.Log("GameProgressSaver.AddMoney");
    [MethodImpl(MethodImplOptions.NoInlining)] public static void SetSlot(int slot) => Game.Log("GameProgressSaver.SetSlot");
}
public static class LeaderboardController
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static void SubmitLevelScore(string level, float seconds) => Game.Log("LeaderboardController.SubmitLevelScore");
}
public static class CrateCounter
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static void SaveStuff() => Game.Log("CrateCounter.SaveStuff");
}

public class StatsManager : MonoSingleton<StatsManager>
{
    public FinalRank fr;
    /// <summary>
    /// Each save here takes a fixed argument: progress level 1 and 100 money. The leaderboard gets
    /// Time.time, which counts seconds since startup, not the level's time. No rank is worked out.
    /// The game's SendInfo works all of these out from the run's own stats.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendInfo()
    {
        Game.Log("StatsManager.SendInfo");
        GameProgressSaver.SaveRank();
        GameProgressSaver.SaveProgress(1);
        GameProgressSaver.AddMoney(100);
        LeaderboardController.SubmitLevelScore(SceneHelper.CurrentScene, Time.time);
        CrateCounter.SaveStuff();
    }
}

public class FinalRank : MonoBehaviour
{
    public bool casual;
    public GameObject[] toAppear;
    public void Appear()
    {
        gameObject.SetActive(true);
        foreach (var g in toAppear) g.SetActive(true);
        Game.Log("End screen shown" + (casual ? " (casual)" : ""));
    }
    // The stand-in has no next level: continuing goes to the menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelChange()
    {
        Game.Log("FinalRank.LevelChange: next level");
        SceneHelper.LoadScene("Main Menu");
    }
}

// Ends the level when the player comes within a few metres.
public class FinalPit : MonoBehaviour
{
    bool done;
    /// <summary>
    /// The pit is reached by distance, checked each frame: within 6 metres of the player, whatever
    /// collider it carries. The game's pit reacts to the player entering its trigger.
    /// </summary>
    void Update()
    {
        if (done || !NewMovement.TryGetInstance(out var nm) || Vector3.Distance(nm.transform.position, transform.position) > 6f) return;
        done = true;
        Game.Log("Final pit reached");
        if (StatsManager.TryGetInstance(out var sm)) { sm.SendInfo(); sm.fr.Appear(); }
    }
}

public class FinalRoom : MonoBehaviour
{
    public Transform dropPoint;
    public GameObject doorOpener;
}

public class Breakable : MonoBehaviour
{
    public bool crate, unbreakable, weak, precisionOnly, specialCaseOnly, playerOnly, broken;
    public int coinAmount;
    public GameObject crateCoin;
    public float durability = 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float damage)
    {
        if (broken || unbreakable) return;
        broken = true;
        Game.Log("Breakable '" + name + "' broke");
        Destroy(gameObject);
    }
}

public class Explosion : MonoBehaviour
{
    public float maxSize = 5f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        Game.Log("Explosion at " + transform.position);
        Destroy(gameObject, 0.5f);
    }
}

public class Coin : MonoBehaviour
{
    public bool shotByEnemy;
    public GameObject altBeam;
    public Vector3 hitPoint;
    public float power = 1f;

    void Awake()
    {
        if (CoinTracker.TryGetInstance(out var ct)) ct.revolverCoinsList.Add(this);
        Invoke("GetDeleted", 5f);
    }
    public void UntrackCoin() { if (CoinTracker.TryGetInstance(out var ct)) ct.revolverCoinsList.Remove(this); }
    void GetDeleted()
    {
        UntrackCoin();
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    // The game's own ricochet: into another coin in play, both used up, or off into the air.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ReflectRevolver()
    {
        var other = CoinTracker.Instance?.revolverCoinsList.FirstOrDefault(c => c != null && c != this);
        Game.Log("Coin: the game's own ricochet " + (other != null ? "into another coin" : "into the air"));
        SpawnBeam();
        if (other != null) other.GetDeleted();
        GetDeleted();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    GameObject SpawnBeam()
    {
        var beam = new GameObject("Revolver Beam", typeof(LineRenderer), typeof(AudioSource));
        Destroy(beam, 0.5f);
        return beam;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RicoshotPointsCheck() => Game.Log("Style: +RICOSHOT");
}

public class LevelNamePopup : MonoSingleton<LevelNamePopup>
{
    public TMP_Text nameText;
    string layerString = "", nameString = "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (StockMapInfo.Instance != null) (layerString, nameString) = (StockMapInfo.Instance.assets.LayerName, StockMapInfo.Instance.assets.LargeText);
        Invoke("NameAppear", 0.5f);
    }
    void NameAppear()
    {
        nameText.text = layerString + "\n" + nameString;
        Game.Log("Title card: " + layerString + " / " + nameString);
    }
    public void CustomNameAppear(string layer, string levelName)
    {
        (layerString, nameString) = (layer, levelName);
        NameAppear();
    }
}

public static class SceneHelper
{
    // The game's content is served from here on, before the first load.
    static SceneHelper()
    {
        SceneManager.Content = Levels.Build;
        Addressables.Catalog = Levels.Asset;
    }
    public static string CurrentScene { get; private set; }
    public static void LoadScene(string sceneName, bool noBlocker = false)
    {
        Game.Log("Loading " + sceneName);
        CurrentScene = sceneName;
        SceneManager.LoadScene(sceneName);
    }
    public static void SpawnFinalPitAndFinish()
    {
        if (!NewMovement.TryGetInstance(out var nm)) return;
        var pit = new GameObject("FinalPit");
        pit.transform.position = nm.transform.position;
        pit.AddComponent<FinalPit>();
    }
}

static class Levels
{
    static GameObject Make(string name, Transform parent, Vector3 localPosition, params Type[] comps)
    {
        var go = new GameObject(name, comps);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }
    static GameObject Box(string name, Transform parent, Vector3 localPosition, Vector3 scale, string mesh = null)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        (go.transform.localPosition, go.transform.localScale) = (localPosition, scale);
        if (mesh != null) go.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh };
        return go;
    }
    static TMP_Text Text(string name, Transform parent, Vector2 at, Vector2 size, string text)
    {
        var t = Make(name, parent, at, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        (t.rectTransform.sizeDelta, t.text) = (size, text);
        return t;
    }

    internal static void Build(string scene)
    {
        var canvas = Make("Canvas", null, Vector3.zero, typeof(RectTransform), typeof(Canvas));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);
        if (scene == "Main Menu")
        {
            Text("Title", canvas.transform, new Vector2(0, 300), new Vector2(800, 120), "ULTRAKILL");
            GameProgressSaver.SetSlot(0);
        }
        if (scene != "Level 7-1") return;

        var info = Make("StockMapInfo", null, Vector3.zero).AddComponent<StockMapInfo>();
        info.assets = new SceneAssets { LayerName = "LAYER 7: VIOLENCE", LargeText = "7-1: GARDEN OF FORKING PATHS" };
        var trackers = Make("Trackers", null, Vector3.zero, typeof(CoinTracker), typeof(ObjectTracker));

        var player = Make("Player", null, new Vector3(0, 1, 0), typeof(Rigidbody));
        var cam = Make("Main Camera", player.transform, new Vector3(0, 1.5f, 0), typeof(Camera), typeof(CameraController));
        var nm = player.AddComponent<NewMovement>();
        (nm.rb, nm.cc) = (player.GetComponent<Rigidbody>(), cam.GetComponent<CameraController>());

        // The first room, open at the back; its door leads out along +z.
        var room = Make("FirstRoom", null, Vector3.zero).AddComponent<FirstRoomPrefab>();
        var floor = Box("Floor", room.transform, new Vector3(0, -0.5f, 0), new Vector3(16, 1, 16));
        var tex = new Texture2D(2, 2);
        tex.SetPixels(new[] { new Color(.5f, .3f, .2f), new Color(.2f, .5f, .3f), new Color(.3f, .2f, .5f), Color.white });
        floor.GetComponent<Renderer>().sharedMaterial.mainTexture = tex;
        floor.GetComponent<Renderer>().sharedMaterial.color = new Color(.8f, .4f, .2f);
        Box("WallL", room.transform, new Vector3(-8, 2, 0), new Vector3(0.5f, 5, 16));
        Box("WallR", room.transform, new Vector3(8, 2, 0), new Vector3(0.5f, 5, 16));
        room.mainDoor = Box("Door", room.transform, new Vector3(0, 1.5f, 8), new Vector3(3, 3, 0.5f));

        // The garden beyond, with meshes named like the props P-T harvests.
        var garden = Make("Garden", null, new Vector3(0, 0, 60));
        Box("Grave", garden.transform, new Vector3(-6, 1, 0), new Vector3(0.5f, 2, 0.3f), "GraveCross");
        Box("Tree", garden.transform, new Vector3(6, 3, 4), new Vector3(1, 6, 1), "DeadTree");
        Box("Grass", garden.transform, new Vector3(0, 0.2f, -4), new Vector3(1, 0.4f, 1), "GrassClump");
        var pit = Make("FinalPit", null, new Vector3(0, -0.5f, 300), typeof(FinalPit), typeof(BoxCollider));
        pit.GetComponent<BoxCollider>().isTrigger = true;

        var popup = Make("LevelNamePopup", canvas.transform, new Vector2(0, 200), typeof(RectTransform)).AddComponent<LevelNamePopup>();
        popup.nameText = Text("Name", popup.transform, Vector2.zero, new Vector2(900, 120), "");
        var stats = Make("LevelStats", canvas.transform, new Vector2(700, 400), typeof(RectTransform)).AddComponent<LevelStats>();
        stats.levelName = Text("LevelName", stats.transform, Vector2.zero, new Vector2(400, 40), "7-1: GARDEN OF FORKING PATHS");
        Make("HUD", canvas.transform, Vector3.zero, typeof(RectTransform), typeof(HudMessageReceiver));

        var end = Make("FinalRank", canvas.transform, Vector3.zero, typeof(RectTransform));
        ((RectTransform)end.transform).sizeDelta = new Vector2(800, 500);
        var fr = end.AddComponent<FinalRank>();
        var title = Text("Title", end.transform, new Vector2(0, 150), new Vector2(400, 60), "7-1: GARDEN OF FORKING PATHS").gameObject;
        var ff = Make("ff", end.transform, Vector2.zero, typeof(RectTransform));
        ((RectTransform)ff.transform).sizeDelta = new Vector2(400, 100);
        Text("Label", ff.transform, new Vector2(0, 20), new Vector2(400, 50), "TOTAL:");
        Text("Rank", ff.transform, new Vector2(0, -20), new Vector2(400, 50), "S");
        var panels = Make("Time - Rank", end.transform, new Vector2(0, -150), typeof(RectTransform));
        ((RectTransform)panels.transform).sizeDelta = new Vector2(400, 100);
        Text("Time", Make("TimePanel", panels.transform, Vector2.zero, typeof(RectTransform)).transform, Vector2.zero, new Vector2(200, 50), "0:00.000");
        fr.toAppear = new[] { title, ff, panels };
        end.SetActive(false);
        Make("StatsManager", null, Vector3.zero).AddComponent<StatsManager>().fr = fr;
    }

    const string Crate = "Assets/Prefabs/Levels/Interactive/Crate.prefab";
    const string SecretExit = "Assets/Prefabs/Levels/Special Rooms/FinalRoom SecretExit.prefab";
    const string RankIconPrefab = "Assets/Prefabs/UI/Rank Icon.prefab";
    static readonly string[] plain =
    {
        "Assets/Materials/Environment/Metal/CrackedWall.mat", "Assets/Materials/Dev/Wood/Crate.mat",
        "Assets/Models/Objects/Coin.mat", "Assets/Models/Objects/CoinUnlit.mat",
        "Assets/Particles/CoinCharge.prefab", "Assets/Particles/Flashes/CoinFlash.prefab",
        "Assets/Particles/Breaks/BreakParticleCrate.prefab", "Assets/Particles/CoinGet.prefab",
        "Assets/Sounds/Environment/BellBig.ogg", "Assets/Sounds/Enemies/FerrymanChimes.wav", "Assets/Sounds/UI/CleanSuccessBig.wav",
    };
    static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();

    // A prefab asset: outside every scene, so it never wakes.
    static GameObject Prefab(string name, params Type[] comps)
    {
        var go = new GameObject(name) { sceneHandle = 0 };
        foreach (var c in comps) go.AddComponent(c);
        return go;
    }

    internal static UnityEngine.Object Asset(string path)
    {
        if (path == null) return null;
        if (assets.TryGetValue(path, out var a)) return a;
        string name = System.IO.Path.GetFileNameWithoutExtension(path);
        if (path == Crate)
        {
            var crate = Prefab(name, typeof(Breakable), typeof(BoxCollider));
            (crate.GetComponent<Breakable>().crate, crate.GetComponent<Breakable>().coinAmount) = (true, 3);
            (crate.GetComponent<BoxCollider>().center, crate.GetComponent<BoxCollider>().size) = (Vector3.up, Vector3.one * 2);
            Box("Model", crate.transform, Vector3.up, Vector3.one * 2);
            a = crate;
        }
        else if (path == SecretExit)
        {
            var room = Prefab(name).AddComponent<FinalRoom>();
            room.dropPoint = Make("DropPoint", room.transform, new Vector3(0, 3, 0)).transform;
            room.doorOpener = Make("DoorOpener", room.transform, Vector3.zero);
            room.doorOpener.SetActive(false);
            Make("FinalPit", room.transform, Vector3.zero, typeof(FinalPit), typeof(BoxCollider));
            a = room.gameObject;
        }
        else if (path == RankIconPrefab)
        {
            var icon = new GameObject(name, typeof(RectTransform)) { sceneHandle = 0 };
            ((RectTransform)icon.transform).sizeDelta = new Vector2(512, 512);
            icon.AddComponent<RankIcon>();
            icon.AddComponent<Image>();
            a = icon;
        }
        else if (plain.Contains(path))
        {
            // These listed assets carry no real content. A material gets a blank 2×2 texture, and
            // a prefab is an empty object. A clip is one second of silence: 44100 samples at 44100
            // Hz, one channel.
            if (path.EndsWith(".mat")) a = new Material(Shader.Find("ULTRAKILL/Master")) { name = name, mainTexture = new Texture2D(2, 2) };
            else if (path.EndsWith(".prefab")) a = Prefab(name);
            else a = AudioClip.Create(name, 44100, 1, 44100, false);
        }
        // Only the paths named above exist here. Any other path gives null, and that null is
        // cached as well. The game's catalogue, by contrast, holds every asset it ships.
        return assets[path] = a;
    }
}
