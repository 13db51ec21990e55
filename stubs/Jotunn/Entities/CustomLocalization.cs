// Stand-in for Jotunn's CustomLocalization: a mod's translations, fed to the game's Localization.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        /// <summary>Adds a flat JSON object of keys (without "$") and texts; only the game's current language is shown.</summary>
        public void AddJsonFile(string language, string content)
        {
            var words = JsonConvert.DeserializeObject<Dictionary<string, string>>(content);
            if (language != Localization.instance.GetSelectedLanguage())
            {
                return;
            }
            foreach (KeyValuePair<string, string> word in words)
            {
                Localization.instance.AddWord(word.Key, word.Value);
            }
        }
    }
}
