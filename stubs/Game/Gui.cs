// Stand-in for the game's HUD, console, chat, map, camera, popups, screens and text translation; what a player would see goes to stdout.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public partial class Terminal : MonoBehaviour
{
    /// <summary>A console command: typing its name runs the action with the words after it.</summary>
    public partial class ConsoleCommand
    {
        public readonly string Command, Description;
        public readonly Action<string[]> Action;

        /// <summary>
        /// There are no cheat, network or other flags here, so every command runs whenever it is
        /// typed. The game's console refuses cheat commands while cheats are off.
        /// </summary>
        public ConsoleCommand(string command, string description, Action<string[]> action)
        {
            Command = command;
            Description = description ?? "";
            Action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    static Terminal()
    {
        new ConsoleCommand("help", "Lists the commands", args => (Console.instance as Terminal)?.ListCommands());
    }

    public static void AddCommand(string name, string description, Action<string[]> run) => new ConsoleCommand(name, description, run);

    void ListCommands()
    {
        var names = new List<string>(commands.Keys);
        names.Sort(StringComparer.Ordinal);
        foreach (string n in names) AddString(n + " - " + commands[n].Description);
    }

    public void AddString(string text)
    {
        foreach (string line in (text ?? "").Split('\n')) System.Console.WriteLine(line);
    }

    /// <summary>Runs a typed line; false when its first word is no command.</summary>
    public bool TryRunCommand(string text)
    {
        string[] words = (text ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            AddString("Unknown command: " + words[0]);
            return false;
        }
        string[] args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        try { cmd.Action?.Invoke(args); }
        catch (Exception e) { AddString("Command '" + words[0] + "' failed: " + e); }
        return true;
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Print(string text) => AddString(text);
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Focus here is only this field, which nothing in this code sets. The game's chat instead asks
    /// whether its input box is focused and its window is open.
    /// </summary>
    public bool HasFocus() => m_focused;
}

// The in-game overlay; each frame it reads what the local player's crosshair is on.
public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public string m_hoverText = "";

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        Player player = Player.m_localPlayer;
        m_hoverText = player != null ? player.GetHoverText() : "";
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public string m_lastMessage = "";

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool higherPriority = false, bool localize = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        m_lastMessage = amount > 0 ? text + " x" + amount : text;
        System.Console.WriteLine("[HUD] " + m_lastMessage);
    }
}

public partial class Minimap : MonoBehaviour
{
    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
    }

    public static Minimap instance;
    public bool m_open;
    public readonly List<PinData> m_pins = new List<PinData>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        System.Console.WriteLine(string.Format("[MAP] pin '{0}' at {1:0}, {2:0}", pin.m_name, pos.x, pos.z));
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin != null && m_pins.Remove(pin)) System.Console.WriteLine("[MAP] pin '" + pin.m_name + "' removed");
    }
}

// The view: it sits at the local player's eyes looking where the player looks, shaken by nearby shocks.
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_shake;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate()
    {
        if (Player.m_localPlayer != null) Follow(Player.m_localPlayer);
        m_shake = Mathf.Max(0f, m_shake - Time.deltaTime * 2f);
    }

    public void Follow(Player player)
    {
        if (player == null) return;
        transform.SetPositionAndRotation(player.GetEyePoint(), Quaternion.LookRotation(player.GetLookDir()));
    }

    /// <summary>
    /// The continous flag is ignored, so every shake simply fades at a fixed rate. The game's
    /// camera can keep a continuous shake going.
    /// </summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float d = Vector3.Distance(point, transform.position);
        if (d > range || range <= 0f) return;
        m_shake = Mathf.Max(m_shake, strength * (1f - d / range));
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

// A question with yes and no buttons.
public partial class YesNoPopup
{
    public readonly string m_header, m_text;
    public readonly PopupButtonCallback m_yes, m_no;
    public readonly bool m_active, m_dimBackground;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool active = true, bool dimBackground = false)
    {
        m_header = header;
        m_text = text;
        m_yes = yesCallback;
        m_no = noCallback;
        m_active = active;
        m_dimBackground = dimBackground;
    }
}

// The stack of popups: the top one is shown as a panel with real buttons and printed.
public partial class UnifiedPopup : MonoBehaviour
{
    static UnifiedPopup instance;
    readonly List<(YesNoPopup popup, GameObject panel)> m_stack = new List<(YesNoPopup, GameObject)>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => instance != null && instance.m_stack.Count > 0;

    public static void Push(YesNoPopup popup)
    {
        if (instance == null || popup == null) return;
        if (instance.m_stack.Count > 0) instance.m_stack[instance.m_stack.Count - 1].panel.SetActive(false);
        instance.m_stack.Add((popup, instance.Build(popup)));
        System.Console.WriteLine("[POPUP] " + popup.m_header + ": " + popup.m_text + "  [Yes] [No]");
    }

    public static void Pop()
    {
        if (instance == null || instance.m_stack.Count == 0) return;
        var top = instance.m_stack[instance.m_stack.Count - 1];
        instance.m_stack.RemoveAt(instance.m_stack.Count - 1);
        if (top.panel != null) Destroy(top.panel);
        if (instance.m_stack.Count > 0) instance.m_stack[instance.m_stack.Count - 1].panel.SetActive(true);
    }

    GameObject Build(YesNoPopup popup)
    {
        var panel = new GameObject("Popup", typeof(RectTransform));
        panel.transform.SetParent(transform, false);
        AddText(panel.transform, popup.m_header);
        AddText(panel.transform, popup.m_text);
        AddButton(panel.transform, "Yes", popup.m_yes);
        AddButton(panel.transform, "No", popup.m_no);
        return panel;
    }

    static void AddText(Transform parent, string text)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.AddComponent<Text>().text = text ?? "";
    }

    static void AddButton(Transform parent, string label, PopupButtonCallback callback)
    {
        var go = new GameObject("Button", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.AddComponent<Button>().onClick.AddListener(() => callback?.Invoke());
        AddText(go.transform, label);
    }
}

// Turns $tokens into the words of the current language; unknown tokens stay as written.
public partial class Localization
{
    static Localization s_instance;
    static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>
    /// No language file is loaded, so m_translations starts empty. Until something fills it, every
    /// $token passes through unchanged.
    /// </summary>
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        // A token with no translation comes back as written, for example $piece_x stays $piece_x.
        // The game shows a missing word in square brackets instead.
        return Token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string w) ? w : m.Value);
    }
}

// The game's screen objects for a world: HUD, message HUD, console, chat, map, inventory, menu, text input, popups and the camera.
public static class GameGui
{
    public static GameObject Create()
    {
        var root = new GameObject("_GameMain");
        root.AddComponent<Hud>();
        root.AddComponent<MessageHud>();
        root.AddComponent<Console>();
        root.AddComponent<Chat>();
        root.AddComponent<Minimap>();
        root.AddComponent<InventoryGui>();
        root.AddComponent<Menu>();
        root.AddComponent<TextInput>();
        root.AddComponent<UnifiedPopup>();
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.SetParent(root.transform, false);
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        return root;
    }
}
