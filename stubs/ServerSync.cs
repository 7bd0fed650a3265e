// Stand-in for ServerSync (blaxxun's config sync library): keeps the entries a mod registers and answers whether
// the local player counts as admin. One process holds one side only, so nothing is sent.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public ConfigEntryBase BaseConfig = null!;
        public bool SynchronizedConfig = true;
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => BaseConfig = sourceConfig;
    }

    public sealed class ConfigSync
    {
        public readonly List<OwnConfigEntryBase> allConfigs = new List<OwnConfigEntryBase>();
        public OwnConfigEntryBase? lockedConfig;

        public ConfigSync(string name) { }

        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;
        public bool ModRequired;

        // True on the server itself, else what the server's admin list says of the local player.
        public bool IsAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            allConfigs.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : System.IConvertible
        {
            var synced = AddConfigEntry(lockingConfig);
            lockedConfig = synced;
            return synced;
        }
    }
}
