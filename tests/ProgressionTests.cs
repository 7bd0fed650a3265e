/*
 * Checks the progression gates that BiomeLock places on world objects: traders, the map table,
 * boss stones, boss altars and skill gains. Each test first drives an interaction while the needed
 * boss key is missing and asserts that it is refused with a message. It then grants the key, or
 * changes the config entry, and asserts that the same call now succeeds. Keys are granted as
 * private keys through GiveKey. The WorldTest constructor resets the world, config and messages
 * before each test, so the tests do not depend on one another.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BiomeLock.Tests
{
    public class ProgressionTests : WorldTest
    {
        /// <summary>
        /// Builds a bare altar at the player whose boss prefab is an empty object named after the
        /// boss with a Character on it, so a successful summon shows up as a character carrying the
        /// "(Clone)" suffix.
        /// </summary>
        static OfferingBowl Altar(string boss)
        {
            var altar = Spawn<OfferingBowl>("offeraltar_" + boss, Local.transform.position);
            altar.m_bossPrefab = new GameObject(boss);
            altar.m_bossPrefab.AddComponent<Character>();
            return altar;
        }

        /// <summary>
        /// Counts spawned copies of the boss by the clone name the instantiated prefab receives; 0
        /// means the summon was refused.
        /// </summary>
        static int Spawned(string boss) => Character.GetAllCharacters().Count(c => c.name == boss + "(Clone)");

        [Fact]
        public void Traders_NeedTheirBossAndHildirsMapTableIsHidden()
        {
            var haldor = Spawn<Trader>("Haldor", Local.transform.position);
            // Clears the current trader first so the null check below proves the refused
            // interaction never opened the store.
            StoreGui.instance.m_trader = null;
            Assert.False(haldor.Interact(Local, false, false));
            Assert.Null(StoreGui.instance.m_trader);
            Assert.Contains("Haldor won't trade with you until Eikthyr is defeated.", Messages);
            GiveKey("defeated_eikthyr");
            Assert.True(haldor.Interact(Local, false, false));
            Assert.Same(haldor, StoreGui.instance.m_trader);
            // Each trader is tied to its own boss: the Bog Witch is refused without The Elder's
            // key even though Eikthyr's key is now held.
            Assert.False(Spawn<Trader>("BogWitch", Local.transform.position).Interact(Local, false, false));
            Assert.Contains("The Bog Witch won't trade with you until The Elder is defeated.", Messages);

            var mapTable = Spawn<Vegvisir>("HildirMapTable", Local.transform.position);
            mapTable.m_locations.Add(new Vegvisir.VegvisrLocation { m_pinName = "Howling Cavern" });
            mapTable.m_locations.Add(new Vegvisir.VegvisrLocation { m_pinName = "Smouldering Tomb" });
            // Records the pin count, so the check below can show that the refused interaction
            // added no pins.
            int pins = Minimap.instance.m_pins.Count;
            // While the table lists the Smouldering Tomb entry it shows no hover text or name and
            // refuses interaction.
            Assert.Equal("", mapTable.GetHoverText());
            Assert.Equal("", mapTable.GetHoverName());
            Assert.False(mapTable.Interact(Local, false, false));
            Assert.Equal(pins, Minimap.instance.m_pins.Count);
            // With only the Howling Cavern entry left, the table is no longer hidden and interacts
            // normally.
            mapTable.m_locations.RemoveAt(1);
            Assert.True(mapTable.Interact(Local, false, false));
        }

        [Fact]
        public void GuardianPower_NeedsThatBossKey()
        {
            var stone = Spawn<ItemStand>("BossStone_Eikthyr", Local.transform.position);
            stone.m_guardianPower = ScriptableObject.CreateInstance<StatusEffect>();
            stone.m_guardianPower.name = "GP_Eikthyr";
            stone.m_attachedItem = "TrophyEikthyr";
            // Clears the current power so a claim by either path, Interact or the delayed
            // activation, would show in the assert below.
            Local.m_guardianPower = "";
            Assert.False(stone.Interact(Local, false, false));
            stone.DelayedPowerActivation();
            Assert.Equal("", Local.m_guardianPower);
            Assert.Contains("You must defeat this boss before claiming its power.", Messages);

            GiveKey("defeated_eikthyr");
            Assert.True(stone.Interact(Local, false, false));
            Assert.Equal("GP_Eikthyr", Local.m_guardianPower);
        }

        [Fact]
        public void Altar_RefusedBeforeTheConfiguredDay()
        {
            // Sets network time to 3.5 day lengths; the refusal message reports this as day 3,
            // against the default unlock day of 100.
            ZNet.instance.m_netTime = 3.5 * EnvMan.instance.m_dayLengthSec;
            var altar = Altar("Eikthyr");
            altar.Interact(Local, false, false);
            Assert.Equal(0, Spawned("Eikthyr"));
            Assert.Contains("This boss can't be summoned before day 100. It is day 3.", Messages);

            // Lowering the unlock day to 3, the current day, lets the same altar summon, so a
            // summon is allowed on the configured day itself.
            BiomeLockPlugin.CE_BossDay_Eikthyr.Value = 3;
            altar.Interact(Local, false, false);
            Assert.Equal(1, Spawned("Eikthyr"));
        }

        [Fact]
        public void Altar_RefusedWithoutThePreviousBossKey()
        {
            // Turns off the day gate so only the previous-boss check can refuse; for Bonemass that
            // is The Elder's key, defeated_gdking.
            BiomeLockPlugin.CE_BossDay_Enabled.Value = false;
            var altar = Altar("Bonemass");
            altar.Interact(Local, false, false);
            Assert.Equal(0, Spawned("Bonemass"));
            Assert.Contains("You must defeat the previous boss before summoning this one.", Messages);

            GiveKey("defeated_gdking");
            altar.Interact(Local, false, false);
            Assert.Equal(1, Spawned("Bonemass"));
        }

        [Fact]
        public void Altar_CooldownStartsOnTheConfirmedSummonOfThisPlayer()
        {
            // Disables the day gate and sets a two-day cooldown for The Elder, whose altar boss is
            // gd_king; Eikthyr's key satisfies the previous-boss check.
            BiomeLockPlugin.CE_BossDay_Enabled.Value = false;
            BiomeLockPlugin.CE_BossCooldown_Enabled.Value = true;
            BiomeLockPlugin.CE_BossCooldown_Elder.Value = 2;
            GiveKey("defeated_eikthyr");
            var altar = Altar("gd_king");
            // Makes another peer own the altar's ZDO, so the summon is sent as an RPC to that
            // owner and nothing is confirmed yet.
            long owner = ZNet.GetUID() + 7;
            altar.gameObject.AddComponent<ZNetView>().GetZDO().m_owner = owner;

            Assert.True(altar.Interact(Local, false, false));
            Assert.Contains($"sent RPC_SpawnBoss to {owner}", NewLog);
            // A second interaction before the owner confirms is refused as a summon already under
            // way, and no cooldown has started yet.
            altar.Interact(Local, false, false);
            Assert.Contains("A summon of this boss is already under way.", Messages);

            // The owner's confirmation is what stores the cooldown key in this player's custom
            // data, named with the prefix and the boss name.
            altar.RPC_BossSpawnInitiated(owner);
            Assert.Contains(Local.m_customData.Keys, k => k.StartsWith("BL_BossSummon_") && k.EndsWith("_gd_king"));
            // Half a day into a two-day cooldown leaves 1.5 days, shown as 1d 12h.
            ZNet.instance.m_netTime += 0.5 * EnvMan.instance.m_dayLengthSec;
            altar.Interact(Local, false, false);
            Assert.Contains("You summoned this boss recently. Try again in 1d 12h.", Messages);

            // Another 1.5 days makes two full days since the confirmation, so the cooldown has run
            // out and one more RPC must be sent; Split yields one extra piece per occurrence, so
            // the count rises by exactly one.
            ZNet.instance.m_netTime += 1.5 * EnvMan.instance.m_dayLengthSec;
            int sent = NewLog.Split("sent RPC_SpawnBoss").Length;
            altar.Interact(Local, false, false);
            Assert.Equal(sent + 1, NewLog.Split("sent RPC_SpawnBoss").Length);
        }

        [Fact]
        public void SkillCap_StopsSkillsAtTheCap()
        {
            // Sets Eikthyr's cap to 10 and starts just under it at 9.5; after two raises the level
            // is 10.5, not 11.5, so the second raise is refused once the level is past the cap.
            BiomeLockPlugin.CE_SkillCap_Eikthyr.Value = 10;
            var skills = Local.GetComponent<Skills>();
            skills.GetSkill(Skills.SkillType.Swords).m_level = 9.5f;
            skills.RaiseSkill(Skills.SkillType.Swords, 1f);
            skills.RaiseSkill(Skills.SkillType.Swords, 1f);
            Assert.Equal(10.5f, skills.GetSkill(Skills.SkillType.Swords).m_level);

            // With Eikthyr's key the cap no longer applies, and the same raise lifts the level to
            // 11.5.
            GiveKey("defeated_eikthyr");
            skills.RaiseSkill(Skills.SkillType.Swords, 1f);
            Assert.Equal(11.5f, skills.GetSkill(Skills.SkillType.Swords).m_level);
        }

        [Fact]
        public void SkillCap_IsTheLowestCapAmongBossesWhoseKeyIsMissing()
        {
            // With no keys the caps of 20 and 10 both apply and the lower one wins, while
            // Bonemass's cap of 0 is not chosen.
            BiomeLockPlugin.CE_SkillCap_Eikthyr.Value = 20;
            BiomeLockPlugin.CE_SkillCap_Elder.Value = 10;
            BiomeLockPlugin.CE_SkillCap_Bonemass.Value = 0;
            Assert.Equal(10, BiomeLock_SkillCapBoss.GetEffectiveSkillCap());
            // With The Elder's key only Eikthyr's cap of 20 is still missing; with both keys only
            // Bonemass's 0 remains, and the result is 0.
            GiveKey("defeated_gdking");
            Assert.Equal(20, BiomeLock_SkillCapBoss.GetEffectiveSkillCap());
            GiveKey("defeated_eikthyr");
            Assert.Equal(0, BiomeLock_SkillCapBoss.GetEffectiveSkillCap());
        }
    }
}
