/*
 * Gates boss summoning at offering bowls and limits skill gains, using per-boss config values and
 * progression keys. When the summoning bowl belongs to a known boss, the InitiateSpawnBoss prefix
 * checks three things in order: the world day, the previous boss's key and the summon cooldown.
 * The first check that fails shows a centered message and skips the original method. A cooldown
 * reservation made by the prefix is released by the postfix or finalizer if the original does not
 * run or throws, and it is confirmed when RPC_BossSpawnInitiated runs. The skill patch stops gains
 * once a skill reaches the lowest cap among bosses whose cap key is still missing.
 */
using System;

using HarmonyLib;

using UnityEngine;

namespace BiomeLock
{
    static class BiomeLock_BossSummon
    {
        const string DayLockedToken = "$biomelock_boss_day_locked";
        const string PreviousKeyLockedToken = "$biomelock_boss_prev_key_locked";

        /// <summary>
        /// Returns null, meaning no restriction, when there is no local player, the admin bypass is
        /// active, the bowl is null, or the bowl's boss prefab is not in the boss table.
        /// </summary>
        static BossInfo GetRestrictedBoss(OfferingBowl bowl)
        {
            if (Player.m_localPlayer == null)
                return null;

            if (BiomeLockPlugin.AdminBypassActive())
                return null;

            if (bowl == null)
                return null;

            return BiomeLockBosses.FromPrefab(bowl.m_bossPrefab);
        }

        /// <summary>
        /// Both out values stay 0 when the check is disabled, and currentDay also stays 0 when
        /// SummonDay is not positive. Example: SummonDay 10 on day 7 blocks the summon, and the
        /// message shows 10 and 7.
        /// </summary>
        internal static bool ShouldBlockByDay(BossInfo boss, out int requiredDay, out int currentDay)
        {
            requiredDay = 0;
            currentDay = 0;

            if (!BiomeLockPlugin.CE_BossDay_Enabled.Value)
                return false;

            requiredDay = boss.SummonDay;
            if (requiredDay <= 0)
                return false;

            // Without EnvMan the current day counts as 0, so any positive required day blocks.
            currentDay = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            return currentDay < requiredDay;
        }

        internal static bool ShouldBlockByPreviousKey(BossInfo boss)
        {
            if (!BiomeLockPlugin.CE_BossPrevKey_Enabled.Value)
                return false;
            // An empty PreviousKey, as on the first boss, never blocks.
            if (boss.PreviousKey.Length == 0)
                return false;
            return BiomeLockKeys.MissingProgressionKey(boss.PreviousKey);
        }

        [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.InitiateSpawnBoss))]
        static class Patch_OfferingBowl_InitiateSpawnBoss
        {
            /// <summary>
            /// Harmony runs higher-priority prefixes first, so this prefix runs after most other
            /// prefixes.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static bool Prefix(OfferingBowl __instance, out bool __state)
            {
                // __state is true only when TryBegin reserved a pending summon, and the postfix
                // and finalizer use it to decide whether to release that reservation.
                __state = false;
                BossInfo boss = GetRestrictedBoss(__instance);
                if (boss == null)
                    return true;

                Player player = Player.m_localPlayer;

                // The day check comes first, so a player who fails both checks sees only the day
                // message.
                if (ShouldBlockByDay(boss, out int requiredDay, out int currentDay))
                {
                    player.Message(MessageHud.MessageType.Center, BiomeLock_SE.ColorBlocked(string.Format(Localization.instance.Localize(DayLockedToken), requiredDay, currentDay)));
                    return false;
                }

                if (ShouldBlockByPreviousKey(boss))
                {
                    BiomeLock_SE.ShowMessage(player, PreviousKeyLockedToken);
                    return false;
                }

                // On every path where TryBegin returns false it leaves __state false, so nothing
                // is left for the postfix to cancel.
                return BiomeLockBossCooldown.TryBegin(__instance, boss, player, out __state);
            }

            static void Postfix(OfferingBowl __instance, bool __state, bool __runOriginal)
            {
                // __runOriginal is false when any prefix skipped the original method. The
                // reservation would then never be confirmed and would keep blocking retries until
                // it times out.
                if (__state && !__runOriginal)
                    BiomeLockBossCooldown.Cancel(__instance);
            }

            static void Finalizer(OfferingBowl __instance, bool __state, Exception __exception)
            {
                // The finalizer runs even when the original method throws. Dropping the
                // reservation here lets the player retry without getting the pending message.
                if (__state && __exception != null)
                    BiomeLockBossCooldown.Cancel(__instance);
            }
        }

        [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.RPC_BossSpawnInitiated))]
        static class Patch_OfferingBowl_BossSpawnInitiated
        {
            static void Postfix(OfferingBowl __instance)
            {
                // Confirm acts only for the local player who interacted with this bowl, and only
                // when that bowl holds the pending reservation.
                BiomeLockBossCooldown.Confirm(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    static class BiomeLock_SkillCapBoss_RaiseSkill_Patch
    {
        // Runs before every skill gain; zeroes the factor once the skill has reached the global cap
        static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            if (!BiomeLockPlugin.CE_SkillCap_Enabled.Value)
                return;

            if (skillType == Skills.SkillType.None)
                return;

            if (skillType == Skills.SkillType.All)
                return;

            // A factor of zero or less adds nothing, so there is nothing to suppress.
            if (factor <= 0f)
                return;

            int globalCap = BiomeLock_SkillCapBoss.GetEffectiveSkillCap();
            // A cap of 0 means no boss currently imposes a limit.
            if (globalCap <= 0)
                return;

            Skills.Skill skill = __instance.GetSkill(skillType);
            if (skill == null)
                return;

            // The current level is compared before the gain is applied. Example: with a cap of 30,
            // a level of 30 gets a factor of 0, while a level of 29 still gains on this call.
            if (skill.m_level >= globalCap)
                factor = 0f;
        }
    }

    static class BiomeLock_SkillCapBoss
    {
        // Effective global skill cap = the lowest (strictest) skill cap among all
        // bosses whose skill cap key is still missing.
        internal static int GetEffectiveSkillCap()
        {
            // 0 stands for "no cap yet". Any positive cap replaces it, and after that only
            // stricter caps do.
            int effective = 0;
            foreach (BossInfo boss in BiomeLockBosses.All)
            {
                int cap = boss.SkillCap;
                if (cap <= 0)
                    continue;
                // Caps that are not stricter than the current result are skipped before the key
                // lookup, which avoids needless key checks.
                if (effective > 0 && cap >= effective)
                    continue;
                if (!BiomeLockKeys.MissingProgressionKey(boss.SkillCapKey))
                    continue;
                // Example: with Eikthyr's cap at 20 and the Elder's at 40, and both keys missing,
                // the result is 20. Once Eikthyr's cap key is present, the result becomes 40.
                effective = effective <= 0 ? cap : Mathf.Min(effective, cap);
            }

            return effective;
        }
    }
}
