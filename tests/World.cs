/*
 * Builds one world per test process and gives each test a fresh view of it. The first constructor
 * writes a config holding only TrailblazerLevel to a per-process temp folder, loads the plug-in
 * from there and builds the world. Every constructor then redirects the console into a buffer,
 * clears the pins and sets the player's biome to Meadows, and Dispose restores the console.
 * Parallel runs are disabled because all tests share this static world and the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaLor;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in loaded once for the run, in the example host's world; each test sees what the player was shown.</summary>
public abstract class World : IDisposable
{
    /// <summary>
    /// The process id keeps concurrent test runs from sharing a config file.
    /// </summary>
    protected static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "eltalor-tests-" + Environment.ProcessId);
    /// <summary>
    /// xUnit creates a new instance per test, so this static flag limits loading to once per
    /// process.
    /// </summary>
    static bool s_loaded;
    readonly StringWriter m_shown = new StringWriter();
    readonly TextWriter m_console = Console.Out;

    protected World()
    {
        if (!s_loaded)
        {
            Directory.CreateDirectory(ConfigPath);
            File.WriteAllText(Path.Combine(ConfigPath, Plugin.Guid + ".cfg"), "[Perks]\nTrailblazerLevel = 55\n");
            Host.Load(ConfigPath);
            Host.BuildWorld();
            s_loaded = true;
        }
        Console.SetOut(m_shown);
        Host.Pins().Clear();
        Me.m_biome = Heightmap.Biome.Meadows;
    }

    public void Dispose() => Console.SetOut(m_console);

    protected static Player Me => Player.m_localPlayer;
    protected static Minimap Map => Minimap.instance;
    protected static void Level(int level) => Api.Levels["Exploration"] = level;

    /// <summary>What was printed since the last call.</summary>
    protected string Shown()
    {
        string s = m_shown.ToString();
        m_shown.GetStringBuilder().Clear();
        return s;
    }

    /// <summary>
    /// Counts occurrences by splitting. For example, "a-b-a" split on "a" gives three parts, so the
    /// count is 2.
    /// </summary>
    protected static int Count(string text, string part) => text.Split(part).Length - 1;

    /// <summary>
    /// IsExplored is called by reflection through Traverse.
    /// </summary>
    protected static bool Explored(Vector3 pos) => Traverse.Create(Map).Method("IsExplored", new object[] { pos }).GetValue<bool>();

    /// <summary>
    /// Adds a saved, unchecked Icon3 pin. A non-zero owner lets tests check that other players'
    /// pins keep the plain look.
    /// </summary>
    protected static Minimap.PinData AddPin(Vector3 pos, string name, long owner = 0) =>
        Map.AddPin(pos, Minimap.PinType.Icon3, name, true, false, owner, default(Splatform.PlatformUserID));

    /// <summary>The pin's icon as the map shows it after its own pin update.</summary>
    protected static string Look(Minimap.PinData pin)
    {
        // A tenth of a second of frames lets the pin update run before the icon is read.
        Host.Frames(0.1f);
        return pin.m_iconElement.sprite.name + " " + pin.m_iconElement.color;
    }

    protected static string Tint(string html)
    {
        // Formats the colour the same way Look does, so the two strings compare directly.
        ColorUtility.TryParseHtmlString(html, out Color c);
        return c.ToString();
    }

    /// <summary>
    /// Returns the live list behind the static field s_allLocations, so clearing it changes what
    /// the game sees.
    /// </summary>
    protected static List<Location> Locations() => AccessTools.StaticFieldRefAccess<List<Location>>(AccessTools.Field(typeof(Location), "s_allLocations"))();
}
