/*
 * Drives the example world end to end through its text commands. Start ends the previous world,
 * resets the statics that outlive it, points the config at a temporary folder, captures the
 * console and starts anew with the given arguments. Each test then feeds commands through Run and
 * checks status effects, Settings, the written config file and the log. The click helpers look up
 * a text among EngineHost.Drawn, so the menu must be drawn before they are used. Every test shares
 * the static _dir and _log, which is why parallel running is turned off for the whole assembly.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using ForsakenPowers;
using HarmonyLib;
using ModHub;
using UnityEngine;
using Xunit;
using static System.FormattableString;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each job of the plan, run through the example's world as the start runs it.</summary>
public class Jobs
{
    /// <summary>
    /// Config folder of the current world; J15 sets it itself before Start(keepConfig: true) so
    /// that a file written in advance is the one loaded.
    /// </summary>
    static string _dir;
    /// <summary>
    /// A new writer per Start, so Log only holds output from the current world, start-up lines
    /// included.
    /// </summary>
    static StringWriter _log;

    /// <summary>Quits the previous world and starts the example's anew; a new config folder unless kept.</summary>
    static void Start(bool keepConfig = false, params string[] args)
    {
        Program.Quit();
        // These registries and menu flags are static and survive Program.Quit, so each is reset by
        // hand; otherwise a menu mode or suppressed combat from one test would carry into the
        // next.
        Chainloader.PluginInfos.Clear();
        ModHubPlugin.Entries.Clear();
        PowerMenu.Mode = MenuMode.None;
        PowerMenu.SuppressCombat = false;
        // Keeping the folder lets a restart read what the last world wrote, as J16 needs;
        // otherwise each world gets a fresh random folder under the temp path.
        if (!keepConfig) _dir = Path.Combine(Path.GetTempPath(), "fp-tests", Path.GetRandomFileName());
        Paths.ConfigPath = _dir;
        // Redirected before Program.Start so that start-up messages, which J1 and J2 check, land
        // in the captured log.
        System.Console.SetOut(_log = new StringWriter());
        Program.Start(args);
    }

    /// <summary>
    /// File.ReadAllText throws if the plugin has not yet written the file, so calls come after a
    /// save.
    /// </summary>
    static string Cfg => File.ReadAllText(Path.Combine(_dir, Plugin.Guid + ".cfg"));
    static string Log => _log.ToString();
    /// <summary>
    /// Players[0] stands for the local player and Players[1] for the ally; J10 expects Players[2]
    /// to be left out of sharing.
    /// </summary>
    static Player Local => Program.Players[0];
    static Player Ally => Program.Players[1];
    /// <summary>
    /// Effects are looked up by the hash of their name string, the same key J12 uses to add them;
    /// string hashes are stable only within one process.
    /// </summary>
    static StatusEffect Template(string se) => ObjectDB.instance.GetStatusEffect(se.GetHashCode());
    static bool Has(Player p, string se) => p.GetSEMan().GetStatusEffects().Exists(e => e.name == se);
    static bool Shown(string text) => EngineHost.Drawn.Exists(d => d.Text == text);
    static void Run(params string[] lines) { foreach (string l in lines) Program.Command(l); }

    /// <summary>
    /// Clicks at fraction fx across the rectangle and at its vertical middle; Invariant keeps a dot
    /// as the decimal mark in any culture. Example: Rect(100, 200, 50, 20) with fx 0.2 gives "click
    /// 110 210".
    /// </summary>
    static void ClickAt(Rect r, float fx = 0.5f) => Run(Invariant($"click {r.x + r.width * fx} {r.y + r.height / 2}"));
    /// <summary>
    /// Last is used because a text can be drawn more than once, as THE ELDER is in J3.
    /// </summary>
    static void Click(string text) => ClickAt(EngineHost.Drawn.Last(d => d.Text == text).Rect);
    /// <summary>
    /// Index counts slider elements in draw order and fx is the position along the bar, 0 being its
    /// left end; J4 uses Slider(3, 0f) to set the cooldown to 0.
    /// </summary>
    static void Slider(int index, float fx) => ClickAt(EngineHost.Drawn.Where(d => d.Text == "[slider]").ElementAt(index).Rect, fx);

    /// <summary>Holds the ring key over sector i of n, then releases it.</summary>
    static void Ring(int i, int n = 7)
    {
        // Sector angles run clockwise from straight up, and y is subtracted because screen rows go
        // down. Example: i = 1 of 7 gives about 51.4 degrees, so the cursor moves to about (1132,
        // 403), 220 pixels from (960, 540).
        float a = i * 360f / n * Mathf.Deg2Rad;
        // The key is held across a wait before release; J9 shows that a bare tap leaves the ring
        // open instead.
        Run("press G", Invariant($"move {960 + Mathf.Sin(a) * 220} {540 - Mathf.Cos(a) * 220}"), "wait 0.3", "release G", "wait 0.1");
    }

    [Fact]
    public void J1_LoadBindsEverySettingAndAppliesEveryPatch()
    {
        Start();
        string cfg = Cfg;
        foreach (string key in new[] { "FallbackKey", "ReactivateRemoves", "QuickRingKey", "Language", "MultiplePowers", "MaxActive", "RequireDefeat", "ShareWithAllies", "ShareRadius" })
            Assert.Contains(key + " = ", cfg);
        // The leading newline anchors each key to the start of a line; seven matches mean one
        // entry in each power's section.
        foreach (string key in new[] { "Duration", "Infinite", "Cooldown", "InCombo" })
            Assert.Equal(7, Regex.Matches(cfg, "\n" + key + " = ").Count);
        Assert.DoesNotContain("не применён", Log);
        // Only methods patched under Plugin.Guid count, and there must be one per nested type of
        // Patches, private ones included through AccessTools.all.
        int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        Assert.Equal(typeof(ForsakenPowers.Patches).GetNestedTypes(AccessTools.all).Length, patched);
    }

    [Fact]
    public void J2_MenuOpensFromModHubElseByF8WithALocalPlayer()
    {
        Start(false, "--modhub");
        Assert.Contains("Встроился в ModHub через ModHub.ModHubPlugin.Register", Log);
        // Single also checks that exactly one entry was registered; the icon size comes from the
        // PNG header of the loaded image.
        Sprite icon = ModHubPlugin.Entries.Single().Icon;
        Assert.Equal((64, 64), (icon.texture.width, icon.texture.height));
        // With ModHub present, F8 leaves the menu closed and only the hub entry opens it, in
        // Settings mode.
        Run("key F8");
        Assert.False(PowerMenu.IsOpen);
        Run("hub");
        Assert.Equal(MenuMode.Settings, PowerMenu.Mode);

        Start();
        Assert.Contains("ModHub не найден", Log);
        // Without a local player F8 is ignored; restoring Local makes the same key open the menu.
        Player.m_localPlayer = null;
        Run("key F8");
        Assert.False(PowerMenu.IsOpen);
        Player.m_localPlayer = Local;
        Run("key F8");
        Assert.True(PowerMenu.IsOpen);
    }

    [Fact]
    public void J3_SettingsScreenSelectsASectorAndCloses()
    {
        Start();
        Run("key F8");
        Assert.True(Shown("FORSAKEN POWERS") && Shown("GENERAL SETTINGS") && Shown("DURATION"));
        Assert.All(Settings.Powers, p => Assert.True(Shown(p.DisplayName)));
        Click("The Elder");
        // The centre shows the hovered sector; the right panel shows the selected one.
        Assert.Equal(2, EngineHost.Drawn.Count(d => d.Text == "THE ELDER"));
        Run("key Escape");
        Assert.False(PowerMenu.IsOpen);
        Run("key F8");
        Click("Close");
        Assert.False(PowerMenu.IsOpen);
    }

    [Fact]
    public void J4_PerPowerSettingsReachTheGameAndTheFile()
    {
        Start();
        Run("key F8");
        Click("Infinite");
        Assert.Equal(0f, Template("GP_Eikthyr").m_ttl);
        Click("Infinite");
        // Clicks the duration field showing 300; three Backspaces empty it before 45 is typed.
        Click("300");
        Run("key Backspace", "key Backspace", "key Backspace", "type 45");
        Assert.Equal(45f, Template("GP_Eikthyr").m_ttl);
        Slider(3, 0f);
        Assert.Equal(0f, Template("GP_Eikthyr").m_cooldown);
        // Turning on several powers at once is what brings up the combo toggle, which this click
        // turns off.
        Click("Several powers at once");
        Click("In combo (with the selected power)");
        Run("key Escape");
        // Carriage returns are stripped so the newline check works with either line ending, and
        // the newline makes 450 fail to match.
        Assert.Contains("Duration = 45\n", Cfg.Replace("\r", ""));
        Assert.Contains("InCombo = False", Cfg);
        Run("key F8");
        // The reset button is found by the start of its text, then clicked by its full text.
        Click(EngineHost.Drawn.First(d => d.Text.StartsWith("Vanilla (")).Text);
        Assert.Equal((300f, 1200f), (Template("GP_Eikthyr").m_ttl, Template("GP_Eikthyr").m_cooldown));
    }

    [Fact]
    public void J5_GlobalSettingsReachSettingsAndTheFile()
    {
        Start();
        Run("key F8");
        Click("Several powers at once");
        // Two slider positions set MaxActive to 2 and ShareRadius to 20, and the two clicks turn
        // RequireDefeat and Share from on to off.
        Slider(0, 0.2f);
        Slider(1, 19f / 49f);
        Click("Defeated bosses only");
        Click("Share powers with allies");
        Assert.Equal((true, 2, 20f, false, false), (Settings.Multi, Settings.MaxActive, Settings.Radius, Settings.RequireDefeat, Settings.Share));
        // Closing the menu writes the file, so every changed setting is checked there.
        Run("key Escape");
        foreach (string line in new[] { "MultiplePowers = True", "MaxActive = 2", "ShareRadius = 20", "RequireDefeat = False", "ShareWithAllies = False" })
            Assert.Contains(line, Cfg);
    }

    [Fact]
    public void J6_LanguageButtonsAndAuto()
    {
        Start();
        Run("key F8");
        Assert.True(Shown("FORSAKEN POWERS"));
        Click("RU");
        Assert.True(Shown("СИЛЫ ПАВШИХ"));
        Assert.Contains("Language = Russian", Cfg);
        Click("EN");
        Assert.True(Shown("FORSAKEN POWERS"));
        // Auto follows Localization.instance; the short wait lets the menu redraw in the new
        // language.
        Click("Авто/Auto");
        Localization.instance = new Localization("Russian");
        Run("wait 0.05");
        Assert.True(Shown("СИЛЫ ПАВШИХ"));
    }

    [Fact]
    public void J7_QuickActionsReachEveryPowerAndTheFile()
    {
        Start();
        Run("key F8");
        Click("All powers — infinite");
        Click("All powers — no cooldown");
        Assert.All(Settings.Powers, p => Assert.Equal((0f, 0f), (p.Template.m_ttl, p.Template.m_cooldown)));
        Run("key Escape");
        // One Infinite = True line per power, seven in all.
        Assert.Equal(7, Regex.Matches(Cfg, "Infinite = True").Count);
        Run("key F8");
        Click("Reset to vanilla");
        // Reset brings both values back to 300 and 1200 and turns InCombo back on for every power.
        Assert.All(Settings.Powers, p => Assert.Equal((300f, 1200f, true), (p.Template.m_ttl, p.Template.m_cooldown, p.InCombo)));
    }

    [Fact]
    public void J8_RingKeyRebindsCancelsAndClears()
    {
        Start();
        Run("key F8");
        // Clicking the shown key starts a rebind, and the next key pressed becomes the binding and
        // is written to the file.
        Click("G");
        Run("key H");
        Assert.Equal(KeyCode.H, Plugin.RingKey.Value.MainKey);
        Assert.Contains("QuickRingKey = H", Cfg);
        Click("H");
        // Escape during a rebind only cancels it: the menu stays open and H stays bound.
        Run("key Escape");
        Assert.True(PowerMenu.IsOpen);
        Assert.Equal(KeyCode.H, Plugin.RingKey.Value.MainKey);
        Click("Clear key");
        Assert.Equal(KeyCode.None, Plugin.RingKey.Value.MainKey);
        Assert.True(Shown("not set"));
    }

    [Fact]
    public void J9_QuickRingFiresTheHoveredPowerOfADefeatedBoss()
    {
        // Only gdking is marked defeated, so sector 1, The Elder, fires for Local and the ally
        // while sector 0, Eikthyr, is refused.
        Start(false, "--defeated", "gdking");
        Ring(1);
        Assert.True(Has(Local, "GP_TheElder") && Has(Ally, "GP_TheElder"));
        Assert.False(PowerMenu.IsOpen);
        // The cooldown is cleared so that the refusal below can come only from the defeat rule.
        Settings.GuardianCooldown(Local) = 0f;
        Ring(0);
        Assert.Contains("Defeat this boss first", Log);
        Assert.False(Has(Local, "GP_Eikthyr"));
        // A tap keeps the ring open; a right click cancels it.
        Run("key G");
        Assert.True(PowerMenu.QuickOpen);
        // The point lies in sector 0, straight above the centre, yet the right click activates
        // nothing.
        Run("rclick 960 320", "wait 0.1");
        Assert.False(PowerMenu.IsOpen || Has(Local, "GP_Eikthyr"));
    }

    [Fact]
    public void J10_ActivationGivesTheComboGroupInTheRadiusWithTheLongestCooldown()
    {
        Start(false, "--defeated", "gdking,bonemass");
        Settings.Multi = true;
        PowerCfg bonemass = Settings.Find("GP_Bonemass");
        // Committing a longer cooldown on one member shows the group takes the longest, 1500,
        // minus the moment already spent.
        bonemass.Cooldown = 1500f;
        Settings.Commit(bonemass);
        Run("key F");
        string[] group = { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass" };
        Assert.All(group, se => Assert.True(Has(Local, se) && Has(Ally, se) && !Has(Program.Players[2], se)));
        Assert.False(Has(Local, "GP_Moder"));
        Assert.InRange(Local.GetGuardianPowerCooldown(), 1499f, 1500f);
        // With ToggleOff off, a second press a second later removes nothing and the cooldown keeps
        // counting down instead of restarting.
        Plugin.ToggleOff.Value = false;
        Run("wait 1", "key F");
        Assert.InRange(Local.GetGuardianPowerCooldown(), 1498f, 1499f);

        // A fresh world with sharing off gives the power to Local alone.
        Start();
        Settings.Share = false;
        Run("key F");
        Assert.True(Has(Local, "GP_Eikthyr"));
        Assert.False(Has(Ally, "GP_Eikthyr"));
    }

    [Fact]
    public void J11_ActivatingAnActivePowerRemovesItWithoutCooldown()
    {
        Start();
        // The second press within the cooldown removes Eikthyr from Local only; the cooldown still
        // runs from the first press, 1200 minus about a second.
        Run("key F", "wait 1", "key F");
        Assert.False(Has(Local, "GP_Eikthyr"));
        Assert.True(Has(Ally, "GP_Eikthyr"));
        Assert.Contains("Power removed: Eikthyr", Log);
        Assert.InRange(Local.GetGuardianPowerCooldown(), 1198f, 1199f);
    }

    [Fact]
    public void J12_PastTheCapTheOldestPowersGo()
    {
        Start();
        Settings.Multi = true;
        Settings.MaxActive = 2;
        // Effects are added a second apart so their ages differ; with a cap of 2 the oldest,
        // Eikthyr, is dropped.
        foreach (string se in new[] { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass" })
        {
            Local.GetSEMan().AddStatusEffect(se.GetHashCode(), true);
            Run("wait 1");
        }
        Assert.Equal(new[] { "GP_TheElder", "GP_Bonemass" }, Local.GetSEMan().GetStatusEffects().Select(e => e.name));
        Assert.Contains("GP_Eikthyr (тихо)", Log);
    }

    [Fact]
    public void J13_TheHostAnswersAndTheClientKeepsItsOwnFile()
    {
        Start();
        Settings.Multi = true;
        Settings.MaxActive = 3;
        Settings.Find("GP_Moder").Duration = 77f;
        // A request from peer 5 gets exactly one answer, routed back to 5.
        ZRoutedRpc.instance.HandleRoutedRPC(5, "ForsakenPowers_Request", new ZPackage());
        var answer = ZRoutedRpc.instance.Outbox.Single();
        Assert.Equal(5, answer.Target);

        // A client sends its own request to the server as it starts; the host's answer recorded
        // above is then fed back to it.
        Start(false, "--client");
        Assert.Equal(ZRoutedRpc.ServerPeerID, ZRoutedRpc.instance.Outbox.Single().Target);
        string own = Cfg;
        ZRoutedRpc.instance.HandleRoutedRPC(ZRoutedRpc.ServerPeerID, answer.Method, answer.Package);
        Assert.True(Settings.FromHost);
        Assert.Equal(77f, Template("GP_Moder").m_ttl);
        // The host's cap of 3 wins over the local MaxActive of 5.
        Settings.MaxActive = 5;
        Assert.Equal(3, Settings.EffectiveCap);
        Run("key F8");
        Click("Pull host settings");
        // Pull host settings sends a second request alongside the first.
        Assert.Equal(2, ZRoutedRpc.instance.Outbox.Count);
        Run("key Escape");
        // Host values are never written to the client's own file.
        Assert.Equal(own, Cfg);
        // Game.Start is reached by reflection; a new game drops host values and brings back
        // vanilla durations.
        AccessTools.Method(typeof(Game), "Start").Invoke(Game.instance, null);
        Assert.False(Settings.FromHost);
        Assert.Equal(300f, Template("GP_Moder").m_ttl);
    }

    [Fact]
    public void J14_InputGuardWhileAndRightAfterTheMenu()
    {
        Start();
        var controller = Local.gameObject.GetComponent<PlayerController>();
        Run("key F8");
        float yaw = controller.m_lookYaw;
        // With the menu open, mouse moves and presses neither turn the camera nor reach Attack or
        // Block, and the cursor stays free.
        Run("move 100 100", "press Mouse0");
        Assert.Equal(yaw, controller.m_lookYaw);
        Assert.False(ZInput.GetButton("Attack") || ZInput.GetButton("Block"));
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        // A button still held from the menu does not attack after closing; it must be released
        // first.
        Run("key Escape", "wait 0.5");
        Assert.False(PowerMenu.IsOpen || Menu.IsVisible());
        Assert.False(ZInput.GetButton("Attack"));
        Assert.DoesNotContain("удар", Log);
        Run("release Mouse0", "wait 0.5", "press Mouse0");
        Assert.Contains("удар", Log);
        // Holding the ring key also stops mouse moves from turning the camera.
        Run("release Mouse0", "press G");
        yaw = controller.m_lookYaw;
        Run("move 700 500");
        Assert.Equal(yaw, controller.m_lookYaw);
    }

    [Fact]
    public void J15_WorldLoadFindsEveryPowerWithTheFilesValues()
    {
        Directory.CreateDirectory(_dir = Path.Combine(Path.GetTempPath(), "fp-tests", Path.GetRandomFileName()));
        // The file sets GP_Eikthyr and also GP_Mod, a power that does not exist until the second
        // database is copied in.
        File.WriteAllText(Path.Combine(_dir, Plugin.Guid + ".cfg"), "[GP_Eikthyr]\nDuration = 123\n[GP_Mod]\nCooldown = 42\n");
        Start(keepConfig: true);
        Assert.Equal(123f, Template("GP_Eikthyr").m_ttl);
        // A second, inactive database holds the same effects plus a new GP_Mod; copying it into
        // the live one adds a power after load.
        var other = new GameObject("OtherDB");
        other.SetActive(false);
        var db = other.AddComponent<ObjectDB>();
        db.m_StatusEffects.AddRange(ObjectDB.instance.m_StatusEffects);
        var mod = ScriptableObject.CreateInstance<StatusEffect>();
        (mod.name, mod.m_name, mod.m_ttl, mod.m_cooldown) = ("GP_Mod", "$power_of Mod", 600f, 900f);
        db.m_StatusEffects.Add(mod);
        ObjectDB.instance.CopyOtherDB(db);
        // The new power goes after the seven existing ones.
        Assert.Equal(new[] { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth", "GP_Queen", "GP_Fader", "GP_Mod" }, Settings.Powers.Select(p => p.Se));
        PowerCfg added = Settings.Powers[7];
        // The display name comes from the localized m_name, Duration keeps 600 because the file
        // sets none, Cooldown takes 42 from the file, and both vanilla values keep what the effect
        // had.
        Assert.Equal(("The power of Mod", 600f, 42f, 600f, 900f), (added.DisplayName, mod.m_ttl, mod.m_cooldown, added.VanillaDuration, added.VanillaCooldown));
    }

    [Fact]
    public void J16_ChangesAreSavedAfterThePauseOnCloseAndAtQuit()
    {
        Start();
        Run("key F8");
        // The save waits for a pause: nothing is written after 0.5 seconds, but it is after 1.1.
        Click("Infinite");
        Run("wait 0.5");
        Assert.DoesNotContain("Infinite = True", Cfg);
        Run("wait 0.6");
        Assert.Contains("Infinite = True", Cfg);
        Click("Infinite");
        // Closing the menu saves at once, without the pause.
        Run("key Escape");
        Assert.DoesNotContain("Infinite = True", Cfg);
        PowerCfg p = Settings.Find("GP_Eikthyr");
        p.Duration = 99f;
        Settings.Commit(p);
        // Quitting saves a committed change, and a restart with the same folder loads it.
        Program.Quit();
        Start(keepConfig: true);
        Assert.Equal(99f, Template("GP_Eikthyr").m_ttl);
    }

    [Fact]
    public void Wedge_PixelsLieWhereSectorAtCountsTheirSector()
    {
        // SectorAt is private and reached by reflection.
        var sectorAt = AccessTools.Method(typeof(PowerMenu), "SectorAt");
        Texture2D wedge = UiStyle.GetWedges(7)[0];
        int size = wedge.width;
        var c = new Vector2(300f, 300f);
        // Each texel centre is mapped into a 600 by 600 GUI square; with a 100-pixel texture,
        // texel (0, 0) maps to (3, 597), the bottom-left corner.
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Texture rows go up, GUI rows go down.
                var point = new Vector2((x + 0.5f) / size * 600f, 600f - (y + 0.5f) / size * 600f);
                // A texel must be visible exactly when SectorAt puts its point in sector 0.
                int sector = (int)sectorAt.Invoke(null, new object[] { point, c, 135f, 300f, 7 });
                Assert.Equal(sector == 0, wedge.GetPixel(x, y).a > 0f);
            }
    }
}
