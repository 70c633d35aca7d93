using System;
using System.Collections.Generic;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Metadata;

namespace Zallatra.Visio.Domain
{
    // SKELETON: every body here is to be written.
    public class ApplicationConfiguration
    {
        public static ApplicationConfiguration Instance => throw new NotImplementedException();

        public double WatermarkOpacity { get; set; }

        public double OptimalLength { get; set; }

        public double IterationCount { get; set; }

        public void Save() => throw new NotImplementedException();
    }

    public class ResourcesManager
    {
        public Uri FindGlobalResource(string name) => throw new NotImplementedException();

        public string GetDirectiryByArchetype(string archetypeName) => throw new NotImplementedException();
    }

    public class DataConnection
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }

        public override string ToString() => Name;
    }

    public class DataConnector
    {
        public IReadOnlyDictionary<string, DataConnection> Connections => throw new NotImplementedException();

        public IReadOnlyDictionary<string, Configuration> Configurations => throw new NotImplementedException();

        public IReadOnlyDictionary<string, IDatastore> DataStores => throw new NotImplementedException();

        public event EventHandler<string> ConnectionClosing;

        public event EventHandler<string> ConnectionClosingByError;

        public void CloseConnection(string connectionId, bool isByError) => throw new NotImplementedException();

        public string GetConnectionIdByName(string name) => throw new NotImplementedException();

        public IReadOnlyDictionary<string, List<EntityType>> GetAllEntityTypes() => throw new NotImplementedException();
    }

    public class ApplicationContext : IApplicationContext, IDisposable
    {
        public ApplicationContext(IDialogFactory dialogFactory) => throw new NotImplementedException();

        public IChartReader ActiveChart { get; set; }

        public string ActiveConnectionId { get; set; }

        public string FrameColor { get; set; }

        public ILogger Logger => throw new NotImplementedException();

        public DataConnector DataConnector => throw new NotImplementedException();

        public IDialogFactory DialogFactory => throw new NotImplementedException();

        public Metamodel Metamodel => throw new NotImplementedException();

        public ResourcesManager ResourcesManager => throw new NotImplementedException();

        public string CreateNewConnection(Configuration configuration) => throw new NotImplementedException();

        public IChartReader CreateNewChart(IChartRenderer renderer) => throw new NotImplementedException();

        public void SaveChart(IChartReader chart) => throw new NotImplementedException();

        public void SaveChart(string fileName, IChartReader chart) => throw new NotImplementedException();

        public void LoadChart(string fileName, IChartReader chart) => throw new NotImplementedException();

        public void RemoveChart(IChartReader chart) => throw new NotImplementedException();

        public void MoveSelectionToNewChart(IChartReader oldChart) => throw new NotImplementedException();

        public Type GetPluginViewClass(string pluginName) => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }
}
