// Stand-in for Valheim's world (assembly_valheim): biomes, global keys, days and environments, the map, the HUD,
// messages, translations, the status effect database, spawners and eggs. Only what BiomeLock calls or patches.
//
// The biome rule: a position's biome is set by its distance from the world's centre, in rings 1000 m wide:
// Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, then Ocean beyond 8000 m.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates the game's world systems with fixed data and direct effects. There is no rendering, no
/// weather change and no spawn timing, and biome, environment, map and message calls act at once on
/// plain lists and dictionaries.
/// </summary>
public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance?.GetBiome(point) ?? Biome.Meadows;
}

public class WorldGenerator
{
    static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    public static WorldGenerator? instance;

    public class BiomeType { public Heightmap.Biome Biome; }

    public struct BiomeSector
    {
        public Heightmap.Biome Biome;
        public BiomeType? BiomeType;
    }

    public static void Initialize(World world) => instance = new WorldGenerator();

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        int ring = (int)(new Vector3(point.x, 0f, point.z).magnitude / 1000f);
        return ring < Rings.Length ? Rings[ring] : Heightmap.Biome.Ocean;
    }

    public BiomeSector GetBiomeSector(Vector3 point, bool useCache) => new BiomeSector { Biome = GetBiome(point) };
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance = null!;
    public readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();

    void Awake() => instance = this;

    // Runs on the server when the world loads.
    public void Load() => ZRoutedRpc.instance.Register<string>("SetGlobalKey", RPC_SetGlobalKey);

    public void SetGlobalKey(string name) => ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);

    public void RPC_SetGlobalKey(long sender, string name)
    {
        m_globalKeysValues[name.ToLowerInvariant()] = "";
        ZLog.Log("[ZoneSystem] global key set: " + name);
    }

    public bool GetGlobalKey(string name) => GetGlobalKey(name, out _);

    public bool GetGlobalKey(string name, out string value) => m_globalKeysValues.TryGetValue(name.ToLowerInvariant(), out value);
}

public class EnvSetup
{
    public string m_name = "";
    public Color m_fogColorDay;
    public Color m_fogColorSunDay;
    public float m_fogDensityDay;
}

public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    public EnvSetup? m_env;
}

public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance = null!;
    public float m_dayLengthSec = 1200f;
    Color m_sunFogColor;

    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_fogColorDay = new Color(0.8f, 0.85f, 0.9f), m_fogColorSunDay = new Color(1f, 0.95f, 0.8f), m_fogDensityDay = 0.001f },
        new EnvSetup { m_name = "Mistlands_clear", m_fogColorDay = new Color(0.5f, 0.55f, 0.6f), m_fogColorSunDay = new Color(0.6f, 0.6f, 0.65f), m_fogDensityDay = 0.01f },
        new EnvSetup { m_name = "Mist", m_fogColorDay = new Color(0.6f, 0.65f, 0.7f), m_fogColorSunDay = new Color(0.7f, 0.7f, 0.75f), m_fogDensityDay = 0.02f },
    };

    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>
    {
        new BiomeEnvSetup { m_name = "Meadows", m_biome = Heightmap.Biome.Meadows, m_environments = { new EnvEntry { m_environment = "Clear" } } },
        new BiomeEnvSetup { m_name = "Mistlands", m_biome = Heightmap.Biome.Mistlands,
            m_environments = { new EnvEntry { m_environment = "Mistlands_clear", m_weight = 2f }, new EnvEntry { m_environment = "Mist" } } },
    };

    void Awake()
    {
        instance = this;
        foreach (var entry in m_biomes.SelectMany(b => b.m_environments))
            entry.m_env = m_environments.FirstOrDefault(e => e.m_name == entry.m_environment);
    }

    /// <summary>
    /// Always uses the first environment listed for the local player's biome, or Clear if the biome
    /// has none, and applies day fog with no blending. The game picks among weighted environments
    /// over time and blends between them.
    /// </summary>
    public void Update()
    {
        var player = Player.m_localPlayer;
        var biome = player != null ? player.GetCurrentBiome() : Heightmap.Biome.Meadows;
        var env = m_biomes.FirstOrDefault(b => b.m_biome == biome)?.m_environments[0].m_env ?? m_environments[0];
        SetEnv(env, 1f, 0f, 0f, 0f, Time.deltaTime);
    }

    public void SetEnv(EnvSetup env, float dayInt, float duskInt, float nightInt, float morningInt, float dt)
    {
        RenderSettings.fogColor = env.m_fogColorDay;
        RenderSettings.fogDensity = env.m_fogDensityDay;
        m_sunFogColor = env.m_fogColorSunDay;
    }

    public Color GetSunFogColor() => m_sunFogColor;
    public int GetDay() => (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Boss }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance = null!;
    public float m_exploreTimer;
    public float m_exploreInterval = 2f;
    public PinType m_selectedType;
    public readonly List<PinData> m_pins = new List<PinData>();
    readonly HashSet<(int, int)> m_explored = new HashSet<(int, int)>();

    void Awake() => instance = this;

    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateExplore(Time.deltaTime, Player.m_localPlayer);
    }

    public void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer < m_exploreInterval) return;
        m_exploreTimer = 0f;
        m_explored.Add(Cell(player.transform.position));
    }

    public bool IsExplored(Vector3 worldPos) => m_explored.Contains(Cell(worldPos));
    static (int, int) Cell(Vector3 p) => ((int)Math.Floor(p.x / 64f), (int)Math.Floor(p.z / 64f));

    // The game opens the pin's name field here; the pin is added at once.
    public void ShowPinNameInput(Vector3 pos) => AddPin(pos, m_selectedType, "", true, false);

    /// <summary>
    /// save and isChecked are ignored here, while in the game save decides whether the pin is kept
    /// with the map.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance = null!;
    public GameObject m_pieceSelectionWindow = null!;

    void Awake()
    {
        instance = this;
        m_pieceSelectionWindow = new GameObject("PieceSelectionWindow");
        m_pieceSelectionWindow.SetActive(false);
    }

    // The game's HUD redraws here each frame; nothing is drawn in this stand-in.
    public void Update() { }

    public void TogglePieceSelection() => m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance = null!;
    public readonly List<string> m_messages = new List<string>();

    void Awake() => instance = this;

    /// <summary>
    /// The text is only logged and added to m_messages; nothing is shown on screen as the game
    /// would show it.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite? icon = null)
    {
        text = Localization.instance.Localize(text);
        m_messages.Add(text);
        ZLog.Log($"[MessageHud] {type}: {text}");
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance = null!;
    public Trader? m_trader;

    void Awake() => instance = this;

    public void Show(Trader trader) => m_trader = trader;
}

