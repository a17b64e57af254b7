// Small working replacement of the Jotunn library for the ChurchGlass mod: the tag the mod puts
// into the descriptions of its server-wide settings.
/// <summary>The mod sets IsAdminOnly; nothing here reads it (ConfigDescription does not keep its tags).</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
