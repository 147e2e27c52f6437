/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace LastWords
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "jalrinia.LastWords";
        public const string PLUGIN_NAME = "LastWords";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
