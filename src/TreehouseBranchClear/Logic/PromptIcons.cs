namespace TreehouseBranchClear.Logic;

/// The icon ids the Prompt/Icon setting accepts: a few of the game's prompt icons, the use prompt first.
internal static class PromptIcons
{
    internal static readonly string[] All = { "screen.use", "screen.take", "screen.open", "screen.sit" };
}
