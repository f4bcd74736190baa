// The start: plays the host's part and no more. BepInEx loads the plug-in, the game builds a small world and runs
// frames, and the player presses Pathfinder and places a pin with an extra icon; then it prints the pins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EltaLor;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using VargheimProfessions;

/// <summary>
/// Drives every step through static helpers in a fixed order: Main loads the plug-in first, then
/// BuildWorld creates the game singletons, each of whose Awake sets its static instance as the
/// component is attached, and lays out locations, landmarks, weather and players. Time moves only
/// inside Frames, which steps the shared frame loop so that ZNet advances network time and hands
/// over queued routed calls, and Minimap explores and draws pins. Pins and PlacePin reach private
/// Minimap members through Harmony's Traverse, so renaming those members breaks them at run time
/// rather than at compile time.
/// </summary>
public static class Host
{
    /// <summary>
    /// Content.Press looks this label up by key, so it must equal the label registered with
    /// Content.AddAction; an unregistered label throws KeyNotFoundException.
    /// </summary>
    public const string PathfinderButton = "Pathfinder (once per day)";

    /// <summary>Loads the plug-in as BepInEx does: on a manager object, before the world exists.</summary>
    public static Plugin Load(string configPath)
    {
        // Set before the component is added: AddComponent runs the BaseUnityPlugin constructor,
        // which builds the config file path from Paths.ConfigPath, and then calls Awake at once.
        Paths.ConfigPath = configPath;
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>
    /// Components are created and awakened in the order given, after the Transform or RectTransform
    /// that the GameObject constructor attaches first.
    /// </summary>
    public static GameObject Make(string name, Vector3 pos, params Type[] components)
    {
        GameObject go = new GameObject(name, components);
        go.transform.position = pos;
        return go;
    }

    /// <summary>A small world around the local player at the origin, in the meadows.</summary>
    public static void BuildWorld()
    {
        ObjectDB db = Make("ObjectDB", Vector3.zero, typeof(ObjectDB)).GetComponent<ObjectDB>();
        foreach (string item in new[] { "TrophyDraugr", "TrophySkeleton", "TrophyFrostTroll", "TrophyUlv", "TrophySeeker", "TrophyGoblin", "Carrot", "Honey" })
        {
            GameObject prefab = Make(item, Vector3.zero, typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { new Sprite(item) };
            db.m_items.Add(prefab);
        }
        foreach (string effect in new[] { "Rested", "Wet" })
            db.m_StatusEffects.Add(new StatusEffect { name = effect, m_icon = new Sprite("se_" + effect) });

        Minimap map = Make("Minimap", Vector3.zero, typeof(Minimap)).GetComponent<Minimap>();
        map.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = "Vendor_BlackForest", m_icon = new Sprite("loc_Vendor_BlackForest") });

        Make("ZNet", Vector3.zero, typeof(ZNet));
        ZoneSystem zones = Make("ZoneSystem", Vector3.zero, typeof(ZoneSystem)).GetComponent<ZoneSystem>();
        // Two Eikthyrnir instances at different positions; m_locationInstances is keyed by
        // position, so only a repeated position would overwrite an entry.
        Place(zones, "Eikthyrnir", Heightmap.Biome.Meadows, new Vector3(100f, 0f, 150f));
        Place(zones, "Eikthyrnir", Heightmap.Biome.Meadows, new Vector3(450f, 0f, 450f));
        Place(zones, "Crypt4", Heightmap.Biome.BlackForest | Heightmap.Biome.Swamp, new Vector3(900f, 0f, -200f));
        Place(zones, "TrollCave02", Heightmap.Biome.BlackForest, new Vector3(0f, 0f, -500f));
        Place(zones, "GoblinCamp2", Heightmap.Biome.Meadows, new Vector3(-400f, 0f, 0f));

        EnvMan env = Make("EnvMan", Vector3.zero, typeof(EnvMan)).GetComponent<EnvMan>();
        // The player's biome defaults to Meadows, so this is the setup EnvMan finds for the local
        // player; with every weight left at 1, each weather has a one-in-three chance per period.
        BiomeEnvSetup meadows = new BiomeEnvSetup { m_biome = Heightmap.Biome.Meadows };
        foreach (string weather in new[] { "Clear", "Misty", "ThunderStorm" })
            meadows.m_environments.Add(new EnvEntry { m_environment = weather, m_env = new EnvSetup { m_name = weather } });
        env.m_biomes.Add(meadows);

        // The local player is set before Friend is made, and ZNet already exists here, so each
        // ZNetView.Awake creates a ZDO and the friend's GetZDO below is not null.
        Player.m_localPlayer = Make("Player", Vector3.zero, typeof(Player), typeof(ZNetView)).GetComponent<Player>();
        Player friend = Make("Friend", new Vector3(30f, 0f, 0f), typeof(Player), typeof(ZNetView)).GetComponent<Player>();
        friend.GetComponent<ZNetView>().GetZDO().Set("vp_cart_r", map.m_exploreRadius);
        // The friend stands 30 units from the origin, so Api.GroupMembersNear at the origin
        // includes it for any range of 30 or more.
        Api.Group.Add(friend);

        // Each Location adds itself to Location's static list in Awake, so these landmarks are
        // registered as soon as they are made.
        Landmark("Crypt4(Clone)", new Vector3(60f, 0f, 40f)).m_hasInterior = true;
        Landmark("SunkenCrypt4(Clone)", new Vector3(-80f, 0f, 50f)).m_hasInterior = true;
        Landmark("Eikthyrnir(Clone)", new Vector3(20f, 0f, -120f));
        Landmark("TrollCave02(Clone)", new Vector3(300f, 0f, 0f)).m_hasInterior = true;
    }

