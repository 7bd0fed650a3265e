/*
 * Stops the local player from claiming a guardian power at an ItemStand until they hold the
 * progression key of the boss tied to that power. Two Harmony prefixes cover both places where a
 * power is activated: the direct Interact call and the later DelayedPowerActivation step. Both
 * rely on ShouldBlock and show the same localized message. VeryLow priority makes these prefixes
 * run after most others.
 */
using HarmonyLib;

namespace BiomeLock
{
    internal static class BiomeLock_GuardianPowerKey
    {
        private const string BlockedToken = "$biomelock_guardian_power_locked";

        /// <summary>
        /// Returns false, so the action is allowed, when the feature is off, there is no local
        /// player, the stand has no guardian power, or admin bypass is on. A power that matches no
        /// known boss is never blocked.
        /// </summary>
        internal static bool ShouldBlock(ItemStand stand)
        {
            if (!BiomeLockPlugin.CE_GuardianPower_Enabled.Value)
                return false;

            if (Player.m_localPlayer == null)
                return false;

            if (stand == null || stand.m_guardianPower == null)
                return false;

            if (BiomeLockPlugin.AdminBypassActive())
                return false;

            BossInfo? boss = BiomeLockBosses.FromGuardianPower(stand.m_guardianPower);
            return boss != null && BiomeLockKeys.MissingProgressionKey(boss.SkillCapKey);
        }

        /// <summary>
        /// A hold press, or a stand with nothing attached, never counts as activation. An alt press
        /// counts only when there is no visual item drop or at most one orientation setting.
        /// </summary>
        private static bool IsPowerActivationInteract(ItemStand stand, bool hold, bool alt)
        {
            if (hold || !stand.HaveAttachment())
                return false;

            return !alt ||
                   stand.m_visualItemDrop == null ||
                   stand.m_orientationSettings.Count <= 1;
        }

        [HarmonyPatch(typeof(ItemStand), "Interact")]
        private static class Patch_ItemStand_Interact
        {
            [HarmonyPriority(Priority.VeryLow)]
            private static bool Prefix(ItemStand __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                // Interactions by any humanoid other than the local player go to the original
                // method unchanged.
                if (user != Player.m_localPlayer)
                    return true;

                if (!ShouldBlock(__instance))
                    return true;

                if (!IsPowerActivationInteract(__instance, hold, alt))
                    return true;

                BiomeLock_SE.ShowMessage(Player.m_localPlayer, BlockedToken);
                // Returning false skips the original Interact, and __result reports to the caller
                // that the interaction did not happen.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemStand), "DelayedPowerActivation")]
        private static class Patch_ItemStand_DelayedPowerActivation
        {
            [HarmonyPriority(Priority.VeryLow)]
            private static bool Prefix(ItemStand __instance)
            {
                if (!ShouldBlock(__instance))
                    return true;

                // The null-forgiving operator holds because ShouldBlock returns true only when the
                // local player is not null.
                BiomeLock_SE.ShowMessage(Player.m_localPlayer!, BlockedToken);
                return false;
            }
        }
    }
}
