namespace BetterHammer.Patches;
