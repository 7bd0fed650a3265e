/*
 * Shared base for the test classes: a static constructor starts the host once and captures all
 * console output, and each test's constructor resets plugin and world state before the test runs.
 * Helpers place players in biomes, grant keys, spawn components, run console commands and read
 * messages and log text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiomeLock.Tests
{
    // One BiomeLock, loaded through the example host for the whole run; each test starts from a reset world:
    // default config with AdminBypass off, no private keys, the local player in the Meadows.
    public abstract class WorldTest
    {
        /// <summary>
        /// Every character written to the console since the run began; NewLog reads only the part
        /// after this test's mark.
        /// </summary>
        static readonly StringBuilder s_log = new StringBuilder();
        protected static readonly Player Local;
        readonly int m_logMark;

        static WorldTest()
        {
            // The tee is installed before the host starts, so the startup log, including the
            // environment dump, is captured.
            System.Console.SetOut(new Tee(System.Console.Out));
            Local = Host.Start("Ragnar");
        }

        protected WorldTest()
        {
            // Resets every config entry held in a non-public static field of the plugin to its
            // default, then forces AdminBypass off, so values set by an earlier test do not leak.
            foreach (var field in typeof(BiomeLockPlugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                if (field.GetValue(null) is ConfigEntryBase entry) entry.BoxedValue = entry.DefaultValue;
            BiomeLockPlugin.CE_SE_AdminBypass.Value = false;
            BiomeLockPrivateKeys.PrivateKeys.Clear();
            BiomeLockBossCooldown.ClearPending();
            Local.m_customData.Clear();
            // Restores full health, network time zero and no global keys, so health drain, day and
            // key checks start from the same point.
            Local.m_health = 100f;
            ZNet.instance.m_netTime = 0;
            ZoneSystem.instance.m_globalKeysValues.Clear();
            MoveTo(Local, Heightmap.Biome.Meadows);
            // Two 2 s steps let the lock and its effects settle in the Meadows before the HUD
            // messages they may have produced are cleared.
            EngineLoop.Step(2f);
            EngineLoop.Step(2f);
            MessageHud.instance.m_messages.Clear();
            // Marks the log length so NewLog holds only what this test writes.
            m_logMark = s_log.Length;
        }

        protected static string Log => s_log.ToString();
        protected string NewLog => s_log.ToString(m_logMark, s_log.Length - m_logMark);
        protected static string Messages => string.Join("\n", MessageHud.instance.m_messages);
        protected static bool HasLockSE(Player p) => p.GetSEMan().HaveStatusEffect(BiomeLock_SE.SE_HASH);

        // The stand-in world's biomes lie in rings 1000 m wide around the centre.
        protected static Vector3 PositionIn(Heightmap.Biome biome)
        {
            var rings = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
                Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean };
            // Places the point in the middle of the biome's ring on the x axis, e.g. Swamp at
            // index 2 gives x = 2500; a biome not in the list gives index -1 and x = -500.
            return new Vector3(Array.IndexOf(rings, biome) * 1000f + 500f, 0f, 0f);
        }

        protected static void MoveTo(Player p, Heightmap.Biome biome) => p.transform.position = PositionIn(biome);

        // Puts the local player in the Black Forest without Eikthyr's key and lets the lock apply.
        protected static void Restrict()
        {
            MoveTo(Local, Heightmap.Biome.BlackForest);
            EngineLoop.Step(0.3f);
            Assert.True(HasLockSE(Local));
        }

        /// <summary>
        /// Grants a key only to the local player by converting the global key name to its private
        /// key form.
        /// </summary>
        protected static void GiveKey(string globalKey) => BiomeLockPrivateKeys.PrivateKeys.Add(BiomeLockKeys.ToPrivateKey(globalKey));

        protected static T Spawn<T>(string name, Vector3 position) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Runs a console command and returns only the chat lines it added after the buffer length
        /// marked before the call.
        /// </summary>
        protected static string Run(string line)
        {
            var buffer = global::Console.instance.m_chatBuffer;
            int mark = buffer.Count;
            global::Console.instance.TryRunCommand(line);
            return string.Join("\n", buffer.Skip(mark));
        }

        sealed class Tee : TextWriter
        {
            readonly TextWriter m_out;
            public Tee(TextWriter output) => m_out = output;
            public override Encoding Encoding => m_out.Encoding;
            /// <summary>
            /// Only Write(char) is overridden, so other TextWriter writes arrive here one character
            /// at a time; the lock guards s_log against concurrent writes.
            /// </summary>
            public override void Write(char value)
            {
                lock (s_log) s_log.Append(value);
                m_out.Write(value);
            }
        }
    }
}
