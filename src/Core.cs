/*
 * Lets several loaded copies of this assembly share one character-select override, where only the
 * highest-priority copy acts. Install stores "priority|assemblyName" in an AppDomain-wide slot and
 * then patches FejdStartup. Each hook checks Active first, which holds only for the copy whose
 * name ends the slot.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace ZenbeFen
{
    public static class Core
    {
        internal static ManualLogSource Log;
        internal static string AssetsDir;

        private const string Slot = "ZenbeFen.Owner";
        internal static bool Active
        {
            get
            {
                var v = AppDomain.CurrentDomain.GetData(Slot) as string;
                // For a slot holding "5|ModA", only the copy named ModA is active.
                return v != null && v.EndsWith("|" + Me);
            }
        }

        public static void Install(ManualLogSource log, string assetsDir, int priority)
        {
            Log = log;
            AssetsDir = assetsDir;
            // Reads the private static loader field by reflection and sets up asset loading only
            // when no loader exists yet.
            if (AccessTools.Field(typeof(SoftReferenceableAssets.Runtime), "s_assetLoader")?.GetValue(null) == null)
                SoftReferenceableAssets.Runtime.MakeAllAssetsLoadable();

            var have = AppDomain.CurrentDomain.GetData(Slot) as string;
            // The comparison is strict: with "3|Other" stored, priority 5 takes over, but a tie
            // keeps the copy that installed first.
            if (have == null || int.Parse(have.Substring(0, have.IndexOf('|'))) < priority)
                AppDomain.CurrentDomain.SetData(Slot, priority + "|" + Me);

            try
            {
                // Putting the assembly name in the Harmony id keeps each copy's patches apart.
                new Harmony("com.jalrero.valheim.zenbefen." + Me).CreateClassProcessor(typeof(Patches)).Patch();
                Log.LogInfo("character select: patched FejdStartup.UpdateCharacterList + ClearCharacterPreview (runs unless another Lanrorio copy outranks this one)");
            }
            catch (Exception ex) { Log.LogWarning("character select not patched, vanilla screen stays: " + ex.Message); }
        }

        private static readonly string Me = typeof(Core).Assembly.GetName().Name;
    }

    /// <summary>Runtime hooks on the game's FejdStartup.</summary>
    internal static class Patches
    {
        [HarmonyPatch(typeof(FejdStartup), "UpdateCharacterList")]
        [HarmonyPostfix]
        private static void Refresh(FejdStartup __instance)
        {
            if (!Core.Active) return;
            try { CharScreen.For(__instance)?.Refresh(); }
            catch (Exception e) { Core.Log.LogWarning("refresh failed: " + e); }
        }

        [HarmonyPatch(typeof(FejdStartup), "ClearCharacterPreview")]
        [HarmonyPrefix]
        private static bool NoPuff(FejdStartup __instance)
        {
            // Returning true lets the original method run unchanged.
            if (!Core.Active || CharScreen.Instance == null || !__instance.m_selectCharacterPanel.activeInHierarchy) return true;
            var puff = CharScreen.Preview(__instance);
            if (puff != null) UnityEngine.Object.Destroy(puff);
            // Preview returns a ref, so this clears the stored preview itself, and returning false
            // skips the original method.
            CharScreen.Preview(__instance) = null;
            return false;
        }
    }
}
