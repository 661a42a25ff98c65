using HarmonyLib;

namespace Calsato.Storehouse
{
    // applies the store skins when a container wakes, while the plugin
    // is live
    internal static class SkinPatches
    {
        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        private static void ContainerAwake(Container __instance)
        {
            // Stores that wake while the plugin isn't live are left unskinned by this hook.
            if (Plugin.Live) Skins.Apply(__instance);
        }
    }
}
