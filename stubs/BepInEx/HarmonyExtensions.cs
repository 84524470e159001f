// Stand-in for the part of HarmonyX (the Harmony that BepInEx ships) that Lib.Harmony 2.4.3 lacks:
// Harmony.UnpatchSelf, which removes every patch this Harmony instance's id applied.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
