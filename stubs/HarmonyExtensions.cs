// Stand-in for the one member of the mod loader's Harmony build that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes only this instance's patches: UnpatchAll with null would remove every plugin's.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
