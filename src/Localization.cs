/*
 * Picks the mod's interface language and hooks its settings menu into a separately installed hub
 * plugin. Both go through reflection, so nothing here compiles against those internals.
 * UiLocalizer turns the Language setting into a yes/no Russian flag, and in Auto mode it asks the
 * game's own localization object. ModHubBridge loads the icon once and searches the hub's assembly
 * for a public static registration method. It fills that method's parameters from the guid, title,
 * description and open callback, invokes the first one it can satisfy, and then looks for a
 * separate icon setter. A false result from TryRegister tells Plugin to keep its fallback key
 * active.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace ForsakenPowers
{
    /// <summary>
    /// Auto defers to whatever language the game itself reports; Russian and English force the
    /// choice.
    /// </summary>
    public enum UiLanguage { Auto, Russian, English }

    /// <summary>
    /// Язык мода: настройка <c>General/Language</c>. Auto повторяет язык самой игры.
    /// </summary>
    internal static class UiLocalizer
    {
        /// <summary>
        /// Stays null until Bind runs; Ru treats a null entry the same as Auto.
        /// </summary>
        internal static ConfigEntry<UiLanguage> Setting;

        /// <summary>
        /// Resolved once by name, because the method is not public; if the lookup fails the field
        /// is null and Ru falls back to English.
        /// </summary>
        private static readonly MethodInfo GetSelectedLanguage =
            AccessTools.Method(typeof(Localization), "GetSelectedLanguage");

        public static void Bind(ConfigFile cfg)
        {
            // The default is Auto, so a fresh config follows the game's language.
            Setting = cfg.Bind("General", "Language", UiLanguage.Auto,
                "Interface language / Язык интерфейса: Auto (как в игре), Russian, English.");
        }

        /// <summary>
        /// Resolves to true only for Russian, or for Auto when the game reports "Russian"
        /// (case-insensitive). A missing localization instance, a missing method or any exception
        /// from the reflected call yields false, so English is the fallback.
        /// </summary>
        public static bool Ru
        {
            get
            {
                UiLanguage v = Setting?.Value ?? UiLanguage.Auto;
                if (v == UiLanguage.Russian) return true;
                if (v == UiLanguage.English) return false;
                try
                {
                    if (Localization.instance != null && GetSelectedLanguage != null)
                        return string.Equals(GetSelectedLanguage.Invoke(Localization.instance, null) as string,
                                             "Russian", StringComparison.OrdinalIgnoreCase);
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Both strings are always evaluated by the caller; only the choice depends on Ru, which
        /// re-reads the setting on every call.
        /// </summary>
        public static string T(string ru, string en) => Ru ? ru : en;
    }

    /// <summary>
    /// Встраивание в ModHub через рефлексию: API ModHub ещё не стабилизирован, поэтому жёсткая
    /// компиляция против него превратит любое изменение ModHub в падение мода. При любом промахе
    /// метод отдаёт false — тогда меню откроет резервная клавиша.
    /// </summary>
    internal static class ModHubBridge
    {
        /// <summary>
        /// The same constant feeds Plugin's soft-dependency attribute, so the load order and the
        /// lookup in TryRegister stay in agreement.
        /// </summary>
        public const string ModHubGuid = "fentafen.modhub";

        /// <summary>
        /// The texture and sprite are created together by LoadIcon and reused for every later
        /// registration attempt.
        /// </summary>
        private static UnityEngine.Texture2D _iconTex;
        private static UnityEngine.Sprite _iconSprite;

        /// <summary>
        /// Builds "icon.png" in the directory of the plugin DLL. If the directory is null the bare
        /// file name remains, and any exception gives an empty string.
        /// </summary>
        public static string IconPath
        {
            get
            {
                try
                {
                    return System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "", "icon.png");
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Runs at most once successfully: a loaded texture short-circuits, while a failed load
        /// leaves both fields null so later code offers no icon.
        /// </summary>
        private static void LoadIcon()
        {
            if (_iconTex != null) return;
            try
            {
                // Иконка зашита в DLL как ресурс — так мод остаётся одним файлом и работает и в
                // r2modman (он может выкинуть icon.png из папки при установке), и для ModHub.
                byte[] bytes = null;
                using (System.IO.Stream s = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("ForsakenPowers.icon.png"))
                {
                    if (s != null)
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                        {
                            s.CopyTo(ms);
                            bytes = ms.ToArray();
                        }
                }
                // The file beside the DLL is consulted only when the embedded resource is absent.
                if (bytes == null && System.IO.File.Exists(IconPath))
                    bytes = System.IO.File.ReadAllBytes(IconPath);
                if (bytes == null) return;
                // The 2x2 size is only a placeholder that LoadImage replaces with the decoded PNG
                // dimensions. HideAndDontSave keeps scene changes and unused-asset unloading from
                // destroying the cached texture.
                _iconTex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false)
                    { name = "ForsakenPowers_icon", hideFlags = UnityEngine.HideFlags.HideAndDontSave };
                UnityEngine.ImageConversion.LoadImage(_iconTex, bytes);
                // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                // unit.
                _iconSprite = UnityEngine.Sprite.Create(_iconTex,
                    new UnityEngine.Rect(0, 0, _iconTex.width, _iconTex.height), new UnityEngine.Vector2(0.5f, 0.5f), 100f);
                _iconSprite.name = "ForsakenPowers_icon";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Не удалось загрузить иконку: " + e.Message);
            }
        }

        /// <summary>
        /// Accepts Sprite exactly, or Texture and any subclass of it.
        /// </summary>
        private static bool IsIconType(Type t)
        {
            return t == typeof(UnityEngine.Sprite) || typeof(UnityEngine.Texture).IsAssignableFrom(t);
        }

        /// <summary>
        /// Returns false when the hub plugin is absent, when no candidate method can be filled, or
        /// when any step throws. An exception from an invoked candidate ends the whole attempt, and
        /// the remaining candidates are not tried.
        /// </summary>
        public static bool TryRegister(string guid, string title, string description, Action open)
        {
            try
            {
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ModHubGuid, out BepInEx.PluginInfo hub)
                    || hub.Instance == null)
                {
                    Plugin.Log.LogWarning("ModHub не найден — включена резервная клавиша.");
                    return false;
                }

                LoadIcon();
                Type[] types;
                // If some hub types fail to load, the ones that did load are still searched.
                try { types = hub.Instance.GetType().Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

                // Сначала перегрузки с иконкой, затем — с наибольшим числом строк.
                var candidates = types
                    .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    .Where(m => m.Name.IndexOf("Register", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Where(m => m.GetParameters().Any(p => p.ParameterType == typeof(Action)))
                    .OrderByDescending(m => m.GetParameters().Any(p => IsIconType(p.ParameterType) || IsIconName(p)))
                    .ThenByDescending(m => m.GetParameters().Count(p => p.ParameterType == typeof(string)))
                    .ToList();

                // BuildArgs returns null for a method with a required value-type parameter it
                // cannot fill, and such a method is skipped in favour of the next one in the
                // ordering.
                foreach (MethodInfo m in candidates)
                {
                    object[] args = BuildArgs(m.GetParameters(), guid, title, description, open);
                    if (args == null) continue;
                    m.Invoke(null, args);
                    Plugin.Log.LogInfo("Встроился в ModHub через " + Describe(m));
                    // Runs even when the chosen registration call already took an icon.
                    TrySetIconSeparately(types, guid, title);
                    return true;
                }

                Plugin.Log.LogWarning("В ModHub не найден подходящий метод регистрации. Доступные публичные статические методы:");
                LogAll(types);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ошибка встраивания в ModHub: " + (e.InnerException ?? e).Message);
            }
            return false;
        }

        /// <summary>
        /// Unlike TryRegister, each icon call is wrapped on its own, so one throwing method lets
        /// the next one be tried. The first successful call ends the search.
        /// </summary>
        private static void TrySetIconSeparately(Type[] types, string guid, string title)
        {
            if (_iconSprite == null) return;
            var methods = types
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Where(m => m.Name.IndexOf("Icon", StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(m => m.GetParameters().Any(p => IsIconType(p.ParameterType)));
            foreach (MethodInfo m in methods)
            {
                // Passes an empty description and a null callback, because icon setters receive
                // only identity strings and the image.
                object[] args = BuildArgs(m.GetParameters(), guid, title, "", null);
                if (args == null) continue;
                try
                {
                    m.Invoke(null, args);
                    Plugin.Log.LogInfo("Иконка передана в ModHub через " + Describe(m));
                    return;
                }
                catch (Exception e) { Plugin.Log.LogWarning(Describe(m) + ": " + (e.InnerException ?? e).Message); }
            }
            Plugin.Log.LogInfo("Отдельного метода для иконки в ModHub нет; icon.png лежит рядом с DLL: " + IconPath);
        }

        /// <summary>
        /// The name must be a string parameter mentioning icon, image or png; such a parameter
        /// receives IconPath instead of a text value.
        /// </summary>
        private static bool IsIconName(ParameterInfo p)
        {
            string n = (p.Name ?? "").ToLowerInvariant();
            return p.ParameterType == typeof(string) && (n.Contains("icon") || n.Contains("image") || n.Contains("png"));
        }

        /// <summary>
        /// Fills by type first: callbacks, sprite, texture, plugin instance and plugin info.
        /// Strings are then matched by parameter name, and only unmatched strings take guid, title
        /// and description in order, then "". The counter advances on every string, named or not.
        /// For example, (string a, string b, string c, string d, Action e) gets guid, title, desc,
        /// "" and open.
        /// </summary>
        private static object[] BuildArgs(ParameterInfo[] ps, string guid, string title, string desc, Action open)
        {
            var args = new object[ps.Length];
            int str = 0;
            var strings = new[] { guid, title, desc };
            for (int i = 0; i < ps.Length; i++)
            {
                var p = ps[i];
                Type t = p.ParameterType;
                string name = (p.Name ?? "").ToLowerInvariant();

                if (t == typeof(Action)) { args[i] = open; continue; }
                if (t == typeof(UnityEngine.Sprite)) { args[i] = _iconSprite; continue; }
                // The parameter type must be a Texture that can hold a Texture2D, so Texture or
                // Texture2D qualify but an unrelated texture subclass does not.
                if (typeof(UnityEngine.Texture).IsAssignableFrom(t) && t.IsAssignableFrom(typeof(UnityEngine.Texture2D)))
                    { args[i] = _iconTex; continue; }
                if (t.IsAssignableFrom(typeof(Plugin)) && typeof(BepInEx.BaseUnityPlugin).IsAssignableFrom(t))
                    { args[i] = Plugin.Instance; continue; }
                if (t == typeof(BepInEx.PluginInfo)) { args[i] = Plugin.Instance.Info; continue; }

                if (t == typeof(string))
                {
                    if (IsIconName(p)) { args[i] = IconPath; }
                    else if (name.Contains("guid") || name == "id" || name.EndsWith("id")) args[i] = guid;
                    else if (name.Contains("desc") || name.Contains("tooltip")) args[i] = desc;
                    else if (name.Contains("name") || name.Contains("title") || name.Contains("label") || name.Contains("display")) args[i] = title;
                    else if (name.Contains("version")) args[i] = Plugin.Version;
                    else args[i] = str < strings.Length ? strings[str] : "";
                    str++;
                    continue;
                }

                // Any other parameter uses its declared default when optional, null when it is a
                // reference type, and otherwise makes the method unusable.
                if (p.IsOptional) args[i] = p.DefaultValue is DBNull ? null : p.DefaultValue;
                else if (!t.IsValueType) args[i] = null;
                else return null;
            }
            return args;
        }

        /// <summary>
        /// Produces "Namespace.Type.Method(Type name, ...)" for log lines.
        /// </summary>
        private static string Describe(MethodInfo m) =>
            m.DeclaringType?.FullName + "." + m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")";

        private static void LogAll(Type[] types)
        {
            // DeclaredOnly keeps inherited statics from being listed again under every derived
            // type.
            foreach (Type t in types)
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                Plugin.Log.LogWarning("  " + Describe(m));
        }
    }
}
