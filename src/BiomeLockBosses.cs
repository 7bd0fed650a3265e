/*
 * Holds the fixed table of boss entries and finds an entry by boss prefab name or by guardian
 * power name. Each entry passes BossInfo a prefab name, two key strings, a guardian power name
 * field and getters for its day, skill-cap and cooldown config entries. Two case-insensitive
 * indexes are built once from the table. A name field containing '|' registers each of its parts
 * as a separate alias. Both lookups return null for a null, blank or unknown name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BiomeLock
{
    // The eight boss encounters of the progression chain. Config entries are fetched
    // on demand, because the ConfigEntry references are null until BiomeLockPlugin.Awake has bound them.
    static class BiomeLockBosses
    {
        /// <summary>
        /// The third string of each entry repeats the second string of the entry before it, while
        /// the first entry's third string is empty.
        /// </summary>
        internal static readonly BossInfo[] All = new BossInfo[]
        {
            new BossInfo("Eikthyr", "defeated_eikthyr", "", "GP_Eikthyr",
                () => BiomeLockPlugin.CE_BossDay_Eikthyr, () => BiomeLockPlugin.CE_SkillCap_Eikthyr, () => BiomeLockPlugin.CE_BossCooldown_Eikthyr),
            new BossInfo("gd_king", "defeated_gdking", "defeated_eikthyr", "GP_TheElder",
                () => BiomeLockPlugin.CE_BossDay_Elder, () => BiomeLockPlugin.CE_SkillCap_Elder, () => BiomeLockPlugin.CE_BossCooldown_Elder),
            new BossInfo("Bonemass", "defeated_bonemass", "defeated_gdking", "GP_Bonemass",
                () => BiomeLockPlugin.CE_BossDay_Bonemass, () => BiomeLockPlugin.CE_SkillCap_Bonemass, () => BiomeLockPlugin.CE_BossCooldown_Bonemass),
            new BossInfo("Dragon", "defeated_dragon", "defeated_bonemass", "GP_Moder",
                () => BiomeLockPlugin.CE_BossDay_Moder, () => BiomeLockPlugin.CE_SkillCap_Moder, () => BiomeLockPlugin.CE_BossCooldown_Moder),
            new BossInfo("GoblinKing", "defeated_goblinking", "defeated_dragon", "GP_Yagluth",
                () => BiomeLockPlugin.CE_BossDay_Yagluth, () => BiomeLockPlugin.CE_SkillCap_Yagluth, () => BiomeLockPlugin.CE_BossCooldown_Yagluth),
            new BossInfo("SeekerQueen", "defeated_queen", "defeated_goblinking", "GP_Queen",
                () => BiomeLockPlugin.CE_BossDay_Queen, () => BiomeLockPlugin.CE_SkillCap_Queen, () => BiomeLockPlugin.CE_BossCooldown_Queen),
            new BossInfo("Fader", "defeated_fader", "defeated_queen", "GP_Ashlands|GP_Fader",
                () => BiomeLockPlugin.CE_BossDay_Fader, () => BiomeLockPlugin.CE_SkillCap_Fader, () => BiomeLockPlugin.CE_BossCooldown_Fader),
            new BossInfo("FrozenKing", "defeated_frozenking_p3", "defeated_fader", "GP_DeepNorth",
                () => BiomeLockPlugin.CE_BossDay_Kall, () => BiomeLockPlugin.CE_SkillCap_Kall, () => BiomeLockPlugin.CE_BossCooldown_Kall),
        };

        static readonly char[] AliasSeparator = new char[] { '|' };
        /// <summary>
        /// Static initializers run in textual order, so All is already filled when BuildIndex reads
        /// it. Moving these fields above All would hand BuildIndex a null array.
        /// </summary>
        static readonly Dictionary<string, BossInfo> ByPrefab = BuildIndex(b => b.Prefab);
        static readonly Dictionary<string, BossInfo> ByGuardianPower = BuildIndex(b => b.GuardianPower);

        /// <summary>
        /// Splits each name field on '|' and drops empty parts. If an alias appears twice, the
        /// later entry overwrites the earlier one. Example: "GP_Ashlands|GP_Fader" maps both names
        /// to the Fader entry.
        /// </summary>
        static Dictionary<string, BossInfo> BuildIndex(Func<BossInfo, string> key)
        {
            var index = new Dictionary<string, BossInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (BossInfo boss in All)
                foreach (string alias in key(boss).Split(AliasSeparator, StringSplitOptions.RemoveEmptyEntries))
                    index[alias] = boss;
            return index;
        }

        static BossInfo Find(Dictionary<string, BossInfo> index, string name)
        {
            if (name == null)
                return null;
            // The incoming name is passed through Utils.GetPrefabName and trimmed before lookup,
            // so a null, blank or unknown name returns null.
            string prefabName = Utils.GetPrefabName(name).Trim();
            if (prefabName.Length == 0)
                return null;
            index.TryGetValue(prefabName, out BossInfo boss);
            return boss;
        }

        internal static BossInfo FromPrefab(GameObject prefab) => prefab == null ? null : Find(ByPrefab, prefab.name);

        internal static BossInfo FromGuardianPower(StatusEffect guardianPower) => guardianPower == null ? null : Find(ByGuardianPower, guardianPower.name);
    }
}
