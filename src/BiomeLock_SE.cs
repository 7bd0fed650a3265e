/*
 * Blocks a local player in configured biomes while a progression key is missing. A status effect
 * marks the restriction, and Harmony prefixes and postfixes use it to cancel attacks, building,
 * interactions, pickups, map actions and spawns near that player. The throttled UpdateBiome
 * postfix calls ApplyOrRemove, which adds or removes the effect using NeedsRestriction and the
 * bypass predicates. ShouldBlock and ShouldBlockAtPosition require that effect on the local player
 * before any patch cancels the original method. A per-frame Player.Update postfix fades a mist of
 * fog, particles and looping sound in and out, and the EnvMan.SetEnv postfix writes the fog blend
 * after each environment update. All state is static: parsed config caches, message cooldown
 * timers and the captured render settings needed to restore fog, sky and branch materials.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace BiomeLock
{
    internal static class BiomeLock_SE
    {
        /// <summary>
        /// Minimum gap in seconds between ApplyOrRemove runs from the UpdateBiome postfix. The
        /// effect is therefore re-evaluated at most four times per second.
        /// </summary>
        private const float ApplyInterval = 0.25f;
        /// <summary>
        /// Time.time after which the next ApplyOrRemove may run. The postfix only lets the local
        /// player through, so one field is enough.
        /// </summary>
        private static float _nextApplyTime;

        private const string AttackBlockedToken = "$biomelock_attack_blocked";
        /// <summary>
        /// Like the other _next...MessageTime fields, this holds the Time.time before which its
        /// message category stays silent. ShowThrottledMessage moves it forward by MessageCooldown.
        /// </summary>
        private static float _nextAttackBlockedMessageTime;
        /// <summary>
        /// Config text the blacklist set was last built from. It starts as null, so the first
        /// EnsureAttackBlacklistCache call always builds the set, even for an empty setting.
        /// </summary>
        private static string? _attackBlacklistSource;

        private const float MinBroadcastInterval = 2f;
        /// <summary>
        /// Time.time before which UpdateBroadcast shows nothing.
        /// </summary>
        private static float _nextBroadcastTime;

        /// <summary>
        /// Any of these characters splits the blocked-biome setting, so "Swamp, Mountain" and
        /// "Swamp;Mountain" give the same flags.
        /// </summary>
        private static readonly char[] BiomeSeparators = new[] { ',', ';', ' ', '\t', '\r', '\n' };
        /// <summary>
        /// Parsed flag set for the raw text held in _blockedBiomesRaw. The two fields are always
        /// updated together in GetBlockedBiomes.
        /// </summary>
        private static Heightmap.Biome _blockedBiomesCache = 0;
        private static string _blockedBiomesRaw = "";
        /// <summary>
        /// One of these tokens is picked at random for each broadcast.
        /// </summary>
        private static readonly string[] BroadcastTokens =
        {
            "$bl_se_msg_1", "$bl_se_msg_2", "$bl_se_msg_3", "$bl_se_msg_4", "$bl_se_msg_5"
        };

        private const string HammerBlockedToken = "$biomelock_hammer_blocked";
        private const string TerrainHoeBlockedToken = "$biomelock_terrain_hoe_blocked";
        /// <summary>
        /// Hammer and terrain-tool messages share this cooldown, so a hammer message suppresses a
        /// hoe message for the next second and the reverse.
        /// </summary>
        private static float _nextHammerBlockedMessageTime;
        /// <summary>
        /// Remembers per piece table whether it holds any TerrainOp piece, so IsTerrainTool scans
        /// each table's pieces only once.
        /// </summary>
        private static readonly Dictionary<PieceTable, bool> TerrainToolTables = new Dictionary<PieceTable, bool>();

        private const string DungeonBlockedToken = "$biomelock_dungeon_blocked";

        private const float HealthDrainTick = 0.25f;
        /// <summary>
        /// Seconds collected since the last drain was applied. It is reset to zero whenever
        /// draining does not apply, so re-entering a blocked biome does not release a stored burst.
        /// </summary>
        private static float _healthDrainTimer;

        /// <summary>
        /// Filled by EnsureAttackBlacklistCache. It uses the default comparer, so prefab names
        /// match case-sensitively, unlike AllowedInteractables.
        /// </summary>
        private static readonly HashSet<string> AttackBlacklistPrefabs =
            new HashSet<string>();

        private const string ContainerInteractBlockedToken = "$biomelock_interact_blocked";
        private const string DoorInteractBlockedToken = "$biomelock_interact_blocked";
        private const string GenericInteractBlockedToken = "$biomelock_interact_blocked";
        private static float _nextContainerInteractBlockedMessageTime;
        private static float _nextDoorInteractBlockedMessageTime;
        private static float _nextGenericInteractBlockedMessageTime;
        /// <summary>
        /// Type names of Interactable components that the generic interaction block lets through.
        /// Matching is by the component's exact runtime type name and ignores case.
        /// </summary>
        private static readonly HashSet<string> AllowedInteractables =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TombStone", "ShipControlls", "Ladder", "Saddle", "Sadle", "Chair"
        };

        private const string MapPinBlockedToken = "$biomelock_map_pin_blocked";

        /// <summary>
        /// Seconds between two throttled messages of the same category.
        /// </summary>
        private const float MessageCooldown = 1f;
        internal const string BlockedMessageColor = "#FF3B3B";

        /// <summary>
        /// Returns the union of biome flags named in the config. The parse is cached against the
        /// exact raw text, so it reruns only when the setting changes.
        /// </summary>
        private static Heightmap.Biome GetBlockedBiomes()
        {
            var raw = BiomeLockPlugin.CE_SE_BlockedBiomes.Value ?? "";
            if (string.Equals(raw, _blockedBiomesRaw, StringComparison.Ordinal)) return _blockedBiomesCache;

            _blockedBiomesRaw = raw;
            _blockedBiomesCache = 0;

            // Tokens are parsed ignoring case; unknown names are skipped. For example, "swamp,
            // Mountain, Foo" gives Swamp | Mountain.
            foreach (var p in raw.Split(BiomeSeparators, StringSplitOptions.RemoveEmptyEntries))
                if (Enum.TryParse(p, true, out Heightmap.Biome b))
                    _blockedBiomesCache |= b;

            return _blockedBiomesCache;
        }

        /// <summary>
        /// Biome values are combined as flags, so a non-zero AND means the given biome is in the
        /// configured set. Biome 0 is never blocked.
        /// </summary>
        private static bool IsBiomeBlockedByConfig(Heightmap.Biome biome) =>
            (GetBlockedBiomes() & biome) != 0;

        /// <summary>
        /// Progression key each biome needs. A biome missing from this table is never restricted by
        /// NeedsRestriction, even if the config lists it.
        /// </summary>
        internal static readonly Dictionary<Heightmap.Biome, string> BiomeRequirement =
            new Dictionary<Heightmap.Biome, string>
            {
                { Heightmap.Biome.BlackForest, "defeated_eikthyr" },
                { Heightmap.Biome.Meadows, "defeated_eikthyr" },
                { Heightmap.Biome.Swamp, "defeated_gdking" },
                { Heightmap.Biome.Mountain, "defeated_bonemass" },
                { Heightmap.Biome.Plains, "defeated_dragon" },
                { Heightmap.Biome.Mistlands, "defeated_goblinking" },
                { Heightmap.Biome.Ocean, "defeated_queen" },
                { Heightmap.Biome.AshLands, "defeated_queen" },
                { Heightmap.Biome.DeepNorth, "defeated_fader" }
            };

        /// <summary>
        /// States in which the effect is neither added nor removed and drain and mist treat the
        /// player as not restricted. This avoids toggling during intro, death, cutscenes, teleports
        /// and loading.
        /// </summary>
        private static bool IsInactiveState(Player p) =>
            p.InIntro() || p.IsDead() || p.InCutscene() || p.IsTeleporting() || p.m_isLoading;

        /// <summary>
        /// Adds the status effect when the current biome needs restriction and no bypass covers the
        /// player's position, and removes it when neither holds any longer. Every other check in
        /// this class keys off this effect.
        /// </summary>
        internal static void ApplyOrRemove(Player p)
        {
            if (p == null || IsInactiveState(p)) return;
            // Only the owner of the player's network view changes its status effects. A player
            // without a view passes this check.
            if (p.m_nview && !p.m_nview.IsOwner()) return;

            var se = p.GetSEMan();
            if (se == null) return;

            bool needsSE = NeedsRestriction(p.GetCurrentBiome())
                        && !IsBypassed(p.transform.position);
            bool hasSE = se.HaveStatusEffect(SE_HASH);

            if (needsSE && !hasSE)
            {
                // Makes sure ObjectDB knows the effect before it is added by hash.
                EnsureSERegistered();
                se.AddStatusEffect(SE_HASH, true);
            }
            else if (!needsSE && hasSE)
                se.RemoveStatusEffect(SE_HASH, true);
        }

        /// <summary>
        /// Decides whether the held item counts for the attack block. With the blacklist off,
        /// everything is blocked, including bare hands (null item). With it on, only items whose
        /// drop prefab name is listed are blocked, and a null item or missing prefab is not.
        /// </summary>
        private static bool ShouldBlockAttackItem(ItemDrop.ItemData? item)
        {
            if (!BiomeLockPlugin.CE_SE_AttackBlock_BlacklistEnabled.Value) return true;
            if (item?.m_dropPrefab == null) return false;

            var prefab = Utils.GetPrefabName(item.m_dropPrefab.name);
            if (string.IsNullOrWhiteSpace(prefab)) return false;

            EnsureAttackBlacklistCache();
            return AttackBlacklistPrefabs.Contains(prefab);
        }

        /// <summary>
        /// Rebuilds AttackBlacklistPrefabs when the config text differs from the last one used.
        /// Entries are split on commas only and trimmed, so "Club, Bow ,," yields Club and Bow.
        /// </summary>
        private static void EnsureAttackBlacklistCache()
        {
            var raw = BiomeLockPlugin.CE_SE_AttackBlock_BlacklistPrefabs.Value ?? "";
            if (_attackBlacklistSource == raw) return;

            _attackBlacklistSource = raw;
            AttackBlacklistPrefabs.Clear();
            foreach (var t in raw.Split(','))
            {
                var v = t.Trim();
                if (v.Length > 0) AttackBlacklistPrefabs.Add(v);
            }
        }

        /// <summary>
        /// True only when the attack-block option is on, the item passes ShouldBlockAttackItem and
        /// the player is currently blocked.
        /// </summary>
        private static bool ShouldBlockAttack(Player p, ItemDrop.ItemData? item)
        {
            if (!BiomeLockPlugin.CE_SE_Block_AttackBlock.Value) return false;
            if (p == null) return false;
            return ShouldBlockAttackItem(item) && ShouldBlock(p);
        }

        /// <summary>
        /// Called every frame from the Player.Update postfix. Shows a random reminder in the centre
        /// of the screen while the local player is blocked, spaced by the configured interval.
        /// </summary>
        internal static void UpdateBroadcast()
        {
            if (!BiomeLockPlugin.CE_SE_Broadcast_Enabled.Value) return;

            float now = Time.time;
            if (now < _nextBroadcastTime) return;

            var p = Player.m_localPlayer;
            if (p == null || !ShouldBlock(p)) return;

            // The interval never drops below two seconds. A setting of 0.5 gives a gap of 2 s, and
            // a setting of 10 gives 10 s.
            _nextBroadcastTime = now +
                Mathf.Max(MinBroadcastInterval, BiomeLockPlugin.CE_SE_Broadcast_Interval.Value);

            // Random.Range with int arguments excludes the upper bound, so the index is 0 to 4.
            var token = BroadcastTokens[UnityEngine.Random.Range(0, BroadcastTokens.Length)];
            var msg   = Localization.instance != null
                      ? Localization.instance.Localize(token) : token;

            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg);
        }

        /// <summary>
        /// Hammer-only check that ignores the selected piece table. It is used by the repair and
        /// remove patches.
        /// </summary>
        private static bool ShouldBlockHammer(Player p) =>
            BiomeLockPlugin.CE_SE_Block_Hammer.Value && p != null && ShouldBlock(p);

        /// <summary>
        /// Picks the terrain-hoe or hammer config flag, depending on whether the active piece table
        /// contains terrain pieces, then requires the player to be blocked.
        /// </summary>
        private static bool ShouldBlockBuildTool(Player p)
        {
            if (p == null) return false;
            return (IsTerrainTool(p.m_buildPieces)
                   ? BiomeLockPlugin.CE_SE_Block_TerrainHoe.Value
                   : BiomeLockPlugin.CE_SE_Block_Hammer.Value) && ShouldBlock(p);
        }

        /// <summary>
        /// Returns the value a Harmony prefix needs: true lets the original method run. When
        /// blocking, it shows the throttled hammer message and returns false to skip the original.
        /// </summary>
        private static bool BlockHammerWithMessage(Player p)
        {
            if (!ShouldBlockHammer(p)) return true;
            ShowThrottledMessage(p, HammerBlockedToken, ref _nextHammerBlockedMessageTime);
            return false;
        }

        /// <summary>
        /// Same contract as BlockHammerWithMessage, but the message token follows the kind of build
        /// tool.
        /// </summary>
        private static bool BlockBuildToolWithMessage(Player p)
        {
            if (!ShouldBlockBuildTool(p)) return true;
            var token = IsTerrainTool(p.m_buildPieces)
                ? TerrainHoeBlockedToken
                : HammerBlockedToken;
            ShowThrottledMessage(p, token, ref _nextHammerBlockedMessageTime);
            return false;
        }

        /// <summary>
        /// Drain applies only to the local player, when the option is on, the player is active and
        /// the status effect is present.
        /// </summary>
        private static bool ShouldApplyHealthDrain(Player p)
        {
            if (!BiomeLockPlugin.CE_SE_HealthDrain.Value) return false;
            if (p == null || p != Player.m_localPlayer) return false;
            if (IsInactiveState(p)) return false;
            return HasBiomeLockSE(p);
        }

        /// <summary>
        /// Called after each Player.UpdateStats. Collects frame time and, every quarter second,
        /// lowers health by the configured rate times the time collected, never going below the
        /// configured minimum.
        /// </summary>
        private static void ApplyHealthDrain(Player p, float dt)
        {
            if (!ShouldApplyHealthDrain(p)) { _healthDrainTimer = 0f; return; }

            float drainPerSecond = Mathf.Max(0f, BiomeLockPlugin.CE_SE_HealthDrainPerSecond.Value);
            // A negative rate is treated as zero, and a zero rate disables draining.
            if (drainPerSecond <= 0f) { _healthDrainTimer = 0f; return; }

            // Each frame counts at least 0.01 s, so draining still advances when dt is very small.
            _healthDrainTimer += Mathf.Max(0.01f, dt);
            if (_healthDrainTimer < HealthDrainTick) return;

            float elapsed = _healthDrainTimer;
            _healthDrainTimer = 0f;

            float current = p.GetHealth();
            float min = Mathf.Max(0f, BiomeLockPlugin.CE_SE_HealthDrainMinHealth.Value);
            // At or below the floor nothing is taken. The timer was already cleared, so the floor
            // does not let time pile up.
            if (current <= min) return;

            // Example: at 2 per second with 0.26 s collected, health 10 and floor 1 drops to 9.48.
            // With health 1.3 the result is clamped to 1.
            float newHealth = Mathf.Max(min, current - drainPerSecond * elapsed);
            if (newHealth < current) p.SetHealth(newHealth);
        }

        /// <summary>
        /// Returns true when a gameobject counts as an allowed interactable. Tombstones and item
        /// stands anywhere up the hierarchy always count. Otherwise the first Interactable on the
        /// object or its parents must have a type name in AllowedInteractables.
        /// </summary>
        private static bool IsAllowedInteractableGO(GameObject go)
        {
            if (go == null) return false;
            if (go.GetComponentInParent<TombStone>() != null) return true;
            if (go.GetComponentInParent<ItemStand>() != null) return true;
            var i = go.GetComponent<Interactable>() ?? go.GetComponentInParent<Interactable>();
            return i != null && AllowedInteractables.Contains(i.GetType().Name);
        }

        /// <summary>
        /// Shared by both door patches. It returns true after setting result false and messaging
        /// when the door's position is blocked for this player. It returns false, leaving result
        /// untouched, for non-player users or unblocked doors.
        /// </summary>
        private static bool TryBlockDoor(Door door, Humanoid user, ref bool result)
        {
            var p = user as Player;
            if (p == null) return false;
            if (!ShouldBlockAtPosition(p, door.transform.position)) return false;
            ShowThrottledMessage(p, DoorInteractBlockedToken,
                ref _nextDoorInteractBlockedMessageTime);
            result = false;
            return true;
        }

        /// <summary>
        /// Wraps text in a rich-text colour tag using BlockedMessageColor.
        /// </summary>
        internal static string ColorBlocked(string text) =>
            $"<color={BlockedMessageColor}>{text}</color>";

        /// <summary>
        /// Localizes the token and shows it in red in the centre of the screen, with no throttling.
        /// </summary>
        internal static void ShowMessage(Player p, string token)
        {
            if (p == null) return;
            p.Message(MessageHud.MessageType.Center,
                      ColorBlocked(Localization.instance.Localize(token)), 0, null);
        }

        /// <summary>
        /// Shows the message only if its cooldown field has passed, then pushes that field one
        /// MessageCooldown ahead. Callers pass their own field so each category throttles
        /// separately.
        /// </summary>
        private static void ShowThrottledMessage(Player p, string token, ref float nextTime)
        {
            float now = Time.time;
            if (now < nextTime) return;
            nextTime = now + MessageCooldown;
            ShowMessage(p, token);
        }

        /// <summary>
        /// Gate for the mist: the local player exists, is active and carries the effect.
        /// </summary>
        private static bool HasValidRestrictedPlayer()
        {
            var p = Player.m_localPlayer;
            return p != null && !IsInactiveState(p) && HasBiomeLockSE(p);
        }

        private const string RestrictedMistSfxPrefab = "sfx_mist_rd_biome";
        private const string RestrictedMistVfxPrefab = "vfx_smoked_rd_biome";
        /// <summary>
        /// Fog density the mist blends towards when the scene's own density is lower.
        /// </summary>
        private const float RestrictedMistExtraDensity = 0.25f;
        /// <summary>
        /// Fade speeds in units per second. Fading in from 0 to 1 takes about 3.6 s, and fading out
        /// takes about 2.9 s.
        /// </summary>
        private const float RestrictedMistFadeIn = 0.28f;
        private const float RestrictedMistFadeOut = 0.34f;
        /// <summary>
        /// Once the raw fade value for sound or particles falls to this level while inactive, the
        /// object is stopped and destroyed.
        /// </summary>
        private const float RestrictedMistDestroyAlpha = 0.001f;
        private static readonly Color RestrictedMistColor = new Color(0.647f, 0.701f, 0.772f, 1f);
        /// <summary>
        /// Shader property IDs looked up once and reused for the sun fog colour and the branch
        /// material's fog end.
        /// </summary>
        private static readonly int SunFogColor = Shader.PropertyToID("_SunFogColor");
        private static readonly int YggdrasilFogEnd = Shader.PropertyToID("_FogEnd");

        /// <summary>
        /// Raw fade values from 0 to 1 for fog, sound and particles. They are stepped linearly by
        /// StepFade and eased by SmoothAlpha before use.
        /// </summary>
        private static float _restrictedMist;
        private static float _restrictedMistSfx;
        private static float _restrictedMistVfx;

        /// <summary>
        /// Spawned sound object, its ZSFX and AudioSource components, and each source's starting
        /// volume used as the full-volume level.
        /// </summary>
        private static GameObject? _restrictedMistSfxObject;
        private static ZSFX[]? _restrictedMistZSfx;
        private static AudioSource[]? _restrictedMistSources;
        private static float[]? _restrictedMistSourceVolumes;

        /// <summary>
        /// Spawned particle object, its particle systems and each system's original emission rate
        /// used as the full rate.
        /// </summary>
        private static GameObject? _restrictedMistVfxObject;
        private static ParticleSystem[]? _restrictedMistVfxParticles;
        private static float[]? _restrictedMistVfxEmissionRates;

        /// <summary>
        /// _restrictedMistFogAlpha is the eased fog weight read by the SetEnv postfix. The next
        /// fields keep the RenderSettings fog switch and mode from before the first blend, so
        /// RestoreRestrictedMistFogMode can put them back.
        /// </summary>
        private static float _restrictedMistFogAlpha;
        private static bool _restrictedMistFogModeCaptured;
        private static bool _restrictedMistFogOriginalEnabled;
        private static FogMode _restrictedMistFogOriginalMode;

        /// <summary>
        /// Post-processing fog model whose excludeSkybox setting was changed, with its previous
        /// value.
        /// </summary>
        private static FogModel? _restrictedMistSkyFog;
        private static bool _restrictedMistSkyOriginalExcluded;

        /// <summary>
        /// State for fading the EnvMan's branch renderer: original and working property blocks per
        /// material slot, original _FogEnd values and the last alpha written. A value of -1 forces
        /// the first write.
        /// </summary>
        private static EnvMan? _yggdrasilEnvironment;
        private static Renderer? _yggdrasilRenderer;
        private static MaterialPropertyBlock[]? _yggdrasilOriginalBlocks;
        private static MaterialPropertyBlock[]? _yggdrasilFadeBlocks;
        private static float[]? _yggdrasilOriginalFogEnds;
        private static float _yggdrasilLastAlpha = -1f;

        /// <summary>
        /// Moves the value towards 1 when active and towards 0 otherwise, by dt times the matching
        /// speed. Example: fading in at dt 0.02 adds 0.0056 per frame.
        /// </summary>
        private static float StepFade(float current, bool active, float dt) =>
            Mathf.MoveTowards(current, active ? 1f : 0f,
                              dt * (active ? RestrictedMistFadeIn : RestrictedMistFadeOut));

        /// <summary>
        /// Per-frame driver for the mist. It steps the three fade values and hands eased weights to
        /// the fog, sound and particle updaters. The particles follow the fog setting, and the
        /// sound has its own setting.
        /// </summary>
        private static void ApplyRestrictedMist(float dt)
        {
            bool valid  = HasValidRestrictedPlayer();
            bool active = valid && BiomeLockPlugin.CE_SE_RestrictedMist.Value;
            bool sfx    = valid && BiomeLockPlugin.CE_SE_RestrictedMistSfx.Value;

            // Skips all work when nothing is wanted and nothing is left to fade out, stop or
            // restore.
            if (!active && !sfx
                && _restrictedMist <= 0f
                && _restrictedMistSfx <= 0f
                && _restrictedMistVfx <= 0f
                && _restrictedMistSfxObject == null
                && _restrictedMistVfxObject == null
                && !_restrictedMistFogModeCaptured) return;

            // Clamped to at least 0.01 s, so fades always make progress.
            dt = Mathf.Max(0.01f, dt);
            _restrictedMist    = StepFade(_restrictedMist,    active, dt);
            _restrictedMistSfx = StepFade(_restrictedMistSfx, sfx,    dt);
            _restrictedMistVfx = StepFade(_restrictedMistVfx, active, dt);

            // Only the weight is stored here for fog; the actual RenderSettings change happens in
            // BlendRestrictedMistFog after each SetEnv.
            ApplyRestrictedMistDensity(SmoothAlpha(_restrictedMist));
            UpdateRestrictedMistSfx(sfx, SmoothAlpha(_restrictedMistSfx));
            UpdateRestrictedMistVfx(active, SmoothAlpha(_restrictedMistVfx));
        }

        /// <summary>
        /// Stores the fog weight and keeps the sky setting in step. At zero weight it restores the
        /// branch materials and the fog mode captured by BlendRestrictedMistFog.
        /// </summary>
        private static void ApplyRestrictedMistDensity(float alpha)
        {
            _restrictedMistFogAlpha = Mathf.Clamp01(alpha);
            UpdateRestrictedMistSky();
            if (_restrictedMistFogAlpha <= 0f) RestoreRestrictedYggdrasilFog();
            if (_restrictedMistFogAlpha <= 0f) RestoreRestrictedMistFogMode();
        }

        /// <summary>
        /// Pulls the _FogEnd of each branch material towards 1 as alpha grows. It uses per-slot
        /// property blocks, so shared materials are not edited. A different EnvMan first restores
        /// the old renderer and looks up the new one.
        /// </summary>
        private static void BlendRestrictedYggdrasilFog(EnvMan envMan, float alpha)
        {
            if (_yggdrasilEnvironment != envMan)
            {
                RestoreRestrictedYggdrasilFog();
                _yggdrasilEnvironment = envMan;
                var branch = envMan.transform.Find("YggdrasilBranch/branch");
                _yggdrasilRenderer = branch != null ? branch.GetComponent<Renderer>() : null;
            }

            if (_yggdrasilRenderer == null) return;

            // On first use, captures each slot's current property block twice: one copy is kept
            // for restore and the other is edited. It also reads the material's original _FogEnd.
            if (_yggdrasilOriginalBlocks == null)
            {
                var materials = _yggdrasilRenderer.sharedMaterials;
                _yggdrasilOriginalBlocks = new MaterialPropertyBlock[materials.Length];
                _yggdrasilFadeBlocks = new MaterialPropertyBlock[materials.Length];
                _yggdrasilOriginalFogEnds = new float[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    _yggdrasilOriginalBlocks[i] = new MaterialPropertyBlock();
                    _yggdrasilFadeBlocks[i] = new MaterialPropertyBlock();
                    _yggdrasilRenderer.GetPropertyBlock(_yggdrasilOriginalBlocks[i], i);
                    _yggdrasilRenderer.GetPropertyBlock(_yggdrasilFadeBlocks[i], i);
                    if (materials[i] != null && materials[i].HasProperty(YggdrasilFogEnd))
                        _yggdrasilOriginalFogEnds![i] = materials[i].GetFloat(YggdrasilFogEnd);
                }
            }

            // Nothing is written when alpha has not changed since the last call.
            if (_yggdrasilLastAlpha == alpha) return;
            _yggdrasilLastAlpha = alpha;

            for (int i = 0; i < _yggdrasilOriginalBlocks!.Length; i++)
            {
                // Slots whose material lacks _FogEnd keep 0 here and are left alone.
                if (_yggdrasilOriginalFogEnds![i] <= 0f) continue;
                _yggdrasilFadeBlocks![i].SetFloat(YggdrasilFogEnd,
                    Mathf.Lerp(_yggdrasilOriginalFogEnds[i], 1f, alpha));
                _yggdrasilRenderer.SetPropertyBlock(_yggdrasilFadeBlocks[i], i);
            }
        }

        /// <summary>
        /// Puts the captured property blocks back and clears the captured state, so the next blend
        /// captures again.
        /// </summary>
        internal static void RestoreRestrictedYggdrasilFog()
        {
            if (_yggdrasilRenderer != null && _yggdrasilOriginalBlocks != null)
            {
                for (int i = 0; i < _yggdrasilOriginalBlocks.Length; i++)
                    _yggdrasilRenderer.SetPropertyBlock(
                        _yggdrasilOriginalBlocks[i].isEmpty ? null : _yggdrasilOriginalBlocks[i], i);
            }
            _yggdrasilOriginalBlocks = null;
            _yggdrasilFadeBlocks     = null;
            _yggdrasilOriginalFogEnds = null;
            _yggdrasilLastAlpha      = -1f;
        }

        /// <summary>
        /// While fog weight is above zero, turns off the post-processing fog's excludeSkybox on the
        /// main camera so the mist also covers the sky. Otherwise it restores the previous setting.
        /// </summary>
        private static void UpdateRestrictedMistSky()
        {
            var cam  = Utils.GetMainCamera();
            var fog  = cam != null
                ? cam.GetComponent<PostProcessingBehaviour>()?.profile?.fog : null;

            if (_restrictedMistFogAlpha <= 0f || fog == null)
            { RestoreRestrictedMistSky(); return; }

            // Already applied to this same fog model, so nothing to do.
            if (_restrictedMistSkyFog == fog) return;

            // A different fog model is restored before the new one is captured, so only one
            // changed model is tracked at a time.
            RestoreRestrictedMistSky();
            _restrictedMistSkyFog = fog;
            _restrictedMistSkyOriginalExcluded = fog.settings.excludeSkybox;
            // The settings are read into a copy, changed and assigned back, which is how the
            // changed value reaches the model.
            var s = fog.settings;
            s.excludeSkybox = false;
            fog.settings = s;
        }

        /// <summary>
        /// Restores excludeSkybox on the tracked fog model, if any, and forgets it.
        /// </summary>
        internal static void RestoreRestrictedMistSky()
        {
            if (_restrictedMistSkyFog != null)
            {
                var s = _restrictedMistSkyFog.settings;
                s.excludeSkybox = _restrictedMistSkyOriginalExcluded;
                _restrictedMistSkyFog.settings = s;
            }
            _restrictedMistSkyFog = null;
        }

        /// <summary>
        /// Runs after every EnvMan.SetEnv, so it layers the mist on top of whatever fog the
        /// environment just set. It forces exponential-squared fog, tints fog and sun fog towards
        /// RestrictedMistColor, raises density and fades the branch.
        /// </summary>
        private static void BlendRestrictedMistFog(EnvMan envMan)
        {
            float a = _restrictedMistFogAlpha;
            if (a <= 0f) return;

            // The fog switch and mode are captured only once per mist episode. Later calls see
            // values this method already overwrote.
            if (!_restrictedMistFogModeCaptured)
            {
                _restrictedMistFogModeCaptured = true;
                _restrictedMistFogOriginalEnabled = RenderSettings.fog;
                _restrictedMistFogOriginalMode    = RenderSettings.fogMode;
            }

            float originalDensity = RenderSettings.fogDensity;
            RenderSettings.fog         = true;
            RenderSettings.fogMode     = FogMode.ExponentialSquared;
            RenderSettings.fogColor    = Color.Lerp(RenderSettings.fogColor, RestrictedMistColor, a);
            // Density never drops below the scene's own. Example: with density 0.01 and weight 0.5
            // it becomes 0.13; with 0.4 it stays 0.4.
            RenderSettings.fogDensity  = Mathf.Lerp(originalDensity,
                                            Mathf.Max(originalDensity, RestrictedMistExtraDensity), a);
            Shader.SetGlobalColor(SunFogColor,
                Color.Lerp(envMan.GetSunFogColor(), RestrictedMistColor, a));

            BlendRestrictedYggdrasilFog(envMan, a);
        }

        /// <summary>
        /// Puts the fog switch and mode back and allows a fresh capture next time.
        /// </summary>
        private static void RestoreRestrictedMistFogMode()
        {
            if (!_restrictedMistFogModeCaptured) return;
            RenderSettings.fog         = _restrictedMistFogOriginalEnabled;
            RenderSettings.fogMode     = _restrictedMistFogOriginalMode;
            _restrictedMistFogModeCaptured = false;
        }

        /// <summary>
        /// Smoothstep easing, 3v² − 2v³, on the clamped value. For example 0.25 gives 0.15625 and
        /// 0.5 gives 0.5.
        /// </summary>
        private static float SmoothAlpha(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// Spawns the particles when active, keeps them on the player and scales emission by alpha.
        /// Once inactive and the raw fade reaches the destroy threshold, it zeroes emission, stops
        /// and destroys them.
        /// </summary>
        private static void UpdateRestrictedMistVfx(bool active, float alpha)
        {
            if (active) EnsureRestrictedMistVfx();
            if (_restrictedMistVfxObject == null) return;

            AttachRestrictedMistVfxToPlayer();
            ApplyRestrictedMistVfxEmission(alpha);

            if (active) { PlayRestrictedMistVfx(); return; }
            // While fading out above the threshold the systems keep running at reduced emission.
            if (_restrictedMistVfx > RestrictedMistDestroyAlpha) return;

            ApplyRestrictedMistVfxEmission(0f);
            StopRestrictedMistVfx();
            DestroyRestrictedMistVfx();
        }

        /// <summary>
        /// Instantiates the particle prefab as a child of the local player. It records each
        /// system's emission rate and starts it at zero, so ApplyRestrictedMistVfxEmission can fade
        /// it in.
        /// </summary>
        private static void EnsureRestrictedMistVfx()
        {
            if (_restrictedMistVfxObject != null) return;
            var prefab = AssetLoader.GetPrefab(RestrictedMistVfxPrefab);
            var player = Player.m_localPlayer;
            if (prefab == null || player == null) return;

            _restrictedMistVfxObject = UnityEngine.Object.Instantiate(prefab, player.transform);
            _restrictedMistVfxObject.name = RestrictedMistVfxPrefab + "_local";
            _restrictedMistVfxObject.transform.localPosition = Vector3.zero;
            _restrictedMistVfxObject.transform.localRotation = Quaternion.identity;
            _restrictedMistVfxObject.transform.localScale    = Vector3.one;
            _restrictedMistVfxParticles = _restrictedMistVfxObject
                .GetComponentsInChildren<ParticleSystem>(true);
            _restrictedMistVfxEmissionRates =
                new float[_restrictedMistVfxParticles.Length];

            // Rates are read as constants. playOnAwake is turned off so only PlayRestrictedMistVfx
            // starts the systems.
            for (int i = 0; i < _restrictedMistVfxParticles.Length; i++)
            {
                var ps       = _restrictedMistVfxParticles[i];
                var emission = ps.emission;
                _restrictedMistVfxEmissionRates[i] = emission.rateOverTime.constant;
                emission.rateOverTime              = 0f;
                var main = ps.main;
                main.playOnAwake = false;
            }
            PlayRestrictedMistVfx();
        }

        /// <summary>
        /// Re-parents the particle object to the current local player if needed, without keeping
        /// world position, and resets its local offset and rotation.
        /// </summary>
        private static void AttachRestrictedMistVfxToPlayer()
        {
            var player = Player.m_localPlayer;
            if (player == null || _restrictedMistVfxObject == null) return;
            var t = _restrictedMistVfxObject.transform;
            if (t.parent != player.transform) t.SetParent(player.transform, false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
        }

        private static void PlayRestrictedMistVfx()
        {
            if (_restrictedMistVfxParticles == null) return;
            foreach (var ps in _restrictedMistVfxParticles)
                if (ps != null && !ps.isPlaying) ps.Play(true);
        }

        /// <summary>
        /// Sets each system's emission to its recorded rate times alpha. For example, a rate of 40
        /// at alpha 0.25 emits 10.
        /// </summary>
        private static void ApplyRestrictedMistVfxEmission(float alpha)
        {
            if (_restrictedMistVfxParticles == null || _restrictedMistVfxEmissionRates == null) return;
            alpha = Mathf.Clamp01(alpha);
            for (int i = 0; i < _restrictedMistVfxParticles.Length; i++)
            {
                var ps = _restrictedMistVfxParticles[i];
                if (ps == null) continue;
                var e = ps.emission;
                e.rateOverTime = _restrictedMistVfxEmissionRates[i] * alpha;
            }
        }

        /// <summary>
        /// Stops emitting and clears live particles at once.
        /// </summary>
        private static void StopRestrictedMistVfx()
        {
            if (_restrictedMistVfxParticles == null) return;
            foreach (var ps in _restrictedMistVfxParticles)
                if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Destroys the particle object and drops every reference, so EnsureRestrictedMistVfx
        /// spawns a fresh one next time.
        /// </summary>
        private static void DestroyRestrictedMistVfx()
        {
            if (_restrictedMistVfxObject != null)
                UnityEngine.Object.Destroy(_restrictedMistVfxObject);
            _restrictedMistVfxObject       = null;
            _restrictedMistVfxParticles    = null;
            _restrictedMistVfxEmissionRates = null;
        }

        /// <summary>
        /// Same lifecycle as UpdateRestrictedMistVfx for the looping sound. The object is not
        /// parented, so it is moved to the player's position every frame.
        /// </summary>
        private static void UpdateRestrictedMistSfx(bool active, float alpha)
        {
            if (active) EnsureRestrictedMistSfx();
            if (_restrictedMistSfxObject == null) return;

            var player = Player.m_localPlayer;
            if (player != null) _restrictedMistSfxObject.transform.position = player.transform.position;
            ApplyRestrictedMistSfxVolume(alpha);

            if (active) { PlayRestrictedMistSfx(); return; }
            if (_restrictedMistSfx > RestrictedMistDestroyAlpha) return;

            ApplyRestrictedMistSfxVolume(0f);
            StopRestrictedMistSfx();
            DestroyRestrictedMistSfx();
        }

        /// <summary>
        /// Spawns the sound prefab at the player, or at the origin without one. It prepares every
        /// AudioSource and ZSFX to start silent and under this code's control, then starts
        /// playback.
        /// </summary>
        private static void EnsureRestrictedMistSfx()
        {
            if (_restrictedMistSfxObject != null) return;
            var prefab = AssetLoader.GetPrefab(RestrictedMistSfxPrefab);
            if (prefab == null) return;

            var player = Player.m_localPlayer;
            var pos    = player != null ? player.transform.position : Vector3.zero;

            _restrictedMistSfxObject      = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            _restrictedMistSfxObject.name = RestrictedMistSfxPrefab + "_local";
            _restrictedMistZSfx           = _restrictedMistSfxObject.GetComponentsInChildren<ZSFX>(true);
            _restrictedMistSources        = _restrictedMistSfxObject.GetComponentsInChildren<AudioSource>(true);
            _restrictedMistSourceVolumes  = new float[_restrictedMistSources.Length];

            for (int i = 0; i < _restrictedMistSources.Length; i++)
            {
                var src = _restrictedMistSources[i];
                // The starting volume becomes the full level, raised to at least 0.01 so a silent
                // source can still be faded in.
                _restrictedMistSourceVolumes[i] = Mathf.Max(0.01f, src.volume);
                src.loop         = true;
                // Spatial blend 0 makes the sources play as 2D sound, looped, at volume 0 until
                // faded up.
                src.spatialBlend = 0f;
                src.playOnAwake  = false;
                src.volume       = 0f;
            }

            // ZSFX components are also muted through their volume modifier and kept from playing
            // on awake.
            foreach (var zs in _restrictedMistZSfx)
            {
                if (zs == null) continue;
                zs.m_playOnAwake           = false;
                zs.m_maxConcurrentSources  = -1;
                zs.SetVolumeModifier(0f);
            }

            PlayRestrictedMistSfx();
        }

        /// <summary>
        /// True when at least one ZSFX reference is still non-null.
        /// </summary>
        private static bool HasZSfx()
        {
            if (_restrictedMistZSfx == null) return false;
            foreach (var zs in _restrictedMistZSfx) if (zs != null) return true;
            return false;
        }

        /// <summary>
        /// Plays through ZSFX when any exist, otherwise directly through the AudioSources, starting
        /// only those not already playing.
        /// </summary>
        private static void PlayRestrictedMistSfx()
        {
            if (HasZSfx())
            {
                foreach (var zs in _restrictedMistZSfx!)
                    if (zs != null && !zs.IsPlaying()) zs.Play();
            }
            else
            {
                if (_restrictedMistSources == null) return;
                foreach (var src in _restrictedMistSources)
                    if (src != null && !src.isPlaying) src.Play();
            }
        }

        /// <summary>
        /// Volume goes through the ZSFX modifier whenever the ZSFX array is non-empty. Otherwise
        /// each AudioSource gets its recorded volume times alpha; for example, 0.6 at alpha 0.5
        /// gives 0.3.
        /// </summary>
        private static void ApplyRestrictedMistSfxVolume(float alpha)
        {
            alpha = Mathf.Clamp01(alpha);
            if (_restrictedMistZSfx != null && _restrictedMistZSfx.Length > 0)
            {
                foreach (var zs in _restrictedMistZSfx)
                    if (zs != null) zs.SetVolumeModifier(alpha);
                return;
            }
            if (_restrictedMistSources == null || _restrictedMistSourceVolumes == null) return;
            for (int i = 0; i < _restrictedMistSources.Length; i++)
            {
                var src = _restrictedMistSources[i];
                if (src != null) src.volume = _restrictedMistSourceVolumes[i] * alpha;
            }
        }

        /// <summary>
        /// Stops every ZSFX, then silences and stops every AudioSource.
        /// </summary>
        private static void StopRestrictedMistSfx()
        {
            if (_restrictedMistZSfx != null)
                foreach (var zs in _restrictedMistZSfx) if (zs != null) zs.Stop();
            if (_restrictedMistSources == null) return;
            foreach (var src in _restrictedMistSources)
            { if (src == null) continue; src.volume = 0f; src.Stop(); }
        }

        /// <summary>
        /// Destroys the sound object and clears all references so the next EnsureRestrictedMistSfx
        /// starts over.
        /// </summary>
        private static void DestroyRestrictedMistSfx()
        {
            if (_restrictedMistSfxObject != null)
                UnityEngine.Object.Destroy(_restrictedMistSfxObject);
            _restrictedMistSfxObject    = null;
            _restrictedMistZSfx         = null;
            _restrictedMistSources      = null;
            _restrictedMistSourceVolumes = null;
        }

        /// <summary>
        /// True when the player's status effect manager holds the biome-lock effect.
        /// </summary>
        internal static bool HasBiomeLockSE(Player p)
        {
            if (p == null) return false;
            var se = p.GetSEMan();
            return se != null && se.HaveStatusEffect(SE_HASH);
        }

        /// <summary>
        /// Every block check goes through this, so only the local player can ever be blocked.
        /// </summary>
        private static bool IsRestrictedLocalPlayer(Player? p) =>
            p != null && p == Player.m_localPlayer && HasBiomeLockSE(p);

        /// <summary>
        /// Uses the biome the player reports and their own position for bypasses.
        /// </summary>
        internal static bool ShouldBlock(Player p) =>
            IsRestrictedLocalPlayer(p)
            && NeedsRestriction(p.GetCurrentBiome())
            && !IsBypassed(p.transform.position);

        /// <summary>
        /// Like ShouldBlock, but judges the biome and bypass at a target position, such as a door,
        /// container, pin or spawn point, while still requiring the local player's effect.
        /// </summary>
        internal static bool ShouldBlockAtPosition(Player p, Vector3 worldPos) =>
            IsRestrictedLocalPlayer(p)
            && NeedsRestriction(worldPos)
            && !IsBypassed(worldPos);

        /// <summary>
        /// Bypass predicates. The array is replaced, never changed in place, so a loop over a
        /// captured reference is unaffected by additions or removals.
        /// </summary>
        private static Func<Vector3, bool>[] _bypasses = Array.Empty<Func<Vector3, bool>>();

        /// <summary>
        /// Adds a predicate once; a delegate equal to one already present is ignored.
        /// </summary>
        internal static void AddBypass(Func<Vector3, bool>? bypass)
        {
            if (bypass == null || Array.IndexOf(_bypasses, bypass) >= 0) return;
            var l = new List<Func<Vector3, bool>>(_bypasses) { bypass };
            _bypasses = l.ToArray();
        }

        /// <summary>
        /// Removes the first equal delegate and publishes a new array only if something was
        /// removed.
        /// </summary>
        internal static void RemoveBypass(Func<Vector3, bool>? bypass)
        {
            if (bypass == null) return;
            var l = new List<Func<Vector3, bool>>(_bypasses);
            if (l.Remove(bypass)) _bypasses = l.ToArray();
        }

        /// <summary>
        /// True if any bypass predicate accepts the position. A predicate that throws is logged and
        /// removed, and the loop goes on with the next one in the captured array.
        /// </summary>
        internal static bool IsBypassed(Vector3 worldPos)
        {
            var bs = _bypasses;
            for (int i = 0; i < bs.Length; i++)
            {
                try { if (bs[i](worldPos)) return true; }
                catch (Exception ex)
                {
                    BiomeLockPlugin.Log.LogError(
                        $"[BiomeLockAPI] Restriction bypass removed after an error: {ex}");
                    RemoveBypass(bs[i]);
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the world generator's biome sector for the biome, preferring the sector's BiomeType
        /// value when present. Without a world generator it falls back to Heightmap.FindBiome.
        /// </summary>
        internal static Heightmap.Biome GetBiomeAt(Vector3 worldPos)
        {
            if (WorldGenerator.instance == null)
                return Heightmap.FindBiome(worldPos);
            var sector = WorldGenerator.instance.GetBiomeSector(worldPos, false);
            return sector.BiomeType?.Biome ?? sector.Biome;
        }

        /// <summary>
        /// Position overload, resolved through GetBiomeAt.
        /// </summary>
        internal static bool NeedsRestriction(Vector3 worldPos) =>
            NeedsRestriction(GetBiomeAt(worldPos));

        /// <summary>
        /// A biome needs restriction only if the config lists it, it has an entry in
        /// BiomeRequirement, no admin bypass is active and BiomeLockKeys.MissingProgressionKey
        /// reports its key.
        /// </summary>
        internal static bool NeedsRestriction(Heightmap.Biome biome)
        {
            if (!IsBiomeBlockedByConfig(biome)) return false;
            if (!BiomeRequirement.TryGetValue(biome, out var key)) return false;
            if (BiomeLockPlugin.AdminBypassActive()) return false;
            return BiomeLockKeys.MissingProgressionKey(key);
        }

        /// <summary>
        /// SE_NAME is a const, so this initializer can use it even though it is declared below.
        /// </summary>
        internal static readonly int SE_HASH = SE_NAME.GetStableHashCode();
        internal const string SE_NAME = "SE_BiomeLock";
        private static Sprite? _icon;

        /// <summary>
        /// Registers the effect with ObjectDB if it is absent. If one with the same hash exists,
        /// its fields are set again instead. With no ObjectDB it does nothing.
        /// </summary>
        internal static void EnsureSERegistered()
        {
            if (ObjectDB.instance == null) return;
            var existing = ObjectDB.instance.GetStatusEffect(SE_HASH);
            if (existing != null) { SetupSE(existing); return; }
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = SE_NAME;
            SetupSE(se);
            ObjectDB.instance.m_StatusEffects.Add(se);
        }

        /// <summary>
        /// Sets the display fields, a ttl of 0 and empty start, stop and repeat messages. The icon
        /// sprite is loaded once and reused for later setups.
        /// </summary>
        private static void SetupSE(StatusEffect se)
        {
            se.m_name           = "$se_biome_lock";
            se.m_category       = "BiomeLock";
            se.m_tooltip        = "$biomelock_se_tooltip";
            se.m_ttl            = 0f;
            se.m_startMessage   = "";
            se.m_stopMessage    = "";
            se.m_repeatMessage  = "";
            se.m_repeatInterval = 0f;
            se.m_icon = _icon ?? (_icon = AssetLoader.GetSprite("biomelock_icon"));
        }

        /// <summary>
        /// A table counts as a terrain tool if any of its pieces has a TerrainOp component. The
        /// answer is cached per table.
        /// </summary>
        private static bool IsTerrainTool(PieceTable? table)
        {
            if (table == null) return false;
            if (TerrainToolTables.TryGetValue(table, out var cached)) return cached;

            bool result = false;
            if (table.m_pieces != null)
                foreach (var go in table.m_pieces)
                    if (go != null && go.GetComponent<TerrainOp>() != null)
                    { result = true; break; }

            TerrainToolTables[table] = result;
            return result;
        }

        [HarmonyPatch(typeof(Player), "UpdateBiome")]
        private static class Player_UpdateBiome_ApplySE
        {
            /// <summary>
            /// Runs after the game updates the player's biome, only for the local player, and at
            /// most once per ApplyInterval.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                float now = Time.time;
                if (now < _nextApplyTime) return;
                _nextApplyTime = now + ApplyInterval;
                ApplyOrRemove(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Humanoid_StartAttack_Block_All
        {
            /// <summary>
            /// Cancels the start of an attack with a failed result when the held weapon is blocked,
            /// showing the throttled attack message. Non-players are untouched.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if (!(__instance is Player p)) return true;
                if (!ShouldBlockAttack(p, p.GetCurrentWeapon())) return true;
                ShowThrottledMessage(p, AttackBlockedToken, ref _nextAttackBlockedMessageTime);
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "IsBlocking")]
        private static class Humanoid_IsBlocking_Block_Parry
        {
            /// <summary>
            /// Makes IsBlocking report false for a blocked local player who is currently blocking,
            /// using the blocker item for the blacklist check. No message is shown here.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if (!BiomeLockPlugin.CE_SE_Block_AttackBlock.Value) return true;
                if (!(__instance is Player p) || !p.m_blocking) return true;
                if (!ShouldBlockAttack(p, p.GetCurrentBlocker())) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class Attack_OnAttackTrigger_Block_All
        {
            /// <summary>
            /// Also skips the attack trigger itself for the local player's attacks, which covers an
            /// attack that was already under way when the block began.
            /// </summary>
            private static bool Prefix(Attack __instance)
            {
                var p = Player.m_localPlayer;
                if (p == null || __instance.m_character != p) return true;
                if (!ShouldBlockAttack(p, p.GetCurrentWeapon())) return true;
                ShowThrottledMessage(p, AttackBlockedToken, ref _nextAttackBlockedMessageTime);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
        private static class Player_UpdateAttackBowDraw_Block_Draw
        {
            /// <summary>
            /// Stops a bow draw for a blocked weapon: resets the draw time to -1 and clears the
            /// draw animation flag if the weapon defines one.
            /// </summary>
            private static bool Prefix(Player __instance, ItemDrop.ItemData? weapon)
            {
                if (!ShouldBlockAttack(__instance, weapon)) return true;
                __instance.m_attackDrawTime = -1f;
                var anim = weapon?.m_shared?.m_attack?.m_drawAnimationState;
                if (!string.IsNullOrEmpty(anim))
                    __instance.m_zanim.SetBool(anim, false);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class Player_UpdatePlacement_Block
        {
            /// <summary>
            /// Skips the placement update while the active build tool is blocked, without a
            /// message.
            /// </summary>
            private static bool Prefix(Player __instance) =>
                !ShouldBlockBuildTool(__instance);
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class Player_PlacePiece_Block
        {
            /// <summary>
            /// Cancels placing a piece and shows the tool-specific message.
            /// </summary>
            private static bool Prefix(Player __instance) =>
                BlockBuildToolWithMessage(__instance);
        }

        [HarmonyPatch(typeof(Player), "Repair")]
        private static class Player_Repair_Block
        {
            /// <summary>
            /// Repair is judged by the hammer setting alone.
            /// </summary>
            private static bool Prefix(Player __instance) =>
                BlockHammerWithMessage(__instance);
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static class Player_RemovePiece_Block
        {
            /// <summary>
            /// Piece removal is judged by the hammer setting alone.
            /// </summary>
            private static bool Prefix(Player __instance) =>
                BlockHammerWithMessage(__instance);
        }

        [HarmonyPatch(typeof(Hud), "TogglePieceSelection")]
        private static class Hud_TogglePieceSelection_Block
        {
            /// <summary>
            /// While blocked, the toggle runs only if the piece selection window is already open.
            /// The window can then be closed but not opened.
            /// </summary>
            private static bool Prefix(Hud __instance)
            {
                if (!ShouldBlockBuildTool(Player.m_localPlayer)) return true;
                return __instance != null
                    && __instance.m_pieceSelectionWindow != null
                    && __instance.m_pieceSelectionWindow.activeSelf;
            }
        }

        [HarmonyPatch(typeof(Teleport), "Interact")]
        private static class Teleport_Interact_BlockDungeon
        {
            /// <summary>
            /// Cancels using a teleport whose position is blocked. Hold interactions pass, and this
            /// message is not throttled.
            /// </summary>
            private static bool Prefix(Teleport __instance, Humanoid character, bool hold)
            {
                if (!BiomeLockPlugin.CE_SE_Block_DungeonTeleport.Value || hold) return true;
                if (!(character is Player p)) return true;
                if (!ShouldBlockAtPosition(p, __instance.transform.position)) return true;
                ShowMessage(p, DungeonBlockedToken);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateStats", new [] { typeof(float) })]
        private static class Player_UpdateStats_BiomeLockHealthDrain
        {
            // Runs the health drain after every stats update, with the same frame time.
            private static void Postfix(Player __instance, float dt) =>
                ApplyHealthDrain(__instance, dt);
        }

        [HarmonyPatch(typeof(Container), "Interact")]
        private static class Container_Interact_Block
        {
            /// <summary>
            /// Cancels opening a container whose position is blocked. It reports failure and shows
            /// the throttled container message; hold interactions pass.
            /// </summary>
            private static bool Prefix(Container __instance, Humanoid character,
                                       bool hold, ref bool __result)
            {
                if (!BiomeLockPlugin.CE_SE_Block_ContainerInteract.Value || hold) return true;
                if (!(character is Player p)) return true;
                if (!ShouldBlockAtPosition(p, __instance.transform.position)) return true;
                ShowThrottledMessage(p, ContainerInteractBlockedToken,
                    ref _nextContainerInteractBlockedMessageTime);
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Door), "Interact")]
        private static class Door_Interact_Block
        {
            /// <summary>
            /// Door interaction goes through TryBlockDoor; hold interactions pass.
            /// </summary>
            private static bool Prefix(Door __instance, Humanoid character,
                                       bool hold, ref bool __result)
            {
                if (!BiomeLockPlugin.CE_SE_Block_DoorInteract.Value || hold) return true;
                return !TryBlockDoor(__instance, character, ref __result);
            }
        }

        [HarmonyPatch(typeof(Door), "UseItem")]
        private static class Door_UseItem_Block
        {
            /// <summary>
            /// Using an item on a door goes through the same door check, with no hold exemption.
            /// </summary>
            private static bool Prefix(Door __instance, Humanoid user, ref bool __result)
            {
                if (!BiomeLockPlugin.CE_SE_Block_DoorInteract.Value) return true;
                return !TryBlockDoor(__instance, user, ref __result);
            }
        }

        /// <summary>
        /// Patches many Interact methods found at runtime instead of one fixed target.
        /// </summary>
        [HarmonyPatch]
        private static class Interactable_Interact_Block
        {
            private static readonly Type[] InteractArgs =
                { typeof(Humanoid), typeof(bool), typeof(bool) };

            /// <summary>
            /// Accepts parameter names (user, hold), (user, repeat) or (character, repeat). For
            /// example, Interact(Humanoid character, bool hold, bool alt) is not patched here.
            /// </summary>
            private static bool IsTargetSignature(string first, string second) =>
                (first == "user"      && (second == "hold" || second == "repeat")) ||
                (first == "character" &&  second == "repeat");

            /// <summary>
            /// Scans the assembly that defines Interactable for concrete types implementing it with
            /// a bodied Interact(Humanoid, bool, bool). If some types fail to load, the ones that
            /// did load are used and null entries are skipped.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                Type[] types;
                try { types = typeof(Interactable).Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex)
                { types = ex.Types ?? Array.Empty<Type>(); }

                var seen = new HashSet<MethodBase>();
                foreach (var type in types)
                {
                    if (type == null || type.IsInterface || type.IsAbstract) continue;
                    if (!typeof(Interactable).IsAssignableFrom(type)) continue;

                    var method = type.GetMethod("Interact",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, InteractArgs, null);
                    if (method == null || method.GetMethodBody() == null) continue;

                    var ps = method.GetParameters();
                    if (!IsTargetSignature(ps[0].Name, ps[1].Name)) continue;

                    // An inherited method is resolved to its declaring type, and the seen set
                    // makes sure each method body is patched only once.
                    var target = method.DeclaringType == type
                        ? method
                        : method.DeclaringType.GetMethod("Interact",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                            null, InteractArgs, null);
                    if (!seen.Add(target)) continue;

                    yield return target;
                }
            }

            /// <summary>
            /// __0 is the first argument, the Humanoid, whatever its name. Interactions by
            /// non-players, or of a kind whose config switch is off, pass.
            /// </summary>
            private static bool Prefix(object __instance, Humanoid __0, ref bool __result)
            {
                if (!(__0 is Player p)) return true;
                if (!IsInteractBlockEnabled(__instance)) return true;

                // For components, allowed interactables pass and the block is judged at the
                // object's position. Anything else falls back to the player's own biome.
                if (__instance is Component c && c != null)
                {
                    if (IsAllowedInteractableGO(c.gameObject)) return true;
                    if (!ShouldBlockAtPosition(p, c.transform.position)) return true;
                }
                else
                {
                    if (!ShouldBlock(p)) return true;
                }

                ShowThrottledMessage(p, GenericInteractBlockedToken,
                    ref _nextGenericInteractBlockedMessageTime);
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        private static class Minimap_UpdateExplore_Block
        {
            /// <summary>
            /// While blocked and enabled, skips exploring and zeroes m_exploreTimer.
            /// </summary>
            private static bool Prefix(Minimap __instance, Player player)
            {
                if (!BiomeLockPlugin.CE_SE_Block_MapExplore.Value) return true;
                if (player == null || !ShouldBlock(player)) return true;
                __instance.m_exploreTimer = 0f;
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
        private static class Minimap_ShowPinNameInput_Block_When_SE_Active
        {
            /// <summary>
            /// Refuses to open the pin name input when the pin's position is blocked, with an
            /// unthrottled message.
            /// </summary>
            private static bool Prefix(Vector3 pos)
            {
                if (!BiomeLockPlugin.CE_SE_Block_MapPins.Value) return true;
                var p = Player.m_localPlayer;
                if (p == null || !ShouldBlockAtPosition(p, pos)) return true;
                ShowMessage(p, MapPinBlockedToken);
                return false;
            }
        }

        /// <summary>
        /// Chooses which config switch governs an interactable: item drops, pickables, or the
        /// generic switch for everything else.
        /// </summary>
        private static bool IsInteractBlockEnabled(object instance)
        {
            if (instance is ItemDrop) return BiomeLockPlugin.CE_SE_Block_ItemDropInteract.Value;
            if (instance is Pickable || instance is PickableItem)
                                      return BiomeLockPlugin.CE_SE_Block_PickableInteract.Value;
            return BiomeLockPlugin.CE_SE_Block_GenericInteract.Value;
        }

        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        private static class EnvMan_SetEnv_RestrictedMist
        {
            /// <summary>
            /// Runs after SetEnv, so the mist overrides the environment's fog each time it is set.
            /// </summary>
            private static void Postfix(EnvMan __instance) =>
                BlendRestrictedMistFog(__instance);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_RestrictedMist
        {
            /// <summary>
            /// Per-frame driver for the mist and broadcasts, for the local player only.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                ApplyRestrictedMist(Time.deltaTime);
                UpdateBroadcast();
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), "GetPlayersInZone")]
        private static class SpawnSystem_GetPlayersInZone_FilterRestrictedPlayers
        {
            /// <summary>
            /// Removes blocked players from the result list. It walks backwards so RemoveAt does
            /// not skip the next entry.
            /// </summary>
            private static void Postfix(List<Player> players)
            {
                if (!BiomeLockPlugin.CE_SE_Block_SpawnBlock.Value) return;
                if (players == null || players.Count == 0) return;
                for (int i = players.Count - 1; i >= 0; i--)
                {
                    var p = players[i];
                    if (p != null && ShouldBlock(p)) players.RemoveAt(i);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "IsPlayerInRange",
                      new[] { typeof(Vector3), typeof(float) })]
        private static class Player_IsPlayerInRange_IgnoreRestrictedPlayers
        {
            // Replaces the range check only while the local player is restricted.
            // ShouldBlockAtPosition is false for every other player, so only the local player can
            // be skipped, and only when the queried point itself is blocked.
            private static bool Prefix(Vector3 point, float range, ref bool __result)
            {
                if (!BiomeLockPlugin.CE_SE_Block_SpawnBlock.Value) return true;
                if (!IsRestrictedLocalPlayer(Player.m_localPlayer)) return true;

                __result = false;
                foreach (var player in Player.GetAllPlayers())
                {
                    if (player == null) continue;
                    if (ShouldBlockAtPosition(player, point)) continue;
                    // Same strict distance test against the range as the rest of this replacement.
                    if (Vector3.Distance(player.transform.position, point) < range)
                    { __result = true; break; }
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "IsPlayerInRange",
                      new[] { typeof(Vector3), typeof(float), typeof(float) })]
        private static class Player_IsPlayerInRange_Noise_IgnoreRestrictedPlayers
        {
            // Noise variant of the replacement: an unskipped player counts when within range,
            // their noise range is at least the range and it also meets minNoise.
            private static bool Prefix(Vector3 point, float range,
                                       float minNoise, ref bool __result)
            {
                if (!BiomeLockPlugin.CE_SE_Block_SpawnBlock.Value
                    || !IsRestrictedLocalPlayer(Player.m_localPlayer)) return true;

                __result = false;
                foreach (var player in Player.GetAllPlayers())
                {
                    if (player == null || ShouldBlockAtPosition(player, point)) continue;
                    if (Vector3.Distance(player.transform.position, point) >= range) continue;
                    float noise = player.GetNoiseRange();
                    if (range <= noise && noise >= minNoise) { __result = true; break; }
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(EggHatch), "CheckSpawn")]
        private static class EggHatch_CheckSpawn_IgnoreRestrictedPlayers
        {
            /// <summary>
            /// Replaces the hatch check while the local player is restricted. Non-owners do
            /// nothing. Otherwise the nearest unskipped player within the trigger distance, if not
            /// in ghost mode, hatches the egg.
            /// </summary>
            private static bool Prefix(EggHatch __instance)
            {
                if (!BiomeLockPlugin.CE_SE_Block_SpawnBlock.Value
                    || !IsRestrictedLocalPlayer(Player.m_localPlayer)) return true;
                if (!__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return false;

                var pos     = __instance.transform.position;
                Player? closest = null;
                float closestDist = __instance.m_triggerDistance;

                foreach (var player in Player.GetAllPlayers())
                {
                    if (player == null || ShouldBlockAtPosition(player, pos)) continue;
                    float d = Vector3.Distance(player.transform.position, pos);
                    if (d < closestDist) { closestDist = d; closest = player; }
                }

                if (closest != null && !closest.InGhostMode()) __instance.Hatch();
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "AutoPickup")]
        private static class Player_AutoPickup_Block
        {
            /// <summary>
            /// Silently disables automatic pickup while blocked.
            /// </summary>
            private static bool Prefix(Player __instance)
            {
                if (!BiomeLockPlugin.CE_SE_Block_AutoPickup.Value) return true;
                return !ShouldBlock(__instance);
            }
        }

        private const string PickupBlockedToken = "$biomelock_pickup_blocked";
        private static float _nextPickupBlockedMessageTime;

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        private static class Humanoid_Pickup_Block
        {
            /// <summary>
            /// Cancels manual pickup while blocked and shows the throttled pickup message.
            /// </summary>
            private static bool Prefix(Humanoid __instance)
            {
                if (!BiomeLockPlugin.CE_SE_Block_Pickup.Value) return true;
                if (!(__instance is Player p) || !ShouldBlock(p)) return true;
                ShowThrottledMessage(p, PickupBlockedToken, ref _nextPickupBlockedMessageTime);
                return false;
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_RegisterSE
        {
            /// <summary>
            /// Registers the effect every time ObjectDB wakes, so it exists before ApplyOrRemove
            /// adds it.
            /// </summary>
            private static void Postfix() => EnsureSERegistered();
        }

        /// <summary>
        /// Matches a Vegvisir with more than one location while the option is on. For these,
        /// interaction is skipped and hover name and text are blank.
        /// </summary>
        private static bool IsBlockedHildirMapTable(Vegvisir? v) =>
            BiomeLockPlugin.CE_SE_Block_HildirMapTable.Value
            && v != null
            && v.m_locations != null
            && v.m_locations.Count > 1;

        [HarmonyPatch(typeof(Vegvisir), "Interact")]
        private static class Vegvisir_Interact_Block_HildirMapTable
        {
            private static bool Prefix(Vegvisir __instance) =>
                !IsBlockedHildirMapTable(__instance);
        }

        [HarmonyPatch(typeof(Vegvisir), "GetHoverText")]
        private static class Vegvisir_GetHoverText_Block_HildirMapTable
        {
            private static bool Prefix(Vegvisir __instance, ref string __result)
            {
                if (!IsBlockedHildirMapTable(__instance)) return true;
                __result = string.Empty;
                return false;
            }
        }

        [HarmonyPatch(typeof(Vegvisir), "GetHoverName")]
        private static class Vegvisir_GetHoverName_Block_HildirMapTable
        {
            private static bool Prefix(Vegvisir __instance, ref string __result)
            {
                if (!IsBlockedHildirMapTable(__instance)) return true;
                __result = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Finds the trader's prefab name from its network object's prefab hash when the ZDO and
        /// scene are available. Otherwise it uses the object name with "(Clone)" removed.
        /// </summary>
        private static string GetTraderPrefabName(Trader t)
        {
            var nv  = t.GetComponent<ZNetView>();
            var zdo = nv != null ? nv.GetZDO() : null;
            if (zdo != null && ZNetScene.instance != null)
            {
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab != null) return prefab.name;
            }
            return (t.name ?? t.gameObject.name)?.Replace("(Clone)", "") ?? string.Empty;
        }

        /// <summary>
        /// Maps known trader prefab names to the progression key they need and the token shown when
        /// it is missing. Any other name has no rule.
        /// </summary>
        private static bool TryGetTraderRule(string prefab,
            out string requiredKey, out string blockedToken)
        {
            switch (prefab)
            {
                case "Haldor":
                    requiredKey   = "defeated_eikthyr";
                    blockedToken  = "$bl_se_trader_blocked_haldor";
                    return true;
                case "Hildir":
                    requiredKey   = "defeated_gdking";
                    blockedToken  = "$bl_se_trader_blocked_hildir";
                    return true;
                case "BogWitch":
                    requiredKey   = "defeated_gdking";
                    blockedToken  = "$bl_se_trader_blocked_bogwitch";
                    return true;
                default:
                    requiredKey  = string.Empty;
                    blockedToken = string.Empty;
                    return false;
            }
        }

        [HarmonyPatch(typeof(Trader), "Interact",
                      new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
        private static class Trader_Interact_Block
        {
            // Cancels talking to a ruled trader when the local player lacks its key. Hold
            // interactions, admin bypass, other characters and unknown traders pass.
            private static bool Prefix(Trader __instance, Humanoid character, bool hold)
            {
                if (!BiomeLockPlugin.CE_SE_Block_TraderInteract.Value) return true;
                if (hold || BiomeLockPlugin.AdminBypassActive()) return true;
                var local = Player.m_localPlayer;
                if (local == null || character != local || __instance == null) return true;

                if (!TryGetTraderRule(GetTraderPrefabName(__instance),
                        out var key, out var blockedToken)) return true;
                // Unlike the biome checks, this does not need the status effect or a blocked
                // biome; only the key matters.
                if (BiomeLockKeys.HasProgressionKey(key)) return true;

                string msg = Localization.instance.Localize(blockedToken);
                // A translation that still contains '$' is localized a second time, so a token
                // that resolves to another token shows final text.
                if (msg.IndexOf('$') >= 0) msg = Localization.instance.Localize(msg);
                if (MessageHud.instance != null && !string.IsNullOrEmpty(msg))
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center, ColorBlocked(msg));
                return false;
            }
        }
    }
}
