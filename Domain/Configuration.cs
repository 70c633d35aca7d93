namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// One configured data source: its name, the plug-in that serves it and what that plug-in
    /// needs to open it (for a file-based plug-in, its data file).
    /// </summary>
    public class Configuration
    {
        public string Name { get; set; }

        public string PluginName { get; set; }

        public string ConnectionString { get; set; }
    }
}
