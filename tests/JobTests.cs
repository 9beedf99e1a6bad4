/*
 * Whole-feature tests: each one plays a list of actions through the example in its own game
 * folder, then checks the printed lines and the files the plug-in left under BepInEx/config,
 * namely the settings .cfg and the trees.txt of per-tree choices. The player starts at the origin
 * unless an "at" action moves them.
 */
using System.IO;
using Xunit;
using static TreehouseBranchClear.Tests.Game;

namespace TreehouseBranchClear.Tests;

/// One test a job, each through Plugin.Load and the game as the example plays them.
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so no two tests share a game folder.
    /// </summary>
    private readonly string _game = NewFolder();

    [Fact]
    public void LoadBindsTheSettingsWithTheirDescriptions()
    {
        Assert.Contains("TreehouseBranchClear 0.2.19 loaded", Play(_game));
        var config = File.ReadAllText(Config(_game));
        Assert.Contains("## Trees within this distance of you are checked for builds, in metres. Advised: 10 to 1000.\nRadius = 150", config);
        Assert.Contains("[Performance]", config);
    }

    [Fact]
    public void ClearsTheLeavesOfABuiltOnTreeWithinRadiusAtEachModel()
    {
        // Tree 1 is 5 m from the player, inside the default 150 m radius; tree 2 at 300 m lies
        // outside it, so it stays drawn although built on.
        var output = Play(_game, "tree 1 0 5 OakLeaf OakBark", "tree 2 0 300 OakLeaf OakBark", "build 1", "build 2", "show", "at 0 100", "show");
        Assert.Contains("tree 1 Tree1 near: OakLeaf (hidden by TreehouseBranchClear) hidden, OakBark drawn", output);
        Assert.Contains("tree 2 Tree2 far: OakLeaf drawn, OakBark drawn", output);
        // Walking away makes the game pick the far model, which is cleared in turn.
        Assert.Contains("tree 1 Tree1 far: OakLeaf (hidden by TreehouseBranchClear) hidden, OakBark drawn", output);
    }

    [Fact]
    public void RemovedBuildOrSwitchingOffGivesTheGamesMaterialsBack()
    {
        // Drawn after "unbuild" and again after switching the mod off, hence two matches, while
        // the rebuilt tree in between is hidden.
        var output = Play(_game, "tree 1 0 5", "build 1", "unbuild 1", "show", "build 1", "show", "set General Enabled false", "show");
        Assert.Equal(2, Count(output, "tree 1 Tree1 near: BranchLeaves drawn, TrunkBark drawn"));
        Assert.Contains("BranchLeaves (hidden by TreehouseBranchClear) hidden", output);
    }

    [Fact]
    public void NeighbourRadiusClearsTheTreesNearABuiltOnTree()
    {
        // Tree 2 stands 3 m from the built-on tree, inside the 5 m neighbour radius; tree 3 stands
        // 20 m away.
        var output = Play(_game, "set Trees NeighbourRadius 5", "tree 1 0 5", "tree 2 3 5", "tree 3 20 5", "build 1", "show");
        Assert.Contains("tree 2 Tree2 near: BranchLeaves (hidden by TreehouseBranchClear) hidden", output);
        Assert.Contains("tree 3 Tree3 near: BranchLeaves drawn", output);
    }

    [Fact]
    public void TrunkPromptKeepsOrClearsThatTree()
    {
        // Facing the trunk 1.5 m ahead, the first use shows the branches; the renamed message then
        // appears on the second use, which hides them again. Turning to 180 leaves no prompt, and
        // after two toggles the tree is back to default, so the choices file ends empty.
        var output = Play(_game, "tree 1 0 1.5", "build 1", "at 0 0", "wait 1", "use", "wait 1", "show", "set Texts HiddenMessage Cleared!", "wait 1", "use", "at 0 0 180", "wait 1");
        Assert.Contains("[prompt] screen.use at (0.00, 1.60, 1.50)", output);
        Assert.Contains("[message] Branches shown (3 s)", output);
        Assert.Contains("tree 1 Tree1 near: BranchLeaves drawn", output);
        Assert.Contains("[message] Cleared! (3 s)", output);
        Assert.EndsWith("[prompt] none\n", output);
        Assert.Equal("", File.ReadAllText(Config(_game, "galteno.sotf.treehousebranchclear.trees.txt")));
    }

    [Fact]
    public void ChoicesAreKeptPerWorld()
    {
        // Kept by an older version under "0".
        Directory.CreateDirectory(Path.GetDirectoryName(Config(_game))!);
        // A line is a world key and a tree id: here tree 2 under the old key "0".
        File.WriteAllText(Config(_game, "galteno.sotf.treehousebranchclear.trees.txt"), "0 2\n");
        // The use on tree 1 in the fresh world is copied to slot 7 on saving; loading slot 8 takes
        // up the old tree 2 choice, and the second save to the named folder must not repeat its
        // warning.
        var output = Play(_game, "tree 1 0 1.5", "tree 2 5 0", "build 1", "build 2", "at 0 0", "wait 1", "use",
            "save Saves/7", "show", "menu", "load Saves/8", "show", "save Saves/named", "save Saves/named");
        Assert.Contains("1 tree choice(s) copied from new-", output);
        Assert.Contains("tree 1 Tree1 near: BranchLeaves drawn, TrunkBark drawn\ntree 2 Tree2 near: BranchLeaves (hidden", output);
        Assert.Contains("1 tree choice(s) kept by 0.2.18 and before copied to save slot 8", output);
        Assert.Contains("tree 1 Tree1 near: BranchLeaves (hidden by TreehouseBranchClear) hidden, TrunkBark drawn\ntree 2 Tree2 near: BranchLeaves drawn", output);
        Assert.Equal(1, Count(output, "Game saved to a folder without a slot id ('Saves/named'): this world's key stays slot-8"));
    }

    [Fact]
    public void GuestLinksBuildPiecesToTrees()
    {
        // The first piece carries no tree id and lies about 1.1 m from tree 2; the second carries
        // tree 3's id though it stands far off. The use at tree 2 is stored under the game id
        // "MyGame".
        var output = Play(_game, "tree 1 0 1.5", "tree 2 10 0", "tree 3 20 0", "guest MyGame", "load Saves/5 multi",
            "piece 10.5 1", "piece 30 30 3", "wait 30", "show", "at 10 -1", "wait 1", "use",
            "guest -", "set Debug FullLogging true", "wait 1");
        Assert.Contains("tree 1 Tree1 near: BranchLeaves drawn, TrunkBark drawn\ntree 2 Tree2 near: BranchLeaves (hidden by TreehouseBranchClear) hidden, TrunkBark drawn\ntree 3 Tree3 near: BranchLeaves (hidden", output);
        Assert.Equal("MyGame 2\n", File.ReadAllText(Config(_game, "galteno.sotf.treehousebranchclear.trees.txt")));
        Assert.Contains("Host check of the guest linking; 2 tree build piece(s) found: 1 by the game's tree id, 1 by distance (2 m), 0 unlinked", output);
    }

    [Fact]
    public void SettingsAreMovedOntoTheirNewPlaceAndDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config(_game))!);
        // The old file keeps these settings in their former sections and gives Icon a value off
        // its list.
        File.WriteAllText(Config(_game), "[Prompt]\nReach = 3\nAimWidth = 0.8\nHiddenMessage = Gone!\nIcon = bogus\n[Trees]\nSafetyNetSeconds = 12\n");
        // The reach moves once, off its old default only, and the player's 3 set afterwards stays.
        Assert.Contains("Reach 3 -> 1.9 m, AimWidth 0.8 -> 0.8 m", Play(_game, "set Prompt Reach 3"));
        Play(_game);
        // The config file puts a blank line after every entry, so those are folded away to let
        // neighbouring lines match as one string.
        var config = File.ReadAllText(Config(_game)).Replace("\n\n", "\n");
        Assert.Contains("Reach = 3\n", config);
        Assert.Contains("Icon = screen.use\n", config);
        // Each moved setting stands once, in its new place, with the player's value.
        Assert.Contains("HiddenMessage = Gone!\n## Message when you show", config);
        Assert.Contains("SafetyNetSeconds = 12\n## How often the mod checks", config);
        Assert.Equal(1, Count(config, "HiddenMessage = "));
        Assert.Equal(1, Count(config, "SafetyNetSeconds = "));
    }

    [Fact]
    public void TraceOnlyWithFullLogging()
    {
        var quiet = Play(_game, "tree 1 0 5", "build 1", "wait 1");
        Assert.DoesNotContain("Cleared tree", quiet);
        var full = Play(_game, "set Debug FullLogging true", "tree 1 0 5", "build 1", "wait 1");
        // Tree 1 at (0, 0, 5) has two material slots, of which only BranchLeaves is hidden.
        Assert.Contains("Cleared tree Tree1 at (0.00, 0.00, 5.00) (built on): 1/2 material slots hidden; materials [BranchLeaves (hidden), TrunkBark]", full);
    }
}
