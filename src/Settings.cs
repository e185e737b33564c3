using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ForsakenPowers
{
    /// <summary>
    /// One boss power (a status effect named GP_…): the values in use and their config entries.
    /// </summary>
    internal class PowerCfg
    {
        public string Se, DisplayName, BossKey;

        /// <summary>The game's status effect of that name; null where the game lacks it.</summary>
        public StatusEffect Template;

        public bool Infinite, InCombo;
        public float Duration, Cooldown;

        /// <summary>The template's own values the first time it is seen; 0 until then.</summary>
        public float VanillaDuration, VanillaCooldown;

        public ConfigEntry<bool> InfiniteEntry, InComboEntry;
        public ConfigEntry<float> DurationEntry, CooldownEntry;
    }

    /// <summary>
    /// The settings of every power and the global rules, their config file, and what applies them
    /// to the game: the templates, activation, the cap and the host's profile.
    /// </summary>
    internal static class Settings
    {
        public static bool Multi, RequireDefeat, Share;
        public static int MaxActive;
        public static float Radius;
        public static readonly List<PowerCfg> Powers = new List<PowerCfg>();

        /// <summary>The values in memory came from the host; the player's file stays their own.</summary>
        public static bool FromHost;
        public static int HostCap;

        static ConfigEntry<bool> _multi, _requireDefeat, _share;
        static ConfigEntry<int> _maxActive;
        static ConfigEntry<float> _radius;

        // Effects whose vanilla values have been recorded: later looks see the applied values.
        static readonly HashSet<string> VanillaSeen = new HashSet<string>();

        static bool _saveDue;
        static float _lastEdit;

        const string RpcRequest = "ForsakenPowers_Request", RpcAnswer = "ForsakenPowers_Answer";

        public static void BindGlobal()
        {
            ConfigFile c = Plugin.Cfg;
            _multi = c.Bind("Global", "MultiplePowers", false, "Несколько сил одновременно: активация включает и силы, отмеченные InCombo.");
            _maxActive = c.Bind("Global", "MaxActive", 0, "Максимум сил на игроке при нескольких силах (0 — без ограничения).");
            _requireDefeat = c.Bind("Global", "RequireDefeat", true, "Только силы побеждённых боссов.");
            _share = c.Bind("Global", "ShareWithAllies", true, "Делиться силой с игроками в радиусе.");
            _radius = c.Bind("Global", "ShareRadius", 10f, "Радиус, в котором союзники получают силу (м).");
        }

        public static void BindKnownPowers()
        {
            Powers.Clear();
            VanillaSeen.Clear();
            Known("GP_Eikthyr", "Eikthyr", "defeated_eikthyr");
            Known("GP_TheElder", "The Elder", "defeated_gdking");
            Known("GP_Bonemass", "Bonemass", "defeated_bonemass");
            Known("GP_Moder", "Moder", "defeated_dragon");
            Known("GP_Yagluth", "Yagluth", "defeated_goblinking");
            Known("GP_Queen", "The Queen", "defeated_queen");
            Known("GP_Fader", "Fader", "defeated_fader");
        }

        static void Known(string se, string name, string bossKey)
        {
            var p = new PowerCfg { Se = se, DisplayName = name, BossKey = bossKey };
            Bind(p, 300f, 1200f);
            Powers.Add(p);
        }

        static void Bind(PowerCfg p, float duration, float cooldown)
        {
            ConfigFile c = Plugin.Cfg;
            p.DurationEntry = c.Bind(p.Se, "Duration", duration, "Длительность силы, секунд.");
            p.InfiniteEntry = c.Bind(p.Se, "Infinite", false, "Сила не спадает.");
            p.CooldownEntry = c.Bind(p.Se, "Cooldown", cooldown, "Откат после активации, секунд.");
            p.InComboEntry = c.Bind(p.Se, "InCombo", true, "Включается вместе с выбранной силой, когда разрешено несколько сил.");
        }

        static void Load(PowerCfg p)
        {
            if (p.DurationEntry == null) return; // a power that only the host has
            p.Duration = p.DurationEntry.Value;
            p.Infinite = p.InfiniteEntry.Value;
            p.Cooldown = p.CooldownEntry.Value;
            p.InCombo = p.InComboEntry.Value;
        }

        /// <summary>The file's values into the fields; a new world starts from the player's own file.</summary>
        public static void LoadFromConfig()
        {
            Multi = _multi.Value;
            MaxActive = _maxActive.Value;
            RequireDefeat = _requireDefeat.Value;
            Share = _share.Value;
            Radius = _radius.Value;
            foreach (var p in Powers) Load(p);
            FromHost = false;
            HostCap = 0;
        }

        /// <summary>
        /// Finds the GP_ effects of the game's database: sets each power's template, records vanilla
        /// values on first sight and adds a power for an effect that no power holds yet.
        /// </summary>
        public static void Discover()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (var p in Powers) p.Template = null;
            foreach (StatusEffect se in db.m_StatusEffects)
            {
                if (se == null || !se.name.StartsWith("GP_")) continue;
                PowerCfg p = Find(se.name);
                if (p == null)
                {
                    string shown = Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name;
                    p = new PowerCfg { Se = se.name, DisplayName = string.IsNullOrEmpty(shown) ? se.name : shown };
                    Bind(p, se.m_ttl, se.m_cooldown);
                    Load(p);
                    Powers.Add(p);
                    Plugin.Log.LogInfo("Найдена новая сила: " + se.name);
                }
                p.Template = se;
                if (VanillaSeen.Add(se.name))
                {
                    p.VanillaDuration = se.m_ttl;
                    p.VanillaCooldown = se.m_cooldown;
                }
            }
        }

        /// <summary>The values in use into the game's templates; ttl 0 is endless.</summary>
        public static void Apply()
        {
            foreach (var p in Powers)
            {
                if (p.Template == null) continue;
                p.Template.m_ttl = p.Infinite ? 0f : p.Duration;
                p.Template.m_cooldown = p.Cooldown;
            }
        }

        public static PowerCfg Find(string name) => Powers.Find(p => p.Se == name);

        public static void Commit(PowerCfg p)
        {
            if (!FromHost && p.DurationEntry != null)
            {
                p.DurationEntry.Value = p.Duration;
                p.InfiniteEntry.Value = p.Infinite;
                p.CooldownEntry.Value = p.Cooldown;
                p.InComboEntry.Value = p.InCombo;
                SaveDue();
            }
            Apply();
        }

        public static void CommitGlobal()
        {
            if (!FromHost)
            {
                _multi.Value = Multi;
                _maxActive.Value = MaxActive;
                _requireDefeat.Value = RequireDefeat;
                _share.Value = Share;
                _radius.Value = Radius;
                SaveDue();
            }
        }

        static void SaveDue()
        {
            _saveDue = true;
            _lastEdit = Time.unscaledTime;
        }

        /// <summary>Saves a due change once editing has paused for a second.</summary>
        public static void Tick()
        {
            if (_saveDue && Time.unscaledTime - _lastEdit >= 1f) SaveNow();
        }

        public static void SaveNow()
        {
            if (!_saveDue) return;
            _saveDue = false;
            Plugin.Cfg.Save();
            Plugin.Log.LogInfo("Настройки сохранены");
        }

        // ---------- Активация ----------

        /// <summary>The player's selected power.</summary>
        public static readonly AccessTools.FieldRef<Player, StatusEffect> GuardianSeRef =
            AccessTools.FieldRefAccess<Player, StatusEffect>("m_guardianSE");

        /// <summary>The player's own cooldown field: a write through it reaches the player.</summary>
        public static readonly AccessTools.FieldRef<Player, float> GuardianCooldown =
            AccessTools.FieldRefAccess<Player, float>("m_guardianPowerCooldown");

        /// <summary>
        /// The power itself, plus, with Multi, every other power in combo that the game has and
        /// that, with RequireDefeat, is defeated.
        /// </summary>
        public static List<StatusEffect> CollectPowers(StatusEffect power)
        {
            var group = new List<StatusEffect> { power };
            if (!Multi) return group;
            foreach (var p in Powers)
                if (p.InCombo && p.Template != null && p.Se != power.name && (!RequireDefeat || IsDefeated(p)))
                    group.Add(p.Template);
            return group;
        }

        /// <summary>The longest cooldown of the group.</summary>
        public static float CooldownFor(List<StatusEffect> group)
        {
            float cd = 0f;
            foreach (var e in group) cd = Mathf.Max(cd, e.m_cooldown);
            return cd;
        }

        /// <summary>
        /// How many GP_ powers one player may carry: MaxActive with Multi (0 is no limit), the host's
        /// cap too for a client; the smaller wins; int.MaxValue is no limit.
        /// </summary>
        public static int EffectiveCap
        {
            get
            {
                int cap = Multi && MaxActive > 0 ? MaxActive : int.MaxValue;
                if (IsClientOnServer && HostCap > 0) cap = Math.Min(cap, HostCap);
                return cap;
            }
        }

        /// <summary>The boss's global key is set; a power with no boss key counts as defeated.</summary>
        public static bool IsDefeated(PowerCfg p) =>
            string.IsNullOrEmpty(p.BossKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(p.BossKey));

        public static bool IsActiveOnLocal(string name)
        {
            var lp = Player.m_localPlayer;
            return lp != null && lp.GetSEMan().GetStatusEffects().Exists(e => e != null && e.name == name);
        }

        // ---------- Настройки хоста ----------

        public static bool IsClientOnServer => ZNet.instance != null && !ZNet.instance.IsServer();

        public static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register(RpcRequest, OnRequest);
            ZRoutedRpc.instance.Register(RpcAnswer, OnAnswer);
        }

        public static void RequestFromHost()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcRequest, new ZPackage());
            Plugin.Log.LogInfo("Запрошены настройки хоста");
        }

        /// <summary>The server answers the asking peer with its values, its cap and every power.</summary>
        static void OnRequest(long sender, ZPackage _)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var pkg = new ZPackage();
            pkg.Write(Multi);
            pkg.Write(MaxActive);
            pkg.Write(RequireDefeat);
            pkg.Write(Share);
            pkg.Write(Radius);
            pkg.Write(Multi ? MaxActive : 0);
            pkg.Write(Powers.Count);
            foreach (var p in Powers)
            {
                pkg.Write(p.Se);
                pkg.Write(p.Infinite);
                pkg.Write(p.Duration);
                pkg.Write(p.Cooldown);
                pkg.Write(p.InCombo);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, pkg);
            Plugin.Log.LogInfo("Отправлены настройки узлу " + sender);
        }

        /// <summary>A client takes the host's values in memory only.</summary>
        static void OnAnswer(long sender, ZPackage pkg)
        {
            if (!IsClientOnServer) return;
            Multi = pkg.ReadBool();
            MaxActive = pkg.ReadInt();
            RequireDefeat = pkg.ReadBool();
            Share = pkg.ReadBool();
            Radius = pkg.ReadSingle();
            HostCap = pkg.ReadInt();
            for (int i = pkg.ReadInt(); i > 0; i--)
            {
                string se = pkg.ReadString();
                PowerCfg p = Find(se);
                if (p == null) Powers.Add(p = new PowerCfg { Se = se, DisplayName = se });
                p.Infinite = pkg.ReadBool();
                p.Duration = pkg.ReadSingle();
                p.Cooldown = pkg.ReadSingle();
                p.InCombo = pkg.ReadBool();
            }
            FromHost = true;
            Apply();
            Plugin.Log.LogInfo("Получены настройки хоста");
        }
    }
}
