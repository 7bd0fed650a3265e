/*
 * Loads assets from an asset bundle embedded in the plugin assembly, reading the bundle on first
 * request and caching it. Sprite and prefab lookups both go through Load, which returns null for
 * blank names or when the bundle cannot be loaded.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using static BiomeLock.BiomeLockPlugin;

namespace BiomeLock
{
    internal static class AssetLoader
    {
        private const string ResourceName = "BiomeLock.assets.rd_biome";
        private static bool _loadAttempted;
        private static AssetBundle _bundle;

        internal static Sprite GetSprite(string name) => Load<Sprite>(name);
        internal static GameObject GetPrefab(string name) => Load<GameObject>(name);

        private static T Load<T>(string name) where T : UnityEngine.Object
        {
            // Blank names return null before the bundle is touched, so they never trigger the
            // load.
            if (String.IsNullOrWhiteSpace(name)) return null;
            return GetBundle() != null ? _bundle.LoadAsset<T>(name) : null;
        }

        private static AssetBundle GetBundle()
        {
            // The flag stops retries: after a failed load, later calls return null without reading
            // the resource again.
            if (_bundle != null || _loadAttempted) return _bundle;
            _loadAttempted = true;

            try
            {
                using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
                if (stream == null)
                {
                    Log.LogError("[AssetLoader] Embedded resource not found: " + ResourceName);
                    return null;
                }

                using MemoryStream memory = new MemoryStream();
                stream.CopyTo(memory);
                // LoadFromMemory needs a byte array, so the resource stream is first copied into
                // memory.
                _bundle = AssetBundle.LoadFromMemory(memory.ToArray());
            }
            catch (Exception ex)
            {
                Log.LogError("[AssetLoader] " + ex);
                _bundle = null;
            }

            return _bundle;
        }
    }
}
