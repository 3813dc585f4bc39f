// Stand-in for the one call of HarmonyX, the Harmony that BepInEx ships, that the served Lib.Harmony
// lacks: UnpatchSelf removes every patch made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
