/*
 * Checks the biome lock status effect and its feedback. Tests cover when the effect is applied or
 * removed and how the blocked-biome list is read. They also cover the health drain, broadcast
 * messages, mist and fog it drives while the player stands in a locked biome. Tests move the
 * player between biome rings and advance the engine with EngineLoop.Step, because the lock and its
 * effects only update as time passes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace BiomeLock.Tests
{
    public class RestrictionTests : WorldTest
    {
        [Fact]
        public void Lock_AppliesInLockedBiomeAndGoesOnLeavingOrWithTheKey()
        {
            Restrict();
            // The lock is looked up by its fixed hash; its name must localize to readable text and
            // its icon must be loaded.
            var se = Local.GetSEMan().GetStatusEffect(BiomeLock_SE.SE_HASH)!;
            Assert.Equal("Biome Lock", Localization.instance.Localize(se.m_name));
            Assert.Equal("biomelock_icon", se.m_icon!.name);

            // Leaving for the Meadows removes the effect within one 0.3 s step.
            MoveTo(Local, Heightmap.Biome.Meadows);
            EngineLoop.Step(0.3f);
            Assert.False(HasLockSE(Local));

            Restrict();
            // Holding Eikthyr's key removes the effect even while the player stays in the Black
            // Forest.
            GiveKey("defeated_eikthyr");
            EngineLoop.Step(0.3f);
            Assert.False(HasLockSE(Local));
        }

        [Fact]
        public void Lock_AdminBypassLetsTheHostThrough()
        {
            // With the bypass on, the host player is not locked in the Black Forest despite
            // lacking Eikthyr's key.
            BiomeLockPlugin.CE_SE_AdminBypass.Value = true;
            MoveTo(Local, Heightmap.Biome.BlackForest);
            EngineLoop.Step(0.3f);
            Assert.False(HasLockSE(Local));
        }

        [Fact]
        public void Requirement_EachBiomeNeedsTheBossOfTheBiomeBefore()
        {
            BiomeLockPlugin.CE_BossDay_Enabled.Value = false;
            // Only the Queen's key is given: it opens the Ash Lands and, with the day gate off,
            // lets Fader be summoned.
            GiveKey("defeated_queen");
            MoveTo(Local, Heightmap.Biome.AshLands);
            EngineLoop.Step(0.3f);
            Assert.False(HasLockSE(Local));
            var altar = Spawn<OfferingBowl>("FaderAltar", Local.transform.position);
            altar.m_bossPrefab = new GameObject("Fader");
            altar.m_bossPrefab.AddComponent<Character>();
            altar.Interact(Local, false, false);
            Assert.Contains(Character.GetAllCharacters(), c => c.name == "Fader(Clone)");

            // The Deep North still locks, since the Queen's key alone does not open it.
            MoveTo(Local, Heightmap.Biome.DeepNorth);
            EngineLoop.Step(0.3f);
            Assert.True(HasLockSE(Local));
            // Keys are not cumulative: the Queen's key does not open the Swamp, while the Meadows
            // need no key.
            Assert.True(BiomeLock_SE.NeedsRestriction(Heightmap.Biome.Swamp));
            Assert.False(BiomeLock_SE.NeedsRestriction(Heightmap.Biome.Meadows));
        }

        [Fact]
        public void BlockedBiomes_ParseAnySeparatorAndCaseAndSkipUnknownNames()
        {
            // Entries are split on spaces, semicolons, tabs and commas and matched without regard
            // to case; empty entries and the unknown bogus are skipped, and a biome left out of
            // the list, like the Black Forest, is not locked even without its key.
            BiomeLockPlugin.CE_SE_BlockedBiomes.Value = " swamp;PLAINS\tbogus,,Ocean";
            Assert.True(BiomeLock_SE.NeedsRestriction(Heightmap.Biome.Swamp));
            Assert.True(BiomeLock_SE.NeedsRestriction(Heightmap.Biome.Plains));
            Assert.True(BiomeLock_SE.NeedsRestriction(Heightmap.Biome.Ocean));
            Assert.False(BiomeLock_SE.NeedsRestriction(Heightmap.Biome.BlackForest));
        }

        [Fact]
        public void Feedback_HealthDrainsDownToTheMinimum()
        {
            // With a minimum of 95, one second of drain lowers health from 100 but not to the
            // minimum, and five more seconds bring it down to exactly 95 and no lower.
            BiomeLockPlugin.CE_SE_HealthDrainMinHealth.Value = 95f;
            Restrict();
            EngineLoop.Step(1f);
            Assert.InRange(Local.GetHealth(), 95.1f, 99.9f);
            for (int i = 0; i < 10; i++)
                EngineLoop.Step(0.5f);
            Assert.Equal(95f, Local.GetHealth());
        }

        [Fact]
        public void Feedback_BroadcastsAMessageEachInterval()
        {
            BiomeLockPlugin.CE_SE_Broadcast_Interval.Value = 3f;
            Restrict();
            // Steps 200 times by 0.1 s, about 20 s, and records the time of each step that added a
            // HUD message; a 3 s interval should give at least six messages spaced 3 s apart
            // within one step of tolerance.
            var shown = new List<float>();
            for (int i = 0; i < 200; i++)
            {
                int before = MessageHud.instance.m_messages.Count;
                EngineLoop.Step(0.1f);
                if (MessageHud.instance.m_messages.Count > before)
                    shown.Add(Time.time);
            }
            Assert.True(shown.Count >= 6, Messages);
            Assert.All(shown.Zip(shown.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 2.99f, 3.11f));
            // No message may keep an unresolved $ localization token.
            Assert.DoesNotContain("$", Messages);
        }

        [Fact]
        public void Feedback_MistFadesInAroundThePlayerAndOutAgain()
        {
            // The mist sound object sits in a private static field, read by reflection to check
            // that it follows the player and is later destroyed.
            var sfxField = typeof(BiomeLock_SE).GetField("_restrictedMistSfxObject", BindingFlags.NonPublic | BindingFlags.Static)!;
            Restrict();
            // Five seconds inside the locked biome let the mist fade in fully, ending at squared
            // exponential fog of density 0.25.
            for (int i = 0; i < 20; i++)
                EngineLoop.Step(0.25f);
            Assert.NotNull(Local.transform.Find("vfx_smoked_rd_biome_local"));
            var sfx = (GameObject)sfxField.GetValue(null)!;
            Assert.Equal(Local.transform.position, sfx.transform.position);
            Assert.True(RenderSettings.fog);
            Assert.Equal(FogMode.ExponentialSquared, RenderSettings.fogMode);
            Assert.Equal(0.25f, RenderSettings.fogDensity, 3);

            MoveTo(Local, Heightmap.Biome.Meadows);
            for (int i = 0; i < 20; i++)
                EngineLoop.Step(0.25f);
            Assert.Null(Local.transform.Find("vfx_smoked_rd_biome_local"));
            // Uses Unity's overloaded == so a destroyed sound object compares equal to null.
            Assert.True(sfx == null);
            // After leaving, the fog is turned off and its mode and density return to the first
            // environment's day values.
            Assert.False(RenderSettings.fog);
            Assert.Equal(FogMode.Exponential, RenderSettings.fogMode);
            Assert.Equal(EnvMan.instance.m_environments[0].m_fogDensityDay, RenderSettings.fogDensity);
        }
    }
}
