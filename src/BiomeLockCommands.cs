/*
 * Adds four admin console commands that list, grant, remove or reset a player's private keys. Each
 * handler first uses CanRun to require a loaded game world and an admin local player. It then
 * resolves the player name from the command arguments and sends a routed RPC. When the target is
 * the local player, the RPC is addressed to this peer's own uid; otherwise a separate server-named
 * RPC carries the target uid as an argument. Registration happens in a postfix on
 * Terminal.InitTerminal.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace BiomeLock
{
    static class BiomeLockCommands
    {
        // Registered by the Terminal.InitTerminal postfix below.
        static void Register()
        {
            // Each command passes PlayerNames as its option list, so the list is built from the
            // connected players whenever it is requested.
            new Terminal.ConsoleCommand(
                "bl_listkeys",
                "[player] - BiomeLock: lists the private keys of a player (admin).",
                ListKeys,
                false, true, false,
                false, false, false,
                PlayerNames, false, false, false);

            new Terminal.ConsoleCommand(
                "bl_addkey",
                "<player> <key> - BiomeLock: grants a private key to a player (admin).",
                AddKey,
                false, true, false,
                false, false, false,
                PlayerNames, false, false, false);

            new Terminal.ConsoleCommand(
                "bl_removekey",
                "<player> <key> - BiomeLock: removes a private key from a player (admin).",
                RemoveKey,
                false, true, false,
                false, false, false,
                PlayerNames, false, false, false);

            new Terminal.ConsoleCommand(
                "bl_resetkeys",
                "<player> - BiomeLock: removes all private keys from a player (admin).",
                ResetKeys,
                false, true, false,
                false, false, false,
                PlayerNames, false, false, false);
        }

        /// <summary>
        /// Returns an empty list when ZNet is absent, and skips any entry whose name is null or
        /// empty.
        /// </summary>
        static List<string> PlayerNames()
        {
            var names = new List<string>();
            if (ZNet.instance == null)
                return names;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                if (!string.IsNullOrEmpty(info.m_name))
                    names.Add(info.m_name);
            return names;
        }

        static void ListKeys(Terminal.ConsoleEventArgs args)
        {
            if (!CanRun(args))
                return;
            long uid = 0;
            // All words after the command are joined, so names containing spaces work. Without a
            // name, uid stays 0 and the request is sent with that value.
            string joined = JoinArgs(args, 1, args.Length);
            if (joined.Length > 0 && !TryResolvePlayer(args, joined, out uid))
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC("BL_ServerListKeys", uid);
        }

        static void AddKey(Terminal.ConsoleEventArgs args)
        {
            if (!TryParsePlayerAndKey(args, "bl_addkey <player> <key>", out string playerName, out long uid, out string privateKey))
                return;

            // A command aimed at the admin's own character goes straight to the local handler. Any
            // other target goes through the server RPC, which carries the target uid.
            if (uid == ZNet.GetUID())
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, "BL_SetPrivateKey", privateKey);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC("BL_ServerSetPrivateKey", privateKey, uid);

            // Printed right after the RPC is sent, not after the target has applied the change.
            args.Context.AddString($"[BL] Added {privateKey} to {playerName}.");
        }

        static void RemoveKey(Terminal.ConsoleEventArgs args)
        {
            if (!TryParsePlayerAndKey(args, "bl_removekey <player> <key>", out string playerName, out long uid, out string privateKey))
                return;

            if (uid == ZNet.GetUID())
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, "BL_RemovePrivateKey", privateKey);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC("BL_ServerRemovePrivateKey", privateKey, uid);

            args.Context.AddString($"[BL] Removed {privateKey} from {playerName}.");
        }

        static void ResetKeys(Terminal.ConsoleEventArgs args)
        {
            if (!CanRun(args))
                return;

            string playerName = JoinArgs(args, 1, args.Length);
            // Running the command without a name only prints usage and sends nothing.
            if (playerName.Length == 0)
            {
                args.Context.AddString("[BL] Usage: bl_resetkeys <player>");
                return;
            }

            if (!TryResolvePlayer(args, playerName, out long uid))
                return;

            if (uid == ZNet.GetUID())
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, "BL_ResetPrivateKeys");
            else
                ZRoutedRpc.instance.InvokeRoutedRPC("BL_ServerResetPrivateKeys", uid);

            args.Context.AddString($"[BL] Reset all private keys of {playerName}.");
        }

        static bool CanRun(Terminal.ConsoleEventArgs args)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || !BiomeLockKeys.IsInMainScene())
            {
                args.Context.AddString("[BL] Only available in game.");
                return false;
            }
            if (!BiomeLockPlugin.IsLocalPlayerAdmin())
            {
                args.Context.AddString("[BL] Admin only.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The key is always the last word, and the player name is every word between the command
        /// and the key. Example: "bl_addkey Red Fox killedtroll" targets "Red Fox" with the key
        /// "bl_killedtroll".
        /// </summary>
        static bool TryParsePlayerAndKey(Terminal.ConsoleEventArgs args, string usage, out string playerName, out long uid, out string privateKey)
        {
            playerName = string.Empty;
            uid = 0;
            privateKey = string.Empty;
            if (!CanRun(args))
                return false;
            // At least three words are required: the command, one word of the name and the key.
            if (args.Length < 3)
            {
                args.Context.AddString("[BL] Usage: " + usage);
                return false;
            }

            privateKey = BiomeLockKeys.ToPrivateKey(args[args.Length - 1]);
            // A key that is blank once trimmed is rejected.
            if (privateKey.Length == 0)
            {
                args.Context.AddString("[BL] Invalid key.");
                return false;
            }

            playerName = JoinArgs(args, 1, args.Length - 1);
            return TryResolvePlayer(args, playerName, out uid);
        }

        static bool TryResolvePlayer(Terminal.ConsoleEventArgs args, string playerName, out long uid)
        {
            // Name resolution is left to BiomeLockPrivateKeys, and a failure prints the name that
            // was not found.
            if (BiomeLockPrivateKeys.TryResolveUidByPlayerName(playerName, out uid))
                return true;
            args.Context.AddString("[BL] Player not found: " + playerName);
            return false;
        }

        static string JoinArgs(Terminal.ConsoleEventArgs args, int start, int end)
        {
            if (start >= end)
                return string.Empty;
            // Joins count = end − start elements starting at index start. An empty range returns
            // "" before the Join call is reached.
            return string.Join(" ", args.Args, start, end - start).Trim();
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        static class Terminal_InitTerminal_RegisterCommands
        {
            static void Postfix() => BiomeLockCommands.Register();
        }
    }
}
