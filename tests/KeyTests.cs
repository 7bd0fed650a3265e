/*
 * Checks BiomeLock's private keys in a running world. It covers how reads of tracked global keys
 * are answered from the local set, how a boss defeat hands keys out, and how keys persist with the
 * character. It also covers the bl_ console commands, the relay through the server, and the public
 * API and its bypass callbacks. Tests drive game calls or Run console lines. They inspect
 * PrivateKeys, the character's custom data, NewLog lines of sent RPCs, console output and API
 * events. Tests that join players or subscribe to events remove them before ending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace BiomeLock.Tests
{
    public class KeyTests : WorldTest
    {
        [Fact]
        public void GlobalKeyReads_OfTrackedKeysAnswerWithTheLocalPrivateKey()
        {
            ZoneSystem.instance.m_globalKeysValues["defeated_eikthyr"] = "";
            ZoneSystem.instance.m_globalKeysValues["nomap"] = "";
            // The key is set in the world but reads false, because the local player lacks its
            // private key. "nomap" isn't tracked, so its world value is read unchanged.
            Assert.False(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
            Assert.True(ZoneSystem.instance.GetGlobalKey("nomap"));
            Assert.False(ZoneSystem.instance.GetGlobalKey("defeated_gdking"));
            GiveKey("defeated_gdking");
            Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_gdking"));

            BiomeLockPlugin.CE_GlobalKeys_PrivateKeys.Value = false;
            // With private keys off, the world's value counts again. A key held only privately
            // then no longer counts as progression.
            Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
            Assert.False(BiomeLockKeys.HasProgressionKey("defeated_gdking"));
        }

        [Fact]
        public void BossDefeat_HandsThePrivateKeyToPlayersNearby()
        {
            var near = ZNet.instance.Join("Bjorn", "steam_2", Local.transform.position + new Vector3(20f, 0f, 0f));
            var far = ZNet.instance.Join("Eirik", "steam_3", Local.transform.position + new Vector3(0f, 0f, 400f));
            // "killedtroll" is tracked but belongs to no boss, so it hands nothing out.
            ZoneSystem.instance.SetGlobalKey("killedtroll");
            Assert.DoesNotContain("BL_SetPrivateKey", NewLog);

            // Mixed case still matches a boss, because IsBossGlobalKey ignores case.
            ZoneSystem.instance.SetGlobalKey("Defeated_Eikthyr");
            Assert.Contains("bl_defeated_eikthyr", BiomeLockPrivateKeys.PrivateKeys);
            Assert.Contains($"sent BL_SetPrivateKey to {near.GetOwner()}: bl_defeated_eikthyr", NewLog);
            // The far player is 400 units away, beyond the 100-unit fight range.
            Assert.DoesNotContain($"sent BL_SetPrivateKey to {far.GetOwner()}", NewLog);
            UnityEngine.Object.Destroy(near.gameObject);
            UnityEngine.Object.Destroy(far.gameObject);
        }

        [Fact]
        public void PrivateKeys_StayWithTheCharacterAndLoadWhenItSpawns()
        {
            Run("bl_addkey Ragnar defeated_bonemass");
            Assert.Contains("bl_defeated_bonemass", Local.m_customData["BiomeLock_PrivateKeys"]);
            int loaded = 0;
            Action onLoaded = () => loaded++;
            BiomeLockAPI.OnPrivateKeysLoaded += onLoaded;
            BiomeLockPrivateKeys.PrivateKeys.Clear();
            // Copying the custom data into the profile lets the newly spawned player carry the
            // saved keys. The cleared set proves they were reloaded.
            Game.instance.m_playerProfile.m_customData = new Dictionary<string, string>(Local.m_customData);
            var spawned = Game.instance.SpawnPlayer(Vector3.zero);
            BiomeLockAPI.OnPrivateKeysLoaded -= onLoaded;
            Game.instance.m_playerProfile.m_customData.Clear();
            // Profile and local player are restored so later tests act on the original character.
            Local.SetLocalPlayer();
            UnityEngine.Object.Destroy(spawned.gameObject);

            Assert.Equal(1, loaded);
            Assert.Contains("bl_defeated_bonemass", BiomeLockPrivateKeys.PrivateKeys);
        }

        [Fact]
        public void KeyChange_ReevaluatesTheRestrictionInTheSameFrame()
        {
            Restrict();
            Run("bl_addkey Ragnar defeated_eikthyr");
            EngineLoop.Step(0.02f);
            // A single 0.02-second step must be enough, through the pending refresh that runs on
            // the next HUD frame.
            Assert.False(HasLockSE(Local));
            Run("bl_removekey Ragnar defeated_eikthyr");
            EngineLoop.Step(0.02f);
            Assert.True(HasLockSE(Local));
        }

        [Fact]
        public void Console_AddsListsRemovesAndResetsOwnKeys()
        {
            var events = new List<string>();
            Action<string> added = k => events.Add("+" + k), removed = k => events.Add("-" + k);
            Action reset = () => events.Add("reset");
            BiomeLockAPI.OnPrivateKeyAdded += added;
            BiomeLockAPI.OnPrivateKeyRemoved += removed;
            BiomeLockAPI.OnPrivateKeysReset += reset;

            Assert.Equal("[BL] Ragnar has no private keys.", Run("bl_listkeys"));
            // Input case is normalized: "Defeated_Eikthyr" becomes "bl_defeated_eikthyr".
            Assert.Equal("[BL] Added bl_defeated_eikthyr to Ragnar.", Run("bl_addkey Ragnar Defeated_Eikthyr"));
            // The player name matches in any case, and an existing "bl_" prefix is not doubled.
            Run("bl_addkey ragnar bl_defeated_gdking");
            Assert.Equal("[BL] Ragnar: bl_defeated_eikthyr, bl_defeated_gdking", Run("bl_listkeys Ragnar"));
            Assert.Equal("[BL] Removed bl_defeated_eikthyr from Ragnar.", Run("bl_removekey Ragnar defeated_eikthyr"));
            Assert.Equal("[BL] Reset all private keys of Ragnar.", Run("bl_resetkeys Ragnar"));
            Assert.Empty(BiomeLockPrivateKeys.PrivateKeys);
            // After a reset the stored entry is an empty string, not a missing one.
            Assert.Equal("", Local.m_customData["BiomeLock_PrivateKeys"]);

            BiomeLockAPI.OnPrivateKeyAdded -= added;
            BiomeLockAPI.OnPrivateKeyRemoved -= removed;
            BiomeLockAPI.OnPrivateKeysReset -= reset;
            // One event per actual change, in order. The reset raises a single event rather than
            // one per key.
            Assert.Equal(new[] { "+bl_defeated_eikthyr", "+bl_defeated_gdking", "-bl_defeated_eikthyr", "reset" }, events);
        }

        [Fact]
        public void Console_ReachesAnotherPlayerThroughTheServerForAdminsOnly()
        {
            var sigrid = ZNet.instance.Join("Sigrid", "steam_5", new Vector3(-200f, 0f, 0f));
            long uid = sigrid.GetOwner();
            // The target isn't local, so the command goes through the server relay. The log shows
            // the relayed call to the target's peer.
            Assert.Equal("[BL] Added bl_defeated_eikthyr to Sigrid.", Run("bl_addkey Sigrid defeated_eikthyr"));
            Assert.Contains($"sent BL_SetPrivateKey to {uid}: bl_defeated_eikthyr", NewLog);
            Run("bl_removekey sigrid defeated_eikthyr");
            Assert.Contains($"sent BL_RemovePrivateKey to {uid}: bl_defeated_eikthyr", NewLog);
            Run("bl_resetkeys Sigrid");
            Assert.Contains($"sent BL_ResetPrivateKeys to {uid}", NewLog);
            Run("bl_listkeys Sigrid");
            // The relayed list call carries the local uid, so the target's reply comes back here.
            Assert.Contains($"sent BL_SendPrivateKeys to {uid}: {ZNet.GetUID()}", NewLog);
            // Handled as though it came from the target's peer. Its answer is printed to the
            // console.
            ZRoutedRpc.instance.HandleRoutedRPC(uid, "BL_ShowPrivateKeys", "Sigrid", "bl_defeated_eikthyr");
            Assert.Contains("[BL] Sigrid: bl_defeated_eikthyr", global::Console.instance.m_chatBuffer);

            // The request comes from a non-admin peer and targets the local uid, so it is refused
            // and the local set stays empty.
            ZRoutedRpc.instance.HandleRoutedRPC(uid, "BL_ServerSetPrivateKey", "bl_defeated_gdking", ZNet.GetUID());
            Assert.Contains($"BL_SetPrivateKey refused: peer {uid} is not an admin.", NewLog);
            Assert.Empty(BiomeLockPrivateKeys.PrivateKeys);
            ZNet.instance.m_adminList.Add("steam_5");
            ZRoutedRpc.instance.HandleRoutedRPC(uid, "BL_ServerSetPrivateKey", "bl_defeated_gdking", ZNet.GetUID());
            ZNet.instance.m_adminList.Remove("steam_5");
            // The same request succeeds once the peer's host name is on the admin list.
            Assert.Contains("bl_defeated_gdking", BiomeLockPrivateKeys.PrivateKeys);

            // Straight to this player's peer, past the relay: refused.
            ZRoutedRpc.instance.HandleRoutedRPC(uid, "BL_RemovePrivateKey", "bl_defeated_gdking");
            ZRoutedRpc.instance.HandleRoutedRPC(uid, "BL_ResetPrivateKeys");
            ZRoutedRpc.instance.HandleRoutedRPC(uid, "BL_SendPrivateKeys", uid);
            // Direct calls from another client fail the server-or-self check, so the key stays and
            // no list reply is sent.
            Assert.Contains("bl_defeated_gdking", BiomeLockPrivateKeys.PrivateKeys);
            Assert.DoesNotContain("BL_ShowPrivateKeys", NewLog);
            UnityEngine.Object.Destroy(sigrid.gameObject);
        }

        [Fact]
        public void Console_ReportsItsErrors()
        {
            Assert.Equal("[BL] Usage: bl_addkey <player> <key>", Run("bl_addkey Ragnar"));
            Assert.Equal("[BL] Usage: bl_resetkeys <player>", Run("bl_resetkeys"));
            // Whitespace-only input normalizes to an empty key.
            Assert.Equal("[BL] Invalid key.", Run("bl_removekey Ragnar "));
            Assert.Equal("[BL] Player not found: Nobody", Run("bl_addkey Nobody defeated_eikthyr"));

            // As a client without admin rights, the commands refuse to run.
            ZNet.SetServer(false, false, false, "", "", ZNet.World);
            string notAdmin = Run("bl_listkeys");
            ZNet.SetServer(true, false, false, "", "", ZNet.World);
            Assert.Equal("[BL] Admin only.", notAdmin);

            Player.m_localPlayer = null;
            string notInGame = Run("bl_addkey Ragnar defeated_eikthyr");
            Local.SetLocalPlayer();
            Assert.Equal("[BL] Only available in game.", notInGame);
            // With no local player nothing runs, so the set stays empty.
            Assert.Empty(BiomeLockPrivateKeys.PrivateKeys);
        }

        [Fact]
        public void Api_AnswersQueriesAndHonoursBypassCallbacks()
        {
            Assert.True(BiomeLockAPI.IsReady);
            Assert.True(BiomeLockAPI.IsBiomeLocked(Heightmap.Biome.BlackForest));
            Assert.Empty(BiomeLockAPI.GetPrivateKeys());
            Run("bl_addkey Ragnar defeated_gdking");
            Run("bl_addkey Ragnar defeated_eikthyr");
            Assert.True(BiomeLockAPI.HasPrivateKey("Defeated_Eikthyr"));
            Assert.True(BiomeLockAPI.HasProgressionKey("bl_defeated_gdking"));
            Assert.Equal(new[] { "bl_defeated_eikthyr", "bl_defeated_gdking" }, BiomeLockAPI.GetPrivateKeys());
            // Once both keys are held, the Black Forest is no longer locked.
            Assert.False(BiomeLockAPI.IsBiomeLocked(Heightmap.Biome.BlackForest));

            Func<Vector3, bool> swampBypass = pos => pos.x > 2000f;
            BiomeLockAPI.AddRestrictionBypass(swampBypass);
            // The test relies on the Mountain spot that MoveTo picks lying past x = 2000, where
            // the bypass answers true.
            MoveTo(Local, Heightmap.Biome.Mountain);
            EngineLoop.Step(0.3f);
            Assert.False(BiomeLockAPI.IsRestricted());
            BiomeLockAPI.RemoveRestrictionBypass(swampBypass);
            EngineLoop.Step(0.3f);
            Assert.True(BiomeLockAPI.IsRestricted());
        }

        [Fact]
        public void Bypass_ThatThrowsIsRemovedAndLogged()
        {
            int calls = 0;
            BiomeLockAPI.AddRestrictionBypass(pos => { calls++; throw new InvalidOperationException("broken bypass"); });
            Assert.False(BiomeLock_SE.IsBypassed(Vector3.zero));
            Assert.False(BiomeLock_SE.IsBypassed(Vector3.zero));
            // The throwing bypass runs once. After the error it is removed, so the second check no
            // longer calls it.
            Assert.Equal(1, calls);
            Assert.Contains("Restriction bypass removed after an error", NewLog);
        }

        [Fact]
        public void KeyNames_ConvertBetweenGlobalAndPrivate()
        {
            Assert.Equal("bl_defeated_eikthyr", BiomeLockAPI.ToPrivateKey("  Defeated_Eikthyr "));
            Assert.Equal("bl_defeated_gdking", BiomeLockAPI.ToPrivateKey("BL_defeated_gdking"));
            Assert.Equal("", BiomeLockAPI.ToPrivateKey("   "));
            Assert.Equal("defeated_gdking", BiomeLockAPI.ToGlobalKey("bl_Defeated_GDKing"));
            // A "bl_" prefix and any case are accepted here. "nomap" is not tracked.
            Assert.True(BiomeLockKeys.IsTrackedGlobalKey("BL_KilledTroll"));
            Assert.False(BiomeLockKeys.IsTrackedGlobalKey("nomap"));
        }
    }
}
