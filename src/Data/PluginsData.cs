/*
 * Plain plugin list data; Plugins starts empty, so omitting it gives no plugins.
 */
namespace PlayerBuildProgramLibrary.Data
{
    public class PluginsData
    {
        public Plugin[] Plugins = new Plugin[0];
    }

    public class Plugin
    {
        public string AssetPath;
        public string DestinationPath;
        public string Architecture;
    }
}
