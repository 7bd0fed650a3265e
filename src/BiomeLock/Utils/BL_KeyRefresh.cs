/*
 * Harmony patches that tie private-key changes to BiomeLock_KeyRefresh. Postfixes on four
 * BiomeLockPrivateKeys methods (the set, remove and reset RPC handlers and LoadKeysFromPlayer)
 * each call NotifyKeysChanged once the method has run. A postfix on Hud.Update calls TryRunPending
 * on every HUD update, so the change notices and the periodic call meet in BiomeLock_KeyRefresh.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BiomeLock
{
    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class BL_KeyRefresh_HudUpdate
    {
        /// <summary>
        /// Runs after every Hud.Update call, which makes it the frame-by-frame entry point for
        /// TryRunPending.
        /// </summary>
        private static void Postfix()
        {
            BiomeLock_KeyRefresh.TryRunPending();
        }
    }

    [HarmonyPatch]
    internal static class BL_KeyRefresh_RPC_SetPrivateKey
    {
        /// <summary>
        /// AccessTools.Method finds the method by name even when it is not public. Harmony uses the
        /// returned MethodBase as the patch target because the class-level attribute names no type.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(BiomeLockPrivateKeys), "RPC_BL_SetPrivateKey");
        }

        /// <summary>
        /// A Harmony postfix runs only after the original returns, so the notice follows the key
        /// change rather than coming before it.
        /// </summary>
        private static void Postfix()
        {
            BiomeLock_KeyRefresh.NotifyKeysChanged();
        }
    }

    [HarmonyPatch]
    internal static class BL_KeyRefresh_RPC_RemovePrivateKey
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(BiomeLockPrivateKeys), "RPC_BL_RemovePrivateKey");
        }

        private static void Postfix()
        {
            BiomeLock_KeyRefresh.NotifyKeysChanged();
        }
    }

    [HarmonyPatch]
    internal static class BL_KeyRefresh_RPC_ResetPrivateKeys
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(BiomeLockPrivateKeys), "RPC_BL_ResetPrivateKeys");
        }

        private static void Postfix()
        {
            BiomeLock_KeyRefresh.NotifyKeysChanged();
        }
    }

    [HarmonyPatch]
    internal static class BL_KeyRefresh_LoadKeysFromPlayer
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(BiomeLockPrivateKeys), "LoadKeysFromPlayer");
        }

        private static void Postfix()
        {
            BiomeLock_KeyRefresh.NotifyKeysChanged();
        }
    }
}
