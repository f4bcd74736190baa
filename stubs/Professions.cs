// Stand-in for the professions mod (VargheimProfessions) that the plug-in adds its ladder to: ladders, the local
// player's profession levels and perks, messages, the player's group, and per-day action buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VargheimProfessions
{
    public static class Api
    {
        public class Perk
        {
            public int Level;
            public string Name, Description;
            public Perk(int level, string name, string description) { Level = level; Name = name; Description = description; }
        }

        /// <summary>The registered ladders' perks, by profession.</summary>
        public static readonly Dictionary<string, Perk[]> Ladders = new Dictionary<string, Perk[]>();
        /// <summary>The local player's level in each profession, set by the host.</summary>
        public static readonly Dictionary<string, int> Levels = new Dictionary<string, int>();
        /// <summary>The other players of the local player's group, filled by the host.</summary>
        public static readonly List<Player> Group = new List<Player>();

        public static void RegisterLadder(string profession, string title, string description, params Perk[] perks)
        {
            Ladders[profession] = perks;
            Console.WriteLine("[Professions] ladder " + profession + ": " + title + " - " + string.Join(", ", perks.Select(p => p.Level + " " + p.Name)));
        }

        public static bool HasPerk(string profession, int level) => Levels.TryGetValue(profession, out int have) && have >= level;

        public static void Note(string text) => Console.WriteLine("[Professions] note: " + text);
        public static void Message(string text) => Console.WriteLine("[Professions] message: " + text);

        public static List<Player> GroupMembersNear(Vector3 pos, float range) =>
            Group.Where(p => p != null && p != Player.m_localPlayer && Vector3.Distance(p.transform.position, pos) <= range).ToList();
    }

    public static class Content
    {
        /// <summary>Length of an in-game day in network seconds.</summary>
        public const double DayLength = 1800;

        class Action { public string Profession; public int Level; public Func<string> Run; }

        static readonly Dictionary<string, Action> s_actions = new Dictionary<string, Action>();
        static readonly HashSet<(Player, string, double)> s_used = new HashSet<(Player, string, double)>();

        public static void AddAction(string profession, int level, string label, Func<string> action)
        {
            s_actions[label] = new Action { Profession = profession, Level = level, Run = action };
        }

        /// <summary>The host's press of an action button: false while locked, else the action runs and its text is shown.</summary>
        public static bool Press(string label)
        {
            Action a = s_actions[label];
            if (!Api.HasPerk(a.Profession, a.Level)) return false;
            string text = a.Run();
            if (text != null) Api.Message(text);
            return true;
        }

        static (Player, string, double) DayKey(string key) =>
            (Player.m_localPlayer, key, Math.Floor((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0) / DayLength));

        public static bool UsedToday(string key) => s_used.Contains(DayKey(key));
        public static void MarkUsedToday(string key) { s_used.Add(DayKey(key)); }
    }
}
