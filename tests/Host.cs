using System;
using System.Diagnostics;
using System.IO;

// Starts the game through the host in a game folder of the test's own, types the commands, and gives
// back all it printed.
static class Host
{
    public static string NewGame(string progress = null, string config = null)
    {
        var dir = Directory.CreateTempSubdirectory("piratetoken").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        if (progress != null) File.WriteAllText(ProgressFile(dir), progress);
        if (config != null) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "local.piratetoken.cfg"), config);
        return dir;
    }

    public static string ProgressFile(string dir) => Path.Combine(dir, "BepInEx", "config", "local.piratetoken.progress.cfg");

    public static string Run(string dir, params string[] commands) => RunFrom(AppContext.BaseDirectory, dir, commands);

    public static string RunFrom(string hostDir, string dir, params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(hostDir, "Host.dll"));
        using var p = Process.Start(start);
        p.StandardInput.Write(string.Join("\n", commands));
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    // What the game printed after the command `from` and before the command `to`.
    public static string Between(string output, string from, string to = null)
    {
        int a = output.IndexOf("> " + from + "\n", StringComparison.Ordinal);
        int b = to == null ? output.Length : output.IndexOf("> " + to + "\n", a + 1, StringComparison.Ordinal);
        return output.Substring(a, b - a);
    }

    public const string Earned = "[Difficulty 2]\nTokenEarned = true\nTokenActivated = false\n";

    // The way in, as a player takes it: break the 7-1 wall, walk the passage, continue into P-T.
    public static readonly string[] IntoPT =
    {
        "scene Level 7-1", "frames 10", "explode 0,1,-3", "frames 2", "move 0,1,-8", "frames 3", "continue", "frames 40",
    };
}
