/*
 * Exercises the Exploration perks against the shared world that World builds. Each test sets the
 * Exploration level with Level, moves the local player, and advances time with Host.Frames or
 * MonoBehaviour.RunFrame. It then checks pins, player stats, ZDO values and the text returned by
 * Shown. The base constructor resets only the pins, the biome and the captured output, so net
 * time, positions and world statics carry over between tests. The tests that add group members or
 * change config values undo those changes in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaLor;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using VargheimProfessions;
using Xunit;

public class JobTests : World
{
    /// <summary>
    /// Tests only vary x and z, so the height stays 0.
    /// </summary>
    static Vector3 V(float x, float z) => new Vector3(x, 0f, z);

    /// <summary>
    /// The ZNetView gives the new player a ZDO that tests can write to. Callers must remove the
    /// member again, because Api.Group outlives each test.
    /// </summary>
    static Player Member(string name, Vector3 pos)
    {
        Player member = Host.Make(name, pos, typeof(Player), typeof(ZNetView)).GetComponent<Player>();
        Api.Group.Add(member);
        return member;
    }

    /// <summary>
    /// Starts from a base drain of 10 and lets the status effects modify it. A result of 7.5 means
    /// a 25% cut, and 10 means no change.
    /// </summary>
    static float Drain(Player p)
    {
        float drain = 10f;
        p.GetSEMan().ModifyRunStaminaDrain(10f, ref drain);
        return drain;
    }

    [Fact]
    public void Load_BindsConfigRegistersLadderAndActionAndPatches()
    {
        // World writes this file with TrailblazerLevel only, so the other two keys must have been
        // added when the plug-in loaded.
        string cfg = File.ReadAllText(Path.Combine(ConfigPath, Plugin.Guid + ".cfg"));
        Assert.Contains("TrailblazerLevel = 55", cfg);
        Assert.Contains("PathfinderLevel = 100", cfg);
        Assert.Contains("IconScale = 0.6", cfg);
        Assert.Equal(new[] { "25 Landmark sense", "35 Weather eye", "50 Treasure", "55 Trailblazer", "75 Group cartographer", "100 Pathfinder" },
            Api.Ladders["Exploration"].Select(p => p.Level + " " + p.Name));
        // At 99, one below PathfinderLevel, the press must report that it was not handled.
        Level(99);
        Assert.False(Content.Press(Host.PathfinderButton));
        // A pin named Boss altar takes the boss sprite, which shows the pin patch is active.
        Assert.Equal("mapicon_boss", AddPin(V(0f, 0f), "Boss altar").m_icon.name);
    }

    [Fact]
    public void LandmarkSense_PinsEachPlaceInRangeOnceUnderItsLabel()
    {
        // Clears the live static location list so only the six landmarks below are candidates.
        Locations().Clear();
        Me.transform.position = V(0f, 3000f);
        Host.Landmark("SunkenCrypt2(Clone)", V(0f, 3030f)).m_hasInterior = true;
        Host.Landmark("BonemassCrypt(Clone)", V(40f, 3030f)).m_hasInterior = true;
        Host.Landmark("Ruin3(Clone)", V(80f, 3030f)).m_hasInterior = true;
        Host.Landmark("Tower(Clone)", V(-40f, 3030f)).m_generator = new GameObject("Generator").AddComponent<DungeonGenerator>();
        Host.Landmark("Stones(Clone)", V(-80f, 3030f));
        Host.Landmark("Crypt3(Clone)", V(0f, 3160f)).m_hasInterior = true;
        // At 24 the perk is off, so four seconds of frames must add no pins.
        Level(24);
        Host.Frames(4f);
        Assert.Empty(Host.Pins());
        Level(25);
        Host.Frames(10f);
        // Six landmarks yield four pins, and two places share the Dungeon label. Stones (no
        // interior, no generator) and the farther Crypt3, 160 units away, get none.
        Assert.Equal(new[] { "Boss altar", "Dungeon", "Dungeon", "Sunken crypt" }, Host.Pins().Select(p => p.m_name).OrderBy(n => n));
        // One message per pin even after ten seconds of scans, so repeated scans must not announce
        // a place twice.
        Assert.Equal(4, Count(Shown(), "Landmark sense:"));
    }

    [Fact]
    public void WeatherEye_WarnsOnceOfAComingStormInsideTheWindow()
    {
        // Stormy moves net time just inside the given environment period and reports whether that
        // period's weather is ThunderStorm.
        long d = EnvMan.instance.m_environmentDuration;
        bool Stormy(long period)
        {
            ZNet.instance.m_netTime = period * d + 1;
            return EnvMan.instance.GetCurrentEnvironment().m_name == "ThunderStorm";
        }
        // n is the first calm period from 100 whose next period is stormy, and m is the next such
        // calm-to-storm change after it.
        long n = 100;
        while (Stormy(n) || !Stormy(n + 1)) n++;
        long m = n + 2;
        while (Stormy(m) || !Stormy(m + 1)) m++;
        Level(35);
        // (n + 1) * d is when the storm period begins. A lead of 200 is outside the warning
        // window, while a lead of 55 below is inside it.
        ZNet.instance.m_netTime = (n + 1) * d - 200;
        Host.Frames(30f);
        Assert.DoesNotContain("storm", Shown());
        ZNet.instance.m_netTime = (n + 1) * d - 55;
        Host.Frames(30f);
        Assert.Equal(1, Count(Shown(), "Weather eye: a storm is coming in about"));
        // At 34 the same 55 lead before the later storm must stay silent.
        Level(34);
        ZNet.instance.m_netTime = (m + 1) * d - 55;
        Host.Frames(30f);
        Assert.DoesNotContain("storm", Shown());
        // A wind turn warned inside a storm's window must not let that storm be warned again.
        Level(35);
        string shown = "";
        // Shown clears the buffer, so each pass counts only its own output. The loop warns before
        // each later storm until a wind-turn message shows up beside a storm warning.
        for (long k = m + 1; !shown.Contains("wind will turn"); k++)
        {
            if (Stormy(k) || !Stormy(k + 1)) continue;
            ZNet.instance.m_netTime = (k + 1) * d - 55;
            Host.Frames(30f);
            shown = Shown();
            Assert.Equal(1, Count(shown, "Weather eye: a storm is coming in about"));
        }
    }

    [Fact]
    public void WeatherEye_WarnsOfAWindTurnWithItsDirection()
    {
        // A fixed start time is followed by 1200 one-second frames at 34, which must stay silent.
        // 2400 frames at 35 must then include a wind turn named by one of the eight compass
        // directions.
        ZNet.instance.m_netTime = 200000;
        Level(34);
        for (int i = 0; i < 1200; i++) MonoBehaviour.RunFrame(1f);
        Assert.DoesNotContain("wind", Shown());
        Level(35);
        for (int i = 0; i < 2400; i++) MonoBehaviour.RunFrame(1f);
        Assert.Matches(@"Weather eye: the wind will turn soon - it will blow toward the (north|south|east|west|north-east|north-west|south-east|south-west)\.", Shown());
    }

    [Fact]
    public void Trailblazer_SwimsFasterAndRunsCheaperInSwampsAndForests()
    {
        // The first group member shows that the perk changes only the local player.
        Player friend = Api.Group[0];
        Me.transform.position = V(7000f, 0f);
        Level(55);
        Host.Frames(4f);
        // 2.4 here against 2 at level 54 is a 20% swim boost. Open meadow drain stays at 10.
        Assert.Equal(2.4f, Me.m_swimSpeed, 3);
        Assert.Equal(10f, Drain(Me));
        // First the player stands inside a forest circle of radius 50. Radius 0 then removes it so
        // that swamp alone is tested. Each case gives the 25% cut.
        WorldGenerator.m_forestCenter = V(7000f, 0f);
        WorldGenerator.m_forestRadius = 50f;
        Assert.Equal(7.5f, Drain(Me));
        WorldGenerator.m_forestRadius = 0f;
        Me.m_biome = Heightmap.Biome.Swamp;
        Assert.Equal(7.5f, Drain(Me));
        Assert.Equal(10f, Drain(friend));
        Level(54);
        Host.Frames(4f);
        Assert.Equal(2f, Me.m_swimSpeed, 3);
        Assert.Equal(10f, Drain(Me));
    }

    [Fact]
    public void GroupCartographer_PublishesOwnRadiusAndRevealsAroundMembersInRange()
    {
        Vector3 home = V(-6000f, 0f);
        Player friend = Api.Group[0];
        Vector3 was = friend.transform.position;
        Me.transform.position = home;
        friend.transform.position = home + V(40f, 0f);
        // Stranger stands 40 west, mirroring friend 40 east. Far stands 60 north and publishes a
        // radius of 100.
        Player stranger = Member("Stranger", home - V(40f, 0f));
        Player far = Member("Far", home + V(0f, 60f));
        far.GetComponent<ZNetView>().GetZDO().Set("vp_cart_r", 100f);
        try
        {
            Level(75);
            Host.Frames(3f);
            // At 75 the player's own ZDO carries the map's explore radius under vp_cart_r.
            Assert.Equal(Map.m_exploreRadius, Me.GetComponent<ZNetView>().GetZDO().GetFloat("vp_cart_r", -1f));
            // All three probes are 90 from a member. Only the east one, near friend, is explored.
            // The west one is near stranger, and the north one is near far despite its published
            // 100.
            Assert.True(Explored(home + V(130f, 0f)));
            Assert.False(Explored(home - V(130f, 0f)));
            Assert.False(Explored(home + V(0f, 150f)));
            Level(74);
            Host.Frames(3f);
            // Below 75 the key reads 0, not the -1 default, so the value is overwritten rather
            // than left unset.
            Assert.Equal(0f, Me.GetComponent<ZNetView>().GetZDO().GetFloat("vp_cart_r", -1f));
        }
        finally
        {
            // The group and friend's position persist across tests, so both are put back.
            friend.transform.position = was;
            Api.Group.Remove(stranger);
            Api.Group.Remove(far);
        }
    }

    [Fact]
    public void Pathfinder_PinsTheNearestUnknownPlaceOncePerDay()
    {
        ZoneSystem zones = ZoneSystem.instance;
        // Clears location instances so only the six placed here are candidates.
        zones.m_locationInstances.Clear();
        Vector3 home = V(20000f, 0f);
        Host.Place(zones, "GoblinKing", Heightmap.Biome.Plains, home + V(0f, 200f));
        Host.Place(zones, "GoblinKing", Heightmap.Biome.Plains, home + V(0f, -400f));
        Host.Place(zones, "FaderLocation", Heightmap.Biome.Plains, home + V(-450f, 0f));
        Host.Place(zones, "Mistlands_DvergrBossEntrance1", Heightmap.Biome.Mistlands | Heightmap.Biome.Plains, home + V(600f, 0f));
        Host.Place(zones, "GoblinCamp2", Heightmap.Biome.Plains, home + V(350f, 0f));
        Host.Place(zones, "Crypt2", Heightmap.Biome.BlackForest, home + V(320f, 0f));
        // The south GoblinKing already has a pin 20 from it. The player also stands on the
        // FaderLocation spot for 0.2 s before returning home.
        AddPin(home + V(20f, -400f), "Fuling camp");
        Me.transform.position = home + V(-450f, 0f);
        Host.Frames(0.2f);
        Me.transform.position = home;
        Me.m_biome = Heightmap.Biome.Plains;
        // Net time is a whole number of days, which makes this a fresh day for the daily use.
        ZNet.instance.m_netTime = 100 * Content.DayLength;
        Level(100);
        Assert.True(Content.Press(Host.PathfinderButton));
        Assert.Contains("You study the land...", Shown());
        Host.Frames(0.3f);
        // The report names the boss entrance 600 east, rounded to 0.6 km. The pin lands within 75
        // of it rather than exactly on it.
        Assert.Contains("Pathfinder: a boss altar lies to the east, about 0.6 km. Marked on your map.", Shown());
        Minimap.PinData pin = Host.Pins().Single(p => p.m_name == "Pathfinder: Boss altar?");
        Assert.InRange(Vector3.Distance(pin.m_pos, home + V(600f, 0f)), 0f, 75f);
        // A second press on the same day is refused.
        Content.Press(Host.PathfinderButton);
        Assert.Contains("Pathfinder can be used again tomorrow.", Shown());
    }

    [Fact]
    public void Pathfinder_OfflineNothingFoundOrAllKnownLeaveTheDayFree()
    {
        ZoneSystem zones = ZoneSystem.instance;
        zones.m_locationInstances.Clear();
        Vector3 home = V(-20000f, 0f);
        Me.transform.position = home;
        Me.m_biome = Heightmap.Biome.Plains;
        ZNet.instance.m_netTime = 200 * Content.DayLength;
        Level(100);
        // Offline is switched back off at once so that the following presses run online.
        ZNet.instance.m_offline = true;
        Content.Press(Host.PathfinderButton);
        ZNet.instance.m_offline = false;
        Assert.Contains("Pathfinder only works on a server.", Shown());
        // With no locations at all, the search reports nothing left to find.
        Content.Press(Host.PathfinderButton);
        Host.Frames(0.3f);
        Assert.Contains("Pathfinder: nothing left to find in this land.", Shown());
        Host.Place(zones, "GoblinKing", Heightmap.Biome.Plains, home + V(0f, 500f));
        // A Pathfinder pin 70 from the only altar makes that altar count as known.
        AddPin(home + V(0f, 570f), "Pathfinder: Boss altar?");
        Content.Press(Host.PathfinderButton);
        Host.Frames(0.3f);
        string shown = Shown();
        Assert.Contains("Pathfinder: you already know every place nearby. Try again further afield.", shown);
        // None of the three outcomes used up the day, so no tomorrow refusal appears.
        Assert.DoesNotContain("tomorrow", shown);
    }

    [Fact]
    public void PinIcons_LandmarkAndPathfinderPinsKeepTheirSpriteAndTint()
    {
        // Landmark and Pathfinder names replace the default Icon3 look. The same name with owner
        // 42 keeps the plain sprite in white.
        Assert.Equal("TrophyDraugr " + Tint("#9bd37a"), Look(AddPin(V(1f, 1f), "Sunken crypt")));
        Assert.Equal("mapicon_icon4 " + Tint("#ffd166"), Look(AddPin(V(2f, 1f), "Pathfinder: Troll cave?")));
        Assert.Equal("mapicon_icon3 " + Color.white, Look(AddPin(V(3f, 1f), "Sunken crypt", 42)));
    }

    [Fact]
    public void IconBar_PlacesSavesRestoresAndForgetsStyledPins()
    {
        Map.SetMapMode(Minimap.MapMode.Large);
        List<Button> icons = Host.ExtraIcons();
        Assert.Equal(12, icons.Count);
        Assert.All(icons, b => Assert.NotNull(b.GetComponent<Image>().sprite));
        Button danger = icons.Single(b => b.name == "DraravoPin_Danger");
        // Choosing Danger selects the built-in Icon1 type underneath but hides the stock Icon1
        // highlight. Only the Danger button then shows as selected.
        danger.onClick.Invoke();
        Assert.Equal(Minimap.PinType.Icon1, Traverse.Create(Map).Field("m_selectedType").GetValue<Minimap.PinType>());
        Assert.False(Map.m_selectedIcon1.enabled);
        Assert.Equal(new[] { "DraravoPin_Danger" }, icons.Where(b => b.transform.Find("Selected").gameObject.activeSelf).Select(b => b.name));

        Vector3 spot = new Vector3(-300.4f, 0f, 812.6f);
        Host.PlacePin(spot);
        Minimap.PinData pin = Host.Pins().Single();
        Assert.Equal("Danger", pin.m_name);
        Assert.Equal(Minimap.PinType.Icon1, pin.m_type);
        Assert.Equal("skill_Swords " + Tint("#ff6b6b"), Look(pin));
        // The spot (-300.4, 812.6) is stored rounded as -300,813 together with the name in the
        // player's custom data.
        Assert.Contains("-300,813,Danger;", Me.m_customData["draravo.pins"]);

        Host.Pins().Clear();
        // Adding the same type and name at the saved spot, as a reload does, must bring back the
        // Danger look. Removing the pin must delete the saved entry.
        Minimap.PinData reloaded = Map.AddPin(spot, Minimap.PinType.Icon1, "Danger", true, false, 0, default(Splatform.PlatformUserID));
        Assert.Equal("skill_Swords " + Tint("#ff6b6b"), Look(reloaded));
        Map.RemovePin(reloaded);
        Assert.DoesNotContain("-300,813,", Me.m_customData["draravo.pins"]);

        // Choosing the stock Icon0 button clears the Danger selection. A pin placed now is plain
        // and is not saved.
        Map.m_selectedIcon0.transform.parent.GetComponent<Button>().onClick.Invoke();
        Assert.False(danger.transform.Find("Selected").gameObject.activeSelf);
        Host.PlacePin(spot);
        Assert.Equal("mapicon_icon0 " + Color.white, Look(Host.Pins().Single()));
        Assert.DoesNotContain("-300,813,", Me.m_customData["draravo.pins"]);
    }

    [Fact]
    public void LiveConfig_ChangedIconsTakeEffectWithoutARestart()
    {
        // Both values are restored in finally, because config is shared by every later test.
        string players = Pins.PlayerIcons.Value, landmarks = Pins.LandmarkIcons.Value;
        try
        {
            Map.SetMapMode(Minimap.MapMode.Large);
            // Mine keeps the colon inside its label, and Loot has no tint and gets white. Bad
            // (empty item) and Ghost (unknown item) produce no button.
            Pins.PlayerIcons.Value = "Mine=Carrot:#ff0000:Icon2:Mine: iron, Bad=:#00ff00, Loot=Honey:Icon0, Ghost=NoSuchItem";
            // Reopening the large map must rebuild the bar from the new value.
            Map.SetMapMode(Minimap.MapMode.Large);
            List<Button> icons = Host.ExtraIcons();
            Assert.Equal(new[] { "DraravoPin_Mine", "DraravoPin_Loot" }, icons.Select(b => b.name));
            icons[0].onClick.Invoke();
            Host.PlacePin(V(11f, 11f));
            icons[1].onClick.Invoke();
            Host.PlacePin(V(22f, 22f));
            Assert.Equal(new[] { "Mine: iron Icon2 Carrot " + Tint("#ff0000"), "Loot Icon0 Honey " + Color.white },
                Host.Pins().Select(p => p.m_name + " " + p.m_type + " " + Look(p)));

            // Landmark icons likewise apply to the next pin without a reload.
            Pins.LandmarkIcons.Value = "Sunken crypt=Honey:#00ff00";
            Assert.Equal("Honey " + Tint("#00ff00"), Look(AddPin(V(33f, 33f), "Sunken crypt")));
        }
        finally
        {
            Pins.PlayerIcons.Value = players;
            Pins.LandmarkIcons.Value = landmarks;
        }
    }
}
