/*
 * Stops level scores reaching the leaderboard while Plugin.BlockSaves is true.
 */
using HarmonyLib;
using UnityEngine;

namespace PirateToken
{
    [HarmonyPatch(typeof(LeaderboardController), "SubmitLevelScore")]
    internal static class BlockLeaderboard
    {
        /// <summary>
        /// A false return makes Harmony skip the original SubmitLevelScore.
        /// </summary>
        private static bool Prefix() => !Plugin.BlockSaves;
    }
}
