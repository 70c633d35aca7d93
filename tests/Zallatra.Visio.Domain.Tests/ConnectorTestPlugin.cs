using System;
using System.IO;
using System.Linq;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.Domain.Tests;

[assembly: DatastorePlugin(ConnectorTestDatastore.PluginName, typeof(ConnectorTestDatastore), typeof(ConnectorTestView))]

namespace Zallatra.Visio.Domain.Tests
{
    /// <summary>
    /// Tests-only data-source plug-in: its data file (the connection string) lists one entity
    /// type name a line; a missing file fails Open.
    /// </summary>
    public class ConnectorTestDatastore : IDatastore
    {
        public const string PluginName = "TestStore";

        public string Name { get; private set; }

        public DatastoreScheme Scheme { get; private set; }

        public bool IsOpen { get; private set; }

        public void Open(Configuration configuration)
        {
            Name = configuration.Name;
            Scheme = new DatastoreScheme();
            Scheme.EntityTypes.AddRange(File.ReadAllLines(configuration.ConnectionString).Select(l => new EntityType { Name = l }));
            IsOpen = true;
        }

        public void Close() => IsOpen = false;

        public object GetEntityCardControl(DatastoreEntity entity) => null;

        public object GetEntitySideCardControl(ChartItem item) => null;
    }

    /// <summary>
    /// The tests-only plug-in's view class (the program would create it).
    /// </summary>
    public class ConnectorTestView
    {
    }

    /// <summary>
    /// A temporary program folder: the test plug-in copied into plugins/, datasources.xml and
    /// resources written on demand; removed on Dispose.
    /// </summary>
    public sealed class ContextFolder : IDisposable
    {
        public ContextFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zv-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string Combine(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

        /// <summary>
        /// Writes a file (folders created) and returns its path.
        /// </summary>
        public string Write(string relativePath, string text)
        {
            var file = Combine(relativePath.Split('/'));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Copies the test plug-in and configures the sources: (name, plug-in name, data file lines or null for no file).
        /// </summary>
        public void AddSources(params (string name, string plugin, string data)[] sources)
        {
            var pluginDirectory = Combine("plugins", "test");
            Directory.CreateDirectory(pluginDirectory);
            var assembly = typeof(ConnectorTestDatastore).Assembly.Location;
            File.Copy(assembly, System.IO.Path.Combine(pluginDirectory, System.IO.Path.GetFileName(assembly)));
            var xml = "<DataSources>";
            foreach (var (name, plugin, data) in sources)
            {
                var file = data == null ? Combine(name + ".missing") : Write(name + ".txt", data);
                xml += $"<DataSource Name=\"{name}\" PluginName=\"{plugin}\" ConnectionString=\"{file}\" />";
            }
            Write(DataConnector.DataSourcesFileName, xml + "</DataSources>");
        }

        public string Log => File.Exists(Combine("logs", "visio.log")) ? File.ReadAllText(Combine("logs", "visio.log")) : "";

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
                // A loaded plug-in copy may be locked on Windows.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
