/*
 * Compile-time constants holding the plugin's identifier, name and version.
 */
namespace ExtraHeads
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "ExtraCompany";
        public const string PLUGIN_NAME = "ExtraCompany";
        public const string PLUGIN_VERSION = "1.0.1";
    }
}
