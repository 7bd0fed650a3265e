/*
 * Refuses a boss summon at an offering bowl until the world day reaches a configured minimum for
 * that boss. A Harmony prefix on OfferingBowl.InitiateSpawnBoss asks ShouldBlock. If the answer is
 * yes, it shows a centered message with the required and current day and returns false, which
 * skips the summon. The check is skipped when the feature is off, when there is no local player,
 * or when admin bypass applies to the local admin. Any exception lets the summon go ahead.
 * BiomeLock_BossSummonKey calls ShouldBlock too, so it can defer to this check.
 */
using System;
using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;

namespace BiomeLock
{
    internal static class BiomeLock_BossSummonDay
    {
        /// <summary>
        /// Turns an instance name into a prefab name by cutting everything from "(Clone)" onward
        /// and trimming. For example, "Eikthyr(Clone)" gives "Eikthyr". Null objects and failures
        /// give an empty string.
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

        private static int GetCurrentDaySafe()
        {
            try
            {
                // Reports day 0 when there is no EnvMan. With any required day above 0, that
                // counts as too early.
                if (EnvMan.instance == null)
                    return 0;

                return EnvMan.instance.GetDay();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Maps the seven boss prefab names, ignoring case, to their config entries. A blank or
        /// unknown name gives 0, which ShouldBlock treats as no day requirement.
        /// </summary>
        private static int GetRequiredDayForBoss(string bossPrefabName)
        {
            if (string.IsNullOrWhiteSpace(bossPrefabName))
                return 0;

            if (bossPrefabName.Equals("Eikthyr", StringComparison.OrdinalIgnoreCase))
                return BiomeLockPlugin.CE_BossDay_Eikthyr.Value;

            if (bossPrefabName.Equals("gd_king", StringComparison.OrdinalIgnoreCase))
                return BiomeLockPlugin.CE_BossDay_Elder.Value;

            if (bossPrefabName.Equals("Bonemass", StringComparison.OrdinalIgnoreCase))
                return BiomeLockPlugin.CE_BossDay_Bonemass.Value;

            if (bossPrefabName.Equals("Dragon", StringComparison.OrdinalIgnoreCase))
                return BiomeLockPlugin.CE_BossDay_Moder.Value;

            if (bossPrefabName.Equals("GoblinKing", StringComparison.OrdinalIgnoreCase))
                return BiomeLockPlugin.CE_BossDay_Yagluth.Value;

            if (bossPrefabName.Equals("SeekerQueen", StringComparison.OrdinalIgnoreCase))
                return BiomeLockPlugin.CE_BossDay_Queen.Value;

            if (bossPrefabName.Equals("Fader", StringComparison.OrdinalIgnoreCase))
                return BiomeLockPlugin.CE_BossDay_Fader.Value;

            return 0;
        }

        /// <summary>
        /// Both out values are set to 0 first, so every early return gives the caller defined
        /// numbers. requiredDay is filled before currentDay, so when the boss has no requirement,
        /// currentDay stays 0. Worked example: required 10 and day 7 gives 7 &lt; 10, so the summon
        /// is blocked. Day 10 or later is allowed.
        /// </summary>
        public static bool ShouldBlock(OfferingBowl bowl, out int requiredDay, out int currentDay)
        {
            requiredDay = 0;
            currentDay = 0;

            try
            {
                if (Player.m_localPlayer == null)
                    return false;

                if (!BiomeLockPlugin.CE_BossDay_Enabled.Value)
                    return false;

                // The bypass needs both the config switch and the local player being an admin.
                if (BiomeLockPlugin.CE_SE_AdminBypass.Value && BiomeLockPlugin.IsLocalPlayerAdmin())
                    return false;

                if (bowl == null || bowl.m_bossPrefab == null)
                    return false;

                string bossPrefabName = GetPrefabNameSafe(bowl.m_bossPrefab);
                requiredDay = GetRequiredDayForBoss(bossPrefabName);

                // A config value of 0 or less turns off the limit for that boss.
                if (requiredDay <= 0)
                    return false;

                currentDay = GetCurrentDaySafe();
                return currentDay < requiredDay;
            }
            catch
            {
                return false;
            }
        }

        private static void NotifyBlocked(int requiredDay, int currentDay)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                    return;

                // The localized text is used as a format string, with the required day as argument
                // 0 and the current day as argument 1. A format or localization error is
                // swallowed, and the summon is still blocked.
                player.Message(
                    MessageHud.MessageType.Center,
                    string.Format(
                        Localization.instance.Localize("$biomelock_boss_day_locked"),
                        requiredDay,
                        currentDay
                    ),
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
            /// Harmony runs higher-priority prefixes first. Low sits above the VeryLow key-check
            /// prefix, so this day check runs before it.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(OfferingBowl __instance)
            {
                try
                {
                    if (BiomeLock_BossSummonDay.ShouldBlock(
                        __instance,
                        out int requiredDay,
                        out int currentDay))
                    {
                        NotifyBlocked(requiredDay, currentDay);
                        // Returning false from a prefix stops the original InitiateSpawnBoss from
                        // running.
                        return false;
                    }

                    return true;
                }
                catch
                {
                    // On an error the summon is allowed rather than blocked.
                    return true;
                }
            }
        }
    }
}
