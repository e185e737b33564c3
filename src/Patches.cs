/*
 * Harmony patches that tie the game to Settings and PowerMenu. Settings are re-applied after the
 * object database loads or is copied, at game start and when the local player spawns. The
 * guardian-power calls are intercepted so that a second press removes an active power, and
 * activation applies a whole group with a custom cooldown, optionally to nearby players. A postfix
 * on status-effect adds trims "GP_" effects down to a cap. The remaining patches mute combat
 * buttons, attacks, mouse look, cursor capture and the game menu while PowerMenu reports the ring
 * or settings as open or combat as suppressed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ForsakenPowers
{
    /// <summary>
    /// Plugin applies each nested class separately, so a target that no longer exists disables only
    /// its own patch.
    /// </summary>
    internal static class Patches
    {
        /// <summary>Кнопки боя, которые гасятся, пока работает кольцо.</summary>
        private static bool IsCombat(string name) =>
            name == "Attack" || name == "SecondaryAttack" || name == "Block"
         || name == "JoyAttack" || name == "JoySecondaryAttack" || name == "JoyBlock";

        /// <summary>Кольцо открыто или бой ещё подавлен — кнопка боя гасится.</summary>
        private static bool BlockCombat(string name) => (PowerMenu.IsOpen || PowerMenu.SuppressCombat) && name != null && IsCombat(name);

        // ---------- Применение настроек ----------

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake
        {
            /// <summary>
            /// The postfix runs after the game's own Awake, once the database has been populated.
            /// </summary>
            private static void Postfix()
            {
                Settings.Discover();
                Settings.Apply();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDB_CopyOtherDB
        {
            /// <summary>
            /// Copying replaces the database contents, so discovery and application are repeated
            /// afterwards.
            /// </summary>
            private static void Postfix()
            {
                Settings.Discover();
                Settings.Apply();
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start
        {
            private static void Postfix()
            {
                // Config values are reloaded before applying, and the RPCs are registered once a
                // game session exists.
                Settings.LoadFromConfig();
                Settings.Apply();
                Settings.RegisterRpcs();
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned
        {
            private static void Postfix(Player __instance)
            {
                // Every spawning player passes through here; only the local one re-applies
                // settings.
                if (__instance != Player.m_localPlayer) return;
                Settings.Apply();
                if (Settings.IsClientOnServer) Settings.RequestFromHost(); // подтянуть значения и список из мира хоста
            }
        }

        // ---------- Повторная активация — снять силу ----------

        [HarmonyPatch(typeof(Player), "StartGuardianPower")]
        private static class Player_StartGuardianPower_Toggle
        {
            /// <summary>
            /// Intercepts only when toggling is enabled, the local player has a guardian power, and
            /// that same effect (matched by name hash) is active. Returning false skips the
            /// original, and a true result reports the press as handled.
            /// </summary>
            private static bool Prefix(Player __instance, ref bool __result)
            {
                if (__instance != Player.m_localPlayer || !Plugin.ToggleOff.Value) return true;
                StatusEffect current = Settings.GuardianSeRef(__instance);
                if (current == null) return true;
                SEMan sem = __instance.GetSEMan();
                StatusEffect active = null;
                foreach (var e in sem.GetStatusEffects())
                    if (e != null && e.NameHash() == current.NameHash()) { active = e; break; }
                if (active == null) return true;
                // The quiet flag is false here, unlike the cap patch, so the removal is not
                // silent.
                sem.RemoveStatusEffect(current.NameHash(), false);
                var pc = Settings.Find(current.name);
                // Falls back to the effect's asset name when Settings has no entry for it.
                __instance.Message(MessageHud.MessageType.TopLeft,
                    UiLocalizer.T("Сила снята: ", "Power removed: ") + (pc != null ? pc.DisplayName : current.name));
                __result = true;
                return false;
            }
        }

        // ---------- Контроль кулдауна, общего пула и совмещения ----------

        [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
        private static class Player_ActivateGuardianPower
        {
            /// <summary>
            /// Whenever a guardian power is set, the original never runs and this prefix does the
            /// whole activation. An active cooldown refuses the press with a false result.
            /// </summary>
            private static bool Prefix(Player __instance, ref bool __result)
            {
                StatusEffect power = Settings.GuardianSeRef(__instance);
                if (power == null) return true; // без силы — поведение игры не меняется

                // The cooldown is held by reference, so the assignment below writes straight into
                // the player's stored value.
                ref float cd = ref Settings.GuardianCooldown(__instance);
                if (cd > 0f) { __result = false; return false; }

                List<StatusEffect> group = Settings.CollectPowers(power);
                var targets = new List<Player>();
                // The radius is clamped to at least 1 before searching.
                if (Settings.Share)
                    Player.GetPlayersInRange(__instance.transform.position, Mathf.Max(1f, Settings.Radius), targets);
                // The range search may already include the caller; the check adds it only when
                // missing, which also covers sharing being off.
                if (!targets.Contains(__instance)) targets.Add(__instance);

                foreach (Player t in targets)
                    foreach (StatusEffect e in group)
                        t.GetSEMan().AddStatusEffect(e.NameHash(), true, 0, 0f, -1);

                // The new cooldown comes from the whole applied group rather than from the single
                // selected power.
                cd = Settings.CooldownFor(group);
                __result = true;
                return false;
            }
        }

        // ---------- Бой во время работы кольца ----------

        /// <summary>
        /// Пока открыто меню настроек или в быстром кольце зажата мышь, игрок не получает ввод.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class PlayerController_TakeInput
        {
            /// <summary>
            /// The settings menu blocks all input. The quick ring blocks input while its own mouse
            /// button is down, and while any mouse is held during the ring or combat suppression.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (PowerMenu.Mode == MenuMode.Settings) { __result = false; return; }
                if (PowerMenu.QuickOpen && PowerMenu.RingMouseDown) { __result = false; return; }
                if ((PowerMenu.QuickOpen || PowerMenu.SuppressCombat) && PowerMenu.MouseHeld) __result = false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetButton", new[] { typeof(string) })]
        private static class ZInput_GetButton
        {
            // __0 is the button name, bound by position. Null names and non-combat buttons pass
            // through to the game, and blocked ones read as not pressed.
            private static bool Prefix(string __0, ref bool __result)
            {
                if (!BlockCombat(__0)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonDown", new[] { typeof(string) })]
        private static class ZInput_GetButtonDown
        {
            // Same rule as GetButton, so a press cannot register through the down edge either.
            private static bool Prefix(string __0, ref bool __result)
            {
                if (!BlockCombat(__0)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonUp", new[] { typeof(string) })]
        private static class ZInput_GetButtonUp
        {
            // Same rule for the release edge.
            private static bool Prefix(string __0, ref bool __result)
            {
                if (!BlockCombat(__0)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>Удар, пущенный не с кнопки, обходит ZInput — закрываем и его.</summary>
        [HarmonyPatch]
        private static class Humanoid_StartAttack
        {
            /// <summary>
            /// DeclaredMethod finds only a method declared on that exact type, so the base and the
            /// Player override are each patched when present. A missing one is skipped rather than
            /// failing the class.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                var h = AccessTools.DeclaredMethod(typeof(Humanoid), "StartAttack");
                if (h != null) yield return h;
                var p = AccessTools.DeclaredMethod(typeof(Player), "StartAttack");
                if (p != null) yield return p;
            }

            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // Creatures and other players keep attacking normally.
                if (__instance != Player.m_localPlayer) return true;
                if (!PowerMenu.IsOpen && !PowerMenu.SuppressCombat) return true;
                __result = false;
                return false;
            }
        }

        // ---------- Потолок пула сил ----------

        /// <summary>
        /// Потолок пула: если сил сверх <see cref="Settings.EffectiveCap"/>, снимаются самые давно
        /// действующие. Новая сила всегда остаётся.
        /// </summary>
        [HarmonyPatch]
        private static class SEMan_AddStatusEffect_Cap
        {
            /// <summary>
            /// Targets the first declared AddStatusEffect overload whose first parameter is a
            /// StatusEffect, because that overload returns the effect that was actually added.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(SEMan)))
                {
                    if (m.Name != "AddStatusEffect") continue;
                    var ps = m.GetParameters();
                    if (ps.Length > 0 && ps[0].ParameterType == typeof(StatusEffect)) return m;
                }
                return null;
            }

            /// <summary>
            /// Reads the private elapsed-time field that the sort below relies on.
            /// </summary>
            private static readonly AccessTools.FieldRef<StatusEffect, float> TimeRef =
                AccessTools.FieldRefAccess<StatusEffect, float>("m_time");

            /// <summary>
            /// One shared list is cleared and refilled on each call instead of allocating.
            /// </summary>
            private static readonly List<StatusEffect> OtherPowers = new List<StatusEffect>();

            private static void Postfix(SEMan __instance, StatusEffect __result)
            {
                // A null result means nothing was added. Only effects whose asset name starts with
                // "GP_" count toward the cap.
                if (__result == null || !__result.name.StartsWith("GP_")) return;
                // The cap is clamped to at least 1. With a cap of 2 and three older powers active,
                // excess is 3 + 1 - 2 = 2, so the two oldest are removed and the newest older one
                // stays with the new power.
                int max = Mathf.Max(1, Settings.EffectiveCap);
                OtherPowers.Clear();
                foreach (var e in __instance.GetStatusEffects())
                    if (e != null && e != __result && e.name.StartsWith("GP_")) OtherPowers.Add(e);
                int excess = OtherPowers.Count + 1 - max;
                if (excess <= 0) return;
                // Порядок GetStatusEffects — не порядок добавления, поэтому сортируем: сначала
                // самые старые, то есть с наибольшим истекшим временем.
                OtherPowers.Sort((x, y) => TimeRef(y).CompareTo(TimeRef(x)));
                // Removal walks from the front of the sorted list, which holds the longest-running
                // effects first.
                for (int i = 0; i < excess && i < OtherPowers.Count; i++)
                    __instance.RemoveStatusEffect(OtherPowers[i].NameHash(), true); // true = тихо, иначе чат заспамит
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]
        private static class ZInput_GetMouseDelta
        {
            private static void Postfix(ref Vector2 __result)
            {
                // Zeroed while the quick ring is open, so moving the mouse to aim at a slice does
                // not turn the camera.
                if (PowerMenu.QuickOpen) __result = Vector2.zero;
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class Player_TakeInput
        {
            private static void Postfix(ref bool __result)
            {
                // Any open menu state stops the player from taking input.
                if (PowerMenu.IsOpen) __result = false;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class GameCamera_UpdateMouseCapture
        {
            /// <summary>
            /// While the menu is open the game's capture logic is skipped entirely, so it cannot
            /// relock or hide the cursor that was just released.
            /// </summary>
            private static bool Prefix()
            {
                if (!PowerMenu.IsOpen) return true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Menu), "Update")]
        private static class Menu_Update
        {
            private static bool Prefix()
            {
                // Skips the game menu while the power menu is open, on its closing frame and on
                // the frame after. With ClosedFrame 100, frames 100 and 101 are skipped and frame
                // 102 runs normally.
                return !PowerMenu.IsOpen && Time.frameCount - PowerMenu.ClosedFrame > 1;
            }
        }
    }
}
