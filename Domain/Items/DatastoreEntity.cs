using System.Collections.Generic;
using System.Linq;
using Zallatra.Visio.Domain.DependencyScheme;

namespace Zallatra.Visio.Domain.Items
{
    /// <summary>
    /// An entity that comes from data sources; Backend tells which data sources hold it and under
    /// which key.
    /// </summary>
    public class DatastoreEntity : Entity
    {
        public DatastoreEntity(Dictionary<string, EntityType> types) : base(types)
        {
            Backend = new DatastoreEntityBackend();
            base.View = new DatastoreEntityView(this);
        }

        public override ChartItemType ItemType => ChartItemType.DatastoreEntity;

        public DatastoreEntityBackend Backend { get; private set; }

        public new DatastoreEntityView View => (DatastoreEntityView)base.View;
    }

    /// <summary>
    /// The data sources holding a data-source entity: connection id → the data source's name and
    /// the entity's key there.
    /// </summary>
    public class DatastoreEntityBackend
    {
        private readonly Dictionary<string, KeyValuePair<string, string>> connections = new Dictionary<string, KeyValuePair<string, string>>();

        public void Add(string connectionId, string dataSourceName, string key)
        {
            connections[connectionId] = new KeyValuePair<string, string>(dataSourceName, key);
        }

        public IEnumerable<string> GetConnections()
        {
            return connections.Keys.ToList();
        }

        public string GetDataSourceName(string connectionId)
        {
            return connections[connectionId].Key;
        }

        public string GetKey(string connectionId)
        {
            return connections[connectionId].Value;
        }
    }
}
