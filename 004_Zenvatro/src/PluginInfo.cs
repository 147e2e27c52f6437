namespace Zenvatro;

/// <summary>Identity constants for this plugin.</summary>
public static class PluginInfo
{
    /// <summary>BepInEx GUID for this plugin.</summary>
    public const string PLUGIN_GUID    = "Zenvatro";
    /// <summary>Human-readable plugin name.</summary>
    public const string PLUGIN_NAME    = "Zenvatro";
    /// <summary>Version of this plugin build.</summary>
    public const string PLUGIN_VERSION = "1.0.6";
}
