/*
 * End-to-end tests that drive a game host with scripted commands, then check its printed output
 * and the progress file it leaves in a game directory. Each test makes a fresh game directory with
 * Host.NewGame, optionally seeded with progress text or config, and runs a command list through
 * Host.Run. Most checks are limited to the output between two of those commands, so a message
 * counts only if it appeared in that stretch of the run. The progress file is read after the run
 * to check what was stored. Tests share no state beyond the files each one creates.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class PirateTokenTests
{
    [Fact]
    public void LoadWritesProgressLoadsTheSoundAndExpiresAnActivatedToken()
    {
        // Difficulty 2 starts both earned and activated, and loading must expire the activated
        // token.
        var dir = Host.NewGame("[Difficulty 2]\nTokenEarned = true\nTokenActivated = true\n");
        var output = Host.Run(dir);
        Assert.Contains("P-RANK TOKEN on difficulty 2 expired (game restarted).", output);
        Assert.Contains("Pirate Token loaded.", output);
        Assert.Contains("Pirate token sound loaded (0.5 s).", output);
        var progress = File.ReadAllText(Host.ProgressFile(dir));
        // Six TokenEarned entries must read false, the reloaded difficulty included, and no key
        // may remain true.
        Assert.Equal(6, Regex.Matches(progress, "TokenEarned = false").Count);
        Assert.DoesNotContain("= true", progress);
    }

    [Fact]
    public void SecretWallLeadsThroughTheSecretExitIntoPTWithSavesBlocked()
    {
        // The blast at z = -40 must leave the wall standing while the one at -3 opens it, and the
        // move to -8 takes the secret exit. After the menu, the level is replayed and ended
        // normally at z = 300.
        var output = Host.Run(Host.NewGame(), "scene Level 7-1", "frames 10", "explode 0,1,-40", "frames 2",
            "explode 0,1,-3", "frames 2", "move 0,1,-8", "frames 3", "tree FinalRank", "continue", "frames 40",
            "scene Main Menu", "frames 3", "scene Level 7-1", "frames 5", "move 0,0,300", "frames 2");
        Assert.DoesNotContain("Secret wall broken.", Host.Between(output, "explode 0,1,-40", "explode 0,1,-3"));
        Assert.Contains("[Game] HUD: A SECRET PASSAGE OPENS", Host.Between(output, "explode 0,1,-3", "move 0,1,-8"));

        // Finishing through the secret exit must block the rank save, leaderboard submission and
        // crate save. The rank panel shows its labels shifted 112 units apart with the title
        // turned off.
        var exit = Host.Between(output, "move 0,1,-8", "continue");
        Assert.Contains("P-T finished through the secret exit room.", exit);
        Assert.Contains("Blocked save: SaveRank", exit);
        Assert.DoesNotContain("LeaderboardController.SubmitLevelScore", exit);
        Assert.DoesNotContain("CrateCounter.SaveStuff", exit);
        Assert.Contains("ff (-112.00, 0.00, 0.00)\n    Label (-112.00, 0.00, 0.00) \"MISSION:\"", exit);
        Assert.Contains("Time - Rank (112.00, 0.00, 0.00)", exit);
        Assert.Contains("Time (112.00, 0.00, 0.00) \"COMPLETE\"", exit);
        Assert.Contains("Title (0.00, 150.00, 0.00) (off)", exit);

        // Continuing from that panel enters P-T as a pirate run, not a secret run.
        var pt = Host.Between(output, "continue", "scene Main Menu");
        Assert.Contains("(secretRun=False, pirate=True)", pt);
        Assert.Contains("[Game] Title card: SECRET LEVEL / P-T: P-RANK TOKEN", pt);
        // The menu's slot load is left working even while P-T blocks saves.
        Assert.Contains("[Game] GameProgressSaver.SetSlot", Host.Between(output, "scene Main Menu", "scene Level 7-1"));

        // With no end command the slice runs to the end of the output. The ordinary finish must
        // save and submit again, so the block does not outlast P-T.
        var ordinary = Host.Between(output, "move 0,0,300");
        Assert.Contains("[Game] GameProgressSaver.SaveRank", ordinary);
        Assert.Contains("[Game] LeaderboardController.SubmitLevelScore", ordinary);
        Assert.Contains("[Game] CrateCounter.SaveStuff", ordinary);
    }

    /// <summary>
    /// Counts only entries with exactly two spaces of indent at line start, so deeper children of a
    /// chunk are not counted.
    /// </summary>
    static int Chunks(string tree) => Regex.Matches(tree, @"^  PT_Chunk_", RegexOptions.Multiline).Count;

    [Fact]
    public void PTStreamsChunksRoundThePlayerAndBringsBackAFall()
    {
        // Host.IntoPT brings the run into P-T. The extra commands print the world, move the player
        // 200 units along x, then drop them far below the ground.
        var output = Host.Run(Host.NewGame(), Host.IntoPT.Concat(new[] { "tree PT_World", "tree LevelStats",
            "move 200,1,12", "frames 2", "tree PT_World", "move 200,-100,12", "frames 2", "tree Player" }).ToArray());
        Assert.Contains("P-T built.", output);
        var start = Host.Between(output, "tree PT_World", "tree LevelStats");
        // The start view holds 49 chunks, each carrying exactly one Ground object.
        Assert.Equal(49, Chunks(start));
        Assert.Equal(49, Regex.Matches(start, @"^    Ground ", RegexOptions.Multiline).Count);
        Assert.Contains("T_GraveCross", start);
        Assert.Contains("PirateChest", start);
        Assert.Contains("\"P-T: P-RANK TOKEN\"", Host.Between(output, "tree LevelStats", "move 200,1,12"));

        // After the 200-unit move chunk 8_3 is present and chunk 0_0 is gone, so chunks follow the
        // player's position. The title card also shows on this first move.
        var moved = Host.Between(output, "move 200,1,12", "move 200,-100,12");
        Assert.Contains("[Game] Title card: SECRET LEVEL / P-T: P-RANK TOKEN", moved);
        Assert.Contains("PT_Chunk_8_3 ", moved);
        Assert.DoesNotContain("PT_Chunk_0_0 ", moved);
        // The fall to y = -100 is undone by putting the player back at x 0, y 2.5, keeping z 12.
        Assert.Contains("Player (0.00, 2.50, 12.00)", Host.Between(output, "move 200,-100,12"));
    }

    [Fact]
    public void ShotChestCrumblesAndTheRareRollRevealsAndEarnsTheToken()
    {
        var dir = Host.NewGame();
        // The first shot only breaks a chest. After the seed, the second shot at the same point
        // must roll the token, reveal it with its sound, end P-T through the secret exit and earn
        // the token.
        var output = Host.Run(dir, Host.IntoPT.Concat(new[] { "tree PT_World", "shoot 0,0,30", "frames 3", "seed 7749",
            "shoot 0,0,30", "frames 500", "tree FinalRank", "continue", "frames 5" }).ToArray());
        // Each chest's hit box is sized along its own axes, whatever its yaw.
        var hitBoxes = Regex.Matches(Host.Between(output, "tree PT_World", "shoot 0,0,30"), @"^      Crate .*\[collider scale (.*)\]$",
            RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
        // All 145 chest colliders must share one scale whatever their rotation.
        Assert.Equal(145, hitBoxes.Count);
        Assert.All(hitBoxes, s => Assert.Equal("(1.43, 1.11, 0.92)", s));
        var crumble = Host.Between(output, "shoot 0,0,30", "seed 7749");
        Assert.Contains("[Game] Breakable 'Crate' broke", crumble);
        Assert.DoesNotContain("rolled", crumble);

        var reveal = Host.Between(output, "seed 7749", "continue");
        Assert.Contains("P-RANK TOKEN rolled!", reveal);
        Assert.Contains("[Audio] PirateTokenReveal plays PirateTokenSound", reveal);
        // The revealing chest is not reported as broken, so the reveal replaces the break.
        Assert.DoesNotContain("Breakable 'Crate' broke", reveal);
        Assert.Contains("P-T finished through the secret exit room.", reveal);
        Assert.Contains("P-RANK TOKEN earned on difficulty 2", reveal);
        Assert.Contains("\"MISSION:\"", reveal);
        // The earned flag is written under difficulty 2 with its comment lines above it.
        Assert.Contains("[Difficulty 2]\n\n## Got the P-RANK TOKEN and beat P-T on this difficulty.\n# Default value: false\nTokenEarned = true",
            File.ReadAllText(Host.ProgressFile(dir)));
        Assert.Contains("P-T complete -> main menu", Host.Between(output, "continue"));
    }

    [Fact]
    public void CoinRicochetsIntoTheNearestChestOnlyWithNothingElseInPlay()
    {
        // A lone coin must ricochet into a chest. With two coins in play, the game's own
        // coin-to-coin ricochet is kept. A coin far from every chest gets the game's ordinary
        // shot.
        var output = Host.Run(Host.NewGame(), Host.IntoPT.Concat(new[] { "coin 0,1,12", "frames 20",
            "coin 0,1,13", "coin 0,1,14", "frames 20", "coin 5000,1,12", "frames 20" }).ToArray());
        var alone = Host.Between(output, "coin 0,1,12", "coin 0,1,13");
        Assert.Contains("[Game] Style: +RICOSHOT", alone);
        Assert.Contains("[Game] Breakable 'Crate' broke", alone);

        var two = Host.Between(output, "coin 0,1,13", "coin 5000,1,12");
        Assert.Contains("[Game] Coin: the game's own ricochet into another coin", two);
        Assert.DoesNotContain("broke", two);
        // No chest within 120 m: the game's own shot.
        Assert.Contains("[Game] Coin: the game's own ricochet into the air", Host.Between(output, "coin 5000,1,12"));
    }

    [Fact]
    public void MenuButtonUsesTheEarnedTokenOnItsDifficultyOnly()
    {
        // Difficulty 3 must show no button while difficulty 2 does, so the earned token is tied to
        // one difficulty.
        var dir = Host.NewGame(Host.Earned);
        var output = Host.Run(dir, "difficulty 3", "scene Main Menu", "frames 3", "tree PRankTokenMenu",
            "difficulty 2", "scene Main Menu", "frames 3", "click P-RANK TOKEN", "frames 40");
        Assert.DoesNotContain("[button]", Host.Between(output, "difficulty 3", "difficulty 2"));
        var click = Host.Between(output, "click P-RANK TOKEN");
        Assert.Contains("[Audio] BepInEx_Manager plays PirateTokenSound", click);
        Assert.Contains("P-T built.", click);
        // The click plays the token sound, builds P-T and stores the activation.
        Assert.Contains("TokenActivated = true", File.ReadAllText(Host.ProgressFile(dir)));

        // A second run on the same directory counts as a restart, which expires the activation and
        // removes the button.
        var restarted = Host.Run(dir, "tree PRankTokenMenu");
        Assert.Contains("expired (game restarted)", restarted);
        Assert.DoesNotContain("[button]", restarted);
    }

    [Fact]
    public void WithoutTheSoundFileTheGamesBellPlays()
    {
        // The host files are copied without PirateTokenSound.mp3, which forces the fallback to the
        // game's BellBig sound.
        var hostDir = Directory.CreateTempSubdirectory("piratetoken-host").FullName;
        foreach (var f in Directory.GetFiles(System.AppContext.BaseDirectory))
            if (Path.GetFileName(f) != "PirateTokenSound.mp3") File.Copy(f, Path.Combine(hostDir, Path.GetFileName(f)));
        var output = Host.RunFrom(hostDir, Host.NewGame(Host.Earned), "click P-RANK TOKEN", "frames 3");
        Assert.Contains("No PirateTokenSound.mp3 next to the DLL; using a game sound instead.", output);
        Assert.Contains("[Audio] BepInEx_Manager plays BellBig", output);
    }

    [Fact]
    public void SecretWallStandsWhereTheConfigSaysOrBehindTheStart()
    {
        // A full three-part Position is used as given.
        var placed = Host.Run(Host.NewGame(config: "[Secret wall]\nPosition = 3.5,1,20\n"), "scene Level 7-1", "frames 10");
        Assert.Contains("Secret wall at 3.500,1.000,20.000", placed);

        // A two-part Position falls back to 0,1,-5, and that default is written back to the config
        // with three decimals.
        var dir = Host.NewGame(config: "[Secret wall]\nPosition = 3.5,1\n");
        Assert.Contains("Secret wall at 0.000,1.000,-5.000", Host.Run(dir, "scene Level 7-1", "frames 10"));
        Assert.Contains("Position = 0.000,1.000,-5.000", File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "local.piratetoken.cfg")));
    }
}
