// Stand-in for HarmonyX's extra Harmony members (PatchAll(Type), UnpatchSelf), handing on to Lib.Harmony (not HarmonyX's code).
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    // Lib.Harmony 2.4's class processor also applies the method-level [HarmonyPatch] attributes of a class
    // that has no class-level attribute (TypedSlots, SkinPatches, Mannequins), as HarmonyX does.
    public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();

    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
