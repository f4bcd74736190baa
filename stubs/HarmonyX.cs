// Stand-in for the one member of BepInEx's Harmony fork (HarmonyX) that the plug-in calls and Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>Applies the patches of one annotated class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
