// Stand-in for the game the plug-in runs in: the game's own classes that the plug-in calls, each doing plainly what
// its name says on the small world the host lays out. Not the game: no terrain, combat, rendering or real network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same string gives the same hash in every run.</summary>
    public static int GetStableHashCode(this string s)
    {
        // FNV-1a rather than the game's own string hash, so the numbers differ from those the game
        // computes for the same names; only hashes computed within this run agree.
        uint h = 2166136261u;
        foreach (char c in s)
            h = (h ^ c) * 16777619u;
        return (int)h;
    }
}

public class Character : MonoBehaviour
{
    readonly SEMan m_seman;
    public Character() { m_seman = new SEMan(this); }
    public SEMan GetSEMan() => m_seman;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public float m_swimSpeed = 2f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>The biome under the player, set by the host.</summary>
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    readonly Skills m_skills = new Skills();
    public Skills GetSkills() => m_skills;
    public Heightmap.Biome GetCurrentBiome() => m_biome;
}

public class SEMan
{
    private Character m_character;
    public SEMan(Character character) { m_character = character; }

    /// <summary>No status effects here, so the drain stays as it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
}

public class Skills
{
    public enum SkillType { None, Swords, Bows, Sneak, Run, Swim, Ride, Pickaxes, WoodCutting, Fishing }
    public class SkillDef { public SkillType m_skill; public Sprite m_icon; }
    public List<SkillDef> m_skills = new List<SkillDef>();

    public Skills()
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            m_skills.Add(new SkillDef { m_skill = t, m_icon = new Sprite("skill_" + t) });
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.name.GetStableHashCode() == nameHash);
}

public class StatusEffect : UnityEngine.Object
{
    public Sprite m_icon;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { public Sprite[] m_icons; }
        public SharedData m_shared = new SharedData();
    }
    public ItemData m_itemData = new ItemData();
}

public class UITooltip : MonoBehaviour
{
    public string m_text;
}

public class Heightmap
{
    /// <summary>
    /// Only the names match the game's biomes: the game gives several of them other bit values, so
    /// raw numbers saved by or compared with the game do not map onto these.
    /// </summary>
    [Flags]
    public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64, DeepNorth = 128, Ocean = 256 }
}

public static class WorldGenerator
{
    /// <summary>The forest area the host lays out.</summary>
    public static Vector3 m_forestCenter;
    public static float m_forestRadius;
    /// <summary>
    /// A plain circle test, whereas the game's forest test reads a noise-based forest factor, so
    /// positions near the edge can fall differently.
    /// </summary>
    public static bool InForest(Vector3 pos) => Vector3.Distance(pos, m_forestCenter) < m_forestRadius;
}

public class DungeonGenerator : MonoBehaviour { }

public class Location : MonoBehaviour
{
    private static List<Location> s_allLocations = new List<Location>();
    public bool m_hasInterior;
    public DungeonGenerator m_generator;
    void Awake() { s_allLocations.Add(this); }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation { public string m_prefabName; public Heightmap.Biome m_biome; }
    public class LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }

    public static ZoneSystem instance;
    /// <summary>Every placed location of the world, by position.</summary>
    public Dictionary<Vector3, LocationInstance> m_locationInstances = new Dictionary<Vector3, LocationInstance>();
    void Awake() { instance = this; }
}

