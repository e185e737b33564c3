/*
 * BepInEx entry point that binds all configuration, writes it once and attaches the PowerMenu
 * component. It then applies each patch class and tries to register the menu with the hub plugin.
 * Each frame it ticks Settings and, only when registration failed, opens the menu on the fallback
 * key. On destroy it saves settings and removes its patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ForsakenPowers
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(ModHubBridge.ModHubGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentafen.forsakenpowers";
        public const string ModName = "ForsakenPowers";
        public const string Version = "1.4.0";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigFile Cfg;

        internal static ConfigEntry<KeyboardShortcut> FallbackKey;
        internal static ConfigEntry<KeyboardShortcut> RingKey;
        internal static ConfigEntry<bool> ToggleOff;

        private Harmony _harmony;
        private bool _hubRegistered;

        /// <summary>
        /// The static references are set first because the code called below reads Log, Cfg and
        /// Instance.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg = Config;
            // Все bind-и идут пачкой, а файл пишется один раз в конце: иначе каждый Bind
            // переписывал бы ForsakenPowers.cfg.
            Config.SaveOnConfigSet = false;

            FallbackKey = Config.Bind("General", "FallbackKey", new KeyboardShortcut(KeyCode.F8),
                "Резервная клавиша меню настроек. Работает ТОЛЬКО если не удалось встроиться в ModHub.");
            ToggleOff = Config.Bind("General", "ReactivateRemoves", true,
                "Повторная активация уже действующей силы снимает её (без отката). Личная настройка.");
            RingKey = Config.Bind("General", "QuickRingKey", new KeyboardShortcut(KeyCode.G),
                "Клавиша быстрого кольца сил: зажать, навести на силу, отпустить — сила активируется. Личная настройка.");

            UiLocalizer.Bind(Config);
            Settings.BindGlobal();
            Settings.BindKnownPowers();
            Settings.LoadFromConfig();
            // The single explicit save writes every binding made above in one pass.
            Config.Save();

            gameObject.AddComponent<PowerMenu>();

            _harmony = new Harmony(Guid);
            // Each nested patch class gets its own processor, so one failed patch is logged and
            // the rest still apply.
            foreach (var t in typeof(Patches).GetNestedTypes(AccessTools.all))
            {
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (System.Exception e) { Log.LogWarning($"Патч {t.Name} не применён: {e.Message}"); }
            }

            Log.LogInfo($"{ModName} {Version} загружен");

            // The result decides whether Update honours the fallback key.
            _hubRegistered = ModHubBridge.TryRegister(Guid, "Forsaken Powers", "Duration, cooldown and combo of boss powers", () => PowerMenu.Instance.Open());
        }

        private void Update()
        {
            // Runs every frame regardless of menu or registration state.
            Settings.Tick();

            // Резерв: если встроиться в ModHub не удалось — меню открывается клавишей.
            if (!_hubRegistered && !PowerMenu.IsOpen && FallbackKey.Value.IsDown()
                && Player.m_localPlayer != null)
                PowerMenu.Instance.Open();
        }

        private void OnDestroy()
        {
            // Settings are saved before the patches are removed.
            Settings.SaveNow();
            _harmony?.UnpatchSelf();
        }
    }
}
