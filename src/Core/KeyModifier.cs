namespace BetterHammer.Core
{
    /// <summary>
    /// The modifier held with a shortcut's key. The names are stored in the config and printed, e.g. "Ctrl + P".
    /// </summary>
    internal enum KeyModifier
    {
        None = 0,
        Shift,
        Ctrl,
        Alt
    }
}
