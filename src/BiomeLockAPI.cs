using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using static BiomeLock.BiomeLockPlugin;

namespace BiomeLock
{
    /// <summary>
    /// Public API for reading BiomeLock's current restriction state.
    /// Both global and private keys are accepted where a key is expected.
    /// </summary>
    public static class BiomeLockAPI
    {
        /// <summary>
        /// This is static readonly rather than const, so other assemblies read the value at run
        /// time instead of copying it in when they compile.
        /// </summary>
        public static readonly string PrivatePrefix = "bl_";

        /// <summary>
        /// The string events receive the key converted to private form. They are not raised when
        /// that conversion gives an empty string.
        /// </summary>
        public static event Action<string> OnPrivateKeyAdded;
        public static event Action<string> OnPrivateKeyRemoved;
        public static event Action OnPrivateKeysReset;
        public static event Action OnPrivateKeysLoaded;

        /// <summary>True when restrictions should be applied in the main scene.</summary>
        public static bool IsReady => BiomeLockKeys.IsInMainScene();

        /// <summary>True when the local private key is present.</summary>
        public static bool HasPrivateKey(string globalOrPrivateKey) =>
            globalOrPrivateKey != null && BiomeLockKeys.HasLocalPrivateKey(globalOrPrivateKey);

        /// <summary>True when the corresponding progression key is present.</summary>
        public static bool HasProgressionKey(string globalOrPrivateKey) =>
            globalOrPrivateKey != null && BiomeLockKeys.HasProgressionKey(globalOrPrivateKey);

        /// <summary>Current private keys in ordinal order. Returns an empty list until restrictions are ready.</summary>
        public static IReadOnlyList<string> GetPrivateKeys() =>
            IsReady ? BiomeLockPrivateKeys.PrivateKeys.OrderBy(k => k, StringComparer.Ordinal).ToList() : Array.Empty<string>();

        /// <summary>True when restrictions are ready and the biome needs restriction.</summary>
        public static bool IsBiomeLocked(Heightmap.Biome biome) =>
            IsReady && BiomeLock_SE.NeedsRestriction(biome);

        /// <summary>True when BiomeLock's status effect is on the local player.</summary>
        public static bool IsRestricted() =>
            IsReady && BiomeLock_SE.HasBiomeLockSE(Player.m_localPlayer);

        public static string ToPrivateKey(string globalOrPrivateKey) =>
            BiomeLockKeys.ToPrivateKey(globalOrPrivateKey);

        public static string ToGlobalKey(string globalOrPrivateKey) =>
            BiomeLockKeys.ToGlobalKey(globalOrPrivateKey);

        public static void AddRestrictionBypass(Func<Vector3, bool> bypass) =>
            BiomeLock_SE.AddBypass(bypass);

        public static void RemoveRestrictionBypass(Func<Vector3, bool> bypass) =>
            BiomeLock_SE.RemoveBypass(bypass);

        internal static void RaisePrivateKeyAdded(string privateKey) => Raise(OnPrivateKeyAdded, privateKey);
        internal static void RaisePrivateKeyRemoved(string privateKey) => Raise(OnPrivateKeyRemoved, privateKey);
        internal static void RaisePrivateKeysReset() => Raise(OnPrivateKeysReset);
        internal static void RaisePrivateKeysLoaded() => Raise(OnPrivateKeysLoaded);

        /// <summary>
        /// Each subscriber is called separately, so one that throws is logged and the rest still
        /// run.
        /// </summary>
        private static void Raise(Action<string> handler, string privateKey)
        {
            if (handler == null) return;
            // Converting the key here lets internal callers pass either a global or a private key.
            privateKey = BiomeLockKeys.ToPrivateKey(privateKey);
            if (privateKey.Length == 0) return;

            foreach (Delegate invocationDelegate in handler.GetInvocationList())
            {
                try
                {
                    ((Action<string>)invocationDelegate)(privateKey);
                }
                catch (Exception ex)
                {
                    Log.LogError("[BiomeLockAPI] " + ex);
                }
            }
        }

        /// <summary>
        /// Subscribers are isolated here as in the string overload, but there is no key to convert.
        /// </summary>
        private static void Raise(Action handler)
        {
            if (handler == null) return;

            foreach (Delegate invocationDelegate in handler.GetInvocationList())
            {
                try
                {
                    ((Action)invocationDelegate)();
                }
                catch (Exception ex)
                {
                    Log.LogError("[BiomeLockAPI] " + ex);
                }
            }
        }
    }
}
