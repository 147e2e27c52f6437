/*
 * Constants passed to the BepInPlugin attribute to identify the plugin and its version.
 */
namespace LateLanding;

public static class PluginInfo
{
    public const string PLUGIN_GUID = "LateLanding";
    public const string PLUGIN_NAME = "LateLanding";
    public const string PLUGIN_VERSION = "1.0.4";
}
