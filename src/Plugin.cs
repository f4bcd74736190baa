/*
 * Adds an exploration skill ladder to the professions API and runs its perks from staggered timers
 * in Update: pinning nearby landmarks, warning about coming storms and wind turns, raising swim
 * speed, and sharing map reveal with nearby group members through a radius stored on each player's
 * ZDO. Pathfinder is a client-server round trip. The button sends the player's position and biome
 * to the server, which replies with nearby matching locations. The client then skips places it
 * already knows and pins a blurred spot near the first new one. Harmony postfixes register the
 * RPCs when ZNet wakes and scale run stamina drain. Weather prediction reseeds Unity's shared
 * Random and restores its state afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using VargheimProfessions;

namespace EltaLor
{
    /// <summary>
    /// The dependency attribute makes BepInEx load the professions plugin first and require at
    /// least the given version of it.
    /// </summary>
    [BepInPlugin(Guid, "EltaLor", Version)]
    [BepInDependency("fentetor.vargheim.professions", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "fentetor.vargheim.exploration";
        public const string Version = "1.0.6";
        /// <summary>
        /// Profession key passed to every Api and Content call, so all perk checks refer to this
        /// one ladder.
        /// </summary>
        const string Prof = "Exploration";
        /// <summary>
        /// Upper limit on how many locations the server sends back in a VP_Pathfind2 reply.
        /// </summary>
        const int PathCandidates = 8;

        /// <summary>
        /// Static so the static perk methods and the Harmony patches can read them. The ladder
        /// texts are built from the values at load time, while HasPerk checks read .Value on every
        /// call.
        /// </summary>
        internal static ConfigEntry<int> LandmarkLevel, WeatherLevel, TrailLevel, GroupLevel, PathLevel;
        internal static ConfigEntry<float> LandmarkRange, WeatherWarn, TrailStamina, TrailSwim, GroupRange, PathMinDistance, PathFuzz;
        internal static ConfigEntry<string> PathTargets;

        internal static Plugin Instance;

        /// <summary>
        /// Next Time.time at which each timed pass runs. They start at 0, so every pass runs on the
        /// first Update that has a player.
        /// </summary>
        float _nextLandmark, _nextWeather, _nextGroup;
        /// <summary>
        /// Accessor for the game's private static list of Location components, read on each
        /// landmark pass.
        /// </summary>
        static readonly AccessTools.FieldRef<List<Location>> s_locations = AccessTools.StaticFieldRefAccess<List<Location>>(
            AccessTools.Field(typeof(Location), "s_allLocations"));
        /// <summary>
        /// MethodInfos for private game methods, looked up the first time they are needed and then
        /// cached.
        /// </summary>
        static MethodInfo s_explore, s_similar, s_windOctave, s_selectEnv, s_getBiome;
        /// <summary>
        /// The player's swim speed as first seen. The bonus is always applied to this base, so
        /// repeated ticks never compound it.
        /// </summary>
        static float? s_baseSwim;

        void Awake()
        {
            Instance = this;
            LandmarkLevel        = Config.Bind("Perks", "LandmarkSenseLevel", 25, "Landmark sense level.");
            LandmarkRange        = Config.Bind("Perks", "LandmarkSenseRange", 150f, "Landmark sense: dungeons and points of interest within this range are pinned.");
            WeatherLevel         = Config.Bind("Perks", "WeatherEyeLevel", 35, "Weather eye level.");
            WeatherWarn          = Config.Bind("Perks", "WeatherEyeWarningSeconds", 60f, "Weather eye: how many seconds of warning before a storm or a wind change.");
            TrailLevel           = Config.Bind("Perks", "TrailblazerLevel", 60, "Trailblazer level.");
            TrailStamina         = Config.Bind("Perks", "TrailblazerStaminaReduction", 0.25f, "Trailblazer: less run stamina drain in forests and swamps.");
            TrailSwim            = Config.Bind("Perks", "TrailblazerSwimBonus", 0.2f, "Trailblazer: faster swimming.");
            GroupLevel           = Config.Bind("Perks", "GroupCartographerLevel", 75, "Group cartographer level.");
            GroupRange           = Config.Bind("Perks", "GroupCartographerRange", 50f, "Group cartographer: group members within this range see what you uncover.");
            PathLevel            = Config.Bind("Perks", "PathfinderLevel", 100, "Pathfinder level.");
            PathMinDistance      = Config.Bind("Perks", "PathfinderMinDistance", 300f, "Pathfinder ignores places closer than this (they'd be found anyway).");
            PathFuzz             = Config.Bind("Perks", "PathfinderAreaSize", 150f, "Pathfinder marks an area this big, not the exact spot.");
            PathTargets          = Config.Bind("Perks", "PathfinderTargets", "Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing,Mistlands_DvergrBossEntrance,FaderLocation,Crypt,SunkenCrypt,TrollCave,MountainCave,Mistlands_DvergrTownEntrance,CharredFortress,MorgenHole",
                "Location prefab names (or parts of names) Pathfinder points to.");

            // Descriptions are formatted from config at load, e.g. TrailStamina 0.25 gives "25%
            // less stamina". The Treasure perk at fixed level 50 is descriptive text only.
            Api.RegisterLadder(Prof,
                "EltaLor " + Version,
                "Smoothbrain Exploration: bigger map reveal, faster movement and a bigger wishbone radius with level. Everyone at 20 can read and write the map table.",
                new Api.Perk(LandmarkLevel.Value, "Landmark sense", "Dungeons, camps and boss altars within ~" + LandmarkRange.Value + " m are pinned on your map."),
                new Api.Perk(WeatherLevel.Value, "Weather eye", "A warning about a minute before a storm starts or the wind turns."),
                new Api.Perk(50, "Treasure", "25% chance of double treasure (Smoothbrain Exploration)."),
                new Api.Perk(TrailLevel.Value, "Trailblazer", Mathf.RoundToInt(TrailStamina.Value * 100f) + "% less stamina running in forests and swamps, " + Mathf.RoundToInt(TrailSwim.Value * 100f) + "% faster swimming."),
                new Api.Perk(GroupLevel.Value, "Group cartographer", "Group members within " + GroupRange.Value + " m also reveal the map around you."),
                new Api.Perk(PathLevel.Value, "Pathfinder", "Once per in-game day: points toward an undiscovered boss altar or dungeon in your biome (button below)."));
            // Shows the Pathfind button from PathLevel on. The callback returns the text to show,
            // or null for none.
            Content.AddAction(Prof, PathLevel.Value, "Pathfinder (once per day)", Pathfind);

            Pins.Bind(Config);

            var harmony = new Harmony(Guid);
            // Patches only the nested Patches class and Pins, not the whole assembly.
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(Pins));
            Logger.LogInfo("EltaLor " + Version + " loaded.");
        }

        void Update()
        {
            Player p = Player.m_localPlayer;
            // Nothing runs until both the local player and the minimap exist.
            if (p == null || Minimap.instance == null)
                return;
            // An exception is logged as a warning instead of escaping Update. It still cuts short
            // the passes that come after it in that frame.
            try
            {
                if (Time.time > _nextLandmark)
                {
                    // Runs every 3 s. Swim runs even without the perk so that it can restore the
                    // base speed once the perk no longer applies.
                    _nextLandmark = Time.time + 3f;
                    if (Api.HasPerk(Prof, LandmarkLevel.Value))
                        Landmarks(p);
                    Swim(p);
                }
                if (Time.time > _nextWeather)
                {
                    _nextWeather = Time.time + 5f;
                    if (Api.HasPerk(Prof, WeatherLevel.Value))
                        Weather();
                }
                if (Time.time > _nextGroup)
                {
                    // Runs every 2 s with no perk check here. GroupReveal publishes a radius of 0
                    // when the perk is missing.
                    _nextGroup = Time.time + 2f;
                    GroupReveal(p);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning(e.Message);
            }
        }

        // --- landmark sense ----------------------------------------------

        static string Label(string prefab)
        {
            // Order matters: "sunkencrypt" is tested before "crypt", which would also match it.
            // Unknown prefabs return null, and callers decide on a fallback.
            string l = prefab.ToLowerInvariant();
            if (l.Contains("eikthyrnir") || l.Contains("gdking") || l.Contains("bonemass") || l.Contains("dragonqueen") || l.Contains("goblinking") || l.Contains("bossentrance") || l.Contains("fader")) return "Boss altar";
            if (l.Contains("sunkencrypt")) return "Sunken crypt";
            if (l.Contains("crypt")) return "Burial chambers";
            if (l.Contains("trollcave")) return "Troll cave";
            if (l.Contains("mountaincave")) return "Frost cave";
            if (l.Contains("dvergrtownentrance")) return "Infested mine";
            if (l.Contains("goblincamp")) return "Fuling camp";
            if (l.Contains("woodvillage") || l.Contains("woodfarm")) return "Draugr village";
            if (l.Contains("charredfortress")) return "Fortress";
            if (l.Contains("morgenhole")) return "Morgen hole";
            return null;
        }

        // Prefab name without the "(Clone)" suffix.
        static string PrefabName(GameObject go)
        {
            string n = go.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            // "Foo(Clone)" becomes "Foo". Names without the suffix are only trimmed.
            return (i >= 0 ? n.Substring(0, i) : n).Trim();
        }

        static void Landmarks(Player p)
        {
            // Null when the list is unset, and the pass is then skipped.
            List<Location> locs = s_locations();
            if (locs == null)
                return;
            if (s_similar == null)
                s_similar = AccessTools.Method(typeof(Minimap), "HaveSimilarPin");
            foreach (Location l in locs)
            {
                // Uses a full 3D distance, so height differences count against LandmarkRange.
                if (l == null || Vector3.Distance(l.transform.position, p.transform.position) > LandmarkRange.Value)
                    continue;
                string name = Label(PrefabName(l.gameObject));
                // Locations without a label still get pinned as "Dungeon" if they have an interior
                // or a generator. Everything else is ignored.
                if (name == null && (l.m_hasInterior || l.m_generator != null))
                    name = "Dungeon";
                if (name == null)
                    continue;
                Vector3 pos = l.transform.position;
                bool have = false;
                // Any pin of any kind within 25 m counts as already marked. This check keeps the
                // 3-second loop from adding the same pin again.
                foreach (Minimap.PinData pd in Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>())
                {
                    if (pd != null && Vector3.Distance(pd.m_pos, pos) < 25f)
                    {
                        have = true;
                        break;
                    }
                }
                if (have)
                    continue;
                // Added as an Icon3 pin and saved with the map. A chat note follows for each new
                // pin.
                Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, name, true, false, 0, default(Splatform.PlatformUserID));
                Api.Note("Landmark sense: " + name + " marked on your map.");
            }
        }

        // --- weather eye -------------------------------------------------

        static string s_warned = "";
        /// <summary>
        /// Keys of the last storm and wind warnings. Because of them, each period or window warns
        /// once even though Weather polls every 5 s.
        /// </summary>
        static string s_windWarned = "";
        /// <summary>
        /// Typed accessor for Minimap.m_pins, used by AlreadyKnown.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        static void Weather()
        {
            EnvMan em = EnvMan.instance;
            // A duration of zero would divide by zero in the period computation below.
            if (em == null || ZNet.instance == null || em.m_environmentDuration <= 0)
                return;
            // Example: duration 666 and t 2000 give period 3, and toNext is 4*666-2000 = 664 s.
            long t = (long)ZNet.instance.GetTimeSeconds();
            long period = t / em.m_environmentDuration;
            long toNext = (period + 1) * em.m_environmentDuration - t;
            EnvSetup current = em.GetCurrentEnvironment();

            // Storm warning.
            if (toNext <= WeatherWarn.Value)
            {
                // Predicts the environment of the period that starts next.
                EnvSetup next = PredictEnv(em, period + 1);
                string key = "env" + (period + 1);
                // Warns only on a change from a non-stormy environment to a stormy one. The key
                // stops repeats within the same period.
                if (next != null && current != null && next.m_name != current.m_name && Stormy(next) && !Stormy(current) && s_warned != key)
                {
                    s_warned = key;
                    // The number shown is never below 10 s.
                    Api.Message("Weather eye: a storm is coming in about " + Mathf.Max(10, (int)toNext) + " seconds.");
                }
            }

            // Wind change warning: the wind angle now is compared with the angle after the warning time.
            if (Wind(em, t, out float now, out _) && Wind(em, t + (long)WeatherWarn.Value, out float later, out _))
            {
                // Angles arrive in radians. DeltaAngle takes the short way round, so 350° against
                // 10° gives 20°, not 340°.
                float diff = Mathf.Abs(Mathf.DeltaAngle(now * Mathf.Rad2Deg, later * Mathf.Rad2Deg));
                // Time is bucketed into 120-second windows. A turn of 60° or more warns, unless a
                // warning was already given in this window or the previous one.
                string key = "wind" + (t / 120);
                if (diff >= 60f && s_windWarned != key && !s_windWarned.StartsWith("wind" + (t / 120 - 1), StringComparison.Ordinal))
                {
                    s_windWarned = key;
                    // x = sin and z = cos, matching Compass's Atan2(x, z), so angle 0 points north
                    // (+z).
                    Vector3 dir = new Vector3(Mathf.Sin(later), 0f, Mathf.Cos(later));
                    Api.Message("Weather eye: the wind will turn soon - it will blow toward the " + Compass(dir) + ".");
                }
            }
        }

        static bool Stormy(EnvSetup e)
        {
            // A null name counts as empty. "storm" is matched case-insensitively, "Rain" and
            // "Snow" only with that exact case.
            string n = e.m_name ?? "";
            return n.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Rain", StringComparison.Ordinal) >= 0 || n.IndexOf("Snow", StringComparison.Ordinal) >= 0;
        }

        // Which weather a given period picks - the RNG is seeded with the period
        // number, so it can be recomputed here (and the result put back afterwards).
        static EnvSetup PredictEnv(EnvMan em, long period)
        {
            if (s_selectEnv == null)
            {
                s_selectEnv = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
                s_getBiome = AccessTools.Method(typeof(EnvMan), "GetBiome");
            }
            // Uses the biome that EnvMan currently tracks, then asks it for that biome's weighted
            // environment list.
            object biome = s_getBiome.Invoke(em, null);
            List<EnvEntry> list = (List<EnvEntry>)AccessTools.Method(typeof(EnvMan), "GetAvailableEnvironments").Invoke(em, new object[] { biome });
            if (list == null || list.Count == 0)
                return null;
            // InitState would disturb every other user of UnityEngine.Random. The finally block
            // puts the old state back even if Invoke throws.
            UnityEngine.Random.State old = UnityEngine.Random.state;
            try
            {
                // The long period is cast to int before seeding.
                UnityEngine.Random.InitState((int)period);
                return (EnvSetup)s_selectEnv.Invoke(em, new object[] { list });
            }
            finally
            {
                UnityEngine.Random.state = old;
            }
        }

        static bool Wind(EnvMan em, long time, out float angle, out float intensity)
        {
            // Returned unchanged when AddWindOctave cannot be found.
            angle = 0f;
            intensity = 0.5f;
            if (s_windOctave == null)
                s_windOctave = AccessTools.Method(typeof(EnvMan), "AddWindOctave");
            if (s_windOctave == null)
                return false;
            UnityEngine.Random.State old = UnityEngine.Random.state;
            try
            {
                // The same argument array is reused for all calls. Invoke writes the ref values
                // back into it, so each octave (1, 2, 4, 8) builds on the angle and intensity left
                // by the one before.
                object[] a = { time, 1, angle, intensity };
                foreach (int octave in new[] { 1, 2, 4, 8 })
                {
                    a[1] = octave;
                    s_windOctave.Invoke(em, a);
                }
                angle = (float)a[2];
                intensity = (float)a[3];
                return true;
            }
            finally
            {
                UnityEngine.Random.state = old;
            }
        }

        static string Compass(Vector3 dir)
        {
            string[] p = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // 0° is +z (north) and 90° is +x (east). Negative results are wrapped into 0 to 360.
            float a = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (a < 0f) a += 360f;
            // Example: 350° / 45 = 7.78, which rounds to 8, and 8 % 8 = 0 gives "north". The
            // direction (1,0,1) gives 45°, which is "north-east".
            return p[Mathf.RoundToInt(a / 45f) % 8];
        }

        // --- trailblazer -------------------------------------------------

        static void Swim(Player p)
        {
            if (s_baseSwim == null)
                s_baseSwim = p.m_swimSpeed;
            float target = Api.HasPerk(Prof, TrailLevel.Value) ? s_baseSwim.Value * (1f + TrailSwim.Value) : s_baseSwim.Value;
            // Writes only when the speed differs, e.g. base 2 with a 0.2 bonus targets 2.4.
            if (Math.Abs(p.m_swimSpeed - target) > 0.001f)
                p.m_swimSpeed = target;
        }

        // --- group cartographer ------------------------------------------

        static void GroupReveal(Player p)
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            // Only the owner writes its own ZDO. It publishes its explore radius, or 0 without the
            // perk.
            if (nv != null && nv.IsValid() && nv.IsOwner())
            {
                float radius = Api.HasPerk(Prof, GroupLevel.Value) ? Minimap.instance.m_exploreRadius : 0f;
                // The 0.5 threshold avoids rewriting (and syncing) the ZDO for tiny differences.
                if (Math.Abs(nv.GetZDO().GetFloat("vp_cart_r", 0f) - radius) > 0.5f)
                    nv.GetZDO().Set("vp_cart_r", radius);
            }
            // Uncover the map around every nearby group member that has the perk.
            foreach (Player other in Api.GroupMembersNear(p.transform.position, GroupRange.Value))
            {
                ZNetView onv = other.GetComponent<ZNetView>();
                // The other player's published radius. 0, or an invalid view, means that member
                // has no perk and is skipped.
                float r = onv != null && onv.IsValid() ? onv.GetZDO().GetFloat("vp_cart_r", 0f) : 0f;
                if (r <= 0f)
                    continue;
                if (s_explore == null)
                    s_explore = AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) });
                // Reveals the local map around the other member, using that member's radius.
                s_explore.Invoke(Minimap.instance, new object[] { other.transform.position, r });
            }
        }

        // --- pathfinder --------------------------------------------------

        static string Pathfind()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZRoutedRpc.instance == null)
                return null;
            // This only checks the day flag. The day is marked used in Client_PathfindResult, so a
            // request that finds nothing does not use it up.
            if (Content.UsedToday("pathfinder"))
                return "Pathfinder can be used again tomorrow.";
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // The request has to be routed to a server peer. Without one the button only reports
            // this.
            if (peer == null)
                return "Pathfinder only works on a server.";
            // Sends the list-based request. The biome goes across as its int flag value.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "VP_Pathfind2", p.transform.position, (int)p.GetCurrentBiome());
            return "You study the land...";
        }

        // The nearest locations matching the target list in the given biome, nearest first.
        static List<KeyValuePair<Vector3, string>> Candidates(Vector3 pos, int biome, int max)
        {
            // Pairs of (distance, (position, label)), so they can be sorted by distance.
            List<KeyValuePair<float, KeyValuePair<Vector3, string>>> found = new List<KeyValuePair<float, KeyValuePair<Vector3, string>>>();
            string[] targets = PathTargets.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
            {
                // The location's biome flags must include the player's biome bit.
                if (li.m_location == null || (li.m_location.m_biome & (Heightmap.Biome)biome) == 0)
                    continue;
                string prefab = li.m_location.m_prefabName ?? "";
                bool match = false;
                foreach (string t in targets)
                {
                    // Case-insensitive substring match on trimmed entries, so "Crypt" also matches
                    // SunkenCrypt prefabs.
                    if (prefab.IndexOf(t.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        match = true;
                        break;
                    }
                }
                float d = Vector3.Distance(li.m_position, pos);
                // Closer than PathMinDistance is left out, as is anything that matched no target.
                // Unlabelled matches are called "Dungeon".
                if (match && d >= PathMinDistance.Value)
                    found.Add(new KeyValuePair<float, KeyValuePair<Vector3, string>>(d, new KeyValuePair<Vector3, string>(li.m_position, Label(prefab) ?? "Dungeon")));
            }
            // Nearest first. The first max entries, at most, are returned.
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            var result = new List<KeyValuePair<Vector3, string>>();
            for (int i = 0; i < found.Count && i < max; i++)
                result.Add(found[i].Value);
            return result;
        }

        static void Server_Pathfind2(long sender, Vector3 pos, int biome)
        {
            // Only a server with a zone system answers. Otherwise the client never gets a reply.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
                return;
            ZPackage pkg = new ZPackage();
            var list = Candidates(pos, biome, PathCandidates);
            // Wire format: a count, then that many (Vector3, string) pairs, read in the same order
            // by Client_PathfindResult2.
            pkg.Write(list.Count);
            foreach (KeyValuePair<Vector3, string> c in list)
            {
                pkg.Write(c.Key);
                pkg.Write(c.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VP_PathfindResult2", pkg);
        }

        // Has the player already found this place? Either the map knows the area or there's a pin
        // right there already.
        static bool AlreadyKnown(Vector3 where)
        {
            Minimap m = Minimap.instance;
            if (m == null)
                return false;
            try
            {
                if (s_isExplored == null)
                    s_isExplored = AccessTools.Method(typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) });
                // An explored map cell counts as known.
                if (s_isExplored != null && (bool)s_isExplored.Invoke(m, new object[] { where }))
                    return true;
                List<Minimap.PinData> pins = s_pins(m);
                if (pins != null)
                {
                    // Example: an area size of 150 gives 85 m, which covers an earlier Pathfinder
                    // pin's blur of up to 75 m plus 10 m.
                    float near = PathFuzz.Value * 0.5f + 10f;
                    foreach (Minimap.PinData pin in pins)
                    {
                        if (pin == null)
                            continue;
                        // Horizontal distance only. Pin heights are ignored.
                        float d = Vector2.Distance(new Vector2(pin.m_pos.x, pin.m_pos.z), new Vector2(where.x, where.z));
                        bool ours = pin.m_name != null && pin.m_name.StartsWith("Pathfinder:", StringComparison.Ordinal);
                        // Any pin within 50 m counts as known, and so does a Pathfinder pin within
                        // the wider range.
                        if (d <= 50f || (ours && d <= near))
                            return true;
                    }
                }
            }
            catch
            {
            }
            // Reflection failures are swallowed, so the place is then treated as unknown.
            return false;
        }

        /// <summary>
        /// Cached IsExplored(Vector3) method, looked up on first use.
        /// </summary>
        static MethodInfo s_isExplored;

        static void Client_PathfindResult2(long sender, ZPackage pkg)
        {
            if (Player.m_localPlayer == null || pkg == null)
                return;
            try
            {
                int count = pkg.ReadInt();
                // Tells an empty reply apart from a reply whose places are all known, for the
                // message below.
                bool anything = count > 0;
                for (int i = 0; i < count; i++)
                {
                    Vector3 where = pkg.ReadVector3();
                    string what = pkg.ReadString();
                    if (AlreadyKnown(where))
                        continue;
                    // The first unknown place (the nearest, given the server's order) is shown,
                    // and the rest of the package is left unread.
                    Client_PathfindResult(sender, true, where, what);
                    return;
                }
                Api.Message(anything ? "Pathfinder: you already know every place nearby. Try again further afield." : "Pathfinder: nothing left to find in this land.");
            }
            catch (Exception e)
            {
                Debug.LogWarning("EltaLor: " + e.Message);
            }
        }

        /// <summary>
        /// Single-result handler registered as VP_Pathfind. It keeps only the nearest match beyond
        /// PathMinDistance.
        /// </summary>
        static void Server_Pathfind(long sender, Vector3 pos, int biome)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
                return;
            string[] targets = PathTargets.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            float best = float.MaxValue;
            Vector3 bestPos = Vector3.zero;
            string label = "";
            foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (li.m_location == null || (li.m_location.m_biome & (Heightmap.Biome)biome) == 0)
                    continue;
                string prefab = li.m_location.m_prefabName ?? "";
                bool match = false;
                foreach (string t in targets)
                {
                    if (prefab.IndexOf(t.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        match = true;
                        break;
                    }
                }
                if (!match)
                    continue;
                float d = Vector3.Distance(li.m_position, pos);
                // Skips places that are too close or no nearer than the best so far.
                if (d < PathMinDistance.Value || d >= best)
                    continue;
                best = d;
                bestPos = li.m_position;
                label = Label(prefab) ?? "Dungeon";
            }
            // ok is true only if some location matched.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "VP_PathfindResult", best < float.MaxValue, bestPos, label);
        }

        static void Client_PathfindResult(long sender, bool ok, Vector3 where, string what)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
                return;
            // A failed search reports this and does not use up the day.
            if (!ok)
            {
                Api.Message("Pathfinder: nothing left to find in this land.");
                return;
            }
            // The day is used up as soon as a place is shown.
            Content.MarkUsedToday("pathfinder");
            // The pin is offset uniformly within a circle of radius AreaSize/2, e.g. up to 75 m
            // for 150.
            Vector2 jitter = UnityEngine.Random.insideUnitCircle * (PathFuzz.Value * 0.5f);
            Vector3 shown = where + new Vector3(jitter.x, 0f, jitter.y);
            // Direction and distance in the message use the true spot, not the blurred one,
            // measured horizontally.
            Vector3 d = where - p.transform.position;
            d.y = 0f;
            // Shown with one decimal, e.g. 1234 m gives "1.2".
            float km = d.magnitude / 1000f;
            if (Minimap.instance != null)
                Minimap.instance.AddPin(shown, Minimap.PinType.Icon3, "Pathfinder: " + what + "?", true, false, 0, default(Splatform.PlatformUserID));
            Api.Message("Pathfinder: a " + what.ToLowerInvariant() + " lies to the " + Compass(d) + ", about " + km.ToString("0.0") + " km. Marked on your map.");
        }

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
            static void ZNetAwake()
            {
                if (ZRoutedRpc.instance == null)
                    return;
                ZRoutedRpc.instance.Register<Vector3, int>("VP_Pathfind", Server_Pathfind);
                ZRoutedRpc.instance.Register<bool, Vector3, string>("VP_PathfindResult", Client_PathfindResult);
                ZRoutedRpc.instance.Register<Vector3, int>("VP_Pathfind2", Server_Pathfind2);
                ZRoutedRpc.instance.Register<ZPackage>("VP_PathfindResult2", Client_PathfindResult2);
            }

            [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain"), HarmonyPostfix]
            static void RunDrain(SEMan __instance, ref float drain)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    if (p == null || Traverse.Create(__instance).Field("m_character").GetValue<Character>() != p || !Api.HasPerk(Prof, TrailLevel.Value))
                        return;
                    // In a swamp or a forest the drain is scaled, e.g. a 0.25 reduction leaves
                    // 75%. Exceptions are swallowed so the drain is left as computed.
                    if (p.GetCurrentBiome() == Heightmap.Biome.Swamp || WorldGenerator.InForest(p.transform.position))
                        drain *= 1f - TrailStamina.Value;
                }
                catch
                {
                }
            }
        }
    }
}
