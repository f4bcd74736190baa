using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EltaLor
{
    /// <summary>
    /// Landmark Sense / Pathfinder pins and player-placed pins with their own icons and colours, plus
    /// extra buttons on the map's own icon bar.
    ///
    /// Every pin keeps its vanilla BaseType (used by the map filters) and only gets another sprite and tint:
    ///
    ///   Landmark Sense pins  matched on the whole pin name ("Boss altar", "Sunken crypt", ...),
    ///   Pathfinder pins      any pin name starting with "Pathfinder:".
    ///
    /// Extra buttons (one per Pins.PlayerIcons entry) are laid out in a grid next to the vanilla buttons.
    /// Pins placed with them persist in the player's custom data at key "draravo.pins".
    /// </summary>
    /// <remarks>
    /// Icon specs:
    ///   Boss, Icon3                        a vanilla pin type's icon
    ///   Carrot                             an item prefab found in ObjectDB
    ///   skill.Pickaxes, loc.Eikthyrnir,    the game's own white icons: a Skills.SkillType, a
    ///   se.Wet                             Minimap location icon (m_locationIcons) or a status effect.
    /// Pin spec:  Label=Icon[:#colour][:Base][:default name]
    /// </remarks>
    [HarmonyPatch]
    internal static class Pins
    {
        /// <summary>Label and icon for Landmark Sense / Pathfinder pins: Label=Icon[:#colour], ...</summary>
        internal static ConfigEntry<string> LandmarkIcons;

        /// <summary>Extra pin icons for the map's icon bar: Name=Icon[:#colour][:Base][:default name], ...</summary>
        internal static ConfigEntry<string> PlayerIcons;

        /// <summary>Add the PlayerIcons to the map's icon bar (client side).</summary>
        internal static ConfigEntry<bool> IconBar;

        /// <summary>Size of the icon bar buttons, relative to the vanilla ones.</summary>
        internal static ConfigEntry<float> IconScale;

        /// <summary>Custom-data key for player-placed pins: "x,z,iconName;...".</summary>
        private const string DataKey = "draravo.pins";

        private static readonly Dictionary<string, Icon> s_landmarks = new Dictionary<string, Icon>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Icon> s_player = new List<Icon>();
        private static readonly ConditionalWeakTable<Minimap.PinData, Icon> s_applied = new ConditionalWeakTable<Minimap.PinData, Icon>();
        private static readonly List<GameObject> s_buttons = new List<GameObject>();
        private static readonly List<GameObject> s_highlights = new List<GameObject>();

        /// <summary>Pin type and icon spec read from a config string.</summary>
        private sealed class Icon
        {
            public string Key;          // landmark label or player icon name
            public string DefaultName;  // default pin name
            public string Spec;         // icon spec
            public Color Tint = Color.white;
            public Minimap.PinType Base = Minimap.PinType.Icon2;
            public Sprite Cached;
        }

        /// <summary>Registers the settings, loads them and keeps them live.</summary>
        internal static void Bind(ConfigFile cfg)
        {
            LandmarkIcons = cfg.Bind("Pins", "Landmarks",
                "Boss altar=Boss:#ffd166, Sunken crypt=TrophyDraugr:#9bd37a, Burial chambers=TrophySkeleton:#c9c9c9, " +
                "Troll cave=TrophyFrostTroll:#7fb8ff, Frost cave=TrophyUlv:#bfe9ff, Infested mine=TrophySeeker:#d6a8ff, " +
                "Fuling camp=TrophyGoblin:#ffb070, Dungeon=Icon3:#ffffff, Pathfinder=Icon4:#ffd166",
                "Icon and colour for Landmark Sense / Pathfinder pins: Label=Icon:#colour, ... " +
                "Labels are the pin names Landmark Sense writes; 'Pathfinder' covers Pathfinder pins.");
            PlayerIcons = cfg.Bind("Pins", "PlayerIcons",
                "Ore=skill.Pickaxes:#ffd27f:Icon2, Wood=skill.WoodCutting:#9be37a:Icon2, Danger=skill.Swords:#ff6b6b:Icon1, " +
                "Dungeon=skill.Sneak:#c9c9c9:Icon1, Trader=loc.Vendor_BlackForest:#ffd700:Icon0, Fishing=skill.Fishing:#7fd0ff:Icon3, " +
                "Dock=skill.Swim:#a0c8ff:Icon3, Camp=se.Rested:#ffcc80:Icon0, Farm=Carrot:#9be37a:Icon2, Honey=Honey:#ffcc33:Icon2, " +
                "Hunt=skill.Bows:#e0b080:Icon1, Water=se.Wet:#80c0ff:Icon3",
                "Extra pin icons on the map's icon bar: Name=Icon:#colour:BaseType[:default pin name], ... " +
                "Icon is a vanilla pin type (Icon0-Icon4, Boss...), an item prefab (Carrot), or one of the game's white symbol icons: " +
                "skill.<Skill> (Pickaxes, WoodCutting, Swords, Bows, Fishing, Swim, Sneak, Run, Ride...), loc.<location> (Vendor_BlackForest, " +
                "Eikthyrnir, GDKing, Bonemass...), se.<status effect> (Wet, Rested, Cold, Burning, Poison...). BaseType is the vanilla pin type " +
                "the pin counts as for the map filters. The default pin name (emoji allowed) is pre-filled when you place the pin; " +
                "leave it out to pre-fill the Name.");
            IconBar = cfg.Bind("Pins", "IconBar", true, "Add the PlayerIcons to the map's icon bar (client side).");
            IconScale = cfg.Bind("Pins", "IconScale", 0.6f,
                "Size of the extra icons relative to the vanilla ones (0.3-1). The extra grid starts level with the top of the " +
                "vanilla bar and uses as many rows as the vanilla bar at this size, so smaller icons leave the bottom of the screen free.");
            Load();
            LandmarkIcons.SettingChanged += delegate { Load(); };
            // Clearing s_builtFor makes the next large-map open rebuild the buttons for the new
            // list.
            PlayerIcons.SettingChanged += delegate { Load(); s_builtFor = null; };
        }

        /// <summary>Parses "Label=Icon[:#colour], ..." into the landmark and player-pin icon lists.</summary>
        private static void Load()
        {
            s_landmarks.Clear();
            s_player.Clear();
            foreach (string chunk in Split(LandmarkIcons.Value))
            {
                int at = chunk.IndexOf('=');
                // at <= 0 drops chunks with no '=' and chunks whose label would be empty.
                if (at <= 0) continue;
                Icon icon = Parse(chunk.Substring(0, at).Trim(), chunk.Substring(at + 1));
                // A repeated label overwrites the earlier one; lookups ignore case.
                if (icon != null) s_landmarks[icon.Key] = icon;
            }
            foreach (string chunk in Split(PlayerIcons.Value))
            {
                int at = chunk.IndexOf('=');
                if (at <= 0) continue;
                Icon icon = Parse(chunk.Substring(0, at).Trim(), chunk.Substring(at + 1));
                // Player entries keep config order, which is also the button order; duplicates are
                // kept and PlayerIcon returns the first match.
                if (icon != null && icon.Key.Length > 0) s_player.Add(icon);
            }
        }

        /// <summary>Splits on , and ;.</summary>
        private static IEnumerable<string> Split(string s)
        {
            // Because ',' and ';' both split entries, neither can appear in a label, icon or
            // default name.
            return (s ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Parses a "Icon[:#colour][:Base][:default name]" value, or null when the icon is missing.</summary>
        private static Icon Parse(string key, string value)
        {
            string[] parts = value.Trim().Split(':');
            // A value with no icon before the first ':' (e.g. "=:#fff") yields null and the entry
            // is skipped.
            if (parts.Length == 0 || parts[0].Trim().Length == 0) return null;
            // DefaultName starts as the key, so an entry without a default name pre-fills its own Name.
            Icon icon = new Icon { Key = key, Spec = parts[0].Trim(), DefaultName = key };
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (part.StartsWith("#", StringComparison.Ordinal) && ColorUtility.TryParseHtmlString(part, out Color tint))
                {
                    icon.Tint = tint;
                    continue;
                }
                bool baseOk = false;
                // Enum.Parse also accepts numeric strings, so a part like "3" is taken as a pin
                // type value rather than as the default name.
                try { icon.Base = (Minimap.PinType)Enum.Parse(typeof(Minimap.PinType), part, true); baseOk = true; }
                catch { /* not a pin type: the default pin name, which may contain ':' (emoji) again */ }
                if (!baseOk)
                {
                    // Everything from here on is the default name, rejoined with ':' so a name
                    // like "Ore: iron" keeps its colon; later parts are not tried as colour or
                    // base.
                    icon.DefaultName = string.Join(":", parts, i, parts.Length - i).Trim();
                    break;
                }
            }
            return icon;
        }

        /// <summary>The sprite shown for an icon spec (vanilla pin icon, ObjectDB item, game symbol), cached.</summary>
        private static Sprite SpriteOf(Icon ic)
        {
            // Only a found sprite is cached; a null result is looked up again each time, which
            // lets icons appear once ObjectDB, the minimap or the player are ready.
            if (ic.Cached != null) return ic.Cached;
            try
            {
                // Game symbol icons: skill icons of the local player's skills, the Minimap location
                // icons and status effect icons.
                int dot = ic.Spec.IndexOf('.');
                if (dot > 0)
                {
                    string sheet = ic.Spec.Substring(0, dot).ToLowerInvariant();
                    string name = ic.Spec.Substring(dot + 1);
                    if (sheet == "skill")
                    {
                        Skills.SkillType skill = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), name, true);
                        Player player = Player.m_localPlayer;
                        Skills skills = player != null ? player.GetSkills() : null;
                        // Skill icons are only found once a local player exists; until then Cached
                        // stays null and the lookup runs again on the next call.
                        if (skills != null && skills.m_skills != null)
                            foreach (Skills.SkillDef def in skills.m_skills)
                                if (def != null && def.m_skill == skill) { ic.Cached = def.m_icon; break; }
                        // Returns here even when nothing matched, so a "skill." spec never falls
                        // through to the pin-type or item lookup; an unknown skill name throws
                        // from Enum.Parse and is logged below.
                        return ic.Cached;
                    }
                    if (sheet == "loc" && Minimap.instance != null && Minimap.instance.m_locationIcons != null)
                    {
                        foreach (Minimap.LocationSpriteData data in Minimap.instance.m_locationIcons)
                            if (string.Equals(data.m_name, name, StringComparison.OrdinalIgnoreCase)) { ic.Cached = data.m_icon; break; }
                        return ic.Cached;
                    }
                    if (sheet == "se" && ObjectDB.instance != null)
                    {
                        StatusEffect effect = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
                        // A missing status effect leaves Cached null, so it is retried on every
                        // call rather than remembered as absent.
                        ic.Cached = effect != null ? effect.m_icon : null;
                        return ic.Cached;
                    }
                }

                bool vanilla = false;
                Minimap.PinType type = Minimap.PinType.Icon3;
                try { type = (Minimap.PinType)Enum.Parse(typeof(Minimap.PinType), ic.Spec, true); vanilla = true; }
                catch { /* not a vanilla pin type, e.g. an item prefab name below */ }
                if (vanilla && Minimap.instance != null)
                {
                    ic.Cached = Traverse.Create(Minimap.instance).Method("GetSprite", new object[] { type }).GetValue<Sprite>();
                }
                else if (ObjectDB.instance != null)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(ic.Spec);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                        && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                        ic.Cached = drop.m_itemData.m_shared.m_icons[0];
                }
            }
            catch (Exception e) { Debug.LogWarning("EltaLor pin icon '" + ic.Spec + "': " + e.Message); }
            return ic.Cached;
        }

        /// <summary>Puts an entry's icon on a pin and remembers the entry for it.</summary>
        private static void Apply(Minimap.PinData pin, Icon ic)
        {
            if (pin == null || ic == null) return;
            Sprite sprite = SpriteOf(ic);
            if (sprite != null)
            {
                pin.m_icon = sprite;
                if (pin.m_iconElement != null) pin.m_iconElement.sprite = sprite;
            }
            // The weak table refuses a duplicate key, so an earlier entry for a re-styled pin is
            // removed first. The table holds pins weakly, so entries go away with removed pins.
            s_applied.Remove(pin);
            s_applied.Add(pin, ic);
        }

        /// <summary>Icon and type for a pin whose name is a Landmark Sense or Pathfinder label.</summary>
        internal static void ApplyLandmark(Minimap.PinData pin, string label)
        {
            Icon ic = LandmarkIcon(label);
            if (ic != null) Apply(pin, ic);
        }

        /// <summary>The configured icon of a Landmark Sense / Pathfinder pin name, or null.</summary>
        private static Icon LandmarkIcon(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.StartsWith("Pathfinder:", StringComparison.OrdinalIgnoreCase))
                return s_landmarks.TryGetValue("Pathfinder", out Icon pathfinder) ? pathfinder : null;
            return s_landmarks.TryGetValue(name, out Icon ic) ? ic : null;
        }

        /// <summary>The saved "position -> icon name" records of the player's pins.</summary>
        private static Dictionary<string, string> Saved(Player p)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (p != null && p.m_customData != null && p.m_customData.TryGetValue(DataKey, out string data))
                foreach (string rec in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // LastIndexOf keeps the "x,z" key whole: "12,-40,Ore" splits into "12,-40" and
                    // "Ore".
                    int c = rec.LastIndexOf(',');
                    if (c > 0) d[rec.Substring(0, c)] = rec.Substring(c + 1);
                }
            return d;
        }

        /// <summary>Writes the saved pins back to the player's custom data (at most 1000).</summary>
        private static void Store(Player p, Dictionary<string, string> d)
        {
            if (p == null || p.m_customData == null) return;
            StringBuilder sb = new StringBuilder();
            int n = 0;
            foreach (KeyValuePair<string, string> kv in d)
            {
                // Records past 1000 are dropped, in dictionary order, so which ones are kept is
                // not defined.
                if (n++ >= 1000) break;
                sb.Append(kv.Key).Append(',').Append(kv.Value).Append(';');
            }
            p.m_customData[DataKey] = sb.ToString();
        }

        /// <summary>Coordinates rounded to the metre, as a save-file key.</summary>
        private static string PosKey(Vector3 pos)
        {
            // Rounding to whole metres means two pins within the same metre share one record, and
            // the later one's icon wins.
            return Mathf.RoundToInt(pos.x).ToString(CultureInfo.InvariantCulture) + "," +
                Mathf.RoundToInt(pos.z).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The player icon entry of that name, or null.</summary>
        private static Icon PlayerIcon(string key)
        {
            foreach (Icon ic in s_player)
                if (string.Equals(ic.Key, key, StringComparison.OrdinalIgnoreCase)) return ic;
            return null;
        }

        // When the icon bar is shown it lists the PlayerIcons as buttons on their own grid, next to the
        // vanilla buttons: rows follow the vanilla bar's step, with as many buttons per row as the vanilla
        // bar has. A click selects the entry's base type through Minimap.SelectIcon itself, so names,
        // pin limits and sharing work as usual.

        /// <summary>One icon button per PlayerIcons entry, built once per map.</summary>
        internal static void EnsureBar(Minimap map)
        {
            if (!IconBar.Value || map == null || s_builtFor == map || s_player.Count == 0) return;
            try
            {
                foreach (GameObject b in s_buttons) if (b != null) UnityEngine.Object.Destroy(b);
                s_buttons.Clear();
                s_highlights.Clear();
                Image first = map.m_selectedIcon0, second = map.m_selectedIcon1;
                // Without the vanilla button's parent there is nothing to copy; s_builtFor stays
                // unset so the next open tries again.
                if (first == null || first.transform.parent == null) return;
                Transform vanilla = first.transform.parent;
                Transform panel = vanilla.parent;
                RectTransform rect = vanilla as RectTransform;
                Vector2 step = new Vector2(40f, 0f), firstBtn = rect != null ? rect.anchoredPosition : Vector2.zero;
                if (second != null && second.transform.parent is RectTransform r2)
                {
                    // Step is the offset between the first two vanilla buttons; under 1 unit means
                    // they overlap, so 40 units to the right is used instead.
                    step = r2.anchoredPosition - firstBtn;
                    if (step.sqrMagnitude < 1f) step = new Vector2(40f, 0f);
                }
                // Count the vanilla buttons on the same panel and find the one furthest back along the step.
                int vanillaButtons = 5, siblings = 0;
                Vector2 low = rect != null ? rect.anchoredPosition : Vector2.zero;
                foreach (Image im in new[] { map.m_selectedIcon0, map.m_selectedIcon1, map.m_selectedIcon2, map.m_selectedIcon3, map.m_selectedIcon4 })
                {
                    RectTransform r = im != null ? im.transform.parent as RectTransform : null;
                    if (r == null || r.parent != panel) continue;
                    siblings++;
                    // low ends as the vanilla button furthest back along the step, the corner the
                    // extra grid lines up with.
                    if (Vector2.Dot(r.anchoredPosition - low, step) < 0f) low = r.anchoredPosition;
                }
                if (siblings < 1) siblings = vanillaButtons;
                // The grid grows across the bar: a vertical bar adds columns to the left, a
                // horizontal one adds rows downward.
                Vector2 dir = Mathf.Abs(step.y) >= Mathf.Abs(step.x) ? new Vector2(-step.magnitude, 0f) : new Vector2(0f, -step.magnitude);
                // A vertical bar on the left of its anchor grows to the right instead.
                if (rect != null && rect.anchoredPosition.x < 0f && Mathf.Abs(step.y) >= Mathf.Abs(step.x))
                    dir = new Vector2(step.magnitude, 0f);
                int made = 0, noSprite = 0;
                // Under a LayoutGroup the layout positions the copies, so no position, size or
                // backdrop is set here.
                bool stacked = panel.GetComponent<LayoutGroup>() != null;
                // IconScale shrinks the buttons and their spacing; the grid starts level with the edge of
                // the first vanilla button and one vanilla spacing away from the bar.
                float scale = Mathf.Clamp(IconScale.Value, 0.3f, 1f);
                float spacing = step.magnitude, extra = spacing * scale;
                Vector2 sUnit = step / spacing, dUnit = dir / dir.magnitude;
                // Columns equal the vanilla button count; rows round up, e.g. 12 icons over 5
                // columns gives 3 rows.
                int cols = siblings, rows = (s_player.Count + cols - 1) / cols;
                // Starts half a vanilla spacing back from low so the scaled first button shares
                // its edge, then moves one full vanilla gap plus half a scaled button away from
                // the bar. With spacing 40 and scale 0.6 (extra 24): 20 back, 12 forward along the
                // bar, 32 out across it.
                Vector2 start = low - sUnit * (spacing * 0.5f)
                    + sUnit * (extra * 0.5f) + dUnit * (spacing * 0.5f + extra * 0.5f);
                // Dark backdrop behind the extra grid.
                if (!stacked && rect != null && rows > 0)
                {
                    GameObject backdrop = new GameObject("DraravoPinPanel", typeof(RectTransform), typeof(Image));
                    backdrop.transform.SetParent(panel, false);
                    // First sibling draws the backdrop behind all buttons.
                    backdrop.transform.SetAsFirstSibling();
                    RectTransform bt = backdrop.GetComponent<RectTransform>();
                    bt.anchorMin = rect.anchorMin; bt.anchorMax = rect.anchorMax; bt.pivot = rect.pivot;
                    Vector2 near = start, far = start + sUnit * (extra * (cols - 1)) + dUnit * (extra * (rows - 1));
                    bt.anchoredPosition = (near + far) * 0.5f;
                    // Size covers the centres from near to far plus one button, e.g. 5 columns of
                    // 24 gives 4*24+24 = 120.
                    bt.sizeDelta = new Vector2(Mathf.Abs(far.x - near.x) + extra, Mathf.Abs(far.y - near.y) + extra);
                    Image bg = backdrop.GetComponent<Image>();
                    bg.color = new Color(0f, 0f, 0f, 0.55f);
                    bg.raycastTarget = false;
                    s_buttons.Add(backdrop);
                    // A null highlight keeps s_highlights indexed the same as s_buttons.
                    s_highlights.Add(null);
                }
                for (int i = 0; i < s_player.Count; i++)
                {
                    Icon ic = s_player[i];
                    Sprite sprite = SpriteOf(ic);
                    // Icons without a sprite get no button, yet keep their slot index i, leaving a
                    // gap in the grid.
                    if (sprite == null) { noSprite++; continue; }
                    // Copy of the vanilla button with its own components.
                    GameObject btn = UnityEngine.Object.Instantiate(vanilla.gameObject, panel);
                    made++;
                    btn.name = "DraravoPin_" + ic.Key;
                    RectTransform rt = btn.transform as RectTransform;
                    if (rt != null && !stacked)
                    {
                        rt.anchoredPosition = start + sUnit * (extra * (i % cols)) + dUnit * (extra * (i / cols));
                        rt.sizeDelta = rect.sizeDelta * scale;
                        foreach (RectTransform child in rt) child.sizeDelta *= scale;
                    }
                    Image img = btn.GetComponent<Image>();
                    if (img != null) { img.sprite = sprite; img.color = ic.Tint; }
                    // The copied selection marker (named like the vanilla one) highlights this button.
                    GameObject highlight = null;
                    Transform hl = btn.transform.Find(first.name);
                    if (hl != null)
                    {
                        highlight = hl.gameObject;
                        highlight.SetActive(false);
                        Image hi = highlight.GetComponent<Image>(); if (hi != null) hi.enabled = false;
                    }
                    Button b = btn.GetComponent<Button>();
                    if (b != null)
                    {
                        // A new event drops the copied vanilla listener so a click does not also
                        // select the vanilla type.
                        b.onClick = new Button.ButtonClickedEvent();
                        // A per-iteration copy for the closure, so every listener gets its own
                        // entry.
                        Icon pick = ic;
                        // SelectIcon+placement run on our icon, the same as vanilla pin buttons.
                        b.onClick.AddListener(() => Pick(map, pick));
                    }
                    UITooltip tip = btn.GetComponent<UITooltip>();
                    if (tip != null) tip.m_text = ic.Key;
                    s_buttons.Add(btn);
                    s_highlights.Add(highlight);
                }
                Debug.Log("EltaLor pins: icon bar '" + panel.name + "' layout=" + stacked + " vanilla=" + siblings +
                    " step=" + step + " first=" + low + " made=" + made + " noSprite=" + noSprite);
                // Set also on failure below, so a broken build is not retried every time the map
                // opens.
                s_builtFor = map;
            }
            catch (Exception e)
            {
                Debug.LogWarning("EltaLor pin icon bar: " + e);
                s_builtFor = map;
            }
        }

        /// <summary>Selects the entry's base type like a vanilla button and remembers the entry for placement.</summary>
        private static void Pick(Minimap map, Icon ic)
        {
            s_pending = ic;
            // Marks the SelectIcon call as this mod's so the postfix does not clear s_pending.
            s_selfSelect = true;
            try { Traverse.Create(map).Method("SelectIcon", new object[] { ic.Base }).GetValue(); }
            finally { s_selfSelect = false; }
            // A button with the same BaseType may hold the vanilla highlight; only the clicked button shows.
            Dictionary<Minimap.PinType, Image> selected = Traverse.Create(map).Field("m_selectedIcons").GetValue<Dictionary<Minimap.PinType, Image>>();
            // Hides the vanilla marker of the same base type, which SelectIcon has just turned on.
            if (selected != null && selected.TryGetValue(ic.Base, out Image baseDot) && baseDot != null) baseDot.enabled = false;
            Highlight(ic);
        }

        /// <summary>Shows the coloured dot on the clicked icon button only.</summary>
        private static void Highlight(Icon ic)
        {
            for (int i = 0; i < s_buttons.Count && i < s_highlights.Count; i++)
            {
                GameObject dot = s_highlights[i];
                if (dot == null) continue;
                // Buttons are matched by name, so two entries with the same key light up together.
                bool on = ic != null && s_buttons[i] != null && s_buttons[i].name == "DraravoPin_" + ic.Key;
                dot.SetActive(on);
                Image img = dot.GetComponent<Image>();
                if (img != null) img.enabled = on;
            }
        }

        /// <summary>Builds the extra buttons when the large map opens.</summary>
        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        [HarmonyPostfix]
        private static void Minimap_SetMapMode(Minimap __instance, Minimap.MapMode mode)
        {
            if (mode == Minimap.MapMode.Large) EnsureBar(__instance);
        }

        /// <summary>Leaves icon mode whenever a vanilla button is selected.</summary>
        [HarmonyPatch(typeof(Minimap), "SelectIcon")]
        [HarmonyPostfix]
        private static void Minimap_SelectIcon()
        {
            // Any SelectIcon not made by Pick means a vanilla button was chosen, which ends
            // placing a styled pin.
            if (!s_selfSelect) { s_pending = null; Highlight(null); }
        }

        /// <summary>Which icon entry is being placed and whether the new pin is this mod's to restyle.</summary>
        private static Icon s_pending;
        private static bool s_placing;
        private static bool s_selfSelect;
        private static Minimap s_builtFor;

        /// <summary>Pins added while the name box opens are the ones being placed.</summary>
        [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
        [HarmonyPrefix]
        private static void Minimap_ShowPinNameInput_Pre()
        {
            // AddPin runs inside ShowPinNameInput; this flag tells the AddPin postfix that the pin
            // is the one being placed.
            s_placing = true;
        }

        /// <summary>Pre-fills the Name box with the entry's default name.</summary>
        [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
        [HarmonyPostfix]
        private static void Minimap_ShowPinNameInput_Post(Minimap __instance)
        {
            // Cleared after the call so pins added later, such as from loading, are not taken as
            // placed.
            s_placing = false;
            try
            {
                if (s_pending != null && !string.IsNullOrEmpty(s_pending.DefaultName) && __instance != null && __instance.m_nameInput != null)
                {
                    __instance.m_nameInput.text = s_pending.DefaultName;
                    __instance.m_nameInput.caretPosition = __instance.m_nameInput.text.Length;
                }
            }
            catch { /* decoration only */ }
        }

        /// <summary>Styles and saves a pin placed from an icon button, or restyles an own pin by its label or saved position.</summary>
        [HarmonyPatch(typeof(Minimap), "AddPin")]
        [HarmonyPostfix]
        private static void Minimap_AddPin(Minimap.PinData __result, Vector3 pos, string name, bool save, long ownerID)
        {
            if (__result == null) return;
            try
            {
                // The pin is styled and its position saved with the entry key; s_pending stays
                // set, so later placements keep the icon until a vanilla button is chosen.
                if (s_placing && s_pending != null)
                {
                    Apply(__result, s_pending);
                    Player p = Player.m_localPlayer;
                    Dictionary<string, string> d = Saved(p);
                    d[PosKey(pos)] = s_pending.Key;
                    Store(p, d);
                    return;
                }
                // Only own saved pins are restyled from a label or saved position.
                if (!save || ownerID != 0) return; // someone else's or a floating marker
                Icon ic = LandmarkIcon(name);
                if (ic == null && Saved(Player.m_localPlayer).TryGetValue(PosKey(pos), out string restored))
                    ic = PlayerIcon(restored);
                if (ic != null) Apply(__result, ic);
            }
            catch (Exception e) { Debug.LogWarning("EltaLor pin: " + e.Message); }
        }

        /// <summary>Forgets the saved icon of a removed player-icon pin.</summary>
        [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Minimap.PinData) })]
        [HarmonyPrefix]
        private static void Minimap_RemovePin(Minimap.PinData pin)
        {
            try
            {
                // Only removes a record when the pin still carries the current entry of that name,
                // so landmark pins and entries from a replaced config are left alone.
                if (pin != null && s_applied.TryGetValue(pin, out Icon ic) && PlayerIcon(ic.Key) == ic)
                {
                    Player p = Player.m_localPlayer;
                    Dictionary<string, string> d = Saved(p);
                    if (d.Remove(PosKey(pin.m_pos))) Store(p, d);
                }
            }
            catch { /* decoration only */ }
        }

        /// <summary>Re-applies the tint of own restyled pins and their sprite after the game's pin update.</summary>
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        [HarmonyPostfix]
        private static void Minimap_UpdatePins(Minimap __instance)
        {
            List<Minimap.PinData> pins = Traverse.Create(__instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
            if (pins == null) return;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData pin = pins[i];
                if (pin == null || pin.m_iconElement == null || !s_applied.TryGetValue(pin, out Icon ic)) continue;
                // Only own pins are tinted; the sprite is put back when the game's update replaced
                // it.
                if (pin.m_ownerID == 0) pin.m_iconElement.color = ic.Tint;
                if (pin.m_icon != null && pin.m_iconElement.sprite != pin.m_icon) pin.m_iconElement.sprite = pin.m_icon;
            }
        }
    }
}
