/*
 * Keeps the local player's private progression keys in an in-memory set and stores them as a
 * sorted, comma-joined string in one entry of Player.m_customData. Routed RPCs are the only way
 * the set changes. The Game.SpawnPlayer postfix first registers the client handlers on the current
 * ZRoutedRpc instance, then reloads the set from the spawned player. An admin's request for
 * another player goes to the server's BL_Server handlers. These check the sender against the admin
 * list and relay the matching client RPC to the target's peer. Each change is saved back to the
 * character and raises the matching BiomeLockAPI event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace BiomeLock
{
    // The local player's private keys ("bl_" + global key, lower case). They stay with the character in
    // Player.m_customData and change through routed RPCs: the client ones on each peer with a local player,
    // the server ones relay an admin's request to the target player's peer.
    internal static class BiomeLockPrivateKeys
    {
        /// <summary>
        /// Entry name inside Player.m_customData. LoadKeysFromPlayer reads only this name, so
        /// renaming it leaves keys stored under the old name unread.
        /// </summary>
        private const string SaveKey = "BiomeLock_PrivateKeys";
        /// <summary>
        /// Radius around the local player for handing out boss keys. In the tests a player 20 units
        /// away receives the key and one 400 units away does not.
        /// </summary>
        private const float BossFightRange = 100f;

        /// <summary>
        /// Ordinal comparison is enough because every key passes through ToPrivateKey before it
        /// enters the set. The tests show that it trims, lower-cases and prefixes "bl_", so
        /// "Defeated_Eikthyr" and "bl_defeated_eikthyr" become one entry.
        /// </summary>
        internal static readonly HashSet<string> PrivateKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The ZRoutedRpc instance each handler group was last registered on. Comparing it with
        /// ZRoutedRpc.instance registers again when a new instance appears, and skips registering
        /// twice on the same one.
        /// </summary>
        private static ZRoutedRpc? _clientRpc;
        private static ZRoutedRpc? _serverRpc;

        internal static void LoadKeysFromPlayer(Player player)
        {
            // Cleared first, so keys of a previously spawned character never carry over when the
            // new one has no saved entry.
            PrivateKeys.Clear();
            if (player.m_customData != null && player.m_customData.TryGetValue(SaveKey, out string saved))
                foreach (string key in saved.Split(','))
                {
                    // Each saved piece is normalized again. Pieces that normalize to an empty
                    // string, as whitespace does, are dropped.
                    string privateKey = BiomeLockKeys.ToPrivateKey(key);
                    if (privateKey.Length > 0)
                        PrivateKeys.Add(privateKey);
                }

            // Raised even when nothing was loaded. The persistence test expects exactly one raise
            // per SpawnPlayer.
            BiomeLockAPI.RaisePrivateKeysLoaded();
        }

        private static void SaveKeysToPlayer()
        {
            // Saves to whichever player is local now. With no local player, the in-memory change
            // stays unsaved.
            Player? player = Player.m_localPlayer;
            if (player == null)
                return;

            player.m_customData ??= new Dictionary<string, string>();
            // The ordinal sort keeps the stored string independent of set order. After a reset the
            // entry holds an empty string rather than being removed, which the console test
            // asserts.
            player.m_customData[SaveKey] = string.Join(",", SortedKeys());
        }

        private static IEnumerable<string> SortedKeys() => PrivateKeys.OrderBy(k => k, StringComparer.Ordinal);

        private static void RegisterClientRpc()
        {
            // Does nothing before the routed RPC system exists. The next spawn tries again.
            if (ZRoutedRpc.instance == null || _clientRpc == ZRoutedRpc.instance)
                return;

            _clientRpc = ZRoutedRpc.instance;
            _clientRpc.Register<string>("BL_SetPrivateKey", RPC_BL_SetPrivateKey);
            _clientRpc.Register<string>("BL_RemovePrivateKey", RPC_BL_RemovePrivateKey);
            _clientRpc.Register("BL_ResetPrivateKeys", RPC_BL_ResetPrivateKeys);
            _clientRpc.Register<long>("BL_SendPrivateKeys", RPC_BL_SendPrivateKeys);
            _clientRpc.Register<string, string>("BL_ShowPrivateKeys", RPC_BL_ShowPrivateKeys);
        }

        internal static void EnsureServerRpcRegistered()
        {
            if (ZRoutedRpc.instance == null || _serverRpc == ZRoutedRpc.instance)
                return;

            _serverRpc = ZRoutedRpc.instance;
            // Each server handler maps to the client RPC of the same action. The admin check
            // happens in RelayToPlayer, not at the target.
            _serverRpc.Register<string, long>("BL_ServerSetPrivateKey", (sender, key, uid) => RelayToPlayer(sender, uid, "BL_SetPrivateKey", key));
            _serverRpc.Register<string, long>("BL_ServerRemovePrivateKey", (sender, key, uid) => RelayToPlayer(sender, uid, "BL_RemovePrivateKey", key));
            _serverRpc.Register<long>("BL_ServerResetPrivateKeys", (sender, uid) => RelayToPlayer(sender, uid, "BL_ResetPrivateKeys"));
            // The requesting admin's uid becomes the parameter, so the target's peer knows where
            // to send BL_ShowPrivateKeys back.
            _serverRpc.Register<long>("BL_ServerListKeys", (sender, uid) => RelayToPlayer(sender, uid, "BL_SendPrivateKeys", sender));
        }

        // Server side: uid 0 is the asking player.
        private static void RelayToPlayer(long sender, long uid, string method, params object[] parameters)
        {
            // A refused relay is only logged. The target receives nothing, and the test reads this
            // exact log line.
            if (!IsAdminPeer(sender))
            {
                BiomeLockPlugin.Log.LogWarning($"[PrivateKeys] {method} refused: peer {sender} is not an admin.");
                return;
            }

            // Example: a request from peer 42 with uid 0 is relayed back to 42. Any other uid is
            // used as the target peer as it stands.
            ZRoutedRpc.instance.InvokeRoutedRPC(uid == 0 ? sender : uid, method, parameters);
        }

        private static bool IsAdminPeer(long sender)
        {
            // The server's own uid counts as admin, so the host's console passes without being on
            // the admin list.
            if (sender == ZNet.GetUID())
                return true;

            ZNetPeer? peer = ZNet.instance.GetPeer(sender);
            // Admin list entries are compared with the peer socket's host name. The relay test
            // adds "steam_5" to admit a joined player.
            return peer != null && ZNet.instance.m_adminList.Contains(peer.m_socket.GetHostName());
        }

        // Client side: only the server's relay, or the local player itself, may remove, reset or list the keys.
        private static bool IsServerOrSelf(long sender) => sender == ZNet.GetUID() || sender == ZRoutedRpc.instance.GetServerPeerID();

        private static void RPC_BL_SetPrivateKey(long sender, string key)
        {
            string privateKey = BiomeLockKeys.ToPrivateKey(key);
            // Add returns false on a duplicate, so re-adding a held key neither saves nor raises
            // an event. This handler has no sender check, unlike remove, reset and list. That lets
            // ClientDistributeBossPrivateKey on any client hand keys to this peer.
            if (privateKey.Length == 0 || !PrivateKeys.Add(privateKey))
                return;

            SaveKeysToPlayer();
            BiomeLockAPI.RaisePrivateKeyAdded(privateKey);
        }

        private static void RPC_BL_RemovePrivateKey(long sender, string key)
        {
            string privateKey = BiomeLockKeys.ToPrivateKey(key);
            // The sender check comes before Remove, so a refused request leaves the set untouched.
            // Removing a key that isn't held is silent.
            if (!IsServerOrSelf(sender) || !PrivateKeys.Remove(privateKey))
                return;

            SaveKeysToPlayer();
            BiomeLockAPI.RaisePrivateKeyRemoved(privateKey);
        }

        private static void RPC_BL_ResetPrivateKeys(long sender)
        {
            if (!IsServerOrSelf(sender))
                return;

            // Clears, saves and raises in that order, so a listener reading the keys after the
            // reset event sees an empty set.
            PrivateKeys.Clear();
            SaveKeysToPlayer();
            BiomeLockAPI.RaisePrivateKeysReset();
        }

        private static void RPC_BL_SendPrivateKeys(long sender, long askerUid)
        {
            Player? player = Player.m_localPlayer;
            // The reply goes straight to askerUid, not through the server. It joins the keys with
            // ", ", while storage uses ",".
            if (player != null && IsServerOrSelf(sender))
                ZRoutedRpc.instance.InvokeRoutedRPC(askerUid, "BL_ShowPrivateKeys", player.GetPlayerName(), string.Join(", ", SortedKeys()));
        }

        private static void RPC_BL_ShowPrivateKeys(long sender, string playerName, string keys)
        {
            // The console may not exist, for example on a dedicated server. In that case the reply
            // is dropped.
            if (Console.instance != null)
                Console.instance.AddString(keys.Length == 0 ? $"[BL] {playerName} has no private keys." : $"[BL] {playerName}: {keys}");
        }

        /// <summary>
        /// Case is ignored here, so "Defeated_Eikthyr" matches the same boss as "defeated_eikthyr".
        /// </summary>
        internal static bool IsBossGlobalKey(string globalKey) =>
            BiomeLockBosses.All.Any(boss => string.Equals(boss.SkillCapKey, globalKey, StringComparison.OrdinalIgnoreCase));

        // The boss's defeat key goes to every player in the fight area around the local player, each through its own peer.
        internal static void ClientDistributeBossPrivateKey(string globalKey)
        {
            Player? local = Player.m_localPlayer;
            if (local == null || ZRoutedRpc.instance == null)
                return;

            // The key is converted once, then sent to the owner peer of every player found, which
            // can include the local player.
            string privateKey = BiomeLockKeys.ToPrivateKey(globalKey);
            var players = new List<Player>();
            Player.GetPlayersInRange(local.transform.position, BossFightRange, players);
            foreach (Player player in players)
                ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), "BL_SetPrivateKey", privateKey);
        }

        internal static bool TryResolveUidByPlayerName(string playerName, out long uid)
        {
            // 0 on failure also means "the asker" to RelayToPlayer. Callers must check the return
            // value, not the uid.
            uid = 0;
            if (ZNet.instance == null)
                return false;

            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // Names match without regard to case, and the first match wins if two players
                // share a name.
                if (!string.Equals(info.m_name, playerName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The character's UserID is the peer uid the relay targets. The relay test expects
                // it to equal the joined player's owner.
                uid = info.m_characterID.UserID;
                return true;
            }

            return false;
        }

        [HarmonyPatch(typeof(Game), nameof(Game.SpawnPlayer))]
        private static class Game_SpawnPlayer_LoadPrivateKeys
        {
            private static void Postfix(Player __result)
            {
                // Registration comes first, so the handlers exist on the current RPC instance when
                // the spawned player's keys are loaded and announced.
                RegisterClientRpc();
                LoadKeysFromPlayer(__result);
            }
        }
    }
}
