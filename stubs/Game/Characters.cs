// Stand-in for the game's characters, players and status effects: what the plug-in patches and reads.
// Not the game; each patched method is a real method, kept out of inlining so that Harmony reaches it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    /// <summary>Seconds it lasts; 0 never ends.</summary>
    public float m_ttl;
    public float m_cooldown;
    private float m_time;

    public int NameHash() => name.GetHashCode();
    public float GetRemainingTime() => m_ttl - m_time;
    internal void ResetTime() { m_time = 0f; }
    internal bool Tick(float dt) { m_time += dt; return m_ttl > 0f && m_time >= m_ttl; }
}

public class SEMan
{
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Adds the database's template of that name hash.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect template = ObjectDB.instance?.GetStatusEffect(nameHash);
        return template == null ? null : AddStatusEffect(template, resetTime, itemLevel, skillLevel);
    }

    /// <summary>Adds a clone of the template, or restarts the one it already has.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect template, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = m_statusEffects.Find(e => e.NameHash() == template.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect se = Object.Instantiate(template);
        se.name = template.name;
        se.ResetTime();
        m_statusEffects.Add(se);
        GameLog.Say($"{m_character.name} получает {se.name}");
        return se;
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        int i = m_statusEffects.FindIndex(e => e.NameHash() == nameHash);
        if (i < 0) return;
        StatusEffect se = m_statusEffects[i];
        m_statusEffects.RemoveAt(i);
        GameLog.Say($"{m_character.name} теряет {se.name}" + (quiet ? " (тихо)" : ""));
    }

    /// <summary>Counts each effect's time and drops it past its ttl.</summary>
    internal void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
            if (se.Tick(dt)) RemoveStatusEffect(se.NameHash());
    }
}

public class Character : MonoBehaviour
{
    SEMan m_seman;
    public SEMan GetSEMan() => m_seman ?? (m_seman = new SEMan(this));
    public bool IsDead() => false;
}

public class Humanoid : Character
{
    protected float m_attackTimer;

    public bool InAttack() => m_attackTimer > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        m_attackTimer = 0.5f;
        GameLog.Say($"{name}: удар");
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    private StatusEffect m_guardianSE;
    private float m_guardianPowerCooldown;

    private void Awake() { s_players.Add(this); }
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { GameLog.Say($"{name} появился"); }

    public void SetGuardianPower(string name) { m_guardianSE = ObjectDB.instance?.GetStatusEffect(name.GetHashCode()); }

    public StatusEffect GetGuardianPower() => m_guardianSE;
    public float GetGuardianPowerCooldown() => m_guardianPowerCooldown;

    /// <summary>The game's power key: goes on to ActivateGuardianPower.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        return ActivateGuardianPower();
    }

    /// <summary>Gives the selected power to every player within 10 m and sets the cooldown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null) return false;
        var players = new List<Player>();
        GetPlayersInRange(transform.position, 10f, players);
        foreach (Player p in players) p.GetSEMan().AddStatusEffect(m_guardianSE.NameHash(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) <= range) players.Add(p);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // This stub only prints the message to the console, and only for the local player; the
        // game shows it on screen through its message HUD.
        if (this == m_localPlayer) System.Console.WriteLine($"[HUD {type}] {msg}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Menu.IsVisible();

    /// <summary>The game's frame: cooldown and effects count down; the local player reads the power key and the attack button.</summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        m_attackTimer = Mathf.Max(0f, m_attackTimer - dt);
        GetSEMan().Update(dt);
        if (this != m_localPlayer || !TakeInput()) return;
        if (ZInput.GetButtonDown("GP")) StartGuardianPower();
        if (ZInput.GetButtonDown("Attack")) StartAttack(null, false);
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

internal static class GameLog
{
    internal static void Say(string text) => System.Console.WriteLine("[Игра] " + text);
}
