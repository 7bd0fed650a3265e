/*
 * Refuses a boss summon at an offering bowl until the global key for the boss before it in the
 * chain is present. The chain runs Eikthyr, gd_king, Bonemass, Dragon, GoblinKing, SeekerQueen,
 * Fader. A VeryLow-priority prefix on OfferingBowl.InitiateSpawnBoss calls ShouldBlock. On a block
 * it shows one centered localized message and skips the original. The check steps aside whenever
 * the day check in BiomeLock_BossSummonDay would already block, so a too-early summon gets only
 * the day message. Exceptions allow the summon.
 */
using System;
using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;

namespace BiomeLock
{
    internal static class BiomeLock_BossSummonKey
    {
        /// <summary>
        /// Same name cleanup as in the day check: the "(Clone)" tail is cut and the result trimmed.
        /// Null objects or errors give an empty string.
        /// </summary>
        private static string GetPrefabNameSafe(GameObject go)
        {
            try
            {
                if (go == null)
                    return string.Empty;

                string raw = go.name ?? string.Empty;
                int cloneIndex = raw.IndexOf("(Clone)", StringComparison.Ordinal);
                if (cloneIndex >= 0)
                    raw = raw.Substring(0, cloneIndex);

                return raw.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the lowercase defeated-key of the previous boss. For example, Bonemass needs
        /// "defeated_gdking". Eikthyr, blank names and unknown names return empty, which means no
        /// requirement.
        /// </summary>
        private static string GetRequiredPreviousBossGlobalKeyLower(string bossPrefabName)
        {
            if (string.IsNullOrWhiteSpace(bossPrefabName))
                return string.Empty;

            if (bossPrefabName.Equals("Eikthyr", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            if (bossPrefabName.Equals("gd_king", StringComparison.OrdinalIgnoreCase))
                return "defeated_eikthyr";

            if (bossPrefabName.Equals("Bonemass", StringComparison.OrdinalIgnoreCase))
                return "defeated_gdking";

            if (bossPrefabName.Equals("Dragon", StringComparison.OrdinalIgnoreCase))
                return "defeated_bonemass";

            if (bossPrefabName.Equals("GoblinKing", StringComparison.OrdinalIgnoreCase))
                return "defeated_dragon";

            if (bossPrefabName.Equals("SeekerQueen", StringComparison.OrdinalIgnoreCase))
                return "defeated_goblinking";

            if (bossPrefabName.Equals("Fader", StringComparison.OrdinalIgnoreCase))
                return "defeated_queen";

            return string.Empty;
        }

        /// <summary>
        /// When the day check would block, this returns false. The day prefix then refuses the
        /// summon with its own message, and no second message appears. The previous-boss key is
        /// checked only once the day rule is met.
        /// </summary>
        public static bool ShouldBlock(OfferingBowl bowl)
        {
            try
            {
                if (Player.m_localPlayer == null)
                    return false;

                // This rule has its own enable switch, separate from the day rule. The admin
                // bypass setting is shared with it.
                if (!BiomeLockPlugin.CE_BossPrevKey_Enabled.Value)
                    return false;

                if (BiomeLockPlugin.CE_SE_AdminBypass.Value && BiomeLockPlugin.IsLocalPlayerAdmin())
                    return false;

                if (bowl == null || bowl.m_bossPrefab == null)
                    return false;

                // Day check comes first.
                if (BiomeLock_BossSummonDay.ShouldBlock(
                    bowl,
                    out _,
                    out _))
                    return false;

                string bossPrefabName = GetPrefabNameSafe(bowl.m_bossPrefab);
                string requiredPrevGlobalKeyLower = GetRequiredPreviousBossGlobalKeyLower(bossPrefabName);

                // An empty key means there is no earlier boss to require, so the summon is
                // allowed.
                if (requiredPrevGlobalKeyLower.Length == 0)
                    return false;

                // The block decision comes entirely from BiomeLockKeys.MissingProgressionKey for
                // the previous boss's key.
                return BiomeLockKeys.MissingProgressionKey(requiredPrevGlobalKeyLower);
            }
            catch
            {
                return false;
            }
        }

        private static void NotifyBlocked()
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                    return;

                player.Message(
                    MessageHud.MessageType.Center,
                    Localization.instance.Localize("$biomelock_boss_prev_key_locked"),
                    0,
                    null
                );
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(OfferingBowl), "InitiateSpawnBoss")]
        private static class Patch_OfferingBowl_InitiateSpawnBoss
        {
            /// <summary>
            /// VeryLow places this prefix after the Low-priority day prefix on the same method.
            /// </summary>
            [HarmonyPriority(Priority.VeryLow)]
            private static bool Prefix(OfferingBowl __instance)
            {
                try
                {
                    if (BiomeLock_BossSummonKey.ShouldBlock(__instance))
                    {
                        NotifyBlocked();
                        // Returning false skips InitiateSpawnBoss, so the boss is not spawned.
                        return false;
                    }

                    return true;
                }
                catch
                {
                    return true;
                }
            }
        }
    }
}
