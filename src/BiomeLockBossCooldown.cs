/*
 * Enforces a per-boss summon cooldown measured in in-game days. The time of the last summon is
 * stored in the local player's custom data, under a key made from the world id and the boss
 * prefab. TryBegin refuses a summon while the saved time plus CooldownDays day lengths still lies
 * ahead, or while another request for the same boss is pending. Otherwise it records a pending
 * entry, which Confirm later turns into a saved timestamp or Cancel discards. Pending entries are
 * kept in a static dictionary tied to the current player and world, and they expire after a short
 * real-time timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BiomeLock
{
    static class BiomeLockBossCooldown
    {
        const string SavePrefix = "BL_BossSummon_";
        /// <summary>
        /// Measured in real seconds on Time.realtimeSinceStartup, not in game time. During this
        /// window a second request for the same boss is refused.
        /// </summary>
        const float RequestTimeoutSeconds = 10f;

        sealed class PendingSummon
        {
            /// <summary>
            /// Records which bowl made the reservation, so that Confirm or Cancel from a different
            /// bowl for the same boss leaves it alone.
            /// </summary>
            public OfferingBowl Bowl = null;
            public float Expires;
        }

        static readonly Dictionary<string, PendingSummon> Pending = new Dictionary<string, PendingSummon>();
        static Player _player;
        static long _world;

        /// <summary>
        /// Fails for any player other than the local one, and when the network, world or
        /// environment is missing. A change of player or world id clears all pending entries,
        /// because their keys embed the old world id.
        /// </summary>
        static bool TryGetClock(Player player, out double now, out double dayLength)
        {
            now = dayLength = 0.0;
            if (player != Player.m_localPlayer || ZNet.instance == null || ZNet.World == null || EnvMan.instance == null)
                return false;
            long world = ZNet.World.m_uid;
            if (_player != player || _world != world)
            {
                ClearPending();
                _player = player;
                _world = world;
            }
            now = ZNet.instance.GetTimeSeconds();
            dayLength = EnvMan.instance.m_dayLengthSec;
            // dayLength must be positive because TryBegin divides by it.
            return IsValidTime(now) && dayLength > 0.0;
        }

        static bool IsValidTime(double time) => time >= 0.0 && !double.IsNaN(time) && !double.IsInfinity(time);

        /// <summary>
        /// Rounds fractional days up to whole minutes, with a minimum of one. Example: 1.3 days is
        /// 1872 minutes, which shows as "1d 7h" and drops the leftover 12 minutes. 0.01 days rounds
        /// up to "15min".
        /// </summary>
        static string FormatRemaining(double days)
        {
            int minutes = Math.Max(1, (int)Math.Ceiling(days * 1440.0));
            int d = minutes / 1440;
            int h = minutes % 1440 / 60;
            int m = minutes % 60;
            if (d > 0)
                return h > 0 ? d + "d " + h + "h" : d + "d";
            return h > 0 ? m > 0 ? h + "h " + m + "min" : h + "h" : m + "min";
        }

        /// <summary>
        /// Uses _world as last set by TryGetClock. TryBegin and Confirm call TryGetClock first,
        /// while Cancel relies on the value set earlier.
        /// </summary>
        static string SaveKey(BossInfo boss) => SavePrefix + _world.ToString(CultureInfo.InvariantCulture) + "_" + boss.Prefab;

        internal static bool TryBegin(OfferingBowl bowl, BossInfo boss, Player player, out bool reserved)
        {
            reserved = false;
            // Returns true with reserved still false, so the summon goes ahead without any
            // tracking.
            if (!BiomeLockPlugin.CE_BossCooldown_Enabled.Value || boss.CooldownDays <= 0 || !TryGetClock(player, out double now, out double dayLength))
                return true;
            string key = SaveKey(boss);
            string saved;
            // A saved value that is missing, cannot be parsed, or is negative, NaN or infinite
            // counts as no cooldown.
            if (player.m_customData != null && player.m_customData.TryGetValue(key, out saved) && double.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out double last) && IsValidTime(last))
            {
                // Example: a cooldown of 3 days, a day length of 1800 s, last = 10000 and now =
                // 12700 give (10000 + 5400 − 12700) / 1800 = 1.5 days remaining. The Min keeps a
                // saved time later than now from reporting more than CooldownDays.
                double remaining = Math.Min((last + boss.CooldownDays * dayLength - now) / dayLength, boss.CooldownDays);
                if (remaining > 0.0)
                {
                    string text = string.Format(Localization.instance.Localize("$biomelock_boss_cooldown_locked"), FormatRemaining(remaining));
                    player.Message(MessageHud.MessageType.Center, BiomeLock_SE.ColorBlocked(text));
                    return false;
                }
            }

            // An expired entry does not block and is overwritten below.
            if (Pending.TryGetValue(key, out PendingSummon current) && current.Expires > Time.realtimeSinceStartup)
            {
                BiomeLock_SE.ShowMessage(player, "$biomelock_boss_summon_pending");
                return false;
            }

            Pending[key] = new PendingSummon { Bowl = bowl, Expires = Time.realtimeSinceStartup + RequestTimeoutSeconds };
            reserved = true;
            return true;
        }

        internal static void Confirm(OfferingBowl bowl)
        {
            Player player = Player.m_localPlayer;
            if (player == null || bowl.m_interactUser != player)
                return;
            BossInfo boss = BiomeLockBosses.FromPrefab(bowl.m_bossPrefab);
            if (boss == null || !TryGetClock(player, out double now, out _))
                return;
            string key = SaveKey(boss);
            if (!Pending.TryGetValue(key, out PendingSummon pending) || pending.Bowl != bowl)
                return;
            // The entry is removed before the option and bypass checks, so disabling the cooldown
            // or using the bypass still clears the reservation but writes no timestamp.
            Pending.Remove(key);
            if (!BiomeLockPlugin.CE_BossCooldown_Enabled.Value || boss.CooldownDays <= 0 || BiomeLockPlugin.AdminBypassActive())
                return;
            player.m_customData ??= new Dictionary<string, string>();
            // The "R" round-trip format lets TryBegin parse back exactly the same double.
            player.m_customData[key] = now.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static void Cancel(OfferingBowl bowl)
        {
            BossInfo boss = BiomeLockBosses.FromPrefab(bowl.m_bossPrefab);
            if (boss == null)
                return;
            string key = SaveKey(boss);
            if (Pending.TryGetValue(key, out PendingSummon pending) && pending.Bowl == bowl)
                Pending.Remove(key);
        }

        /// <summary>
        /// Also resets the player and world ids, so the next TryGetClock takes on whichever player
        /// and world are current.
        /// </summary>
        internal static void ClearPending()
        {
            Pending.Clear();
            _player = null;
            _world = 0L;
        }
    }
}
