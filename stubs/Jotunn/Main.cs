// Stand-in for Jotunn's plug-in entry (Jotunn.Main), its Logger and the game hooks through which
// its managers register custom content: ZNetScene.Awake, ObjectDB.Awake / CopyOtherDB and
// Localization.SetupLanguage, patched with Harmony as Jotunn does.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        private Harmony m_harmony;

        private void Awake()
        {
            m_harmony = new Harmony(ModGuid);
            m_harmony.PatchAll(typeof(Main).Assembly);
        }

        private void OnDestroy() => m_harmony?.UnpatchSelf();
    }

    public static class Logger
    {
        private static readonly BepInEx.Logging.ManualLogSource s_source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        public static void LogDebug(object data) => s_source.LogDebug(data);
        public static void LogInfo(object data) => s_source.LogInfo(data);
        public static void LogMessage(object data) => s_source.LogMessage(data);
        public static void LogWarning(object data) => s_source.LogWarning(data);
        public static void LogError(object data) => s_source.LogError(data);
        public static void LogFatal(object data) => s_source.LogFatal(data);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Hook
    {
        private static void Postfix(ZNetScene __instance) => PrefabManager.Instance.RegisterAll(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Hook
    {
        private static void Prefix() => PrefabManager.Instance.RaiseVanillaPrefabsAvailable();

        private static void Postfix(ObjectDB __instance)
        {
            ItemManager.Instance.RegisterAll(__instance);
            ItemManager.RaiseItemsRegistered();
            PieceManager.RaisePiecesRegistered();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_Hook
    {
        private static void Postfix(ObjectDB __instance)
        {
            ItemManager.Instance.RegisterAll(__instance);
            ItemManager.RaiseItemsRegisteredFejd();
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class Localization_SetupLanguage_Hook
    {
        private static void Postfix(Localization __instance, string language) => LocalizationManager.Instance.Apply(__instance, language);
    }
}

namespace Jotunn.Utils
{
    /// <summary>The plug-in names this namespace in using directives; no member of it is called.</summary>
    internal static class NamespaceAnchor { }
}

namespace Jotunn.Extensions
{
    /// <summary>The plug-in names this namespace in using directives; no member of it is called.</summary>
    internal static class NamespaceAnchor { }
}
