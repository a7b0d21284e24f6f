// Stand-in for BepInEx's Harmony build's `Harmony.PatchAll(Type)`: handed on to Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyPatchAllExtension
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
