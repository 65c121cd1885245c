// Stand-in for the game's executable with BepInEx's chainloader: it loads PirateToken.dll, creates its
// [BepInPlugin] class on a lasting object, loads the main menu and runs the game's frames. The player is
// played by commands, one a line, from the file named as the first argument or from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class Program
{
    static GameObject manager;

    static void Main(string[] args)
    {
        var prefs = new GameObject("PrefsManager");
        Object.DontDestroyOnLoad(prefs);
        prefs.AddComponent<PrefsManager>();
        var dll = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PirateToken.dll"));
        foreach (var type in dll.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
        {
            // BepInEx's chainloader adds every plug-in to one shared BepInEx_Manager object, but
            // here each [BepInPlugin] type gets its own object, and manager keeps only the last
            // one, whose scene "tree" then lists.
            manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent(type);
        }
        SceneHelper.LoadScene("Main Menu");
        Frames(3);

        var lines = args.Length > 0 ? File.ReadLines(args[0]) : ReadAll(Console.In);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
        }
    }

    static IEnumerable<string> ReadAll(TextReader r)
    {
        for (string l; (l = r.ReadLine()) != null;) yield return l;
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Frame();
    }

    static Vector3 Vec(string s)
    {
        var p = s.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(p[0], p[1], p[2]);
    }

    static GameObject Spawn(string name, string at)
    {
        var go = new GameObject(name);
        go.transform.position = Vec(at);
        return go;
    }

    static void Run(string line)
    {
        int sp = line.IndexOf(' ');
        string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        switch (cmd)
        {
            case "scene": SceneHelper.LoadScene(arg); break;
            case "frames": Frames(int.Parse(arg)); break;
            case "difficulty": PrefsManager.Instance.SetInt("difficulty", int.Parse(arg)); break;
            case "seed": UnityEngine.Random.InitState(int.Parse(arg)); break;
            case "move": NewMovement.Instance.transform.position = Vec(arg); break;
            case "explode": Spawn("Explosion", arg).AddComponent<Explosion>(); break;
            case "shoot":
                var at = Vec(arg);
                var hit = Object.FindObjectsOfType<Breakable>().OrderBy(b => Vector3.Distance(b.transform.position, at)).FirstOrDefault();
                if (hit == null) Console.WriteLine("! nothing to hit");
                else hit.Break(1f);
                break;
            case "coin": Spawn("Coin", arg).AddComponent<Coin>().Invoke("ReflectRevolver", 0.2f); break;
            case "continue":
                var end = Object.FindObjectOfType<FinalRank>();
                if (end == null) Console.WriteLine("! no end screen");
                else end.LevelChange();
                break;
            case "click":
                var button = Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == arg);
                if (button == null) Console.WriteLine("! no button " + arg);
                else button.onClick.Invoke();
                break;
            case "tree":
                var roots = arg.Length > 0
                    ? Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.scene.IsValid() && g.name == arg).Take(1)
                    : UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().Concat(manager.scene.GetRootGameObjects());
                foreach (var g in roots) Print(g.transform, 0);
                break;
            default: Console.WriteLine("! unknown command " + cmd); break;
        }
    }

    static void Print(Transform t, int depth)
    {
        var go = t.gameObject;
        var line = new string(' ', depth * 2) + go.name + " " + t.position + (go.activeSelf ? "" : " (off)");
        foreach (var text in go.GetComponents<TMP_Text>()) line += " \"" + text.text.Replace("\n", "\\n") + "\"";
        if (go.GetComponent<Button>() != null) line += " [button]";
        if (go.GetComponent<Collider>() != null) line += " [collider scale " + t.lossyScale + "]";
        Console.WriteLine(line);
        foreach (Transform c in t) Print(c, depth + 1);
    }
}
