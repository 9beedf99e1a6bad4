using System;
using System.IO;
using BelneTro.SotfCommon;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using TheForest.Utils;
using TreehouseBranchClear.Logic;
using TreehouseBranchClear.Patches;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TreehouseBranchClear;

/// Hides the branches and leaves of trees that carry something the player built.
[BepInPlugin("galteno.sotf.treehousebranchclear", "TreehouseBranchClear", Version)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Must stay const: the BepInPlugin attribute takes it as an argument.
    /// </summary>
    internal const string Version = "0.2.19";

    /// The BepInEx log source.
    internal new static ManualLogSource Logger = null!;

    /// Logs every bridge decision. Off by default: the BepInEx log then only says it loaded and
    /// reports errors.
    internal static ConfigEntry<bool> FullLogging = null!;

    /// The mod hides and restores branches when this is on.
    internal static ConfigEntry<bool> Enabled = null!;

    /// Whether looking at the trunk of a cleared tree shows the game's use prompt.
    internal static ConfigEntry<bool> ShowPrompt = null!;

    /// Words a tree's material needs for its branches to be hidden.
    internal static ConfigEntry<string> Keywords = null!;

    /// Words marking a tree's material as trunk, which is never hidden.
    internal static ConfigEntry<string> TrunkKeywords = null!;

    /// The message when branches are hidden, or empty for the automatic one.
    internal static ConfigEntry<string> HiddenMessage = null!;

    /// The message when branches are shown again, or empty for the automatic one.
    internal static ConfigEntry<string> ShownMessage = null!;

    /// The game's id of the icon the trunk prompt shows.
    internal static ConfigEntry<string> PromptIcon = null!;

    /// How far a built-on piece may rest on the ground from a tree's trunk and still count as
    /// part of that tree.
    internal static ConfigEntry<float> GuestLinkMeters = null!;

    /// Trees this close to the player are checked for builds.
    internal static ConfigEntry<float> Radius = null!;

    /// How often trees near you are also re-checked anyway. Builds are normally caught as soon
    /// as the game registers them, so this is only a safety net.
    internal static ConfigEntry<float> SafetyNetSeconds = null!;

    /// Also clears trees near a built-on tree, for branches poking in from next door.
    /// Zero = only the trees you built on.
    internal static ConfigEntry<float> NeighbourRadius = null!;

    /// How far the middle of the tree's trunk may be from you for the prompt to appear.
    internal static ConfigEntry<float> PromptReach = null!;

    /// How far the middle of the tree's trunk may be from your view for the prompt to appear.
    internal static ConfigEntry<float> PromptAimWidth = null!;

    /// The prompt's height above the base of the trunk.
    internal static ConfigEntry<float> PromptHeight = null!;

    /// How long the "branches hidden / shown" confirmation stays on screen. Zero = none.
    internal static ConfigEntry<float> MessageSeconds = null!;

    /// Which tree the prompt points at is re-checked this often.
    internal static ConfigEntry<float> PromptCheckSeconds = null!;

    /// Once per config folder, moves the prompt's reach and aim width off their old defaults
    /// onto the new ones; only the old defaults change.
    private void MigrateReach()
    {
        // The marker file's presence is the only record that the move ran. Deleting it runs the
        // move again at the next start.
        var migrated = Path.Combine(Paths.ConfigPath, "galteno.sotf.treehousebranchclear.reach-0.2.11.done");

        if (File.Exists(migrated))
            return;

        var was = (Reach: PromptReach.Value, AimWidth: PromptAimWidth.Value);

        // The arguments are the old default (3.0 m) and the new one (1.9 m). Per MigrateReach's
        // own rule, only a value still at the old default changes.
        PromptReach.Value = ReachDefaults.Upgrade(PromptReach.Value, 3.0f, 1.9f);
        PromptAimWidth.Value = ReachDefaults.Upgrade(PromptAimWidth.Value, 1.0f, 0.6f);

        // Written after both values are set, so a failure before this point leaves the move to run
        // again.
        File.WriteAllText(migrated, "Prompt reach defaults updated once (see NOTES).");

        // Uses Logger directly: ModLog is not initialised yet when this runs.
        Logger.LogInfo($"Prompt reach defaults checked once (0.2.11): Reach {was.Reach} -> {PromptReach.Value} m, AimWidth {was.AimWidth} -> {PromptAimWidth.Value} m (only the old defaults change)");
    }

    public override void Load()
    {
        Logger = Log;

        Texts.SelfCheck();
        ReachDefaults.SelfCheck();

        Enabled = Config.Bind("General", "Enabled", true, "True = branches and leaves are hidden on trees that carry something you built.");

        Keywords = Config.Bind(
            "Trees",
            "Keywords",
            "leaf,leaves,branch,frond,foliage,canopy",
            "A material of a built-on tree (leaves, branches) is made invisible when its name contains one of these words (comma-separated). The log lists each cleared tree's materials.");

        TrunkKeywords = Config.Bind(
            "Trees",
            "TrunkKeywords",
            "trunk,bark,stem",
            "A material whose name contains one of these words is never hidden (comma-separated).");

        Radius = Config.Bind("Trees", "Radius", 150.0f, "Trees within this distance of you are checked for builds, in metres. Advised: 10 to 1000.");

        NeighbourRadius = Config.Bind("Trees", "NeighbourRadius", 0.0f, "Also clear trees standing within this distance of a built-on tree, in metres, for branches poking in from next door. 0 = only the trees you built on. Advised: 0 to 50.");

        ShowPrompt = Config.Bind("Prompt", "Enabled", true, "True = looking at the trunk of a tree you built on shows the game's use prompt, to hide or show the branches of that tree only (remembered per save).");

        // The default is the list's first entry, so PromptIcons.All must not be empty.
        // AcceptableValueList limits the setting to the ids in that list.
        PromptIcon = Config.Bind(
            "Prompt",
            "Icon",
            PromptIcons.All[0],
            new ConfigDescription(
                "Which of the game's prompt icons shows on the trunk. screen.use = the game's use prompt (shows how long you hold the key). " +
                "An icon the game has not loaded where you are shows nothing (the log says which ids are loaded when the prompt first appears).",
                new AcceptableValueList<string>(PromptIcons.All)));

        PromptHeight = Config.Bind("Prompt", "Height", 1.6f, "Height of the prompt above the base of the trunk, in metres. It stays there and does not follow your view. Advised: 0 to 10.");

        PromptReach = Config.Bind("Prompt", "Reach", 1.9f, "How far from you the middle of the trunk may be for the prompt to appear, in metres (default: the game's own reach for picking things up, 1.6 m, plus the trunk's thickness). Advised: 0.5 to 20.");

        PromptAimWidth = Config.Bind("Prompt", "AimWidth", 0.6f, "How far beside the middle of the trunk your view may pass and still count as looking at it, in metres (default: the width of the game's pick-up zone plus the trunk's thickness). Advised: 0.1 to 10.");

        // Must come after PromptReach and PromptAimWidth are bound, since it reads and sets both.
        MigrateReach();

        HiddenMessage = Config.Bind("Texts", "HiddenMessage", "", "Message when you hide a tree's branches. Empty = automatic, in the game's language.");

        ShownMessage = Config.Bind("Texts", "ShownMessage", "", "Message when you show a tree's branches again. Empty = automatic, in the game's language.");

        MessageSeconds = Config.Bind("Texts", "MessageSeconds", 3.0f, "How long the confirmation stays on screen, in seconds. 0 = no message. Advised: 0 to 30.");

        GuestLinkMeters = Config.Bind(
            "Multiplayer",
            "GuestLinkMeters",
            2.0f,
            "Multiplayer guest: the game never tells a joining player which trees carry a build, so the mod reads the tree each piece built on a tree is attached to, or else takes the tree whose trunk is nearest to the piece, within this distance on the ground, " +
            "in metres. 0 = off (the guest sees every branch). Default 2. Advised: 1 to 4.");

        SafetyNetSeconds = Config.Bind(
            "Performance",
            "SafetyNetSeconds",
            30.0f,
            "Safety net: nearby trees are also re-checked this often, in seconds. Builds are normally caught as soon as the game registers them. 0 = never. Advised: 0 to 600.");

        PromptCheckSeconds = Config.Bind("Performance", "PromptCheckSeconds", 0.2f, "How often the mod checks which trunk you look at, in seconds. Advised: 0.05 to 2.");

        FullLogging = Config.Bind(
            "Debug",
            "FullLogging",
            false,
            "True = the BepInEx log gets every step useful to diagnose a problem (decisions, values read, object aimed at, failures with their cause). False = only loading, version and errors.");

        // Needs FullLogging bound. It must run before anything below calls ModLog, such as the
        // trace of tree choices.
        ModLog.Init(Logger, FullLogging);

        // Renamed settings keep the value the player gave them, the old line goes (only a line the
        // player had at all; the default is never wanted).
        SettingMove.Move(Config, "Prompt", "HiddenMessage", HiddenMessage);
        // Every target entry is bound above, and these moves run before the SettingChanged handler
        // is attached, so they trigger no Reset.
        SettingMove.Move(Config, "Prompt", "ShownMessage", ShownMessage);
        SettingMove.Move(Config, "Prompt", "MessageSeconds", MessageSeconds);
        SettingMove.Move(Config, "Trees", "SafetyNetSeconds", SafetyNetSeconds);
        SettingMove.Move(Config, "Prompt", "CheckSeconds", PromptCheckSeconds);

        // The player's per-tree choices, kept in a file beside the config.
        BranchHider.Choices = new TreeChoices(Path.Combine(Paths.ConfigPath, "galteno.sotf.treehousebranchclear.trees.txt"));

        ModLog.Trace($"{BranchHider.Choices.Count} tree choice(s) read from the mod's file");

        // Subscribed before PatchAll, so no save a patch sees can raise Moved without this handler
        // attached.
        GameSlot.Moved += BranchHider.SlotMoved;

        // Any setting change resets the hider, FullLogging included.
        Config.SettingChanged += (_, _) => BranchHider.Reset();

        new Harmony("galteno.sotf.treehousebranchclear").PatchAll();

        // Registered on the game's Unity side, or the object is invisible to its update loop.
        ClassInjector.RegisterTypeInIl2Cpp<Watcher>();

        // The host object only exists to carry the Watcher component.
        var host = new GameObject(nameof(TreehouseBranchClear));

        // Kept across scene loads. HideAndDontSave also keeps it out of the hierarchy and out of
        // unused-asset unloading.
        Object.DontDestroyOnLoad(host);
        host.hideFlags = HideFlags.HideAndDontSave;
        // Only valid after the RegisterTypeInIl2Cpp call above.
        host.AddComponent<Watcher>();

        Logger.LogInfo($"{nameof(TreehouseBranchClear)} {Version} loaded");
    }
}