public class EnvSetup { public string m_name; }
public class EnvEntry { public string m_environment; public EnvSetup m_env; public float m_weight = 1f; }
public class BiomeEnvSetup { public Heightmap.Biome m_biome; public List<EnvEntry> m_environments = new List<EnvEntry>(); }

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_environmentDuration = 666;
    /// <summary>Seconds a turn of the slowest wind octave lasts.</summary>
    public long m_windPeriod = 1200;
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    void Awake() { instance = this; }

    /// <summary>The weather of the current period, picked with the period number as seed.</summary>
    public EnvSetup GetCurrentEnvironment()
    {
        List<EnvEntry> list = GetAvailableEnvironments(GetBiome());
        if (list == null || list.Count == 0) return null;
        UnityEngine.Random.InitState((int)((long)ZNet.instance.GetTimeSeconds() / m_environmentDuration));
        return SelectWeightedEnvironment(list);
    }

    Heightmap.Biome GetBiome() => Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentBiome() : Heightmap.Biome.None;

    List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome) => m_biomes.FirstOrDefault(b => b.m_biome == biome)?.m_environments;

    EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float pick = UnityEngine.Random.Range(0f, environments.Sum(e => e.m_weight));
        foreach (EnvEntry e in environments)
        {
            if (pick <= e.m_weight) return e.m_env;
            pick -= e.m_weight;
        }
        return environments[environments.Count - 1].m_env;
    }

    /// <summary>One octave of the wind: each time bucket of the octave turns the angle by its own random amount.</summary>
    void AddWindOctave(long timeSec, int octave, ref float angle, ref float intensity)
    {
        UnityEngine.Random.InitState((int)(timeSec / (m_windPeriod / octave)) * 16 + octave);
        angle += UnityEngine.Random.Range(-Mathf.PI, Mathf.PI) / octave;
        intensity = (intensity + UnityEngine.Random.value) * 0.5f;
    }
}

public class ZNetPeer { public long m_uid; }

