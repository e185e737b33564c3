using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ForsakenPowers
{
    public enum MenuMode { None, Settings, Quick }

    // The whole in-game interface: a settings screen and a quick activation ring
    // opened by holding the ring key. On a server both show the host's settings
    // once they have been received.
    public class PowerMenu : MonoBehaviour
    {
        /// <summary>
        /// Both methods are looked up by name at load. Either may be null, which Activate
        /// tolerates.
        /// </summary>
        static readonly MethodInfo SetGuardianPowerM = AccessTools.Method(typeof(Player), "SetGuardianPower", new[] { typeof(string) });
        static readonly MethodInfo StartGuardianPowerM = AccessTools.Method(typeof(Player), "StartGuardianPower");

        public static PowerMenu Instance;
        public static bool QuickOpen { get { return Mode == MenuMode.Quick; } }
        public static MenuMode Mode = MenuMode.None;

        // Frame of the last close.
        public static int ClosedFrame = -10;

        public static bool IsOpen { get { return Mode != MenuMode.None; } }

        public static bool RingMouseDown;

        public static bool MouseHeld
        {
            get
            {
                // Returns false when input can't be read.
                try { return UnityInput.Current.GetMouseButton(0) || UnityInput.Current.GetMouseButton(1); }
                catch { return false; }
            }
        }

        void Awake() { Instance = this; }

        public void Open()
        {
            if (Player.m_localPlayer == null) return;
            // The power list is refreshed each time a menu opens.
            Settings.Discover();
            _waitingKey = false;
            Mode = MenuMode.Settings;
        }

        void OpenQuick()
        {
            Settings.Discover();
            _hovered = -1;
            _holding = true;
            _openTime = Time.unscaledTime;
            Mode = MenuMode.Quick;
            SuppressCombat = true;
        }
        // Set when the menu closes, so attacks for a moment afterwards don't
        // strike by accident.
        public static bool SuppressCombat;
        static float _closeTime;

        public void Close()
        {
            Mode = MenuMode.None;
            RingMouseDown = false;
            // The close frame and close time let input in the same and following frames be told
            // apart from menu clicks.
            ClosedFrame = Time.frameCount;
            SuppressCombat = true;
            _closeTime = Time.unscaledTime;
            // Leave no text field holding keyboard focus.
            GUIUtility.keyboardControl = 0;
            _waitingKey = false;
            _buf.Clear();
            // Settings are saved on every close, whichever way the menu was closed.
            Settings.SaveNow();
        }

        void Update()
        {
            var lp = Player.m_localPlayer;
            // The menu closes if the local player disappears while it is open.
            if (IsOpen && lp == null) { Close(); return; }
            // The pending power is processed every frame, also after the menu has closed.
            if (_pendingActivate != null) TryPendingActivate(lp);

            if (SuppressCombat && !IsOpen)
            {
                bool held = UnityInput.Current.GetMouseButton(0) || UnityInput.Current.GetMouseButton(1);
                float since = Time.unscaledTime - _closeTime;
                // Combat is released once 0.35 s have passed with no mouse button held, or after 2
                // s regardless.
                if ((since > 0.35f && !held) || since > 2f) SuppressCombat = false;
            }

            KeyCode key = Plugin.RingKey.Value.MainKey;
            // With no key assigned, the rest of Update is skipped too, so an open ring then closes
            // only by a click or Escape.
            if (key == KeyCode.None) return;
            bool down = UnityInput.Current.GetKeyDown(key), hold = UnityInput.Current.GetKey(key);

            if (Mode == MenuMode.None)
            {
                if (down && CanOpenQuick()) OpenQuick();
            }
            else if (Mode == MenuMode.Quick)
            {
                if (_holding && !hold)
                {
                    _holding = false;
                    // Releasing the key after more than 0.25 s fires the hovered power and closes
                    // the ring.
                    if (Time.unscaledTime - _openTime > HoldThreshold)
                    {
                        // The index is rechecked against the list, since the list can change while
                        // the ring is open.
                        if (_hovered >= 0 && _hovered < Settings.Powers.Count)
                        { _pendingActivate = Settings.Powers[_hovered]; _pendingSince = Time.unscaledTime; }
                        Close();
                    }
                    // A quick tap keeps the ring open until the next click, so the
                    // player can read the rings before committing to one.
                }
                else if (!_holding && down)
                {
                    Close();
                }
            }
        }

        static bool CanOpenQuick()
        {
            var lp = Player.m_localPlayer;
            if (lp == null || lp.IsDead()) return false;
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus()) return false;
                // Any open game window or text entry blocks the ring, so typing the key there
                // doesn't open it.
                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
                if (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) return false;
            }
            catch { /* a game menu moved; better to allow the ring than to lock it out */ }
            return true;
        }

        // Activation leaves the ring the same frame, so the mouse button is usually
        // still down.
        PowerCfg _pendingActivate;
        float _pendingSince;

        // Runs the power picked in the ring shortly after it closes: waits up to
        // 1 s for the mouse to be released, fires at once while the guardian power
        // is on cooldown, otherwise waits for the current attack to end, and gives
        // up after 2 s.
        void TryPendingActivate(Player lp)
        {
            if (lp == null) { _pendingActivate = null; return; }
            float age = Time.unscaledTime - _pendingSince;
            if (age > 2f) { _pendingActivate = null; return; }
            // The first second is spent waiting for the button release, so the click that picked
            // the power doesn't also reach the game.
            if (MouseHeld && age < 1f) return;
            var pending = _pendingActivate;
            bool off = Settings.GuardianCooldown(lp) <= 0f;
            // While the cooldown runs, the pending power is cleared before the call, so it gets
            // exactly one try and is never retried.
            if (!off) { _pendingActivate = null; Activate(pending); return; }
            // When the power is ready, it waits for the current attack to finish.
            if (lp.InAttack()) return;
            // A refused start leaves the power pending, so it is retried each frame until the 2 s
            // limit.
            if (Activate(pending)) _pendingActivate = null;
        }

        // Returns false only when the game refused to start the power, so the
        // caller may try again.
        static bool Activate(PowerCfg p)
        {
            var lp = Player.m_localPlayer;
            // A missing player or template reports success, so the pending activation is dropped
            // instead of retried.
            if (lp == null || p.Template == null) return true;
            if (Settings.RequireDefeat && !Settings.IsDefeated(p))
            { lp.Message(MessageHud.MessageType.Center, UiLocalizer.T("Сначала победи этого босса", "Defeat this boss first"), 0, null); return true; }

            var cur = Settings.GuardianSeRef(lp);
            // The power is switched only when its name differs from the one already held, so the
            // same power is just started again.
            bool same = cur != null && cur.name == p.Se;
            if (!same)
            {
                SetGuardianPowerM?.Invoke(lp, new object[] { p.Se });
            }
            if (StartGuardianPowerM == null) return true;
            object r = StartGuardianPowerM.Invoke(lp, null);
            // A method with no bool result makes Invoke return null, which counts as success. Only
            // an explicit false asks for a retry.
            return !(r is bool) || (bool)r;
        }

        void OnGUI()
        {
            if (Mode == MenuMode.None) return;
            UiStyle.Ensure();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Scale the interface by screen height: the same size in a small
            // window and full screen.
            float scale = Screen.height / VH;
            float vw = Screen.width / scale;
            var baseM = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            var oldM = GUI.matrix;
            GUI.matrix = baseM;
            GUI.depth = -1000;

            Event e = Event.current;
            // While a key is being captured, Escape only cancels the capture. The else-if keeps it
            // from also closing the menu.
            if (_waitingKey && e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
            {
                if (e.keyCode != KeyCode.Escape)
                {
                    Plugin.RingKey.Value = new KeyboardShortcut(e.keyCode);
                    Plugin.Cfg.Save();
                }
                _waitingKey = false;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); Close(); GUI.matrix = oldM; return; }

            if (Mode == MenuMode.Quick) DrawQuick(e, vw, baseM);
            else DrawSettings(e, vw, baseM);
            GUI.matrix = oldM;
        }

        const float VH = 1080f, Side = 400f;
        const float Gap = 36f;
        const float HoldThreshold = 0.25f;

        void DrawQuick(Event e, float vw, Matrix4x4 baseM)
        {
            var powers = Settings.Powers;
            int n = powers.Count;
            if (n == 0) return;
            float rIn = 135f;
            Vector2 c = new Vector2(vw * 0.5f, 540f);
            // The hover is recomputed on every event. The quick ring uses fixed radii of 135 to
            // 300.
            _hovered = SectorAt(e.mousePosition, c, rIn, 300f, n);

            if (e.type == EventType.MouseDown && (e.button == 0 || e.button == 1))
            {
                RingMouseDown = true;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && (e.button == 0 || e.button == 1))
            {
                RingMouseDown = false;
                // Both buttons close the ring; only the left one picks the
                // hovered power.
                if (e.button == 0 && _hovered >= 0)
                { _pendingActivate = powers[_hovered]; _pendingSince = Time.unscaledTime; }
                e.Use();
                Close();
            }
            else
            {
                // Drawing is done only for events other than the clicks handled above.
                GUI.DrawTexture(new Rect(0, 0, vw, VH), UiStyle.DimLight);
                DrawWheel(c, rIn, 300f, -1, baseM,
                    p => Settings.RequireDefeat && !Settings.IsDefeated(p),
                    p => Settings.RequireDefeat && !Settings.IsDefeated(p) ? UiLocalizer.T("не побеждён", "not defeated") : (p.Infinite ? UiLocalizer.T("бесконечно", "infinite") : Fmt(p.Duration)));

                // The centre shows the hovered power, or else the one currently held.
                float r0 = rIn - 10f;
                GUI.DrawTexture(new Rect(c.x - r0, c.y - r0, r0 * 2f, r0 * 2f), UiStyle.Disc);
                var lp = Player.m_localPlayer;
                PowerCfg shown = _hovered >= 0 ? powers[_hovered] : null;
                if (shown == null && lp != null)
                {
                    StatusEffect cur = Settings.GuardianSeRef(lp);
                    if (cur != null) shown = Settings.Find(cur.name);
                }
                if (shown != null)
                {
                    StatusEffect se = shown.Template;
                    float icon = r0 * 0.62f;
                    UiStyle.DrawSprite(new Rect(c.x - icon * 0.5f, c.y - r0 * 0.78f, icon, icon),
                        se != null ? se.m_icon : null, Color.white);
                    GUI.Label(new Rect(c.x - r0 * 0.85f, c.y - r0 * 0.12f, r0 * 1.7f, 30f), shown.DisplayName.ToUpperInvariant(), UiStyle.CenterName);
                }
                if (lp != null)
                {
                    float cd = Settings.GuardianCooldown(lp);
                    string info = cd > 0f ? UiLocalizer.T("Откат: ", "Cooldown: ") + Fmt(cd) : UiLocalizer.T("<color=#99d173>Готово</color>", "<color=#99d173>Ready</color>");
                    if (shown != null && Plugin.ToggleOff.Value && Settings.IsActiveOnLocal(shown.Se))
                        info = UiLocalizer.T("<color=#e6c172>Активна — выбери, чтобы снять</color>", "<color=#e6c172>Active — select to remove</color>");
                    GUI.Label(new Rect(c.x - r0 * 0.85f, c.y + r0 * 0.25f, r0 * 1.7f, 22f), info, UiStyle.CenterInfo);
                    if (Settings.Multi)
                        GUI.Label(new Rect(c.x - r0 * 0.85f, c.y + r0 * 0.25f + 22f, r0 * 1.7f, 22f), UiLocalizer.T("+ силы из комбо", "+ combo powers"), UiStyle.CenterInfo);
                }
                GUI.Label(new Rect(0, c.y + 300f + 24f, vw, 24f), UiLocalizer.T("Отпусти клавишу на силе или кликни по ней   ·   ПКМ / Esc — отмена", "Release the key over a power or click it   ·   RMB / Esc — cancel"), UiStyle.CenterInfo);
            }
        }

        void DrawSettings(Event e, float vw, Matrix4x4 baseM)
        {
            // Applied on Layout so the Layout and Repaint passes of one frame see
            // the same selection.
            if (e.type == EventType.Layout && _pendingSelect >= 0) { _selected = _pendingSelect; _pendingSelect = -1; }

            var powers = Settings.Powers;
            int n = powers.Count;
            if (n == 0) return;
            // The clamp keeps the selection valid if the list of powers has shrunk.
            _selected = Mathf.Clamp(_selected, 0, n - 1);

            // The ring gets what width remains after the two side panels (2 × (400 + 36) = 872)
            // and a 40 margin, halved and then clamped. At vw 1920 this is 504, clamped to 300. At
            // vw 1440 it is 264.
            float rOut = Mathf.Clamp((vw - 2f * (Side + Gap) - 40f) * 0.5f, 210f, 300f);
            float rIn = rOut * UiStyle.Inner;
            Vector2 c = new Vector2(vw * 0.5f, 570f);

            GUI.DrawTexture(new Rect(0, 0, vw, VH), UiStyle.Dim);
            GUI.Label(new Rect(0, c.y - rOut - 90f, vw, 50f), UiLocalizer.T("СИЛЫ ПАВШИХ", "FORSAKEN POWERS"), UiStyle.Title);
            GUI.DrawTexture(new Rect(vw * 0.5f - 160f, c.y - rOut - 38f, 320f, 2f), UiStyle.Line);

            _hovered = SectorAt(e.mousePosition, c, rIn, rOut, n);
            if (e.type == EventType.MouseDown && e.button == 0 && _hovered >= 0)
            {
                // Applied on the next Layout event, see above.
                _pendingSelect = _hovered;
                // Clearing the buffered text stops the previous power's typed value from showing
                // in the new power's fields.
                GUIUtility.keyboardControl = 0;   // release focus from any slider's text box
                _buf.Clear();
                e.Use();
            }

            DrawWheel(c, rIn, rOut, _selected, baseM,
                p => Settings.RequireDefeat && !Settings.IsDefeated(p),
                p => {
                    string s = p.Infinite ? UiLocalizer.T("бесконечно", "infinite") : Fmt(p.Duration);
                    if (Settings.Multi && p.InCombo) s += UiLocalizer.T(" · комбо", " · combo");
                    return s;
                });
            // The centre shows the hovered power, or else the selected one.
            DrawCenter(powers[_hovered >= 0 ? _hovered : _selected], c, rIn);

            // With rOut 300 the panels are 680 high. With rOut 210 they are 500.
            float panelH = Mathf.Min(680f, rOut * 2f + 80f);
            float top = c.y - panelH * 0.5f;
            DrawGlobalPanel(new Rect(c.x - rOut - Gap - Side, top, Side, panelH));
            DrawPowerPanel(new Rect(c.x + rOut + Gap, top, Side, panelH), powers[_selected]);
            GUI.Label(new Rect(0, c.y + rOut + 30f, vw, 24f), UiLocalizer.T("ЛКМ по сектору — выбрать босса   ·   Esc — закрыть", "LMB on a sector — select boss   ·   Esc — close"), UiStyle.CenterInfo);
        }

        int _selected;
        int _pendingSelect = -1;

        // --- Wheel rendering and hit testing ---

        int _hovered = -1;

        void DrawWheel(Vector2 c, float rIn, float rOut, int selected, Matrix4x4 baseM,
            Func<PowerCfg, bool> isLocked, Func<PowerCfg, string> subLabel)
        {
            var powers = Settings.Powers;
            int n = powers.Count;
            // Callers return before this when n is 0, so the division is never by zero.
            float step = 360f / n;
            Texture2D[] wedges = UiStyle.GetWedges(n);
            var geo = new Rect(c.x - rOut, c.y - rOut, rOut * 2f, rOut * 2f);

            for (int i = 0; i < n; i++)
            {
                // Texture 0 is normal, 1 hovered and 2 selected. Selection wins over hover.
                Texture2D w = i == selected ? wedges[2] : (i == _hovered ? wedges[1] : wedges[0]);
                // Rotates each wedge about the ring centre: move the centre to the origin, rotate
                // by i steps, move it back, then apply the screen scale last. One wedge texture
                // then serves every sector.
                GUI.matrix = baseM
                    * Matrix4x4.TRS(c, Quaternion.Euler(0, 0, i * step), Vector3.one)
                    * Matrix4x4.TRS(-c, Quaternion.identity, Vector3.one);
                GUI.DrawTexture(geo, w);
            }
            // Labels and icons are drawn unrotated.
            GUI.matrix = baseM;

            // Icons sit in the middle of each wedge's band; labels just below.
            float rIcon = (rIn + rOut) * 0.5f;
            // With rIn 135 and rOut 300 this gives 165 × 0.42 ≈ 69.
            float iconSize = Mathf.Clamp((rOut - rIn) * 0.42f, 48f, 76f);
            for (int i = 0; i < n; i++)
            {
                var p = powers[i];
                StatusEffect se = p.Template;
                float rad = i * step * Mathf.Deg2Rad;
                // Icon centres follow the same clockwise-from-top angles that SectorAt reads back.
                Vector2 pos = c + new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad)) * rIcon;
                bool emphasized = i == _hovered || i == selected;
                bool locked = isLocked(p);
                Color tint = se == null ? new Color(0.4f, 0.4f, 0.4f, 0.6f)
                           : emphasized ? Color.white
                           : locked ? new Color(0.75f, 0.65f, 0.5f, 0.45f)
                           : new Color(1f, 0.9f, 0.7f, 0.95f);
                UiStyle.DrawSprite(new Rect(pos.x - iconSize * 0.5f, pos.y - iconSize * 0.5f - 14f, iconSize, iconSize),
                    se != null ? se.m_icon : null, tint);
                GUI.Label(new Rect(pos.x - 80f, pos.y + iconSize * 0.5f - 14f, 160f, 20f), p.DisplayName, UiStyle.SectorName);
                GUI.Label(new Rect(pos.x - 80f, pos.y + iconSize * 0.5f + 4f, 160f, 20f), subLabel(p), UiStyle.SectorTime);
            }
        }

        // Angles count clockwise from 12 o'clock and sector 0 is centred on it,
        // matching the drawing above.
        static int SectorAt(Vector2 m, Vector2 c, float rIn, float rOut, int n)
        {
            Vector2 d = m - c;
            float dist = d.magnitude;
            if (dist < rIn || dist > rOut) return -1;
            // Atan2(x, -y) is 0° straight up and grows clockwise, because GUI y grows downward.
            // This matches the Sin/-Cos placement of the icons.
            float a = Mathf.Atan2(d.x, -d.y) * Mathf.Rad2Deg;
            if (a < 0) a += 360f;
            float step = 360f / n;
            // The half-step offset centres sector 0 on 12 o'clock, and % n folds the last
            // half-sector back into sector 0. For example, with n = 8 (step 45°), a = 350° gives
            // floor(372.5 / 45) = 8, and 8 % 8 = 0.
            return Mathf.FloorToInt((a + step * 0.5f) / step) % n;
        }

        void DrawCenter(PowerCfg p, Vector2 c, float rIn)
        {
            float r0 = rIn - 10f;
            GUI.DrawTexture(new Rect(c.x - r0, c.y - r0, r0 * 2f, r0 * 2f), UiStyle.Disc);
            StatusEffect se = p.Template;
            float icon = r0 * 0.62f;
            UiStyle.DrawSprite(new Rect(c.x - icon * 0.5f, c.y - r0 * 0.78f, icon, icon),
                se != null ? se.m_icon : null, Color.white);
            GUI.Label(new Rect(c.x - r0 * 0.85f, c.y - r0 * 0.12f, r0 * 1.7f, 30f), p.DisplayName.ToUpperInvariant(), UiStyle.CenterName);
            string dur = p.Infinite ? UiLocalizer.T("бесконечно", "infinite") : Fmt(p.Duration);
            GUI.Label(new Rect(c.x - r0 * 0.85f, c.y + r0 * 0.2f, r0 * 1.7f, 22f), UiLocalizer.T("Длительность: ", "Duration: ") + dur, UiStyle.CenterInfo);
            GUI.Label(new Rect(c.x - r0 * 0.85f, c.y + r0 * 0.2f + 22f, r0 * 1.7f, 22f), UiLocalizer.T("Откат: ", "Cooldown: ") + Fmt(p.Cooldown), UiStyle.CenterInfo);
            if (se == null)
                GUI.Label(new Rect(c.x - r0 * 0.85f, c.y + r0 * 0.2f + 46f, r0 * 1.7f, 22f),
                    UiLocalizer.T("<color=#d96b52>нет в игре</color>", "<color=#d96b52>not in game</color>"), UiStyle.CenterInfo);
        }

        // --- Panels ---

        Vector2 _leftScroll, _rightScroll;
        bool _holding;
        float _openTime;

        void DrawGlobalPanel(Rect r)
        {
            GUILayout.BeginArea(r, UiStyle.PanelStyle);
            _leftScroll = GUILayout.BeginScrollView(_leftScroll, GUIStyle.none, GUIStyle.none);
            GUILayout.Label(UiLocalizer.T("ОБЩИЕ НАСТРОЙКИ", "GENERAL SETTINGS"), UiStyle.Header);
            Separator();
            GUILayout.BeginHorizontal();
            GUILayout.Label(UiLocalizer.T("Язык", "Language"), UiStyle.Label);
            GUILayout.FlexibleSpace();
            LangButton("Авто/Auto", UiLanguage.Auto, 96f);
            LangButton("RU", UiLanguage.Russian, 50f);
            LangButton("EN", UiLanguage.English, 50f);
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            if (Settings.FromHost) GUILayout.Label(UiLocalizer.T("Загружены настройки хоста. Всё, что поменяешь, действует только для тебя.", "Host settings loaded. Anything you change applies only to you."), UiStyle.Hint);
            else if (Settings.IsClientOnServer) GUILayout.Label(UiLocalizer.T("Твои настройки. Можно подтянуть настройки хоста кнопкой ниже.", "Your own settings. You can pull the host settings with the button below."), UiStyle.Hint);
            else GUILayout.Label(UiLocalizer.T("Ты хост: эти настройки получат все, кто зайдёт с модом.", "You are the host: everyone joining with the mod gets these settings."), UiStyle.Hint);
            if (Settings.IsClientOnServer && GUILayout.Button(UiLocalizer.T("Подтянуть настройки хоста", "Pull host settings"), UiStyle.Button, GUILayout.Height(32f)))
            { _buf.Clear(); Settings.RequestFromHost(); }
            GUILayout.Space(10f);

            bool any = false;
            // Quick ring key: a personal setting, not part of the synced profile.
            GUILayout.Label(UiLocalizer.T("БЫСТРОЕ КОЛЬЦО", "QUICK RING"), UiStyle.Header);
            GUILayout.BeginHorizontal();
            GUILayout.Label(UiLocalizer.T("Клавиша", "Key"), UiStyle.Label);
            GUILayout.FlexibleSpace();
            KeyCode key = Plugin.RingKey.Value.MainKey;
            string keyLabel = _waitingKey ? UiLocalizer.T("нажми клавишу…", "press a key…")
                : key == KeyCode.None ? UiLocalizer.T("не назначена", "not set") : key.ToString();
            if (GUILayout.Button(keyLabel, UiStyle.Button, GUILayout.Width(170), GUILayout.Height(30))) _waitingKey = !_waitingKey;
            GUILayout.EndHorizontal();
            if (GUILayout.Button(UiLocalizer.T("Убрать клавишу", "Clear key"), UiStyle.Button, GUILayout.Height(28)))
            { _waitingKey = false; Plugin.RingKey.Value = new KeyboardShortcut(KeyCode.None); Plugin.Cfg.Save(); }
            GUILayout.Label(UiLocalizer.T(
                "Зажми клавишу, наведи на силу и отпусти — сила активируется. Это твоя личная настройка, с хостом не синхронизируется.", "Hold the key, hover a power and release — it activates. Personal setting, not synced with the host."), UiStyle.Hint);
            GUILayout.Space(10f);

            GUILayout.Label(UiLocalizer.T("АКТИВАЦИЯ", "ACTIVATION"), UiStyle.Header);
            if (Toggle(UiLocalizer.T("Несколько сил одновременно", "Several powers at once"), ref Settings.Multi)) any = true;
            GUILayout.Label(UiLocalizer.T("Активация силы включает выбранную силу и все силы, отмеченные «В комбо». Откат — по самой долгой из них.", "Activating a power also turns on every power marked \"In combo\". Cooldown is the longest of them."), UiStyle.Hint);
            GUILayout.Space(4f);
            // The cap is editable only while several powers may be active at once. GUI.enabled is
            // restored right after.
            GUI.enabled = Settings.Multi;
            // SliderRow works on a float, so the cap goes through a copy and is rounded back only
            // when it changed.
            float cap = Settings.MaxActive;
            if (SliderRow("maxactive", UiLocalizer.T("Максимум сил на игроке", "Max powers per player"), ref cap, 0, 10, 20))
            { Settings.MaxActive = Mathf.RoundToInt(cap); any = true; }
            GUI.enabled = true;
            string capHint = UiLocalizer.T("0 — без ограничения. Если сил больше — самая старая снимается, даже если новую дал сосед.", "0 — unlimited. If there are more, the oldest is removed, even if a neighbour gave you the new one.");
            if (Settings.IsClientOnServer && Settings.HostCap > 0) capHint += UiLocalizer.T(" Сервер: не больше ", " Server limit: ") + Settings.HostCap + ".";
            GUILayout.Label(capHint, UiStyle.Hint);
            GUILayout.Space(6f);
            // Personal setting like the key, kept in the local config.
            bool toggleOff = Plugin.ToggleOff.Value;
            if (Toggle(UiLocalizer.T("Повторная активация снимает силу", "Activating again removes the power"), ref toggleOff))
            { Plugin.ToggleOff.Value = toggleOff; Plugin.Cfg.Save(); }
            GUILayout.Label(UiLocalizer.T("Выбери уже действующую силу ещё раз (кольцом или F) — она снимется без отката. Личная настройка.", "Pick an already active power again (ring or F) to remove it, no cooldown. Personal setting."), UiStyle.Hint);
            GUILayout.Space(6f);
            if (Toggle(UiLocalizer.T("Только побеждённые боссы", "Defeated bosses only"), ref Settings.RequireDefeat)) any = true;
            GUILayout.Label(UiLocalizer.T("Касается и быстрого кольца, и комбо.", "Applies to both the quick ring and combo."), UiStyle.Hint);
            GUILayout.Space(8f);

            // Sharing owns the radius below, which is only editable while it is on.
            if (Toggle(UiLocalizer.T("Делиться силами с союзниками", "Share powers with allies"), ref Settings.Share)) any = true;
            GUI.enabled = Settings.Share;
            if (SliderRow("radius", UiLocalizer.T("Радиус на союзников", "Radius for allies"), ref Settings.Radius, 1, 50, 100f, UiLocalizer.T(" м", " m")))
                any = true;
            GUI.enabled = true;
            GUILayout.Label(UiLocalizer.T("Включено — твоя сила достаётся всем рядом (ваниль: 10 м). Выключено — только тебе.", "On — your power is given to everyone nearby (vanilla: 10 m). Off — only to you."), UiStyle.Hint);
            // Global settings are committed once per event, however many of them changed.
            if (any) Settings.CommitGlobal();
            GUILayout.Space(12f);

            GUILayout.Label(UiLocalizer.T("БЫСТРО ДЛЯ ВСЕХ", "QUICK ACTIONS"), UiStyle.Header);
            Separator();
            if (GUILayout.Button(UiLocalizer.T("Все силы — бесконечные", "All powers — infinite"), UiStyle.Button, GUILayout.Height(32f))) ForAll(p => p.Infinite = true);
            if (GUILayout.Button(UiLocalizer.T("Все силы — без отката", "All powers — no cooldown"), UiStyle.Button, GUILayout.Height(32f))) ForAll(p => p.Cooldown = 0);
            if (GUILayout.Button(UiLocalizer.T("Все в комбо", "All in combo"), UiStyle.Button, GUILayout.Height(32f))) ForAll(p => p.InCombo = true);
            // The vanilla reset commits itself because these fields bypass the any flag.
            if (GUILayout.Button(UiLocalizer.T("Всё по-ванильному", "Reset to vanilla"), UiStyle.Button, GUILayout.Height(32f))) { ForAll(Vanilla); Settings.Multi = false; Settings.Radius = 10; Settings.Share = true; Settings.CommitGlobal(); }
            GUILayout.Space(14f);
            if (GUILayout.Button(UiLocalizer.T("Закрыть", "Close"), UiStyle.Button, GUILayout.Height(36f))) Close();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Buffers and focus are cleared first so no text field keeps showing typed text over the
        /// new values. Each power is committed separately.
        /// </summary>
        void ForAll(Action<PowerCfg> act)
        {
            _buf.Clear();
            GUIUtility.keyboardControl = 0;
            foreach (var p in Settings.Powers) { act(p); Settings.Commit(p); }
        }

        static void Vanilla(PowerCfg p)
        {
            // A missing or non-positive vanilla duration falls back to 300 s.
            p.Duration = p.VanillaDuration > 0 ? p.VanillaDuration : 300f;
            p.Infinite = false;
            p.Cooldown = p.VanillaCooldown;
            // The vanilla reset also puts every power back into combo.
            p.InCombo = true;
        }

        void DrawPowerPanel(Rect r, PowerCfg p)
        {
            GUILayout.BeginArea(r, UiStyle.PanelStyle);
            _rightScroll = GUILayout.BeginScrollView(_rightScroll, GUIStyle.none, GUIStyle.none);
            GUILayout.Label(p.DisplayName.ToUpperInvariant(), UiStyle.Header);
            Separator();
            StatusEffect se = p.Template;
            if (se == null)
                GUILayout.Label(UiLocalizer.T("Этой силы нет в текущей версии игры.", "This power is not in the current game version."), UiStyle.Small);
            else
            {
                string tip = string.IsNullOrEmpty(se.m_tooltip) ? "" : Localization.instance.Localize(se.m_tooltip);
                if (!string.IsNullOrEmpty(tip)) GUILayout.Label(tip, UiStyle.Small);
                GUILayout.Label(Settings.IsDefeated(p) ? UiLocalizer.T("<color=#99d173>Босс побеждён</color>", "<color=#99d173>Boss defeated</color>") : UiLocalizer.T("<color=#d96b52>Босс ещё не побеждён</color>", "<color=#d96b52>Boss not defeated yet</color>"), UiStyle.Small);
            }
            GUILayout.Space(10f);

            bool changed = false;
            GUILayout.Label(UiLocalizer.T("ДЛИТЕЛЬНОСТЬ", "DURATION"), UiStyle.Header);
            if (Toggle(UiLocalizer.T("Бесконечно", "Infinite"), ref p.Infinite)) changed = true;
            GUI.enabled = !p.Infinite;
            // The slider covers up to 3600 s, and typed values go up to 86400 s.
            if (SliderRow(p.Se + "_dur", UiLocalizer.T("Секунд", "Seconds"), ref p.Duration, 10, 3600, 86400f, null, true)) changed = true;
            GUI.enabled = true;
            GUILayout.Label(p.Infinite ? UiLocalizer.T("Сила не спадает, пока не выйдешь из игры или не умрёшь.", "The power lasts until you log out or die.") : UiLocalizer.T("Ваниль: 300 с (5 минут).", "Vanilla: 300 s (5 minutes)."), UiStyle.Hint);
            GUILayout.Space(10f);

            GUILayout.Label(UiLocalizer.T("ОТКАТ", "COOLDOWN"), UiStyle.Header);
            if (SliderRow(p.Se + "_cd", UiLocalizer.T("Секунд", "Seconds"), ref p.Cooldown, 0, 3600, 86400f, null, true)) changed = true;
            GUILayout.Label(UiLocalizer.T("0 — можно активировать сразу снова.", "0 — can be activated again right away."), UiStyle.Hint);
            GUILayout.Space(10f);

            GUILayout.Label(UiLocalizer.T("КОМБО", "COMBO"), UiStyle.Header);
            GUI.enabled = Settings.Multi;
            if (Toggle(UiLocalizer.T("В комбо (вместе с выбранной силой)", "In combo (with the selected power)"), ref p.InCombo)) changed = true;
            GUI.enabled = true;
            GUILayout.Label(Settings.Multi ? UiLocalizer.T("Сила включится вместе с той, что выбрана у камня.", "Turns on together with the power selected at the stone.") : UiLocalizer.T("Включи «Несколько сил одновременно» слева.", "Enable \"Several powers at once\" on the left."), UiStyle.Hint);
            if (changed) Settings.Commit(p);

            GUILayout.Space(14f);
            string vanLabel = UiLocalizer.T("Ваниль", "Vanilla") + " (" + Fmt(p.VanillaDuration) + " / " + Fmt(p.VanillaCooldown) + ")";
            if (GUILayout.Button(vanLabel, UiStyle.Button, GUILayout.Height(32f)))
            { _buf.Clear(); GUIUtility.keyboardControl = 0; Vanilla(p); Settings.Commit(p); }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        static void LangButton(string text, UiLanguage lang, float width)
        {
            bool on = UiLocalizer.Setting.Value == lang;
            // Clicking the language that is already active changes and saves nothing.
            if (GUILayout.Button(text, on ? UiStyle.ButtonOn : UiStyle.Button, GUILayout.Width(width), GUILayout.Height(28)) && !on)
            {
                UiLocalizer.Setting.Value = lang;
                Plugin.Cfg.Save();
            }
        }

        static void Separator()
        {
            Rect r = GUILayoutUtility.GetRect(10, 8, GUILayout.ExpandWidth(true));
            GUI.DrawTexture(new Rect(r.x, r.y + 3, r.width, 1), UiStyle.Line);
        }

        static bool Toggle(string text, ref bool value)
        {
            Rect r = GUILayoutUtility.GetRect(10, 30, GUILayout.ExpandWidth(true));
            Rect box = new Rect(r.x, r.y + 4, 22, 22);
            Color prev = GUI.color;
            if (!GUI.enabled) GUI.color = new Color(1, 1, 1, 0.4f);
            GUI.DrawTexture(box, value ? UiStyle.BoxOn : UiStyle.Box);
            GUI.Label(new Rect(r.x + 32, r.y, r.width - 32, r.height), text, UiStyle.Label);
            GUI.color = prev;
            // An invisible button covers the whole row, so the label is clickable too. IMGUI
            // ignores it while GUI.enabled is false.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) { value = !value; return true; }
            return false;
        }

        bool SliderRow(string id, string label, ref float value, float min, float sliderMax, float max, string unit = null, bool asTime = false)
        {
            float before = value;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, UiStyle.Label);
            GUILayout.FlexibleSpace();
            GUILayout.Label(asTime ? Fmt(value) : Mathf.RoundToInt(value) + unit, UiStyle.Value);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The thumb is capped at sliderMax, while typing allows up to max. Here that means a
            // 3600 s slider but up to 86400 s typed.
            float s = GUILayout.HorizontalSlider(Mathf.Min(value, sliderMax), min, sliderMax, UiStyle.Slider, UiStyle.SliderThumb, GUILayout.ExpandWidth(true));
            // Only a real drag changes the value. It compares against the thumb position, so a
            // typed value above sliderMax isn't pulled down to sliderMax. A drag rounds to whole
            // seconds and drops the typed text for this field.
            if (Mathf.Abs(s - Mathf.Min(value, sliderMax)) > 0.001f) { value = Mathf.Round(s); _buf.Remove(id); }
            GUILayout.Space(8f);
            // The name must be set immediately before the TextField so the focus check below
            // matches this field.
            GUI.SetNextControlName(id);
            bool editing = GUI.GetNameOfFocusedControl() == id;
            // Show what is being typed while focused; otherwise show the value.
            // This keeps partial input ("3", "30") from being reformatted away.
            string shown = editing && _buf.TryGetValue(id, out var pend) ? pend : Mathf.RoundToInt(value).ToString();
            // Input is limited to 6 characters, enough for the largest allowed value, 86400.
            string txt = GUILayout.TextField(shown, 6, UiStyle.FieldStyle, GUILayout.Width(76), GUILayout.Height(28));
            if (editing && txt != shown)
            {
                _buf[id] = txt;
                // Unparsable text stays in the buffer but leaves the value unchanged. Parsed text
                // is clamped to [min, max].
                if (float.TryParse(txt, out float v)) value = Mathf.Clamp(v, min, max);
            }
            GUILayout.EndHorizontal();
            // True only when the value actually moved, so callers commit only real changes.
            return Mathf.Abs(before - value) > 0.0001f;
        }

        public static string Fmt(float sec)
        {
            // Negative values show as 0. Examples: 45 gives "45 s", 300 gives "5:00", 3725 gives
            // "1:02:05".
            int s = Mathf.Max(0, Mathf.RoundToInt(sec));
            if (s < 60) return s + UiLocalizer.T(" с", " s");
            if (s < 3600) return string.Format("{0}:{1:00}", s / 60, s % 60);
            return string.Format("{0}:{1:00}:{2:00}", s / 3600, (s % 3600) / 60, s % 60);
        }

        bool _waitingKey;

        // Live text of numeric fields, keyed by field.
        readonly Dictionary<string, string> _buf = new Dictionary<string, string>();
    }
}
