/*
 * Rule tests call the plug-in's logic classes directly, with no example process, each on files in
 * its own temporary folder. The slot test patches the plug-in assembly with Harmony so that the
 * save and load calls reach GameSlot, then unpatches in finally, because GameSlot keeps static
 * state.
 */
using System;
using System.IO;
using BelneTro.SotfCommon;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Sons.Save;
using TreehouseBranchClear.Logic;
using Xunit;
using static TreehouseBranchClear.Tests.Game;

namespace TreehouseBranchClear.Tests;

/// The rules the jobs rest on.
public class RuleTests
{
    private readonly string _folder = NewFolder();

    [Fact]
    public void TreeChoicesToggleIntoTheFileAndAdoptWithoutOverwriting()
    {
        var path = Path.Combine(_folder, "trees.txt");
        // A missing file reads as no choices at all.
        Assert.Equal(0, new TreeChoices(path).Count);
        var choices = new TreeChoices(path);
        Assert.True(choices.Toggle("slot-1", "5"));
        Assert.True(choices.Toggle("slot-1", "6"));
        // Toggle answers true when it adds a choice and false when it takes one away.
        Assert.False(choices.Toggle("slot-1", "6"));
        Assert.True(choices.Toggle("new-9", "6"));

        var read = new TreeChoices(path);
        Assert.True(read.IsShown("slot-1", "5"));
        Assert.False(read.IsShown("slot-1", "6"));
        // HasAny needs a whole key: "slot" does not match "slot-1".
        Assert.False(read.HasAny("slot"));
        Assert.Equal(1, read.Adopt("new-9", "slot-1"));
        Assert.Equal(0, read.Adopt("new-9", "slot-1"));
        // The line taken off leaves the file; the line Adopt copies is appended at the end, and a
        // second Adopt finds it already there and adds nothing.
        Assert.Equal(new[] { "slot-1 5", "new-9 6", "slot-1 6" }, File.ReadAllLines(path));
    }

    [Fact]
    public void KeywordsAreLowerCaseWordsAndTrunkWordsWin()
    {
        // Words are split at commas, trimmed and lower-cased, and empty ones are dropped.
        Assert.Equal(new[] { "leaf", "bark" }, Texts.Words(" Leaf, ,BARK ,"));
        Assert.True(Texts.IsLeafMaterial("Oak_LEAVES_lod0", new[] { "leaves" }, new[] { "bark" }));
        // A name that holds both a leaf word and a trunk word counts as trunk.
        Assert.False(Texts.IsLeafMaterial("Oak_Leaves_Bark", new[] { "leaves" }, new[] { "bark" }));
        Assert.False(Texts.IsLeafMaterial("Oak_Trunk", new[] { "leaves" }, new[] { "bark" }));
        Assert.Equal("Äste ausgeblendet", Texts.Message(true, "de"));
        // An unknown language falls back to English.
        Assert.Equal("Branches shown", Texts.Message(false, "xx"));
    }

    [Fact]
    public void ReachMovesOnlyOffTheOldDefault()
    {
        Assert.Equal(1.9f, ReachDefaults.Upgrade(3.0f, 3.0f, 1.9f));
        // Only a value still equal to the old default 3.0 moves; a player's 2.5 stays.
        Assert.Equal(2.5f, ReachDefaults.Upgrade(2.5f, 3.0f, 1.9f));
    }

    [Fact]
    public void SettingMoveTakesTheOldLineOnlyWhereThereIsOne()
    {
        var path = Path.Combine(_folder, "moved.cfg");
        File.WriteAllText(path, "[Old]\nMessage = Hi there\n");
        var config = new ConfigFile(path);
        var moved = config.Bind("New", "Message", "", "Where it is now.");
        var untouched = config.Bind("New", "Seconds", 3.0f, "Not moved.");
        SettingMove.Move(config, "Old", "Message", moved);
        // No "[Old] Seconds" line exists, so the entry keeps its default.
        SettingMove.Move(config, "Old", "Seconds", untouched);
        Assert.Equal("Hi there", moved.Value);
        Assert.Equal(3.0f, untouched.Value);
        Assert.Equal(1, Count(File.ReadAllText(path), "Message = "));
        // After the move the old section has no lines left and is no longer written.
        Assert.Equal(0, Count(File.ReadAllText(path), "[Old]"));
        Assert.True(config.SaveOnConfigSet);
    }

    [Fact]
    public void ModLogReportsChangesAndEachKeyOnce()
    {
        var config = new ConfigFile(Path.Combine(_folder, "log.cfg"));
        var full = config.Bind("Debug", "FullLogging", false, "Trace.");
        var console = new StringWriter();
        // The logger's output goes to the console, so this writer captures it for the check below.
        Console.SetOut(console);
        ModLog.Init(new ManualLogSource("Test"), full);

        // While FullLogging is off nothing counts as changed; once it is on, a key is reported
        // only when its value differs from the last one reported.
        Assert.False(ModLog.Changed(1, "rule", 1));
        full.Value = true;
        Assert.True(ModLog.Changed(1, "rule", 1));
        Assert.False(ModLog.Changed(1, "rule", 1));
        Assert.True(ModLog.Changed(1, "other rule", 1));
        Assert.True(ModLog.Changed(1, "rule", 2));

        ModLog.Once("rule once", "first", LogLevel.Error);
        ModLog.Once("rule once", "second", LogLevel.Error);
        // Once writes only the first message for a key.
        Assert.Equal("[Error  :Test] first\n", console.ToString());
    }

    [Fact]
    public void GameSlotFollowsLoadsSavesAndLeaving()
    {
        // A trailing slash is accepted; a negative or non-numeric folder gives slot 0.
        Assert.Equal(123u, GameSlot.Of("Saves/123/"));
        Assert.Equal(0u, GameSlot.Of("Saves/-1"));
        Assert.Equal(0u, GameSlot.Of("Saves/named"));

        var config = new ConfigFile(Path.Combine(_folder, "slot.cfg"));
        ModLog.Init(new ManualLogSource("Test"), config.Bind("Debug", "FullLogging", false, "Trace."));
        var harmony = new Harmony("tests");
        harmony.PatchAll(typeof(Plugin).Assembly);
        string? moved = null;
        Action<string, string> onMoved = (from, to) => moved = from + " -> " + to;
        GameSlot.Moved += onMoved;
        try
        {
            var fresh = GameSlot.Key;
            Assert.StartsWith("new-", fresh);
            SaveGameManager.Save("Saves/4", "save", true);
            // A save with true as its third argument leaves the fresh key where it is.
            Assert.Null(moved);
            SaveGameManager.Save("Saves/4", "save", false);
            Assert.Equal(fresh + " -> slot-4", moved);

            SaveGameManager.Load("Saves/5", SaveGameType.Multiplayer);
            SaveGameManager.Load("Saves/6", SaveGameType.Character);
            // The character load leaves the key of the multiplayer load before it.
            Assert.Equal("slot-5", GameSlot.Key);
            Assert.True(GameSlot.MultiplayerSave);
            SaveGameManager.Save("Saves/named", "save", false);
            Assert.Equal("slot-5", GameSlot.Key);

            GameSlot.Track(true);
            // Tracking true and then false resets the slot and the multiplayer flag.
            GameSlot.Track(false);
            Assert.Equal(0u, GameSlot.Slot);
            Assert.False(GameSlot.MultiplayerSave);
        }
        finally
        {
            GameSlot.Moved -= onMoved;
            harmony.UnpatchAll("tests");
        }
    }
}