public class Localization
{
    static Localization? s_instance;
    static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value) => m_translations[key] = value;

    // Replaces each known $token by its word, again while a word brings in further tokens.
    public string Localize(string text)
    {
        for (int pass = 0; pass < 8; pass++)
        {
            string next = Token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
            if (next == text) break;
            text = next;
        }
        return text;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance = null!;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() => instance = this;

    public StatusEffect? GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
}

public class SpawnSystem : MonoBehaviour
{
    public GameObject? m_spawnPrefab;
    public float m_zoneRadius = 64f;

    // Spawns one mob near the first player in this spawner's zone.
    public void UpdateSpawning()
    {
        var players = new List<Player>();
        GetPlayersInZone(players);
        // Runs on every call with no timer, spawn chance or creature limit, unlike the game's
        // spawner.
        if (players.Count == 0 || m_spawnPrefab == null) return;
        Instantiate(m_spawnPrefab, players[0].transform.position + new Vector3(10f, 0f, 0f), Quaternion.identity);
    }

    public void GetPlayersInZone(List<Player> players) => Player.GetPlayersInRange(transform.position, m_zoneRadius, players);
}

public class EggHatch : MonoBehaviour
{
    public float m_triggerDistance = 5f;
    public GameObject? m_spawnPrefab;
    public ZNetView m_nview = null!;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public void CheckSpawn()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        var closest = Player.GetClosestPlayer(transform.position, m_triggerDistance);
        if (closest != null && !closest.InGhostMode()) Hatch();
    }

    public void Hatch()
    {
        if (m_spawnPrefab != null) Instantiate(m_spawnPrefab, transform.position, Quaternion.identity);
        Destroy(gameObject);
    }
}

public class PlayerProfile
{
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
}

public class Game : MonoBehaviour
{
    public static Game instance = null!;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    void Awake() => instance = this;

    // Creates the local player from the profile, with the data saved on its character.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = new GameObject("Player");
        go.transform.position = spawnPoint;
        go.AddComponent<ZNetView>();
        go.AddComponent<Skills>();
        var player = go.AddComponent<Player>();
        player.m_playerName = m_playerProfile.m_playerName;
        player.m_customData = new Dictionary<string, string>(m_playerProfile.m_customData);
        player.SetLocalPlayer();
        return player;
    }
}

public static class Utils
{
    public static string GetPrefabName(string name)
    {
        int paren = name.IndexOf('(');
        return (paren >= 0 ? name.Substring(0, paren) : name).Trim();
    }

    // Nothing is rendered, so there is no main camera.
    public static Camera? GetMainCamera() => null;
}

public static class StringExtensionMethods
{
    /// <summary>
    /// Produces different values from the game's own hash, so hashes taken from game data will not
    /// match names hashed here.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_terminalInitialized;

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ');
            Context = context;
        }

        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        readonly ConsoleEvent m_action;

        /// <summary>
        /// isCheat, onlyServer, onlyAdmin and the other flags are not stored, so TryRunCommand runs
        /// any registered command without the game's cheat and permission checks.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyInDebug = false,
            ConsoleOptionsFetcher? optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLower();
            Description = description;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public readonly List<string> m_chatBuffer = new List<string>();

    // The game registers its own commands here, once.
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.TrimStart(), this);
        if (args[0].Length == 0) return;
        if (commands.TryGetValue(args[0].ToLower(), out var command)) command.RunAction(args);
        else if (!silentFail) AddString("Unknown command: " + args[0]);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance = null!;

    void Awake() => instance = this;
}
