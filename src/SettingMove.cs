using BepInEx.Configuration;

/// Moves one setting into another place in the config file: the value it had stays, the old line
/// goes.
internal static class SettingMove
{
    /// The value an old setting gets when the player's file has no line for it.
    private const string NotThere = "\u0001";

    /// Moves the old setting (its place only, the default is never wanted) onto the new one.
    internal static void Move(ConfigFile config, string oldSection, string oldKey, ConfigEntryBase to)
    {
        // The caller's setting is read first so the finally can put it back, even when Bind or
        // Save throws.
        bool save = config.SaveOnConfigSet;

        // Off while moving, so binding the old key and setting the new entry do not each rewrite
        // the file.
        config.SaveOnConfigSet = false;

        try
        {
            var seen = config.Bind(oldSection, oldKey, NotThere, "Old place of a moved setting.");
            bool had = seen.Value != NotThere;

            if (had)
                to.SetSerializedValue(seen.GetSerializedValue());

            config.Remove(seen.Definition);

            // With no old line in the file there is nothing to drop, so the file is only written
            // when one was there.
            if (had)
                config.Save();
        }
        finally
        {
            config.SaveOnConfigSet = save;
        }
    }
}
