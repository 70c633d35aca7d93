/*
 * Loads data-source plug-ins and configurations at construction and tries to open every
 * configuration. Connect gives each configuration name one id of the form "connectionN" and uses
 * it as the key in three dictionaries: configurations, display state and, only while a source is
 * open, the datastore. A fourth dictionary holds the plug-ins by name. Opening and closing keep
 * DataConnection.IsActive in step with whether a datastore is held. The public read-only
 * properties wrap the live dictionaries, so they show later changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Interfaces;

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// One configured data source as the program shows it.
    /// </summary>
    public class DataConnection
    {
        /// <summary>
        /// The configuration's name; Connect reuses an existing connection for the same name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Set true only after the datastore opened, and false on failure or close.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// ToString gives the name, e.g. when the object is shown as text.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// The configured data sources (datasources.xml beside the program) and their plug-ins
    /// (plugins/**/*.dll), keyed by connection id. Every configured connection is opened at start.
    /// </summary>
    public class DataConnector
    {
        public const string DataSourcesFileName = "datasources.xml";

        private readonly ILogger logger;
        /// <summary>
        /// Plug-in attributes by their Name; the first one found for a name is kept.
        /// </summary>
        private readonly Dictionary<string, DatastorePluginAttribute> plugins = new Dictionary<string, DatastorePluginAttribute>();
        /// <summary>
        /// Display state for every known connection, open or not.
        /// </summary>
        private readonly Dictionary<string, DataConnection> connections = new Dictionary<string, DataConnection>();
        private readonly Dictionary<string, Configuration> configurations = new Dictionary<string, Configuration>();
        /// <summary>
        /// Only open datastores; an id appears here only after Open succeeded.
        /// </summary>
        private readonly Dictionary<string, IDatastore> dataStores = new Dictionary<string, IDatastore>();
        /// <summary>
        /// Never decremented, so ids are not reused while the program runs: connection1,
        /// connection2 and so on.
        /// </summary>
        private int lastId;

        public DataConnector(string baseDirectory, ILogger logger)
        {
            this.logger = logger;
            Connections = new ReadOnlyDictionary<string, DataConnection>(connections);
            Configurations = new ReadOnlyDictionary<string, Configuration>(configurations);
            DataStores = new NullableReadOnlyDictionary<IDatastore>(dataStores);

            // Plug-ins are loaded before configurations are read, because Connect looks up the
            // plug-in by name.
            LoadPlugins(Path.Combine(baseDirectory, "plugins"));
            foreach (var configuration in ReadConfigurations(Path.Combine(baseDirectory, DataSourcesFileName)))
                Connect(configuration);
        }

        public IReadOnlyDictionary<string, DataConnection> Connections { get; private set; }

        public IReadOnlyDictionary<string, Configuration> Configurations { get; private set; }

        /// <summary>
        /// The open data sources; a null or unknown id reads null.
        /// </summary>
        public IReadOnlyDictionary<string, IDatastore> DataStores { get; private set; }

        public event EventHandler<string> ConnectionClosing;

        public event EventHandler<string> ConnectionClosingByError;

        /// <summary>
        /// Opens the configuration's data source and returns its connection id. A configuration
        /// already known by name reconnects under its own id.
        /// </summary>
        public string Connect(Configuration configuration)
        {
            // FirstOrDefault on key/value pairs returns a default pair whose Key is null when
            // nothing matches, hence the null check below.
            var id = configurations.FirstOrDefault(c => c.Value.Name == configuration.Name).Key;
            if (id == null)
            {
                // Pre-increment, so the first id is "connection1".
                id = "connection" + ++lastId;
                configurations.Add(id, configuration);
                connections.Add(id, new DataConnection { Name = configuration.Name });
            }
            else
            {
                // The same name keeps its id and DataConnection; only the stored configuration is
                // replaced.
                configurations[id] = configuration;
            }

            var connection = connections[id];
            // An already open source is not reopened, so a replaced configuration takes effect
            // only after closing and connecting again.
            if (dataStores.ContainsKey(id))
                return id;

            // A missing plug-in, a failing constructor or a failing Open is logged, leaves the
            // connection inactive, and the id is still returned.
            try
            {
                if (configuration.PluginName == null || !plugins.TryGetValue(configuration.PluginName, out var plugin))
                    throw new InvalidOperationException($"Модуль источника данных '{configuration.PluginName}' не найден.");
                // The plug-in's datastore type needs a public parameterless constructor.
                var datastore = (IDatastore)Activator.CreateInstance(plugin.DatastoreType);
                datastore.Open(configuration);
                dataStores.Add(id, datastore);
                connection.IsActive = true;
            }
            catch (Exception exception)
            {
                connection.IsActive = false;
                logger.WriteError(exception);
            }
            return id;
        }

        /// <summary>
        /// Raises ConnectionClosingByError or ConnectionClosing, then closes the data source. The
        /// connection stays known, inactive, so that it can reconnect under the same id.
        /// </summary>
        public void CloseConnection(string connectionId, bool isByError)
        {
            // Null and unknown ids are ignored without raising any event.
            if (connectionId == null || !connections.ContainsKey(connectionId))
                return;

            // Events are raised before closing, so handlers can still reach the datastore through
            // DataStores.
            if (isByError)
                ConnectionClosingByError?.Invoke(this, connectionId);
            else
                ConnectionClosing?.Invoke(this, connectionId);

            CloseDatastore(connectionId);
        }

        /// <summary>
        /// Closes every open connection without events (the program ends).
        /// </summary>
        internal void CloseAll()
        {
            // Keys are copied first because CloseDatastore removes entries, and changing a
            // dictionary while enumerating it throws.
            foreach (var id in dataStores.Keys.ToList())
                CloseDatastore(id);
        }

        private void CloseDatastore(string id)
        {
            if (dataStores.TryGetValue(id, out var datastore))
            {
                // The entry is removed before Close, so the store is no longer listed even if
                // Close throws.
                dataStores.Remove(id);
                try
                {
                    datastore.Close();
                }
                catch (Exception exception)
                {
                    logger.WriteError(exception);
                }
            }
            // Requires a known id; ids in dataStores are always known, because they are added only
            // after the connection entry exists.
            connections[id].IsActive = false;
        }

        public string GetConnectionIdByName(string name)
        {
            // Null when no connection has the name; names are unique because Connect reuses ids by
            // name.
            return connections.FirstOrDefault(c => c.Value.Name == name).Key;
        }

        public IReadOnlyDictionary<string, List<EntityType>> GetAllEntityTypes()
        {
            // Covers only open sources; a datastore without a scheme maps to an empty list.
            return dataStores.ToDictionary(d => d.Key, d => d.Value.Scheme?.EntityTypes ?? new List<EntityType>());
        }

        /// <summary>
        /// The view class of the plug-in named pluginName.
        /// </summary>
        public Type GetPluginViewClass(string pluginName)
        {
            if (pluginName == null || !plugins.TryGetValue(pluginName, out var plugin))
                throw new InvalidOperationException($"Модуль источника данных '{pluginName}' не найден.");
            return plugin.ViewType;
        }

        private void LoadPlugins(string pluginsDirectory)
        {
            if (!Directory.Exists(pluginsDirectory))
                return;

            // Searches subfolders too, so a plug-in can sit in its own folder beside its
            // dependencies.
            foreach (var file in Directory.EnumerateFiles(pluginsDirectory, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    var assembly = Assembly.LoadFrom(file);
                    foreach (var attribute in assembly.GetCustomAttributes<DatastorePluginAttribute>())
                    {
                        if (!plugins.ContainsKey(attribute.Name))
                            plugins.Add(attribute.Name, attribute);
                    }
                }
                catch (Exception exception)
                {
                    // A library beside a plug-in that is no .NET assembly, or fails to load.
                    logger.WriteError(exception);
                }
            }
        }

        private IEnumerable<Configuration> ReadConfigurations(string file)
        {
            if (!File.Exists(file))
                return Enumerable.Empty<Configuration>();

            try
            {
                // Each DataSource element becomes a configuration, and missing attributes read as
                // null. ToList parses inside the try, so malformed XML is logged here and yields
                // no configurations.
                return XElement.Load(file).Elements("DataSource")
                    .Select(e => new Configuration
                    {
                        Name = (string)e.Attribute("Name"),
                        PluginName = (string)e.Attribute("PluginName"),
                        ConnectionString = (string)e.Attribute("ConnectionString")
                    })
                    .ToList();
            }
            catch (Exception exception)
            {
                logger.WriteError(exception);
                return Enumerable.Empty<Configuration>();
            }
        }

        /// <summary>
        /// A read-only view of a dictionary whose indexer reads null for a null or unknown key.
        /// </summary>
        private class NullableReadOnlyDictionary<TValue> : IReadOnlyDictionary<string, TValue> where TValue : class
        {
            private readonly Dictionary<string, TValue> items;

            public NullableReadOnlyDictionary(Dictionary<string, TValue> items)
            {
                this.items = items;
            }

            /// <summary>
            /// A plain Dictionary throws on a null or absent key; this indexer returns null
            /// instead.
            /// </summary>
            public TValue this[string key] => key != null && items.TryGetValue(key, out var value) ? value : null;

            public IEnumerable<string> Keys => items.Keys;

            public IEnumerable<TValue> Values => items.Values;

            public int Count => items.Count;

            public bool ContainsKey(string key) => key != null && items.ContainsKey(key);

            public bool TryGetValue(string key, out TValue value)
            {
                // Built on the indexer, so a null or unknown key reports false.
                value = this[key];
                return value != null;
            }

            public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator() => items.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
