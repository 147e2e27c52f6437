/*
 * Constant identifiers passed to BepInPlugin: the GUID, display name and version.
 */
namespace Omshaq;

public static class PluginInfo{
    public const string PLUGIN_GUID = "Omshaq";
    public const string PLUGIN_NAME = "Omshaq";
    public const string PLUGIN_VERSION = "1.0.6";
}
