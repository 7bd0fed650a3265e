/*
 * Converts between vanilla global keys and per-player private keys that carry the "bl_" prefix,
 * and answers whether the local player holds a progression key. With the private-keys option on,
 * HasProgressionKey looks in BiomeLockPrivateKeys.PrivateKeys; with it off, it asks ZoneSystem for
 * the vanilla global key. A Harmony prefix on ZoneSystem.GetGlobalKey redirects client lookups of
 * tracked keys to the private set. As a result, game code that reads those keys sees the player's
 * own progress rather than the world's.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace BiomeLock
{
    static class BiomeLockKeys
    {
        internal const string PrivatePrefix = "bl_";

        internal static bool IsInMainScene() => ZNetScene.instance != null && Player.m_localPlayer != null;

        /// <summary>
        /// Null becomes empty, and other input is trimmed and lowercased with the invariant
        /// culture, so the results compare ordinally.
        /// </summary>
        internal static string NormalizeKey(string key) => (key ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// Example: " BL_Defeated_Eikthyr " becomes "bl_defeated_eikthyr" and then
        /// "defeated_eikthyr".
        /// </summary>
        internal static string ToGlobalKey(string globalOrPrivateKey)
        {
            string key = NormalizeKey(globalOrPrivateKey);
            return key.StartsWith(PrivatePrefix, StringComparison.Ordinal) ? key.Substring(PrivatePrefix.Length) : key;
        }

        /// <summary>
        /// Applying this twice gives the same result: "bl_x" stays as it is, and "killedtroll"
        /// becomes "bl_killedtroll".
        /// </summary>
        internal static string ToPrivateKey(string globalOrPrivateKey)
        {
            string key = NormalizeKey(globalOrPrivateKey);
            if (key.Length == 0)
                return string.Empty;

            return key.StartsWith(PrivatePrefix, StringComparison.Ordinal) ? key : PrivatePrefix + key;
        }

        // Memoizes ToPrivateKey for the GetGlobalKey prefix below.
        static readonly Dictionary<string, string> PrivateKeyCache =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The cache is keyed by the raw, unnormalized input with ordinal comparison, so " Foo" and
        /// "foo" get separate entries that share the same value.
        /// </summary>
        internal static string ToPrivateKeyCached(string globalOrPrivateKey)
        {
            if (!PrivateKeyCache.TryGetValue(globalOrPrivateKey, out string cached))
            {
                cached = ToPrivateKey(globalOrPrivateKey);
                PrivateKeyCache[globalOrPrivateKey] = cached;
            }
            return cached;
        }

        internal static readonly HashSet<string> TrackedGlobalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "defeated_eikthyr",
            "defeated_gdking",
            "defeated_bonemass",
            "defeated_dragon",
            "defeated_goblinking",
            "defeated_queen",
            "defeated_fader",
            "defeated_frozenking",
            "defeated_frozenking_p3",
            "defeated_writhan",
            "defeated_hive",
            "defeated_serpent",
            "killedtroll",
            "killed_surtling",
            "killed_frysling",
            "killedbat",
            "hildir1",
            "hildir2",
            "hildir3"
        };

        internal static bool IsTrackedGlobalKey(string globalOrPrivateKey) =>
            TrackedGlobalKeys.Contains(ToGlobalKey(globalOrPrivateKey));

        /// <summary>
        /// Returns false outside a loaded world and for input that normalizes to empty.
        /// </summary>
        internal static bool HasLocalPrivateKey(string globalOrPrivateKey)
        {
            if (!IsInMainScene())
                return false;

            string privateKey = ToPrivateKeyCached(globalOrPrivateKey);
            return privateKey.Length > 0 && BiomeLockPrivateKeys.PrivateKeys.Contains(privateKey);
        }

        internal static bool HasProgressionKey(string globalOrPrivateKey)
        {
            if (BiomeLockPlugin.CE_GlobalKeys_PrivateKeys.Value)
                return HasLocalPrivateKey(globalOrPrivateKey);

            return HasVanillaGlobalKey(globalOrPrivateKey);
        }

        internal static bool MissingProgressionKey(string globalOrPrivateKey) => !HasProgressionKey(globalOrPrivateKey);

        /// <summary>
        /// Strips the private prefix before asking ZoneSystem, and returns false when ZoneSystem is
        /// absent or the key is empty.
        /// </summary>
        static bool HasVanillaGlobalKey(string globalOrPrivateKey)
        {
            if (ZoneSystem.instance == null)
                return false;

            string key = ToGlobalKey(globalOrPrivateKey);
            return key.Length > 0 && ZoneSystem.instance.GetGlobalKey(key, out _);
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey), new Type[] { typeof(string), typeof(string) }, new ArgumentType[] { ArgumentType.Normal, ArgumentType.Out })]
    static class BiomeLock_ZoneSystem_GetGlobalKey_RedirectPrivateKeys
    {
        // Lets the vanilla lookup run for blank names, without ZNet, on a dedicated server, with
        // the option off, for untracked names, or under the admin bypass. Otherwise it answers
        // from the local private keys, empties the out value and skips the original.
        static bool Prefix(string name, ref string value, ref bool __result)
        {
            if (string.IsNullOrWhiteSpace(name))
                return true;
            if (ZNet.instance == null || ZNet.instance.IsDedicated())
                return true;
            if (!BiomeLockPlugin.CE_GlobalKeys_PrivateKeys.Value)
                return true;

            // The raw name is matched case-insensitively but without trimming, whereas
            // HasLocalPrivateKey normalizes it before its own lookup.
            if (!BiomeLockKeys.TrackedGlobalKeys.Contains(name))
                return true;

            if (BiomeLockPlugin.AdminBypassActive())
                return true;

            __result = BiomeLockKeys.HasLocalPrivateKey(name);
            value = string.Empty;
            return false;
        }
    }
}