/// <summary>One process that is both the dedicated server and the client connected to it.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Set by the host: no server to connect to.</summary>
    public bool m_offline;
    public bool m_isServer = true;
    public double m_netTime;
    ZNetPeer m_serverPeer;

    void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        m_serverPeer = new ZNetPeer { m_uid = ZRoutedRpc.instance.m_id };
    }

    void Update()
    {
        m_netTime += Time.deltaTime;
        ZRoutedRpc.instance.Deliver();
    }

    public double GetTimeSeconds() => m_netTime;
    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => m_offline ? null : m_serverPeer;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>This process's peer id.</summary>
    public readonly long m_id = Environment.ProcessId;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    List<KeyValuePair<string, object[]>> m_queue = new List<KeyValuePair<string, object[]>>();

    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = f; }

    /// <summary>
    /// The target peer is ignored: every call is queued for this process's own handlers and runs at
    /// the next ZNet Update, whereas the game routes it to the named peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_queue.Add(new KeyValuePair<string, object[]>(methodName, parameters));
    }

    /// <summary>Hands the calls queued before this frame to their handlers; a package arrives as a copy read from its start.</summary>
    internal void Deliver()
    {
        List<KeyValuePair<string, object[]>> calls = m_queue;
        m_queue = new List<KeyValuePair<string, object[]>>();
        foreach (KeyValuePair<string, object[]> call in calls)
        {
            if (!m_functions.TryGetValue(call.Key, out Delegate f)) continue;
            object[] args = new object[] { m_id }.Concat(call.Value.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a)).ToArray();
            f.DynamicInvoke(args);
        }
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    /// <summary>A view is networked once ZNet runs.</summary>
    void Awake() { if (ZNet.instance != null) m_zdo = new ZDO(); }
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Ownership here means being the local player's object; the game reads it from the ZDO's
    /// owner, so in this stub no other object is ever owned.
    /// </summary>
    public bool IsOwner() => Player.m_localPlayer != null && gameObject == Player.m_localPlayer.gameObject;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    public float GetFloat(string name, float defaultValue) => m_floats.TryGetValue(name, out float v) ? v : defaultValue;
    public void Set(string name, float value) { m_floats[name] = value; }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Boss }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public Image m_iconElement;
        public long m_ownerID;
    }

    public class LocationSpriteData { public string m_name; public Sprite m_icon; }

    const float ExploreCell = 8f;

    public static Minimap instance;
    public float m_exploreRadius = 100f;
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public Image m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4;
    public TMP_InputField m_nameInput;
    private List<PinData> m_pins = new List<PinData>();
    private Dictionary<PinType, Image> m_selectedIcons = new Dictionary<PinType, Image>();
    private readonly Dictionary<PinType, Sprite> m_icons = new Dictionary<PinType, Sprite>();
    private readonly HashSet<long> m_explored = new HashSet<long>();
    private GameObject m_iconPanel;
    private PinType m_selectedType;
    private PinData m_namePin;

    /// <summary>Builds the icon bar: a button with a selection marker for each of Icon0-Icon4.</summary>
    void Awake()
    {
        instance = this;
        m_iconPanel = new GameObject("IconPanel", typeof(RectTransform));
        m_iconPanel.transform.SetParent(transform, false);
        for (int i = 0; i < 5; i++)
        {
            PinType type = PinType.Icon0 + i;
            GameObject button = new GameObject(type.ToString(), typeof(RectTransform), typeof(Image), typeof(Button), typeof(UITooltip));
            button.transform.SetParent(m_iconPanel.transform, false);
            RectTransform rt = button.GetComponent<RectTransform>();
            rt.anchoredPosition = new Vector2(40f * i, 0f);
            rt.sizeDelta = new Vector2(32f, 32f);
            button.GetComponent<Image>().sprite = GetSprite(type);
            button.GetComponent<Button>().onClick.AddListener(() => SelectIcon(type));
            button.GetComponent<UITooltip>().m_text = type.ToString();
            GameObject marker = new GameObject("Selected", typeof(RectTransform), typeof(Image));
            marker.transform.SetParent(button.transform, false);
            marker.GetComponent<RectTransform>().sizeDelta = new Vector2(8f, 8f);
            m_selectedIcons[type] = marker.GetComponent<Image>();
        }
        m_selectedIcon0 = m_selectedIcons[PinType.Icon0];
        m_selectedIcon1 = m_selectedIcons[PinType.Icon1];
        m_selectedIcon2 = m_selectedIcons[PinType.Icon2];
        m_selectedIcon3 = m_selectedIcons[PinType.Icon3];
        m_selectedIcon4 = m_selectedIcons[PinType.Icon4];
        m_nameInput = new GameObject("PinNameInput").AddComponent<TMP_InputField>();
        m_nameInput.gameObject.SetActive(false);
        m_iconPanel.SetActive(false);
        SelectIcon(PinType.Icon0);
    }

    void Update()
    {
        if (Player.m_localPlayer != null)
            Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
        UpdatePins();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_icon = GetSprite(type), m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        if (pin.m_iconElement != null) Destroy(pin.m_iconElement.gameObject);
        m_pins.Remove(pin);
    }

    /// <summary>The icon bar shows on the large map only.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_iconPanel.SetActive(mode == MapMode.Large);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SelectIcon(PinType type)
    {
        m_selectedType = type;
        foreach (KeyValuePair<PinType, Image> kv in m_selectedIcons)
            kv.Value.enabled = kv.Key == type;
    }

    /// <summary>Places a pin of the selected type and opens the empty name box for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ShowPinNameInput(Vector3 pos)
    {
        m_namePin = AddPin(pos, m_selectedType, "", true, false, 0, default(PlatformUserID));
        m_nameInput.text = "";
        m_nameInput.gameObject.SetActive(true);
    }

    /// <summary>The host's confirm of the name box: the pin being placed takes its text.</summary>
    public void OnPinTextEntered()
    {
        if (m_namePin != null) m_namePin.m_name = m_nameInput.text;
        m_namePin = null;
        m_nameInput.gameObject.SetActive(false);
    }

    /// <summary>An icon element for each pin, showing the pin's icon untinted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_iconElement == null)
            {
                pin.m_iconElement = new GameObject("Pin", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                pin.m_iconElement.transform.SetParent(transform, false);
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = Color.white;
        }
    }

    Sprite GetSprite(PinType type)
    {
        if (!m_icons.TryGetValue(type, out Sprite s))
            m_icons[type] = s = new Sprite("mapicon_" + type.ToString().ToLowerInvariant());
        return s;
    }

    static long Cell(float x, float z) => ((long)Math.Floor(x / ExploreCell) << 32) ^ (uint)(int)Math.Floor(z / ExploreCell);

    void Explore(Vector3 p, float radius)
    {
        for (float x = -radius; x <= radius; x += ExploreCell)
            for (float z = -radius; z <= radius; z += ExploreCell)
                if (x * x + z * z <= radius * radius)
                    m_explored.Add(Cell(p.x + x, p.z + z));
    }

    bool IsExplored(Vector3 p) => m_explored.Contains(Cell(p.x, p.z));
}

namespace Splatform
{
    public struct PlatformUserID { }
}
