using System;
using Zallatra.Visio.Domain.Metadata;

namespace Zallatra.Visio.Domain.Interfaces
{
    /// <summary>
    /// What the program is given at its start: charts, data sources, resources and dialogs.
    /// </summary>
    public interface IApplicationContext
    {
        IChartReader ActiveChart { get; set; }

        string ActiveConnectionId { get; set; }

        /// <summary>
        /// Colour SetEntityFrame gives the frames.
        /// </summary>
        string FrameColor { get; set; }

        ILogger Logger { get; }

        DataConnector DataConnector { get; }

        IDialogFactory DialogFactory { get; }

        Metamodel Metamodel { get; }

        ResourcesManager ResourcesManager { get; }

        /// <summary>
        /// Opens a connection for the configuration and returns its id; a configuration already
        /// known reconnects under its own id.
        /// </summary>
        string CreateNewConnection(Configuration configuration);

        IChartReader CreateNewChart(IChartRenderer renderer);

        /// <summary>
        /// Saves the chart to its own file; SaveFileException when that fails.
        /// </summary>
        void SaveChart(IChartReader chart);

        void SaveChart(string fileName, IChartReader chart);

        void LoadChart(string fileName, IChartReader chart);

        void RemoveChart(IChartReader chart);

        /// <summary>
        /// The selection of the old chart, with the relations among it, moves to the active chart.
        /// </summary>
        void MoveSelectionToNewChart(IChartReader oldChart);

        Type GetPluginViewClass(string pluginName);
    }
}
