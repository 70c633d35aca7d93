/*
 * Exercises the data connector through an ApplicationContext built over a ContextFolder that holds
 * a copy of the test plug-in and a datasources.xml. Each test calls AddSources before constructing
 * the context, because connections are expected to exist as soon as the context is created. The
 * tests cover sources opening through their plug-in, failing sources staying inactive and logged,
 * closing that raises one event and reopens under the same id, and a new configuration getting its
 * own id while Dispose closes every datastore.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zallatra.Visio.Domain;

namespace Zallatra.Visio.Domain.Tests
{
    public class ConnectorTests
    {
        [Fact]
        public void ConfiguredSourcesOpenThroughTheirPlugin_FailuresStayInactiveAndLogged()
        {
            using (var folder = new ContextFolder())
            {
                // Three cases: a two-line data file that opens, null data whose connection string
                // names a ".missing" file so Open throws, and a plug-in name that nothing
                // registers.
                folder.AddSources(("Люди", ConnectorTestDatastore.PluginName, "Person\nCar"),
                    ("Сломанный", ConnectorTestDatastore.PluginName, null),
                    ("Чужой", "NoSuchPlugin", "X"));
                using (var context = new ApplicationContext(null, folder.Path))
                {
                    var connector = context.DataConnector;
                    var id = connector.GetConnectionIdByName("Люди");

                    // All three configured sources get a connection entry even when opening fails.
                    Assert.Equal(3, connector.Connections.Count);
                    Assert.True(connector.Connections[id].IsActive);
                    Assert.Equal("Люди", connector.Connections[id].ToString());
                    Assert.Equal(ConnectorTestDatastore.PluginName, connector.Configurations[id].PluginName);
                    // File.ReadAllLines splits "Person\nCar" into two lines, so the types keep
                    // that order.
                    Assert.Equal(new[] { "Person", "Car" }, connector.GetAllEntityTypes()[id].Select(t => t.Name));
                    // Only the source that opened has a datastore entry.
                    Assert.Equal(new[] { id }, connector.DataStores.Keys);
                    Assert.Equal(typeof(ConnectorTestView), context.GetPluginViewClass(ConnectorTestDatastore.PluginName));

                    Assert.False(connector.Connections[connector.GetConnectionIdByName("Сломанный")].IsActive);
                    Assert.False(connector.Connections[connector.GetConnectionIdByName("Чужой")].IsActive);
                    // Both failures are expected in logs/visio.log under the folder, which
                    // folder.Log reads.
                    Assert.Contains("FileNotFoundException", folder.Log);
                    Assert.Contains("NoSuchPlugin", folder.Log);
                    // The indexer returns null both for a null key and for a connection that
                    // failed to open.
                    Assert.Null(connector.DataStores[null]);
                    Assert.Null(connector.DataStores[connector.GetConnectionIdByName("Сломанный")]);
                }
            }
        }

        /// <summary>
        /// Runs both close paths: false for a user close, true for a close by error.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClosedConnectionRaisesItsEventAndReconnectsUnderTheSameId(bool isByError)
        {
            using (var folder = new ContextFolder())
            {
                folder.AddSources(("Люди", ConnectorTestDatastore.PluginName, "Person"));
                using (var context = new ApplicationContext(null, folder.Path))
                {
                    var connector = context.DataConnector;
                    var id = connector.GetConnectionIdByName("Люди");
                    var datastore = (ConnectorTestDatastore)connector.DataStores[id];
                    var raised = new List<string>();
                    // Each handler records the event kind, the id and IsActive as read inside the
                    // handler.
                    connector.ConnectionClosing += (s, e) => raised.Add("user " + e + " " + connector.Connections[e].IsActive);
                    connector.ConnectionClosingByError += (s, e) => raised.Add("error " + e + " " + connector.Connections[e].IsActive);

                    connector.CloseConnection(id, isByError);

                    // Exactly one event fires, and the recorded "True" shows it fires before the
                    // connection is marked inactive.
                    Assert.Equal(new[] { (isByError ? "error " : "user ") + id + " True" }, raised);
                    Assert.False(datastore.IsOpen);
                    Assert.False(connector.Connections[id].IsActive);
                    Assert.Null(connector.DataStores[id]);
                    // The only connection is closed, so no entity types remain.
                    Assert.Empty(connector.GetAllEntityTypes());

                    // Reopening with the same Configuration object gives back the old id, and
                    // Assert.Single shows no second entry is added.
                    Assert.Equal(id, context.CreateNewConnection(connector.Configurations[id]));
                    Assert.True(connector.Connections[id].IsActive);
                    Assert.True(((ConnectorTestDatastore)connector.DataStores[id]).IsOpen);
                    Assert.Single(connector.Connections);
                }
            }
        }

        [Fact]
        public void NewConfigurationGetsANewId_DisposeClosesEveryConnection()
        {
            using (var folder = new ContextFolder())
            {
                folder.AddSources(("Люди", ConnectorTestDatastore.PluginName, "Person"));
                // No using block here, because the test disposes the context itself and inspects
                // it afterwards.
                var context = new ApplicationContext(null, folder.Path);
                // One source is configured, so exactly one datastore exists.
                var first = (ConnectorTestDatastore)context.DataConnector.DataStores.Values.Single();

                var id = context.CreateNewConnection(new Configuration { Name = "Машины", PluginName = ConnectorTestDatastore.PluginName, ConnectionString = folder.Write("cars.txt", "Car") });
                var second = (ConnectorTestDatastore)context.DataConnector.DataStores[id];
                context.Dispose();

                // Dispose leaves both connection entries in place but closes both datastores
                // captured earlier.
                Assert.Equal(2, context.DataConnector.Connections.Count);
                Assert.NotEqual(context.DataConnector.GetConnectionIdByName("Люди"), id);
                Assert.False(first.IsOpen || second.IsOpen);
            }
        }
    }
}
