/*
 * Sets up the plugin when the game loads: it binds every mod setting, registers each one with
 * ServerSync so the server can push values to clients, and then applies all Harmony patches in the
 * assembly. Awake runs in a fixed order. BeginConfigSetup creates the ConfigSync instance,
 * SetupBinds binds the entries through Cfg, and EndConfigSetup saves the file once and starts a
 * file watcher. The static ConfigEntry fields are the state that other classes read at run time.
 * When the server's config file changes on disk, the watcher reloads it, but only after file
 * events have stopped arriving for a short quiet period.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace BiomeLock
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class BiomeLockPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This GUID goes into the BepInPlugin attribute and names the Harmony instance, and
        /// through Info.Metadata.GUID it also names the ConfigSync channel.
        /// </summary>
        internal const string ModGUID = "caldebex.BiomeLock";
        internal const string ModName = "BiomeLock";
        internal const string ModVersion = "1.2.1";

        /// <summary>
        /// The null! initialisers only silence nullable warnings, so these fields stay null until
        /// Awake assigns them. Any patch that runs earlier would dereference null.
        /// </summary>
        internal static ManualLogSource Log = null!;
        internal static ConfigEntry<bool> CE_SE_AdminBypass = null!;
        /// <summary>
        /// Holds one comma-separated string of biome names, in the form shown by its default value.
        /// </summary>
        internal static ConfigEntry<string> CE_SE_BlockedBiomes = null!;

        // ----- SE flags -----
        internal static ConfigEntry<bool>
            CE_SE_Block_DungeonTeleport = null!,
            CE_SE_Block_MapExplore = null!,
            CE_SE_Block_AutoPickup = null!,
            CE_SE_Block_Pickup = null!,
            CE_SE_Block_ItemDropInteract = null!,
            CE_SE_Block_PickableInteract = null!,
            CE_SE_Block_AttackBlock = null!,
            CE_SE_Block_Hammer = null!,
            CE_SE_Block_TerrainHoe = null!,
            CE_SE_Block_GenericInteract = null!,
            CE_SE_Block_DoorInteract = null!,
            CE_SE_Block_ContainerInteract = null!,
            CE_SE_Broadcast_Enabled = null!;
        /// <summary>
        /// The time between broadcast messages, in seconds.
        /// </summary>
        internal static ConfigEntry<float> CE_SE_Broadcast_Interval = null!;
        internal static ConfigEntry<bool> CE_SE_AttackBlock_BlacklistEnabled = null!;
        /// <summary>
        /// A comma-separated list of prefab names. The description says it takes effect only while
        /// CE_SE_AttackBlock_BlacklistEnabled is true.
        /// </summary>
        internal static ConfigEntry<string> CE_SE_AttackBlock_BlacklistPrefabs = null!;

        internal static ConfigEntry<bool>
            CE_GuardianPower_Enabled = null!,
            CE_BossPrevKey_Enabled = null!,
            CE_BossDay_Enabled = null!;
        internal static ConfigEntry<int>
            CE_BossDay_Eikthyr = null!,
            CE_BossDay_Elder = null!,
            CE_BossDay_Bonemass = null!,
            CE_BossDay_Moder = null!,
            CE_BossDay_Yagluth = null!,
            CE_BossDay_Queen = null!,
            CE_BossDay_Fader = null!,
            CE_BossDay_Kall = null!;
        internal static ConfigEntry<bool>
            CE_SE_Block_SpawnBlock = null!,
            CE_SE_Block_MapPins = null!,
            CE_GlobalKeys_PrivateKeys = null!,
            CE_SE_Block_TraderInteract = null!,
            CE_SE_Block_HildirMapTable = null!,
            CE_SkillCap_Enabled = null!;
        internal static ConfigEntry<int>
            CE_SkillCap_Eikthyr = null!,
            CE_SkillCap_Elder = null!,
            CE_SkillCap_Bonemass = null!,
            CE_SkillCap_Moder = null!,
            CE_SkillCap_Yagluth = null!,
            CE_SkillCap_Queen = null!,
            CE_SkillCap_Fader = null!,
            CE_SkillCap_Kall = null!;
        internal static ConfigEntry<bool> CE_SE_RestrictedMist = null!;
        internal static ConfigEntry<bool> CE_SE_RestrictedMistSfx = null!;
        internal static ConfigEntry<bool> CE_SE_HealthDrain = null!;
        internal static ConfigEntry<float> CE_SE_HealthDrainPerSecond = null!;
        internal static ConfigEntry<float> CE_SE_HealthDrainMinHealth = null!;
        /// <summary>
        /// The reload coroutine waits until this many seconds pass with no new file event. For
        /// example, events at 10.0 s and 10.4 s lead to a reload on the first frame at or after
        /// 11.15 s.
        /// </summary>
        private const float ConfigReloadQuietSeconds = 0.75f;

        /// <summary>
        /// This stays null if the ConfigSync constructor throws. In that case Cfg binds entries
        /// without syncing them, and IsLocalPlayerAdmin returns false.
        /// </summary>
        internal static ConfigSync? ConfigSync;
        /// <summary>
        /// This is the ServerSync locking entry that BeginConfigSetup registers.
        /// </summary>
        private static ConfigEntry<bool>? _serverConfigLocked;

        private FileSystemWatcher? _configWatcher;
        /// <summary>
        /// Holds the time of the last accepted file event, and each new event pushes the quiet
        /// period back.
        /// </summary>
        private DateTime _lastCfgWriteUtc = DateTime.MinValue;
        /// <summary>
        /// File events before this time are dropped, so the write that can follow the plugin's own
        /// reload does not start another reload.
        /// </summary>
        private DateTime _ignoreEventsUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Keeps more than one reload coroutine from being queued while a burst of file events
        /// arrives.
        /// </summary>
        private bool _reloadScheduled;

        internal static ConfigEntry<bool>
            CE_BossCooldown_Enabled = null!;
        internal static ConfigEntry<int>
            CE_BossCooldown_Eikthyr = null!,
            CE_BossCooldown_Elder = null!,
            CE_BossCooldown_Bonemass = null!,
            CE_BossCooldown_Moder = null!,
            CE_BossCooldown_Yagluth = null!,
            CE_BossCooldown_Queen = null!,
            CE_BossCooldown_Fader = null!,
            CE_BossCooldown_Kall = null!;

        private Harmony? _harmony = null;

        /// <summary>
        /// The order matters. ConfigSync must exist before SetupBinds runs so that Cfg can register
        /// each entry for sync, and patching comes last so no patched method can run while config
        /// fields are still null.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            LocalizationManager.Localizer.Load();
            // Reports whether ConfigSync was created. EndConfigSetup uses it to decide whether to
            // save the file and start the watcher.
            bool syncReady = BeginConfigSetup();
            SetupBinds();
            EndConfigSetup(syncReady);
            _harmony = new Harmony(ModGUID);
            _harmony.PatchAll();
        }

        /// <summary>
        /// Clears pending boss-cooldown state, puts back the sky and fog changes made for the
        /// restricted mist, and stops the file watcher so no reload coroutine is started after
        /// teardown.
        /// </summary>
        private void OnDestroy()
        {
            BiomeLockBossCooldown.ClearPending();
            BiomeLock_SE.RestoreRestrictedMistSky();
            BiomeLock_SE.RestoreRestrictedYggdrasilFog();
            DisposeConfigWatcher();
        }

        // ---------------- ADMIN ----------------
        public static bool IsLocalPlayerAdmin() => ConfigSync != null && ConfigSync.IsAdmin;
        /// <summary>
        /// Admins are exempt only while the AdminBypass setting is also on, so turning it off puts
        /// admins under the same rules as other players.
        /// </summary>
        internal static bool AdminBypassActive() => CE_SE_AdminBypass.Value && IsLocalPlayerAdmin();

        /// <summary>
        /// Every entry here goes through Cfg with the default synced = true, so each one is
        /// server-synced whenever ConfigSync exists. The numbered section and key prefixes control
        /// the order in which they are sorted.
        /// </summary>
        private void SetupBinds()
        {
            CE_SE_AdminBypass = Cfg("01 - General", "AdminBypass", true, "If true, administrators bypass restrictions.");
            CE_GlobalKeys_PrivateKeys = Cfg("01 - General", "PrivateKeys", true, "If true, redirects content unlocks based on Global Keys to per-player Private Keys.");
            // The default lists every allowed value except Ocean.
            CE_SE_BlockedBiomes = Cfg("02 - BiomeLock", "02.1 - BlockedBiomes", "BlackForest,Swamp,Mountain,Plains,Mistlands,AshLands,DeepNorth", "The biomes listed here will be blocked for players who have not defeated the previous biome’s boss.\nAllowed values: BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean");
            CE_SE_Block_TraderInteract = Cfg("03 - Traders", "03.01 - TraderInteract", true, "If true, blocks interaction with the traders Haldor and the Bog Witch.");
            CE_SE_Block_HildirMapTable = Cfg("03 - Traders", "03.02 - HildirMapTable", true, "If true, blocks interaction on Hildir's map table.");
            CE_SE_Block_DungeonTeleport = Cfg("04 - SE Blocks", "04.01 - Dungeon", true, "If true, blocks dungeon teleport entrances/exits.");
            CE_SE_Block_MapExplore = Cfg("04 - SE Blocks", "04.02 - MapExplore", true, "If true, blocks map exploration.");
            CE_SE_Block_AutoPickup = Cfg("04 - SE Blocks", "04.03 - AutoPickup", true, "If true, blocks automatic pickup.");
            CE_SE_Block_Pickup = Cfg("04 - SE Blocks", "04.04 - Pickup", true, "If true, blocks manual pickup.");
            CE_SE_Block_GenericInteract = Cfg("04 - SE Blocks", "04.05 - Interact", true, "If true, blocks generic world interactions.");
            CE_SE_Block_DoorInteract = Cfg("04 - SE Blocks", "04.06 - DoorInteract", true, "If true, blocks door interactions.");
            CE_SE_Block_ItemDropInteract = Cfg("04 - SE Blocks", "04.07 - ItemDropInteract", true, "If true, blocks item drop interactions.");
            CE_SE_Block_PickableInteract = Cfg("04 - SE Blocks", "04.08 - PickableInteract", true, "If true, blocks pickable interactions.");
            CE_SE_Block_ContainerInteract = Cfg("04 - SE Blocks", "04.09 - ContainerInteract", true, "If true, blocks container interactions.");
            CE_SE_Block_Hammer = Cfg("04 - SE Blocks", "04.10 - Hammer", true, "If true, blocks hammer actions.");
            CE_SE_Block_TerrainHoe = Cfg("04 - SE Blocks", "04.11 - Hoe/Cultivator", true, "If true, blocks terrain modification by hoe/cultivator.");
            CE_SE_Block_MapPins = Cfg("04 - SE Blocks", "04.12 - MapPins", true, "If true, blocks placing pins on the map.");
            CE_SE_Block_SpawnBlock = Cfg("04 - SE Blocks", "04.13 - MobSpawn", true, "If true, blocks mob spawning.");
            CE_SE_Block_AttackBlock = Cfg("04 - SE Blocks", "04.14 - AttackBlock", true, "If true, blocks attacks with weapons, tools, bows, and shields. If BlacklistEnabled is true, only the prefabs listed in BlacklistPrefabs are blocked.");
            CE_SE_AttackBlock_BlacklistEnabled = Cfg("04 - SE Blocks", "04.14.1 - BlacklistEnabled", false, "If true, attacks are blocked only when using the prefabs listed in BlacklistPrefabs. If false, all attacks are blocked.");
            CE_SE_AttackBlock_BlacklistPrefabs = Cfg("04 - SE Blocks", "04.14.2 - BlacklistPrefabs", "", "Comma-separated prefab names whose attacks are blocked when BlacklistEnabled is true.");
            CE_SE_RestrictedMist = Cfg("04 - SE Blocks", "04.15 - RestrictedMist", true, "If true, enables the local fog effect.");
            CE_SE_RestrictedMistSfx = Cfg("04 - SE Blocks", "04.16 - RestrictedMistSound", true, "If true, enables the local fog ambience sound.");
            CE_SE_HealthDrain = Cfg("04 - SE Blocks", "04.17 - HealthDrain", true, "If true, drains player health.");
            CE_SE_HealthDrainPerSecond = Cfg("04 - SE Blocks", "04.17.1 - HealthDrainPerSecond", 2.0f, "Health drained per second.");
            // As the description says, 0 allows the drain to kill the player.
            CE_SE_HealthDrainMinHealth = Cfg("04 - SE Blocks", "04.17.2 - HealthDrainMinHealth", 1f, "Minimum health left after health drain. Use 0 to allow death.");
            CE_SE_Broadcast_Enabled = Cfg("05 - SE Broadcast", "05.01 - Enable", true, "Displays messages in the center of the screen while the SE_BiomeLock is active.");
            CE_SE_Broadcast_Interval = Cfg("05 - SE Broadcast", "05.02 - IntervalSeconds", 8f, "Interval (in seconds) between BiomeLock broadcast messages.");
            CE_GuardianPower_Enabled = Cfg("06 - Guardian Power", "06.01 - Enable", true, "If true, blocks claiming guardian powers at the altar until the player has the required private key.");
            CE_BossPrevKey_Enabled = Cfg("07 - Boss Summon Key", "07.01 - Enable", true, "If true, blocks boss altar interaction until the player has defeated the previous boss.");
            CE_BossDay_Enabled = Cfg("08 - Boss Summon Day", "08.01 - Enable", true, "If true, blocks boss altar interaction until the configured day.");
            CE_BossDay_Eikthyr = Cfg("08 - Boss Summon Day", "08.02 - Eikthyr", 100, "Minimum day required to summon Eikthyr. (0 = disabled)");
            CE_BossDay_Elder = Cfg("08 - Boss Summon Day", "08.03 - Elder", 200, "Minimum day required to summon Elder. (0 = disabled)");
            CE_BossDay_Bonemass = Cfg("08 - Boss Summon Day", "08.04 - Bonemass", 300, "Minimum day required to summon Bonemass. (0 = disabled)");
            CE_BossDay_Moder = Cfg("08 - Boss Summon Day", "08.05 - Moder", 400, "Minimum day required to summon Moder. (0 = disabled)");
            CE_BossDay_Yagluth = Cfg("08 - Boss Summon Day", "08.06 - Yagluth", 500, "Minimum day required to summon Yagluth. (0 = disabled)");
            CE_BossDay_Queen = Cfg("08 - Boss Summon Day", "08.07 - Queen", 600, "Minimum day required to summon The Queen. (0 = disabled)");
            CE_BossDay_Fader = Cfg("08 - Boss Summon Day", "08.08 - Fader", 700, "Minimum day required to summon Fader. (0 = disabled)");
            CE_BossDay_Kall = Cfg("08 - Boss Summon Day", "08.09 - Kall", 800, "Minimum day required to summon Kall Fimbulbringer. (0 = disabled)");
            CE_SkillCap_Enabled = Cfg("09 - Skill Cap", "09.01 - Enable", true, "If true, caps skill (all skills) levels by boss private keys.");
            CE_SkillCap_Eikthyr = Cfg("09 - Skill Cap", "09.02 - Eikthyr", 0, "Maximum skill level (all skills) allowed while the player does NOT have Eikthyr private key. (0 = disabled)");
            CE_SkillCap_Elder = Cfg("09 - Skill Cap", "09.03 - Elder", 0, "Maximum skill level (all skills) allowed while the player does NOT have Elder private key. (0 = disabled)");
            CE_SkillCap_Bonemass = Cfg("09 - Skill Cap", "09.04 - Bonemass", 0, "Maximum skill level (all skills) allowed while the player does NOT have Bonemass private key. (0 = disabled)");
            CE_SkillCap_Moder = Cfg("09 - Skill Cap", "09.05 - Moder", 0, "Maximum skill level (all skills) allowed while the player does NOT have Moder private key. (0 = disabled)");
            CE_SkillCap_Yagluth = Cfg("09 - Skill Cap", "09.06 - Yagluth", 0, "Maximum skill level (all skills) allowed while the player does NOT have Yagluth private key. (0 = disabled)");
            CE_SkillCap_Queen = Cfg("09 - Skill Cap", "09.07 - Queen", 0, "Maximum skill level (all skills) allowed while the player does NOT have The Queen private key. (0 = disabled)");
            CE_SkillCap_Fader = Cfg("09 - Skill Cap", "09.08 - Fader", 0, "Maximum skill level (all skills) allowed while the player does NOT have Fader private key. Example: (0 = disabled)");
            CE_SkillCap_Kall = Cfg("09 - Skill Cap", "09.09 - Kall", 0, "Maximum skill level (all skills) allowed while the player does NOT have Kall Fimbulbringer final defeat private key. (0 = disabled)");
            // Boss cooldown entries are bound in a separate method, after the others.
            SetupBossCooldownBinds();
        }

        /// <summary>
        /// Turns off saving on every Bind, so that binding dozens of entries does not rewrite the
        /// file each time. EndConfigSetup must run afterwards to turn it back on. Returns true only
        /// if ConfigSync and its locking entry were both set up.
        /// </summary>
        private bool BeginConfigSetup()
        {
            Config.SaveOnConfigSet = false;

            try
            {
                // Setting the minimum required version to the current version means ServerSync
                // accepts a peer only if it runs this exact version. ModRequired marks the mod as
                // needed on both sides.
                ConfigSync = new ConfigSync(Info.Metadata.GUID)
                {
                    DisplayName = Info.Metadata.Name,
                    CurrentVersion = Info.Metadata.Version.ToString(),
                    MinimumRequiredVersion = Info.Metadata.Version.ToString(),
                    ModRequired = true
                };

                // This entry is bound with Config.Bind directly instead of Cfg, so it gets no sync
                // tag in its description. Browsable = false hides it from the configuration
                // manager UI.
                _serverConfigLocked = Config.Bind(
                    "01 - General",
                    "LockConfiguration",
                    true,
                    new ConfigDescription(
                        "If true, the server locks synchronized configs.",
                        null,
                        new ConfigurationManagerAttributes { Browsable = false }
                    )
                );
                // Once this entry is registered, ServerSync uses it to decide whether the server
                // locks synced values against changes made by non-admins.
                ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

                return true;
            }
            catch (Exception ex)
            {
                // On failure the method returns false, so EndConfigSetup neither saves the file
                // nor watches it. ConfigSync may still be set if the exception came after the
                // constructor.
                Log.LogError("[ConfigSync] " + ex);
                return false;
            }
        }

        /// <summary>
        /// Saving on set is turned back on in every case. The one-time save and the watcher happen
        /// only when sync setup worked.
        /// </summary>
        private void EndConfigSetup(bool syncReady)
        {
            if (syncReady)
                Config.Save();

            Config.SaveOnConfigSet = true;

            if (syncReady)
                SetupConfigWatcher();
        }

        /// <summary>
        /// Appends a synced or not-synced tag to the description, binds the entry to the plugin's
        /// config file and, when ConfigSync exists, registers it. Passing synced = false keeps a
        /// registered entry local to each machine.
        /// </summary>
        protected ConfigEntry<T> Cfg<T>(string section, string key, T defaultValue, string description, bool synced = true)
        {
            ConfigDescription desc = new(
                description + (synced ? " [Synced with Server]" : " [Not Synced with Server]"),
                null
            );
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, desc);

            // When ConfigSync is null, the null-conditional call leaves the entry unregistered, so
            // it behaves as a plain local setting.
            SyncedConfigEntry<T>? synced_entry = ConfigSync?.AddConfigEntry(entry);
            if (synced_entry != null)
                synced_entry.SynchronizedConfig = synced;

            return entry;
        }

        /// <summary>
        /// Disposes any earlier watcher first so handlers are never attached twice. The filter
        /// matches only this plugin's own file in the BepInEx config folder.
        /// </summary>
        private void SetupConfigWatcher()
        {
            DisposeConfigWatcher();

            try
            {
                // The SynchronizingObject sends events to the main thread, which the handler needs
                // because it calls StartCoroutine and touches unsynchronised fields.
                _configWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(Config.ConfigFilePath))
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    SynchronizingObject = ThreadingHelper.SynchronizingObject
                };
                _configWatcher.Changed += OnConfigFileChanged;
                // Created and Renamed are handled too, because an editor may save by creating a
                // file or renaming a temporary one instead of writing in place.
                _configWatcher.Created += OnConfigFileChanged;
                _configWatcher.Renamed += OnConfigFileChanged;
                _configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Log.LogError("[ConfigWatcher] " + ex);
                // If setup fails, there is no watcher and edits to the file are not reloaded
                // automatically.
                _configWatcher = null;
            }
        }

        /// <summary>
        /// Also clears _reloadScheduled so a later watcher can schedule again. A coroutine that is
        /// still waiting will find _configWatcher null and stop without reloading.
        /// </summary>
        private void DisposeConfigWatcher()
        {
            if (_configWatcher != null)
            {
                _configWatcher.EnableRaisingEvents = false;
                _configWatcher.Dispose();
                _configWatcher = null;
            }

            _reloadScheduled = false;
        }

        /// <summary>
        /// Each accepted event only refreshes the timestamp, and the first event in a burst starts
        /// the single coroutine that waits for the burst to end.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            if (DateTime.UtcNow < _ignoreEventsUntilUtc)
                return;

            _lastCfgWriteUtc = DateTime.UtcNow;

            if (_reloadScheduled)
                return;

            _reloadScheduled = true;
            StartCoroutine(ReloadConfigAfterQuietPeriod());
        }

        /// <summary>
        /// Checks once per frame until ConfigReloadQuietSeconds have passed since the last event,
        /// then reloads only on a running server. File events are switched off during the reload.
        /// </summary>
        private IEnumerator ReloadConfigAfterQuietPeriod()
        {
            while ((DateTime.UtcNow - _lastCfgWriteUtc).TotalSeconds < ConfigReloadQuietSeconds)
                yield return null;

            // The flag is cleared before the checks that can exit early, so a later file event can
            // schedule a new attempt.
            _reloadScheduled = false;

            // Keeps a reference to the current watcher so the finally block can tell whether it
            // was disposed or replaced during the reload.
            FileSystemWatcher? watcher = _configWatcher;
            if (watcher == null)
                yield break;

            // Clients and the main menu skip the reload, and the change is not tried again until
            // another file event arrives.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                yield break;

            // Reloading assigns entry values, and with SaveOnConfigSet on that can write the file
            // again. Turning events off here, together with the one-second ignore window, keeps
            // that write from starting another reload.
            watcher.EnableRaisingEvents = false;

            try
            {
                Config.Reload();
                // The ignore window is set only after a successful reload.
                _ignoreEventsUntilUtc = DateTime.UtcNow.AddSeconds(1.0);
            }
            catch (Exception ex)
            {
                Log.LogError("[ConfigReload] " + ex);
            }
            finally
            {
                // Events are switched back on only if this watcher is still the current one, so a
                // disposed or replaced watcher is left alone.
                if (ReferenceEquals(_configWatcher, watcher))
                    watcher.EnableRaisingEvents = true;
            }
        }

        private void SetupBossCooldownBinds()
        {
            // The cooldown feature is off by default. Once it is on, each boss defaults to a
            // one-day cooldown.
            CE_BossCooldown_Enabled = Cfg("10 - Boss Summon Cooldown", "10.01 - Enable", false,
                "If true, enables individual boss summon cooldowns. Existing day/key restrictions and AdminBypass still apply.");
            CE_BossCooldown_Eikthyr = Cfg("10 - Boss Summon Cooldown", "10.02 - Eikthyr", 1,
                "Full in-game days between this boss's confirmed summons by the same player in the same world. (0 = disabled)");
            CE_BossCooldown_Elder = Cfg("10 - Boss Summon Cooldown", "10.03 - Elder", 1,
                "Full in-game days between this boss's confirmed summons by the same player in the same world. (0 = disabled)");
            CE_BossCooldown_Bonemass = Cfg("10 - Boss Summon Cooldown", "10.04 - Bonemass", 1,
                "Full in-game days between this boss's confirmed summons by the same player in the same world. (0 = disabled)");
            CE_BossCooldown_Moder = Cfg("10 - Boss Summon Cooldown", "10.05 - Moder", 1,
                "Full in-game days between this boss's confirmed summons by the same player in the same world. (0 = disabled)");
            CE_BossCooldown_Yagluth = Cfg("10 - Boss Summon Cooldown", "10.06 - Yagluth", 1,
                "Full in-game days between this boss's confirmed summons by the same player in the same world. (0 = disabled)");
            CE_BossCooldown_Queen = Cfg("10 - Boss Summon Cooldown", "10.07 - Queen", 1,
                "Full in-game days between this boss's confirmed summons by the same player in the same world. (0 = disabled)");
            CE_BossCooldown_Fader = Cfg("10 - Boss Summon Cooldown", "10.08 - Fader", 1,
                "Full in-game days between this boss's confirmed summons by the same player in the same world. (0 = disabled)");
            CE_BossCooldown_Kall = Cfg("10 - Boss Summon Cooldown", "10.09 - Kall", 1,
                "Full in-game days between this boss's confirmed summons by the same player in the same world. (0 = disabled)");
        }

        /// <summary>
        /// The configuration manager matches this class by its name. Browsable = false hides the
        /// entry that uses it from its settings UI.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            public bool? Browsable = false;
        }
    }
}
