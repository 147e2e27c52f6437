/*
 * Identity constants used by the plugin attribute and as the Harmony instance ID.
 */
namespace WipeSong
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "jalrinia.WipeSong";
        public const string PLUGIN_NAME = "WipeSong";
        public const string PLUGIN_VERSION = "1.0.4";
    }
}
