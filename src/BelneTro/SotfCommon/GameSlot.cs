using System.Globalization;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using Sons.Save;

namespace BelneTro.SotfCommon;

/// The save slot the running game has, so each world keeps its own settings.
internal static class GameSlot
{
    /// Whether the game had a player at the last Track.
    private static bool _inWorld;

    /// The key of the world this game has not named with a slot yet (see Key).
    private static string? _newKey;

    /// Which save slot the world the game has open is in: the name of its save folder. 0 while no
    /// world is open (the main menu) or the world has no slot yet.
    internal static uint Slot { get; private set; }

    /// True when the world the game loaded is a multiplayer save.
    internal static bool MultiplayerSave { get; private set; }

    /// The world was saved into another save slot. Arguments are the key the world had, then its
    /// key now.
    internal static event System.Action<string, string>? Moved;

    /// The settings key of the world the game has open: the number of the save slot it is in, or
    /// (until the game has saved it into a slot) a key of its own.
    internal static string Key =>
        Slot != 0 ? "slot-" + Slot.ToString(CultureInfo.InvariantCulture) : _newKey
            ?? (_newKey = "new-" + System.DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));

    /// The save slot a folder's name holds, when it holds one (0 otherwise: not a slot).
    internal static uint Of(string dir)
        => uint.TryParse(Path.GetFileName(dir?.TrimEnd('/', '\\')), NumberStyles.None, CultureInfo.InvariantCulture, out var slot) ? slot : 0;

    /// Leaving the world forgets its slot, or the next world a player opens and saves under a
    /// folder that saved nothing yet keeps the slot number of the one before it, and everything
    /// keyed by it picks the old world's settings. Called every frame with whether the game has
    /// a player.
    internal static void Track(bool inWorld)
    {
        // Only the step from in a world to out of it resets, so frames spent at the menu do not
        // repeat it.
        if (_inWorld && !inWorld)
        {
            ModLog.Trace($"Left the world: save slot {Slot} forgotten");

            Slot = 0;
            MultiplayerSave = false;
            _newKey = null;
        }

        _inWorld = inWorld;
    }

    /// A loaded world sets the slot it is known by. A load of a guest's own character is not the
    /// world and keeps the slot.
    [HarmonyPatch(typeof(SaveGameManager), nameof(SaveGameManager.Load), typeof(string), typeof(SaveGameType))]
    private static class Loading
    {
        static void Prefix(string dir, SaveGameType saveGameType)
        {
            // Returns before touching Slot, MultiplayerSave or the temporary key.
            if (saveGameType == SaveGameType.Character)
            {
                ModLog.Trace("Game loads a guest's own character: not a world, save slot kept");
                return;
            }

            // Of takes the last folder name after trailing slashes are trimmed, so "Saves/123/"
            // gives 123. NumberStyles.None refuses signs and spaces, so a name like "-1" gives 0
            // and Key falls back to a temporary key.
            Slot = Of(dir);
            MultiplayerSave = saveGameType == SaveGameType.Multiplayer;
            // Each load starts without a temporary key, so a slotless world loaded next never
            // takes the one before it.
            _newKey = null;

            ModLog.Trace($"Game loads save slot {Slot} ({saveGameType})");
        }
    }

    /// A world saved into another slot announces its new key once the save is done.
    [HarmonyPatch(typeof(SaveGameManager), nameof(SaveGameManager.Save), typeof(string), typeof(string), typeof(bool))]
    private static class Saving
    {
        static void Postfix(string dir, bool savePlayerOnly)
        {
            // A player-only save does not move the world, so its key and the event stay as they
            // are.
            if (savePlayerOnly)
            {
                ModLog.Trace("Game saved a guest's own character only: save slot kept");
                return;
            }

            var slot = Of(dir);

            // A folder without a number in its name: the live world keeps its key, so its
            // settings do not open as a fresh world's, and the mod says which folder it met.
            if (slot == 0)
            {
                // Keyed by folder: each distinct folder warns once.
                ModLog.Once("noslot " + dir, $"Game saved to a folder without a slot id ('{dir}'): this world's key stays {Key}", LogLevel.Warning);
                return;
            }

            // Saving back into the same slot is no move, and Moved is not raised.
            if (slot == Slot)
                return;

            // Read before Slot changes, because Key is derived from Slot. A world with no slot yet
            // gives its "new-" key here, and "slot-N" after.
            var was = Key;

            Slot = slot;
            _newKey = null;

            ModLog.Trace($"Game saved to slot {slot}: this world's key {was} -> {Key}");

            // Raised after Slot is set, so handlers reading Key already get the new one.
            Moved?.Invoke(was, Key);
        }
    }
}
