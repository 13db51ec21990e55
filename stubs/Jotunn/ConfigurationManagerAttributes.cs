// Stand-in for the ConfigurationManagerAttributes convention of the config manager and Jotunn: tags on
// a setting's ConfigDescription.
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
