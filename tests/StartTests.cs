/*
 * Checks what the plugin sets up at startup: the config file and its sections, translations, the
 * Harmony patch on the player's biome update and the console commands. It also checks config sync,
 * the reload of an edited config file, and the environment dump written to the log.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace BiomeLock.Tests
{
    public class StartTests : WorldTest
    {
        /// <summary>
        /// Path of the loaded plugin's config file, found through the BepInEx plugin registry.
        /// </summary>
        static string ConfigPath => Chainloader.PluginInfos["caldebex.BiomeLock"].Instance.Config.ConfigFilePath;

        [Fact]
        public void Start_WritesConfigLoadsTranslationsPatchesAndRegistersCommands()
        {
            Assert.Equal("caldebex.BiomeLock.cfg", Path.GetFileName(ConfigPath));
            string cfg = File.ReadAllText(ConfigPath);
            // Each of the ten sections must start a line with its two-digit number, from [01 - to
            // [10 - .
            for (int section = 1; section <= 10; section++)
                Assert.Matches($@"(?m)^\[{section:00} - ", cfg);
            Assert.Contains("02.1 - BlockedBiomes = BlackForest,Swamp,Mountain,Plains,Mistlands,AshLands,DeepNorth", cfg);
            Assert.Contains("10.01 - Enable = false", cfg);

            Assert.Equal("Biome Lock", Localization.instance.Localize("$se_biome_lock"));
            Assert.Contains("caldebex.BiomeLock", Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "UpdateBiome")).Owners);
            foreach (string command in new[] { "bl_listkeys", "bl_addkey", "bl_removekey", "bl_resetkeys" })
                Assert.True(Terminal.commands.ContainsKey(command), command);
        }

        [Fact]
        public void Config_EntriesAreSyncedAndServerReloadsEditedFile()
        {
            var sync = BiomeLockPlugin.ConfigSync!;
            Assert.Equal("LockConfiguration", sync.lockedConfig!.BaseConfig.Key);
            Assert.Contains(sync.allConfigs, c => c.BaseConfig.Key == "02.1 - BlockedBiomes" && c.SynchronizedConfig);

            // Edits the file on disk, then pumps host frames for up to 10 s until the reloaded
            // entry turns false.
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("04.02 - MapExplore = true", "04.02 - MapExplore = false"));
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (BiomeLockPlugin.CE_SE_Block_MapExplore.Value && DateTime.UtcNow < deadline)
            {
                Host.Frames(1);
                Thread.Sleep(20);
            }
            Assert.False(BiomeLockPlugin.CE_SE_Block_MapExplore.Value);
        }

        [Fact]
        public void EnvDump_LogsMistlandsSetupAndMistEnvironments()
        {
            // The dump is written at startup before any test runs, so it is searched in the whole
            // Log rather than NewLog; environments other than Mist, such as Clear, must not
            // appear.
            Assert.Contains("[BiomeLock EnvDump] BiomeSetup[1] biome=Mistlands", Log);
            Assert.Contains("[BiomeLock EnvDump]   EnvEntry[1] name=Mist weight=1", Log);
            Assert.Contains("[BiomeLock EnvDump]     Resolved EnvSetup for Mist", Log);
            Assert.Contains("[BiomeLock EnvDump] EnvSetup[2] name=Mist", Log);
            Assert.DoesNotContain("name=Clear", Log);
        }
    }
}
