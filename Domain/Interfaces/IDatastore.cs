using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Domain.Interfaces
{
    /// <summary>
    /// A data source served by a plug-in. The data connector opens it with its configuration and
    /// closes it when the connection is closed.
    /// </summary>
    public interface IDatastore
    {
        string Name { get; }

        DatastoreScheme Scheme { get; }

        /// <summary>
        /// Throws when the data source cannot be opened.
        /// </summary>
        void Open(Configuration configuration);

        void Close();

        object GetEntityCardControl(DatastoreEntity entity);

        object GetEntitySideCardControl(ChartItem item);
    }
}
