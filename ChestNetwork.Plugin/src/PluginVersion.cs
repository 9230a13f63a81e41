/*
 * Holds the plugin's version and label as constant strings, fixed when compiled.
 */
namespace ChestNetwork.Plugin;

internal static class PluginVersion
{
    public const string Value = "0.7.3";
    public const string Label = "";
}
