/*
 * Each embedded json resource under the translations prefix is read as text and registered with
 * Jotunn's localization for the language named between its prefix and suffix.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;

namespace BetterHammer.Core
{
    /// <summary>
    ///     Registers the mod's translations, which are embedded in the mod as json files: one per
    ///     language, named after it.
    /// </summary>
    internal static class Translations
    {
        private const string ResourcePrefix = "BetterHammer.Translations.";
        private const string ResourceSuffix = ".json";

        public static void Load()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            Assembly assembly = Assembly.GetExecutingAssembly();

            foreach (var name in assembly.GetManifestResourceNames())
            {
                // Ordinal comparisons, so a resource name must match the prefix and suffix case
                // for case.
                if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)) continue;
                if (!name.EndsWith(ResourceSuffix, StringComparison.Ordinal)) continue;

                // For example, "BetterHammer.Translations.German.json" gives "German".
                var language = name.Substring(ResourcePrefix.Length, name.Length - ResourcePrefix.Length - ResourceSuffix.Length);
                // The reader is disposed at the end of each pass, closing that resource's stream.
                using var reader = new StreamReader(assembly.GetManifestResourceStream(name));
                localization.AddJsonFile(language, reader.ReadToEnd());
            }
        }
    }
}