/// Runs the tree scan and the trunk prompt each frame, on the game's own thread.
public class Watcher : MonoBehaviour
{
    // Required for IL2CPP: the runtime builds the object through this constructor.
    public Watcher(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Starts at 0, so the first frame with a positive SafetyNetSeconds runs a scan.
    /// </summary>
    private float _nextRefresh;

    private void Update()
    {
        // Leaving the world forgets its save slot (see GameSlot.Track).
        GameSlot.Track(LocalPlayer.Inventory != null);

        // Unscaled time keeps the safety net running while the game's time scale is 0.
        var safety = Plugin.SafetyNetSeconds.Value > 0 && Time.unscaledTime >= _nextRefresh;

        // Kept running while trees are cleared or the prompt shows, so the prompt can appear and
        // disappear.
        var active = BranchHider.Built.Count > 0 || TreePrompt.Visible;

        // Idle frames return before even looking up Camera.main.
        if (!BranchHider.Dirty && !safety && !active)
            return;

        var camera = Camera.main;

        // Id 0 with "camera" logs only when the camera appears or disappears, not every frame.
        if (ModLog.Changed(0, "camera", camera == null ? 0 : 1))
            ModLog.Trace(camera == null ? "No main camera: tree scan and prompt wait for one" : "Main camera found: tree scan and prompt run");

        if (camera == null)
            return;

        if (BranchHider.Dirty || safety)
        {
            // Set before the scan, so a scan that throws still waits a full interval before the
            // safety net fires again.
            _nextRefresh = Time.unscaledTime + Plugin.SafetyNetSeconds.Value;

            try
            {
                BranchHider.Scan(camera.transform.position);
            }
            catch (Exception e)
            {
                // Keyed by the exception message: the same failure logs once, and a different
                // message logs again.
                ModLog.Once("refresh " + e.Message, $"Tree refresh failed: {e}", LogLevel.Error);
            }
        }

        // A separate try, so a failed scan does not stop the prompt from updating.
        try
        {
            TreePrompt.Update(camera);
        }
        catch (Exception e)
        {
            ModLog.Once("prompt " + e.Message, $"Tree prompt failed: {e}", LogLevel.Error);
        }
    }
}
