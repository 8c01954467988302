// Stand-in for the one Harmony overload that the mod calls and Lib.Harmony lacks: PatchAll with a
// patch class, handed on to the real Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type patchClass)
        {
            harmony.CreateClassProcessor(patchClass).Patch();
        }
    }
}