    public static void Place(ZoneSystem zones, string prefab, Heightmap.Biome biome, Vector3 pos)
    {
        zones.m_locationInstances[pos] = new ZoneSystem.LocationInstance
        {
            m_location = new ZoneSystem.ZoneLocation { m_prefabName = prefab, m_biome = biome },
            m_position = pos,
        };
    }

    public static Location Landmark(string name, Vector3 pos) => Make(name, pos, typeof(Location)).GetComponent<Location>();

    public static void Frames(float seconds)
    {
        // Steps of 0.1 s while t stays below seconds: 10 s gives about 100 frames, and float sums
        // of 0.1 can add one more; Time.deltaTime is 0.1 for every frame.
        for (float t = 0f; t < seconds; t += 0.1f)
            MonoBehaviour.RunFrame(0.1f);
    }

    public static List<Minimap.PinData> Pins() => Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();

    /// <summary>The extra icon buttons on the map's icon bar, in order.</summary>
    public static List<Button> ExtraIcons() =>
        Minimap.instance.m_selectedIcon0.transform.parent.parent.Cast<Transform>()
            .Where(t => t.name.StartsWith("DraravoPin_")).Select(t => t.GetComponent<Button>()).ToList();

    /// <summary>A double click on the map: a pin of the selected type and its name box, then the name confirmed.</summary>
    public static void PlacePin(Vector3 pos)
    {
        // ShowPinNameInput is private, so it is called by reflection; it adds the pin at once with
        // an empty name, and OnPinTextEntered then copies the input box text, still empty here,
        // into that pin.
        Traverse.Create(Minimap.instance).Method("ShowPinNameInput", new object[] { pos }).GetValue();
        Minimap.instance.OnPinTextEntered();
    }

    public static void Main(string[] args)
    {
        // The first argument sets the Exploration level, 100 when absent; text that is not a
        // number throws FormatException.
        int level = args.Length > 0 ? int.Parse(args[0]) : 100;
        Load(Path.Combine(AppContext.BaseDirectory, "config"));
        BuildWorld();
        Api.Levels["Exploration"] = level;
        // After these frames network time is about 10 seconds, still day 0 of Content's
        // 1800-second days.
        Frames(10f);
        // Press returns false without running the action when the level is below the level the
        // action was registered with.
        if (!Content.Press(PathfinderButton))
            Console.WriteLine("Pathfinder button locked at Exploration level " + level + ".");
        // ZNet delivers routed calls only in its Update, so this second of frames hands over any
        // calls queued during the press.
        Frames(1f);
        // The icon bar, and with it any extra icon buttons placed on it, is active only in Large
        // mode.
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        // ExtraIcons climbs from the Icon0 selection marker to its button and then to the icon
        // panel; indexing throws ArgumentOutOfRangeException if no DraravoPin_ button sits there.
        ExtraIcons()[0].onClick.Invoke();
        PlacePin(new Vector3(-40f, 0f, -60f));
        // Minimap.Update gives a new pin its icon element; until at least one frame has run,
        // m_iconElement is null and the print below would throw.
        Frames(0.2f);
        foreach (Minimap.PinData pin in Pins())
            Console.WriteLine("pin '" + pin.m_name + "' at " + pin.m_pos + ": " + pin.m_iconElement.sprite.name + " " + pin.m_iconElement.color);
    }
}
