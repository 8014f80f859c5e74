namespace BeaconCheck
{
    /// <summary>The plugin statuses under the names this plugin uses.</summary>
    static class ExitCode
    {
        public const int OK = (int)PluginHelper.Plugin.ExitCodes.OK;
        public const int CRITICAL = (int)PluginHelper.Plugin.ExitCodes.Critical;
    }
}
