/*
 * Server-side key hooks on ZoneSystem. After ZoneSystem.Load the private-key RPC is registered on
 * the server. After SetGlobalKey(string), the key name is normalized and, when it is a boss key,
 * handed to ClientDistributeBossPrivateKey. Both postfixes catch and log every exception, so a
 * failure here never reaches the game's own calls.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace BiomeLock
{
    [HarmonyPatch]
    internal static class BL_Patches_Server_RegisterAnd_Distribute
    {
        [HarmonyPatch(typeof(ZoneSystem), "Load")]
        [HarmonyPostfix]
        private static void ZoneSystem_Load_Postfix()
        {
            // The catch turns a registration failure into a log line instead of an exception
            // inside ZoneSystem.Load.
            try
            {
                BiomeLockPrivateKeys.EnsureServerRpcRegistered();
            }
            catch (Exception ex)
            {
                BiomeLockPlugin.Log.LogError("[ZoneSystem_Load_Postfix] " + ex);
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "SetGlobalKey", new Type[] { typeof(string) })]
        [HarmonyPostfix]
        private static void ZoneSystem_SetGlobalKey_Postfix(string name)
        {
            try
            {
                // All later checks and the distribution call take the normalized form, never the
                // raw name passed to SetGlobalKey.
                string keyLower = BiomeLockKeys.NormalizeKey(name);
                // A name that normalizes to empty is ignored.
                if (keyLower.Length == 0)
                    return;

                // Non-boss global keys stop here, so only boss keys are passed on.
                if (!BiomeLockPrivateKeys.IsBossGlobalKey(keyLower))
                    return;

                BiomeLockPrivateKeys.ClientDistributeBossPrivateKey(keyLower);
            }
            catch (Exception ex)
            {
                BiomeLockPlugin.Log.LogError("[ZoneSystem_SetGlobalKey_Postfix] " + ex);
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
        [HarmonyPostfix]
        private static void ZoneSystem_RPC_SetGlobalKey_Postfix()
        {
        }
    }
}
