/*
 * Drives the game's own code for each action BiomeLock can block. For a restricted local player it
 * checks that every action is refused with a readable message, and that turning each block switch
 * off lets the action through. TryActions is the shared probe: it moves the player to a new Black
 * Forest spot, tries every action and records by name whether the game's part ran. Other tests
 * check what stays allowed, the attack blacklist, and that spawners and eggs ignore a restricted
 * player until a key lifts the restriction.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BiomeLock.Tests
{
    public class BlockTests : WorldTest
    {
        /// <summary>
        /// Static, so it keeps counting across calls within the test run.
        /// </summary>
        static int s_spot;

        // Runs each blockable action of job 3 and the map's at a fresh spot in the Black Forest;
        // true where the game's own part ran.
        static Dictionary<string, bool> TryActions()
        {
            // Each call moves 100 units further along z. The third call lands 300 units from the
            // biome position, away from objects spawned by earlier calls.
            Local.transform.position = PositionIn(Heightmap.Biome.BlackForest) + new Vector3(0f, 0f, 100f * ++s_spot);
            var here = Local.transform.position;
            var done = new Dictionary<string, bool>();
            var bow = new ItemDrop.ItemData();
            // The same item serves the attack, bow draw and door-key checks.
            bow.m_shared.m_attack.m_drawAnimationState = "bow_aim";
            Local.m_rightItem = bow;
            done["attack"] = Local.StartAttack(null!, false);
            Local.m_blocking = true;
            done["parry"] = Local.IsBlocking();
            // Reset so later checks don't run with the player blocking.
            Local.m_blocking = false;
            // Zeroed so any increase after UpdateAttackBowDraw shows that the draw ran.
            Local.m_attackDrawTime = 0f;
            Local.UpdateAttackBowDraw(bow, 0.5f);
            done["bow draw"] = Local.m_attackDrawTime > 0f;
            var attack = new Attack { m_character = Local };
            attack.OnAttackTrigger();
            done["attack trigger"] = attack.m_triggered;

            var wall = Spawn<Piece>("wood_wall", here);
            wall.m_name = "Wall";
            Local.m_buildPieces = new PieceTable();
            Local.m_placementGhost = null;
            // The ghost was cleared just before, so a ghost after this 1.1-second step means the
            // game's placement update ran.
            EngineLoop.Step(1.1f);
            done["placement"] = Local.m_placementGhost != null;
            int pieces = Piece.s_allPieces.Count;
            Local.PlacePiece(wall, here, Quaternion.identity, true);
            done["place"] = Piece.s_allPieces.Count > pieces;
            Local.Repair(null!, wall);
            // Repair returns nothing, so its success is read from the message it shows.
            done["repair"] = Messages.Contains("Repaired Wall");
            Local.m_hoveringPiece = wall;
            done["remove"] = Local.RemovePiece();
            Hud.instance.TogglePieceSelection();
            done["piece selection"] = Hud.instance.m_pieceSelectionWindow.activeSelf;
            // Closed again so the window's state doesn't carry into later calls.
            Hud.instance.m_pieceSelectionWindow.SetActive(false);
            var hoe = new PieceTable();
            hoe.m_pieces.Add(new GameObject("raise"));
            // With this table selected, whose only piece has a TerrainOp, the next PlacePiece
            // counts as ground shaping rather than building.
            hoe.m_pieces[0].AddComponent<TerrainOp>();
            Local.m_buildPieces = hoe;
            EngineLoop.Step(1.1f);
            done["hoe"] = Local.PlacePiece(wall, here, Quaternion.identity, true);
            // Cleared so the remaining checks are not tied to a build tool.
            Local.m_buildPieces = null;

            var entrance = Spawn<Teleport>("DungeonEntrance", here);
            // The inside point is 5000 units up, so a teleport shows as a gain in height. The
            // player is moved back right after.
            entrance.m_targetPoint = Spawn<Teleport>("DungeonInside", here + new Vector3(0f, 5000f, 0f));
            entrance.Interact(Local, false, false);
            done["dungeon"] = Local.transform.position.y > 0f;
            Local.transform.position = here;
            done["door"] = Spawn<Door>("wood_door", here).Interact(Local, false, false);
            done["door key"] = Spawn<Door>("iron_gate", here).UseItem(Local, bow);
            done["container"] = Spawn<Container>("piece_chest", here).Interact(Local, false, false);
            done["pickable"] = Spawn<Pickable>("Pickable_Mushroom", here).Interact(Local, false, false);
            // Both items lie 5 units away from the resin, so only the resin is in reach of the
            // auto pickup below.
            done["item interact"] = Spawn<ItemDrop>("Wood", here + new Vector3(5f, 0f, 0f)).Interact(Local, false, false);
            done["pickup"] = Local.Pickup(Spawn<ItemDrop>("Stone", here + new Vector3(5f, 0f, 0f)).gameObject);
            var resin = Spawn<ItemDrop>("Resin", here);
            Local.AutoPickup(0.1f);
            // Unity's == treats a destroyed object as null, so true here means the resin was
            // taken.
            done["auto pickup"] = resin == null;

            Minimap.instance.UpdateExplore(3f, Local);
            done["explore"] = Minimap.instance.IsExplored(here);
            int pins = Minimap.instance.m_pins.Count;
            Minimap.instance.ShowPinNameInput(here);
            // A new pin shows that the name input went ahead.
            done["map pin"] = Minimap.instance.m_pins.Count > pins;
            return done;
        }

        [Fact]
        public void Restricted_ActionsAreRefusedEachWithItsMessage()
        {
            Restrict();
            var done = TryActions();
            // The action's name is the failure message, so a failing assert names the action that
            // got through.
            Assert.All(done, action => Assert.False(action.Value, action.Key));
            foreach (string message in new[] { "you can't fight here", "you can't build here", "you can't shape the ground here",
                "keeps you from entering", "keeps you from using this", "won't take anything", "can't mark a place" })
                Assert.Contains(message, Messages);
            // No "$" in any message means every message text was localized.
            Assert.DoesNotContain("$", Messages);
        }

        [Fact]
        public void Restricted_ShipControlsAndItemStandsStayAllowed()
        {
            Restrict();
            var here = Local.transform.position;
            // Ship controls and item stands are expected to work even while restricted.
            Assert.True(Spawn<ShipControlls>("ShipControlls", here).Interact(Local, false, false));
            var stand = Spawn<ItemStand>("itemstand", here);
            stand.m_guardianPower = ScriptableObject.CreateInstance<StatusEffect>();
            stand.m_guardianPower.name = "GP_Custom";
            stand.m_attachedItem = "Trophy";
            Assert.True(stand.Interact(Local, false, false));
        }

        [Fact]
        public void SEBlocks_EachSwitchOffLetsItsActionThrough()
        {
            // All twelve switches are turned off before restricting. Since every probed action
            // must then succeed, each action TryActions tries is governed by one of these
            // switches.
            foreach (var entry in new[] { BiomeLockPlugin.CE_SE_Block_AttackBlock, BiomeLockPlugin.CE_SE_Block_Hammer, BiomeLockPlugin.CE_SE_Block_TerrainHoe,
                BiomeLockPlugin.CE_SE_Block_DungeonTeleport, BiomeLockPlugin.CE_SE_Block_DoorInteract, BiomeLockPlugin.CE_SE_Block_ContainerInteract,
                BiomeLockPlugin.CE_SE_Block_PickableInteract, BiomeLockPlugin.CE_SE_Block_ItemDropInteract, BiomeLockPlugin.CE_SE_Block_Pickup,
                BiomeLockPlugin.CE_SE_Block_AutoPickup, BiomeLockPlugin.CE_SE_Block_MapExplore, BiomeLockPlugin.CE_SE_Block_MapPins })
                entry.Value = false;
            Restrict();
            Assert.All(TryActions(), action => Assert.True(action.Value, action.Key));
        }

        [Fact]
        public void AttackBlacklist_BlocksOnlyListedPrefabs()
        {
            BiomeLockPlugin.CE_SE_AttackBlock_BlacklistEnabled.Value = true;
            // The spaces around the names and the comma show that entries are trimmed. SwordIron
            // is listed, AxeBronze is not.
            BiomeLockPlugin.CE_SE_AttackBlock_BlacklistPrefabs.Value = " BowFineWood , SwordIron";
            Restrict();
            var sword = new ItemDrop.ItemData { m_dropPrefab = new GameObject("SwordIron") };
            var axe = new ItemDrop.ItemData { m_dropPrefab = new GameObject("AxeBronze") };
            Local.m_rightItem = sword;
            Assert.False(Local.StartAttack(null!, false));
            Local.m_rightItem = axe;
            Assert.True(Local.StartAttack(null!, false));
            // An item with no drop prefab matches no listed name and may attack.
            Local.m_rightItem = new ItemDrop.ItemData();
            Assert.True(Local.StartAttack(null!, false));
        }

        [Fact]
        public void Spawns_IgnoreTheRestrictedPlayer()
        {
            Local.m_noiseRange = 50f;
            Restrict();
            // 300 units from the start spot, clear of the objects earlier tests placed.
            var here = Local.transform.position + new Vector3(0f, 0f, -300f);
            Local.transform.position = here;
            var spawner = Spawn<SpawnSystem>("spawner", here);
            spawner.m_spawnPrefab = new GameObject("Greydwarf");
            spawner.m_spawnPrefab.AddComponent<Character>();
            int characters = Character.GetAllCharacters().Count;
            var egg = new GameObject("egg");
            egg.transform.position = here;
            egg.AddComponent<ZNetView>();
            var hatch = egg.AddComponent<EggHatch>();

            spawner.UpdateSpawning();
            hatch.CheckSpawn();
            // While restricted, neither the spawner nor the egg sees a player, so no character
            // appears and the egg stays.
            Assert.Equal(characters, Character.GetAllCharacters().Count);
            Assert.False(Player.IsPlayerInRange(here, 10f));
            Assert.False(Player.IsPlayerInRange(here, 10f, 5f));
            Assert.True(egg != null);

            GiveKey("defeated_eikthyr");
            // After the key is given, 0.3 seconds pass so the restriction can be re-evaluated
            // before spawning is retried.
            EngineLoop.Step(0.3f);
            spawner.UpdateSpawning();
            hatch.CheckSpawn();
            Assert.Equal(characters + 1, Character.GetAllCharacters().Count);
            Assert.True(Player.IsPlayerInRange(here, 10f));
            Assert.True(Player.IsPlayerInRange(here, 10f, 5f));
            // A hatched egg destroys itself, and Unity's == then reports it as null.
            Assert.True(egg == null);
        }
    }
}
