using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BelneTro.SotfCommon;

/// The mod's trace. Everything that helps find a problem goes here, but into the file of the
/// BepInEx log only when its FullLogging setting is on; problems and outcomes still go to the
/// normal log everywhere.
internal static class ModLog
{
    private static ManualLogSource _log;
    private static ConfigEntry<bool> _full;

#pragma warning disable CS8618 // The log source and the setting are single and non-null once Init has run.
    /// Hands over the log source and the FullLogging setting.
    internal static void Init(ManualLogSource log, ConfigEntry<bool> full)
    {
        _log = log;
        _full = full;
    }
#pragma warning restore CS8618

    /// True when the FullLogging setting asks for the mod's whole trace. Details that cost a
    /// little more to describe are written only then.
    internal static bool Full => _full.Value;

    /// Writes into the log only when the FullLogging setting asks for the trace. The line is
    /// built already; the callers that would cost something to describe check Full before.
    internal static void Trace(string message)
    {
        if (_full.Value)
            _log.LogInfo(message);
    }

    /// Like Trace, but only for the first report of a state: a per-frame check keeps calling it,
    /// and the log gets a line only when the state has changed since the last report of the same
    /// thing. Returns true when the caller should write the change itself (it has the line).
    internal static bool Changed(int id, string what, int state)
    {
        // While the trace is off nothing is stored. Once it is turned on, a state equal to the
        // last one recorded stays silent.
        if (!_full.Value)
            return false;

        // The check's name is part of the key, so one id can carry several checks without them
        // muting each other.
        var key = (id, what);

        // A key never reported before always counts as a change.
        if (_state.TryGetValue(key, out var was) && was == state)
            return false;

        _state[key] = state;
        return true;
    }

    /// A problem that points at a setting name the player may still have in their config. It goes
    /// into the normal log once per distinct message, not on every scan.
    internal static void Once(string key, string message, LogLevel level = LogLevel.Info)
    {
        // The key, not the message, decides repetition. A message carrying full exception text
        // still logs once per key.
        if (_once.Add(key)) _log.Log(level, message);
    }

    /// The distinct messages already reported (see Once).
    private static readonly HashSet<string> _once = new();

    /// The last state reported for each checked thing (see Changed).
    private static readonly Dictionary<(int Id, string What), int> _state = new();
}
