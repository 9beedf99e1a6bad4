using System;
using System.Collections.Generic;
using System.Linq;

namespace TreehouseBranchClear.Logic;

/// The words the settings list, and the automatic confirmations in the game's language.
internal static class Texts
{
    /// "Branches hidden" by the game's language code; English serves any other language.
    private static readonly Dictionary<string, string> Hidden = new()
    {
        ["en"] = "Branches hidden",
        ["de"] = "Äste ausgeblendet",
        ["fr"] = "Branches masquées",
        ["es"] = "Ramas ocultas",
    };

    /// "Branches shown" by the game's language code, for the same languages as Hidden.
    private static readonly Dictionary<string, string> Shown = new()
    {
        ["en"] = "Branches shown",
        ["de"] = "Äste eingeblendet",
        ["fr"] = "Branches affichées",
        ["es"] = "Ramas visibles",
    };

    /// A comma-separated setting as trimmed, lower-case words, empty ones dropped.
    internal static string[] Words(string setting)
        => setting.Split(',').Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0).ToArray();

    /// True when the material's name holds one of the words, case aside, and no trunk word.
    internal static bool IsLeafMaterial(string name, string[] keywords, string[] trunkWords)
        => keywords.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase))
            && !trunkWords.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// The automatic confirmation that a tree's branches are hidden, or shown, in the given language.
    internal static string Message(bool hidden, string language)
    {
        var table = hidden ? Hidden : Shown;
        return table.TryGetValue(language, out var text) ? text : table["en"];
    }

    /// Throws when English or any language's hidden or shown message is missing.
    internal static void SelfCheck()
    {
        foreach (var language in Hidden.Keys.Union(Shown.Keys).Append("en"))
        {
            if (!Hidden.TryGetValue(language, out var hidden) || !Shown.TryGetValue(language, out var shown)
                || hidden.Length == 0 || shown.Length == 0)
            {
                throw new InvalidOperationException($"Texts: the language '{language}' lacks its hidden or shown message");
            }
        }
    }
}
