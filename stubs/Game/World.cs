// Stand-in for the game's world: database, game, network, localization, input, camera and menus.
// Not the game; each patched method is a real method, kept out of inlining so that Harmony reaches it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps each class's singleton in a static field set by Awake, Start or a constructor, and gives
/// small working versions of the status effect list, global keys, word lookup, the binary package,
/// routed calls and named buttons. PlayerController and GameCamera both ask Menu.IsVisible, so the
/// Escape toggle in Menu gates mouse look and the cursor lock. Chat and the other UI checks always
/// answer false.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects); }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);
}

public class Game : MonoBehaviour
{
    public static Game instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { instance = this; System.Console.WriteLine("[Игра] мир запущен"); }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
}

public class Localization
{
    public static Localization instance;
    readonly string m_language;
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public Localization(string language) { m_language = language; }
    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) { m_words[key] = text; }

    /// <summary>Replaces each $key of the text with its word.</summary>
    public string Localize(string text)
    {
        foreach (var w in m_words) text = text.Replace("$" + w.Key, w.Value);
        return text;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;

    private void Awake() { instance = this; }
    public bool IsServer() => m_isServer;
}

/// <summary>Values written and read back in order.</summary>
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    long m_readPos;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); }
    public byte[] GetArray() => m_stream.ToArray();

    void W(Action write) { m_stream.Position = m_stream.Length; write(); }
    T R<T>(Func<T> read) { m_stream.Position = m_readPos; T v = read(); m_readPos = m_stream.Position; return v; }

    public void Write(int v) => W(() => m_writer.Write(v));
    public void Write(float v) => W(() => m_writer.Write(v));
    public void Write(bool v) => W(() => m_writer.Write(v));
    public void Write(string v) => W(() => m_writer.Write(v));
    public int ReadInt() => R(m_reader.ReadInt32);
    public float ReadSingle() => R(m_reader.ReadSingle);
    public bool ReadBool() => R(m_reader.ReadBoolean);
    public string ReadString() => R(m_reader.ReadString);
}

/// <summary>
/// Routed calls between peers: a call to this peer runs its handler here; every other call is kept
/// in Outbox for the host to deliver (HandleRoutedRPC on the receiving side).
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long ServerPeerID = 1;
    public readonly long m_id;
    public readonly List<(long Target, string Method, ZPackage Package)> Outbox = new List<(long, string, ZPackage)>();
    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server) { m_id = server ? ServerPeerID : 2; instance = this; }

    public long GetServerPeerID() => ServerPeerID;
    public void Register(string name, Action<long, ZPackage> handler) { m_functions[name] = handler; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, ZPackage package)
    {
        if (targetPeerID == m_id) { HandleRoutedRPC(m_id, methodName, package); return; }
        Outbox.Add((targetPeerID, methodName, package));
        System.Console.WriteLine($"[Сеть] {methodName} → узел {targetPeerID}");
    }

    public void HandleRoutedRPC(long sender, string methodName, ZPackage package)
    {
        if (m_functions.TryGetValue(methodName, out var handler)) handler(sender, new ZPackage(package.GetArray()));
    }
}

public static class ZInput
{
    static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 }, { "Block", KeyCode.Mouse1 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "GP", KeyCode.F },
    };

    static KeyCode Key(string name) => name != null && Buttons.TryGetValue(name, out var k) ? k : KeyCode.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Input.GetKey(Key(name));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Input.GetKeyDown(Key(name));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Input.GetKeyUp(Key(name));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
}

/// <summary>Turns the local player's view by the mouse delta while it takes input.</summary>
public class PlayerController : MonoBehaviour
{
    public float m_lookYaw;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Menu.IsVisible();

    private void Update()
    {
        if (TakeInput()) m_lookYaw += ZInput.GetMouseDelta().x;
    }
}

/// <summary>Locks the cursor for the camera while a local player plays.</summary>
public class GameCamera : MonoBehaviour
{
    private void Update() { UpdateMouseCapture(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool play = Player.m_localPlayer != null && !Menu.IsVisible();
        Cursor.lockState = play ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !play;
    }
}

/// <summary>The game's menu: Esc opens and closes it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    bool m_visible;

    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        m_visible = !m_visible;
        System.Console.WriteLine(m_visible ? "[Игра] меню игры открыто" : "[Игра] меню игры закрыто");
    }
}

public class Chat
{
    public static Chat instance;
    public bool HasFocus() => false;
}

public static class Console { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }
public static class InventoryGui { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }
public static class StoreGui { public static bool IsVisible() => false; }
