// Stand-in for Jotunn's LocalizationManager: hands out a mod's CustomLocalization.
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization()
        {
            return new CustomLocalization();
        }
    }
}
