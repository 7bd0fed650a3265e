// Stand-in for Valheim's characters (assembly_valheim): Character, Humanoid, Player with its status effects,
// skills, items, attacks and building. A frame of the local player updates its biome, stats and pickup.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Imitates the game's characters with simplified rules. A Player's Update runs its biome, stats,
/// pickup and placement steps only on the peer that owns its ZNetView. Building, combat, skills and
/// inventory skip most of the game's costs and checks.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_category = "", m_tooltip = "";
    public string m_startMessage = "", m_stopMessage = "", m_repeatMessage = "";
    public float m_ttl, m_repeatInterval;
    public Sprite? m_icon;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(se => se.NameHash() == nameHash);
    public StatusEffect? GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    /// <summary>
    /// Unlike the game, an effect already present is returned untouched, so resetTime never
    /// restarts its timer; itemLevel and skillLevel are ignored.
    /// </summary>
    public StatusEffect? AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var existing = GetStatusEffect(nameHash);
        if (existing != null) return existing;
        var se = ObjectDB.instance.GetStatusEffect(nameHash)?.Clone();
        if (se != null) m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, All = 999 }

    public class Skill
    {
        public float m_level;
    }

    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out var skill)) m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    /// <summary>
    /// The factor is added straight to the level and capped at 100, whereas the game raises levels
    /// through accumulated experience.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        var skill = GetSkill(skillType);
        skill.m_level = Mathf.Min(100f, skill.m_level + factor);
    }
}

public class ZSyncAnimation
{
    public readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    public void SetBool(string name, bool value) => m_bools[name] = value;
}

public class Attack
{
    public Humanoid m_character = null!;
    public string m_drawAnimationState = "";
    public bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    // The animation's hit frame: the attack lands.
    public void OnAttackTrigger() => m_triggered = true;
}

public class ItemDrop : MonoBehaviour, Interactable
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    public class ItemData
    {
        public GameObject? m_dropPrefab;
        public SharedData m_shared = new SharedData();
    }

    public class SharedData
    {
        public Attack m_attack = new Attack();
    }

    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);

    public bool Interact(Humanoid character, bool repeat, bool alt) => character.Pickup(gameObject);
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>
    /// Always accepts the item and returns true, while the game's inventory refuses items once its
    /// grid is full.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";

    void Awake() => s_allPieces.Add(this);
    void OnDestroy() => s_allPieces.Remove(this);
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class TerrainOp : MonoBehaviour { }

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public ZNetView m_nview = null!;
    public SEMan m_seman = null!;
    public ZSyncAnimation m_zanim = new ZSyncAnimation();
    public float m_health = 100f, m_noiseRange;
    public bool m_blocking;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public SEMan GetSEMan() => m_seman;
    public long GetOwner() => m_nview.GetZDO().GetOwner();
    public float GetHealth() => m_health;
    /// <summary>
    /// Fixed at 100 in this stub, while the game's maximum health differs from character to
    /// character.
    /// </summary>
    public float GetMaxHealth() => 100f;
    public void SetHealth(float health) => m_health = health;
    public bool IsDead() => m_health <= 0f;
    public float GetNoiseRange() => m_noiseRange;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite? icon = null) { }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData? m_rightItem, m_leftItem;
    public Attack? m_currentAttack;
    public Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData? GetCurrentWeapon() => m_rightItem;
    public ItemDrop.ItemData? GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();
    public Inventory GetInventory() => m_inventory;

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        m_currentAttack.m_character = this;
        return true;
    }

    public bool IsBlocking() => m_blocking;

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player? m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_isLoading, m_teleporting;
    public float m_autoPickupRange = 2f, m_attackDrawTime;
    public PieceTable? m_buildPieces;
    public Piece? m_hoveringPiece;
    public GameObject? m_placementGhost;
    public string m_guardianPower = "";
    Heightmap.Biome m_currentBiome;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public string GetPlayerName() => m_playerName;
    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) =>
        players.AddRange(s_players.Where(p => Vector3.Distance(p.transform.position, point) < range));

    public static Player? GetClosestPlayer(Vector3 point, float maxRange) =>
        s_players.Where(p => Vector3.Distance(p.transform.position, point) < maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();

    public static bool IsPlayerInRange(Vector3 point, float range) =>
        s_players.Any(p => Vector3.Distance(p.transform.position, point) < range);

    public static bool IsPlayerInRange(Vector3 point, float range, float minNoise) =>
        s_players.Any(p => Vector3.Distance(p.transform.position, point) < range && range <= p.GetNoiseRange() && p.GetNoiseRange() >= minNoise);

    /// <summary>
    /// Intro, cutscene and ghost mode always report false in this stub, while in the game each can
    /// be true.
    /// </summary>
    public bool InIntro() => false;
    public bool InCutscene() => false;
    public bool IsTeleporting() => m_teleporting;
    public bool InGhostMode() => false;
    public bool InPlaceMode() => m_buildPieces != null;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite? icon = null)
    {
        if (this == m_localPlayer) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else ZLog.Log($"[Player] message to {m_playerName}: {msg}");
    }

    public void Update()
    {
        if (!m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateBiome(dt);
        UpdateStats(dt);
        AutoPickup(dt);
        UpdatePlacement(true, dt);
    }

    public void UpdateBiome(float dt) => m_currentBiome = Heightmap.FindBiome(transform.position);

    public void UpdateStats(float dt) => m_health = Mathf.Min(m_health, GetMaxHealth());

    public void AutoPickup(float dt)
    {
        foreach (var drop in ItemDrop.s_instances.ToArray())
            if (drop.m_autoPickup && Vector3.Distance(drop.transform.position, transform.position) < m_autoPickupRange)
                Pickup(drop.gameObject);
    }

    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        m_attackDrawTime += dt;
        string anim = weapon.m_shared.m_attack.m_drawAnimationState;
        if (anim.Length > 0) m_zanim.SetBool(anim, true);
    }

    // Shows the ghost of the piece to place while a build tool is out.
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) return;
        if (m_placementGhost == null) m_placementGhost = new GameObject("PlacementGhost");
        m_placementGhost.transform.position = transform.position + new Vector3(0f, 0f, 2f);
    }

    /// <summary>
    /// Places the piece with no resource cost, placement checks or build permissions, all of which
    /// the game applies.
    /// </summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        Instantiate(piece.gameObject, pos, rot);
        return true;
    }

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece) =>
        Message(MessageHud.MessageType.TopLeft, "Repaired " + repairPiece.m_name);

    public bool RemovePiece()
    {
        if (m_hoveringPiece == null) return false;
        Destroy(m_hoveringPiece.gameObject);
        return true;
    }

    public void SetGuardianPower(string name) => m_guardianPower = name;
}
