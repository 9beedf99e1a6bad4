using System;

namespace TreehouseBranchClear.Logic;

/// Moves a setting off its old default onto the new one.
internal static class ReachDefaults
{
    /// The new default where the value, as read back from the file, still stands at the old default; else the value.
    internal static float Upgrade(float value, float oldDefault, float newDefault) => value == oldDefault ? newDefault : value;

    /// Throws when the rule fails either case MigrateReach relies on: the old default moves, another value stays.
    internal static void SelfCheck()
    {
        if (Upgrade(3.0f, 3.0f, 1.9f) != 1.9f || Upgrade(2.5f, 3.0f, 1.9f) != 2.5f)
            throw new InvalidOperationException("ReachDefaults: the upgrade rule is broken");
    }
}
