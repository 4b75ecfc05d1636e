// Small working replacement of the maker's core library (namespaces CyriBex.Core and CyriBex.UI),
// written from the plug-in's calls: module start and end, one settings page per module backed by
// the loader's config file, logging, the ledger that undoes a module's state, the module and
// protocol table shared with peers, language lookup, and a plain dialog kit.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace CyriBex.Core
{
    public static class MwLog
    {
        static readonly BepInEx.Logging.ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("CyriBex");
        static readonly HashSet<string> Once = new();
        public static void Debug(object message) => Source.LogDebug(message);
        public static void Warn(object message) => Source.LogWarning(message);
        public static void Error(object message) => Source.LogError(message);
        public static void WarnOnce(string key, object message) { if (Once.Add(key)) Warn(message); }
    }

    /// <summary>Runs a module's Init once; Leaving and End run its ledger entries in reverse.</summary>
    public static class ModuleLife
    {
        static readonly HashSet<string> Started = new();
        public static bool Running(string module) => Started.Contains(module);
        public static void Start(string module, Action init)
        {
            if (!Started.Add(module)) return;
            Ledger.Owner = module;
            try { init(); }
            catch (Exception e) { MwLog.Error(module + " failed to start: " + e); Ledger.Undo(module); Started.Remove(module); throw; }
            finally { Ledger.Owner = null; }
        }
        public static void Leaving(string module) { MwLog.Debug(module + " leaving"); }
        public static void End(string module) { if (Started.Remove(module)) Ledger.Undo(module); }
    }

    /// <summary>Undo steps recorded while a module starts, run in reverse when it ends.</summary>
    public static class Ledger
    {
        internal static string Owner;
        static readonly List<(string Module, string Label, Action Undo)> Entries = new();
        public static IEnumerable<string> Labels { get { foreach (var e in Entries) yield return e.Label; } }
        public static void Add(string label, Action undo) => Entries.Add((Owner ?? "", label, undo));
        internal static void Undo(string module)
        {
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (Entries[i].Module != module) continue;
                var entry = Entries[i];
                Entries.RemoveAt(i);
                try { entry.Undo(); } catch (Exception e) { MwLog.Error(entry.Label + ": " + e.Message); }
            }
        }
    }

    public static class LedgerTrack
    {
        public static void Patch(Harmony harmony, string label) => Ledger.Add(label, () => harmony.UnpatchAll(harmony.Id));
        public static void Subscription(string label, Action unsubscribe) => Ledger.Add(label, unsubscribe);
    }

    public static class HarmonyPatchClass
    {
        /// <summary>Applies the patches of one annotated class.</summary>
        public static void PatchAll(this Harmony harmony, Type patchClass) => harmony.CreateClassProcessor(patchClass).Patch();
    }

    /// <summary>Routed handler names that only run for senders the rules accept.</summary>
    public static class RoutedRpcGuard
    {
        public static readonly HashSet<string> Guarded = new();
        public static void Register(params string[] names) { foreach (var name in names) Guarded.Add(name); }
    }

    public static class RoutedSenderRules
    {
        /// <summary>A reply counts only when it comes from the server's peer id.</summary>
        public static bool FromServer(long sender, long serverPeerID) => serverPeerID != 0 && sender == serverPeerID;
    }

    /// <summary>Loot tables as used for a refill: a refill always rolls at least one drop.</summary>
    public static class ChestLootTableRules
    {
        public static DropTable ForFill(DropTable table, bool refill)
        {
            if (table == null || !refill || table.m_drops.Count == 0) return table;
            var copy = table.Clone();
            copy.m_dropChance = 1f;
            copy.m_dropMin = Math.Max(1, copy.m_dropMin);
            copy.m_dropMax = Math.Max(copy.m_dropMin, copy.m_dropMax);
            return copy;
        }
    }

    /// <summary>How inventories are stored: a stack limit hook and the empty-grave test.</summary>
    public static class InventoryPersistence
    {
        public static Func<ItemDrop.ItemData, int> NativeMaximum;
        public static bool GraveEmptyForReset(ZDO grave) => ContainerProjectionRules.ItemNames(grave.GetByteArray(ZDOVars.s_items), grave.GetString(ZDOVars.s_items))?.Count == 0;
    }

    /// <summary>A container whose items are held by a projection elsewhere in the world.</summary>
    public static class ContainerWorldProjection
    {
        public static readonly int CustodyKey = "cyribex.container.custody".GetStableHashCode();
        public static bool HasDetachedCustody(ZDO zdo) => zdo.GetLong(CustodyKey) != 0L;
    }

    /// <summary>Reads a container's stored items: an item count, then each item's prefab name and stack.</summary>
    public static class ContainerProjectionRules
    {
        internal static List<string> ItemNames(byte[] data, string text)
        {
            try
            {
                if ((data == null || data.Length == 0) && !string.IsNullOrEmpty(text)) data = Convert.FromBase64String(text);
                var names = new List<string>();
                if (data == null || data.Length == 0) return names;
                var pkg = new ZPackage(data);
                for (int n = pkg.ReadInt(); n > 0; n--) { names.Add(pkg.ReadString()); pkg.ReadInt(); }
                return names;
            }
            catch (Exception e) when (e is FormatException || e is System.IO.IOException) { return null; }
        }
        /// <summary>False when the items can't be read; otherwise sets found when an item matches.</summary>
        public static bool TryFindItem(byte[] data, string text, Func<int, bool> match, ref bool found)
        {
            var names = ItemNames(data, text);
            if (names == null) return false;
            found |= names.Exists(name => match(name.GetStableHashCode()));
            return true;
        }
    }

    public enum SettingPolicy { Local, Synchronized, ServerAdmin }

    public sealed class Setting<T>
    {
        readonly ConfigEntry<T> _entry;
        internal Setting(ConfigEntry<T> entry, SettingPolicy policy, bool isClient)
        {
            _entry = entry; Policy = policy; IsClient = isClient;
            entry.SettingChanged += (_, _) => Changed?.Invoke();
        }
        public string Key => _entry.Definition.Key;
        public SettingPolicy Policy { get; }
        public bool IsClient { get; }
        public T Value { get => _entry.Value; set => _entry.Value = value; }
        public event Action Changed;
    }

    public sealed class SettingsButton
    {
        internal SettingsButton(string key, string label, string text, Action click, Func<bool> visible)
        { Key = key; Label = label; Text = text; Click = click; _visible = visible; }
        readonly Func<bool> _visible;
        internal Func<bool> DependsOn = () => true;
        public string Key { get; }
        public string Label { get; }
        public string Text { get; }
        public Action Click { get; }
        public bool Visible => DependsOn() && _visible();
    }

    /// <summary>One module's settings; every entry is stored in the config's "Settings" section.</summary>
    public sealed class SettingsPage
    {
        readonly ConfigFile _config;
        internal SettingsPage(ConfigFile config, string id, string title) { _config = config; Id = id; Title = title; }
        public string Id { get; }
        public string Title { get; }
        public List<(string Key, string Label, object Setting)> Entries { get; } = new();
        public List<SettingsButton> Buttons { get; } = new();

        public Setting<bool> Toggle(string key, string label, bool value, SettingPolicy policy = SettingPolicy.Local, bool isClient = false)
            => Add(key, label, value, policy, isClient);

        public Setting<float> Slider(string key, string label, float value, float min, float max, float step,
            SettingPolicy policy = SettingPolicy.Local, bool isClient = false)
        {
            var setting = Add(key, label, value, policy, isClient);
            setting.Changed += () =>
            {
                float snapped = Math.Clamp(min + MathF.Round((setting.Value - min) / step) * step, min, max);
                if (snapped != setting.Value) setting.Value = snapped;
            };
            return setting;
        }

        public SettingsButton Button(string key, string label, string text, Action click, Func<bool> visible)
        {
            var button = new SettingsButton(key, label, text, click, visible);
            Buttons.Add(button);
            return button;
        }

        public void Depends(SettingsButton button, Setting<bool> on) => button.DependsOn = () => on.Value;

        Setting<T> Add<T>(string key, string label, T value, SettingPolicy policy, bool isClient)
        {
            var setting = new Setting<T>(_config.Bind("Settings", key, value, new ConfigDescription(label)), policy, isClient);
            Entries.Add((key, label, setting));
            return setting;
        }
    }

    public static class Settings
    {
        public static readonly Dictionary<string, SettingsPage> Pages = new();
        /// <summary>True when this machine may run admin actions: a server, or a client the server lists as admin.</summary>
        public static bool CanRunAdminAction => ZNet.instance != null && (ZNet.instance.IsServer() || ZNet.instance.LocalPlayerIsAdminOrHost());
        /// <summary>True when the peer behind this connection is an admin of this server.</summary>
        public static bool CanRunAdminActionFrom(ZRpc rpc) => ZNet.instance != null && rpc != null && ZNet.instance.IsServer()
            && ZNet.instance.IsAdmin(rpc.m_hostName);
        public static SettingsPage Page(ConfigFile config, string id, string title)
        {
            if (!Pages.TryGetValue(id, out var page)) Pages[id] = page = new SettingsPage(config, id, title);
            return page;
        }
    }

    public enum ModulePresence { Missing, Present, Enabled }

    /// <summary>
    /// The modules and protocol tags each side runs. In this single-process replacement every peer
    /// runs the same module set as this process, so a peer's answers are this process's.
    /// </summary>
    public static class ModuleSetParity
    {
        static readonly Dictionary<(string, string), string> Protocols = new();
        public static int ModuleRevision { get; private set; }
        public static void RegisterProtocol(string module, string tag, string version) { Protocols[(module, tag)] = version; ModuleRevision++; }
        public static void UnregisterProtocol(string module, string tag) { if (Protocols.Remove((module, tag))) ModuleRevision++; }
        public static string ServerProtocol(string module, string tag) => Protocols.TryGetValue((module, tag), out var v) ? v : null;
        public static string ClientProtocol(ZRpc rpc, string module, string tag) => rpc == null ? null : ServerProtocol(module, tag);
        public static ModulePresence ServerModule(string module) => ModuleLife.Running(module) ? ModulePresence.Enabled : ModulePresence.Missing;
        public static ModulePresence ClientModule(ZRpc rpc, string module) => rpc != null && ModuleLife.Running(module) ? ModulePresence.Present : ModulePresence.Missing;
    }

    /// <summary>Language lookup: a registered translation for the key, else the given English text.</summary>
    public static class Lang
    {
        public static readonly Dictionary<string, string> Words = new();
        public static event Action Changed;
        public static string T(string key, string english, params object[] args)
            => string.Format(Words.TryGetValue(key, out var word) ? word : english, args);
        public static string Derived(string key, string english) => Words.TryGetValue(key, out var word) ? word : english;
        public static void Set(string key, string word) { Words[key] = word; Changed?.Invoke(); }
    }
}

