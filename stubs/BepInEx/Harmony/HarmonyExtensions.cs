// Stand-in for HarmonyX's Harmony.CreateAndPatchAll(Assembly, string), added to Lib.Harmony's
// Harmony class as a static extension member.
using System.Reflection;

namespace HarmonyLib;

public static class HarmonyExtensions
{
    extension(Harmony)
    {
        public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
        {
            var harmony = new Harmony(harmonyInstanceId);
            harmony.PatchAll(assembly);
            return harmony;
        }
    }
}
