// Small working replacement of the Jotunn library for the ChurchGlass mod: the tag a config entry
// carries in its ConfigDescription to tell config tools how to treat it.
/// <summary>
/// Put into a ConfigDescription's tags. IsAdminOnly marks an entry only server admins may change
/// (and which the server hands to its clients).
/// </summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