namespace CyriBex.UI
{
    /// <summary>True while a kit dialog is open and takes the input.</summary>
    public static class WindowInput
    {
        public static bool Active => Kit.Current != null && Kit.Current.Open;
    }

    public sealed class KitButton : UnityEngine.Behaviour
    {
        public string Label { get; set; }
        public bool Interactable { get; set; } = true;
        public Action Click { get; set; }
        public bool Primary { get; set; }
    }

    /// <summary>A dialog holding text lines and buttons; nothing is drawn.</summary>
    public sealed class KitDialog
    {
        readonly UnityEngine.GameObject _root;
        internal KitDialog(string title, float width) { Title = title; Width = width; _root = new UnityEngine.GameObject(title); }
        public string Title { get; }
        public float Width { get; }
        public bool Open { get; private set; } = true;
        public List<TMPro.TextMeshProUGUI> Texts { get; } = new();
        public List<KitButton> Buttons { get; } = new();
        public TMPro.TextMeshProUGUI AddText(string text)
        {
            var line = new UnityEngine.GameObject("text").AddComponent<TMPro.TextMeshProUGUI>();
            line.text = text; line.transform.SetParent(_root.transform); Texts.Add(line);
            return line;
        }
        public KitButton AddButton(string label, Action click, bool primary = false)
        {
            var button = new UnityEngine.GameObject(label).AddComponent<KitButton>();
            button.Label = label; button.Click = click; button.Primary = primary;
            button.transform.SetParent(_root.transform); Buttons.Add(button);
            return button;
        }
        public void Close() { Open = false; }
    }

    public static class Kit
    {
        public static KitDialog Current { get; private set; }
        public static KitDialog Dialog(string title, float width) => Current = new KitDialog(title, width);
    }
}
