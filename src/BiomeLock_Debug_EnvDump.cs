/*
 * Logs, once per process, the Mistlands-related weather setup that EnvMan holds, using reflection.
 * A postfix on EnvMan.Awake calls Dump. Dump logs each biome setup whose biome reads as Mistlands,
 * together with its environment entries and their resolved setups. It then logs every environment
 * whose name contains "Mist". Fields are read by name, filtered to simple, Unity, enum and list
 * types, and formatted into short text. A static flag stops any later Awake from dumping again,
 * and a failure ends in a single warning.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BiomeLock
{
    internal static class BiomeLock_Debug_EnvDump
    {
        /// <summary>
        /// Static, so it stays set for the rest of the process after the first dump.
        /// </summary>
        private static bool _dumped;

        private static void Dump(EnvMan envMan)
        {
            if (_dumped || envMan == null)
                return;

            // The flag is set before any logging, so an exception partway through still prevents a
            // second attempt.
            _dumped = true;

            BiomeLockPlugin.Log?.LogInfo("[BiomeLock EnvDump] ===== START =====");

            DumpBiomeEntries(envMan);
            DumpMistRelatedEnvironments(envMan);

            BiomeLockPlugin.Log?.LogInfo("[BiomeLock EnvDump] ===== END =====");
        }

        private static void DumpBiomeEntries(EnvMan envMan)
        {
            if (envMan.m_biomes == null)
                return;

            for (int i = 0; i < envMan.m_biomes.Count; i++)
            {
                object setup = envMan.m_biomes[i];
                if (setup == null)
                    continue;

                // The biome is read as formatted text, so the match below is on its string form,
                // for example "Mistlands".
                string biomeName = ReadField(setup, "m_biome");
                if (biomeName.IndexOf("Mistlands", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                BiomeLockPlugin.Log?.LogInfo(
                    $"[BiomeLock EnvDump] BiomeSetup[{i}] biome={biomeName}"
                );

                DumpObjectFields(setup, "[BiomeLock EnvDump]   ");

                // A missing field or a value that is not an IList gives null, and the setup is
                // then logged without entries.
                IList envEntries = GetFieldValue(setup, "m_environments") as IList;
                if (envEntries == null)
                    continue;

                for (int e = 0; e < envEntries.Count; e++)
                {
                    object entry = envEntries[e];
                    if (entry == null)
                        continue;

                    string envName = ReadField(entry, "m_environment");
                    string weight = ReadField(entry, "m_weight");

                    BiomeLockPlugin.Log?.LogInfo(
                        $"[BiomeLock EnvDump]   EnvEntry[{e}] name={envName} weight={weight}"
                    );

                    DumpObjectFields(entry, "[BiomeLock EnvDump]     ");

                    // Entries whose m_env is null or missing are logged without a resolved
                    // section.
                    object resolved = GetFieldValue(entry, "m_env");
                    if (resolved != null)
                    {
                        BiomeLockPlugin.Log?.LogInfo(
                            "[BiomeLock EnvDump]     Resolved EnvSetup for " + envName
                        );
                        DumpObjectFields(resolved, "[BiomeLock EnvDump]       ");
                    }
                }
            }
        }

        private static void DumpMistRelatedEnvironments(EnvMan envMan)
        {
            if (envMan.m_environments == null)
                return;

            for (int i = 0; i < envMan.m_environments.Count; i++)
            {
                object env = envMan.m_environments[i];
                if (env == null)
                    continue;

                string name = ReadField(env, "m_name");
                // A case-insensitive substring match, so any environment name containing "Mist" is
                // included, not only exact names.
                if (name.IndexOf("Mist", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                BiomeLockPlugin.Log?.LogInfo(
                    $"[BiomeLock EnvDump] EnvSetup[{i}] name={name}"
                );

                DumpObjectFields(env, "[BiomeLock EnvDump]   ");
            }
        }

        /// <summary>
        /// Lists public and non-public instance fields of the object's runtime type. A field whose
        /// read throws is skipped instead of stopping the dump.
        /// </summary>
        private static void DumpObjectFields(object obj, string prefix)
        {
            FieldInfo[] fields = obj.GetType().GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                if (field == null)
                    continue;

                object value;
                try
                {
                    value = field.GetValue(obj);
                }
                catch
                {
                    continue;
                }

                if (!ShouldLogField(field.FieldType, value))
                    continue;

                BiomeLockPlugin.Log?.LogInfo(
                    prefix + field.Name + " = " + FormatValue(value)
                );
            }
        }

        /// <summary>
        /// Decides by the field's declared type. Null values are never logged. Unity objects and
        /// lists pass this filter but are shortened by FormatValue.
        /// </summary>
        private static bool ShouldLogField(Type type, object value)
        {
            // This is a plain reference check on object, so a destroyed Unity object is not null
            // here. FormatValue prints it as "null".
            if (value == null)
                return false;

            if (type == typeof(string)) return true;
            if (type == typeof(bool)) return true;
            if (type == typeof(int)) return true;
            if (type == typeof(float)) return true;
            if (type == typeof(double)) return true;
            if (type == typeof(Color)) return true;
            if (type == typeof(Vector3)) return true;
            if (type == typeof(Vector4)) return true;
            if (type.IsEnum) return true;
            if (typeof(UnityEngine.Object).IsAssignableFrom(type)) return true;
            if (typeof(IList).IsAssignableFrom(type)) return true;

            return false;
        }

        private static string FormatValue(object value)
        {
            if (value == null) return "null";

            if (value is Color c)
            {
                // The "0.###" format keeps up to three decimals and drops trailing zeros. For
                // example, 0.5 prints as "0.5" and 1.23456 as "1.235".
                return $"RGBA({c.r:0.###}, {c.g:0.###}, {c.b:0.###}, {c.a:0.###})";
            }

            if (value is Vector3 v3)
            {
                return $"({v3.x:0.###}, {v3.y:0.###}, {v3.z:0.###})";
            }

            if (value is Vector4 v4)
            {
                return $"({v4.x:0.###}, {v4.y:0.###}, {v4.z:0.###}, {v4.w:0.###})";
            }

            if (value is UnityEngine.Object uo)
                return uo ? uo.name : "null";

            if (value is IList list)
                return $"List[{list.Count}]";

            return value.ToString() ?? "";
        }

        /// <summary>
        /// AccessTools.Field also finds private and inherited fields. Both a missing field and a
        /// failed read give null.
        /// </summary>
        private static object GetFieldValue(object obj, string fieldName)
        {
            FieldInfo field = AccessTools.Field(obj.GetType(), fieldName);
            if (field == null)
                return null;

            try
            {
                return field.GetValue(obj);
            }
            catch
            {
                return null;
            }
        }

        private static string ReadField(object obj, string fieldName)
        {
            // A missing field comes back as the text "null". In the name filters above, that text
            // fails both matches, so such objects are skipped.
            object value = GetFieldValue(obj, fieldName);
            return FormatValue(value);
        }

        [HarmonyPatch(typeof(EnvMan), "Awake")]
        private static class EnvMan_Awake_DumpMistlandsEnv
        {
            /// <summary>
            /// The catch keeps a dump failure out of EnvMan.Awake. Only the exception message is
            /// logged, as a warning.
            /// </summary>
            private static void Postfix(EnvMan __instance)
            {
                try
                {
                    Dump(__instance);
                }
                catch (Exception ex)
                {
                    BiomeLockPlugin.Log?.LogWarning(
                        "[BiomeLock EnvDump] failed: " + ex.Message
                    );
                }
            }
        }
    }
}
