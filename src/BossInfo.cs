/*
 * Describes one boss: its prefab, the private key it grants, the key of the boss before it, and
 * its guardian power. It also reads that boss's summon-day, skill-cap and cooldown settings. Those
 * settings are stored as delegates that return the config entry, so each read fetches the current
 * static field. Values therefore follow later reloads or server sync, and a BossInfo can be built
 * before Awake binds the entries.
 */
using HarmonyLib;
using System;

namespace BiomeLock
{
    internal sealed class BossInfo
    {
        internal readonly string Prefab;
        internal readonly string SkillCapKey;
        internal readonly string PreviousKey;
        internal readonly string GuardianPower;
        private readonly Func<BepInEx.Configuration.ConfigEntry<int>> _summonDay, _skillCap, _cooldownDays;

        internal BossInfo(string prefab, string skillCapKey, string previousKey, string guardianPower,
            Func<BepInEx.Configuration.ConfigEntry<int>> summonDay, Func<BepInEx.Configuration.ConfigEntry<int>> skillCap, Func<BepInEx.Configuration.ConfigEntry<int>> cooldownDays)
        {
            Prefab = prefab; SkillCapKey = skillCapKey; PreviousKey = previousKey; GuardianPower = guardianPower;
            _summonDay = summonDay; _skillCap = skillCap; _cooldownDays = cooldownDays;
        }

        /// <summary>
        /// Each property calls its delegate on every read, so it returns the entry's value at that
        /// moment, not a cached one.
        /// </summary>
        internal int SummonDay => _summonDay().Value;
        internal int SkillCap => _skillCap().Value;
        internal int CooldownDays => _cooldownDays().Value;
    }
}
