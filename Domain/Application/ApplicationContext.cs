/*
 * Builds the program's services from one base folder: a log file under logs, resources and
 * archetypes under resources, and data connections from the plug-ins and the data-source list. It
 * also keeps the charts it creates, so that their temporary files are cleared when a chart is
 * removed or the context is disposed. SaveChart, LoadChart and MoveSelectionToNewChart cast to
 * Chart, so they work only on charts made by CreateNewChart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Zallatra.Visio.Domain.Exceptions;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Metadata;

[assembly: InternalsVisibleTo("Zallatra.Visio.Domain.Tests")]

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// What the program is given at its start: its charts, data sources, resources, archetypes,
    /// log and dialogs, all found in the program's folder.
    /// </summary>
    public class ApplicationContext : IApplicationContext, IDisposable
    {
        /// <summary>
        /// Charts created here, kept so that Dispose can clear each one's files.
        /// </summary>
        private readonly List<IChartReader> charts = new List<IChartReader>();

        public ApplicationContext(IDialogFactory dialogFactory)
            : this(dialogFactory, AppDomain.CurrentDomain.BaseDirectory)
        {
        }

        /// <summary>
        /// Order matters: the logger exists before DataConnector, which logs plug-in and connection
        /// failures while it is constructed, and ResourcesManager exists before Metamodel, which
        /// reads its archetypes folder.
        /// </summary>
        public ApplicationContext(IDialogFactory dialogFactory, string baseDirectory)
        {
            DialogFactory = dialogFactory;
            // The colour that the SetEntityFrame command reads each time it runs.
            FrameColor = "Black";
            Logger = new FileLogger(Path.Combine(baseDirectory, "logs", "visio.log"));
            ResourcesManager = new ResourcesManager(Path.Combine(baseDirectory, "resources"));
            Metamodel = new Metamodel(ResourcesManager.ArchetypesDirectory);
            DataConnector = new DataConnector(baseDirectory, Logger);
        }

        public IChartReader ActiveChart { get; set; }

        public string ActiveConnectionId { get; set; }

        public string FrameColor { get; set; }

        public ILogger Logger { get; private set; }

        public DataConnector DataConnector { get; private set; }

        public IDialogFactory DialogFactory { get; private set; }

        public Metamodel Metamodel { get; private set; }

        public ResourcesManager ResourcesManager { get; private set; }

        public string CreateNewConnection(Configuration configuration)
        {
            return DataConnector.Connect(configuration);
        }

        public IChartReader CreateNewChart(IChartRenderer renderer)
        {
            var chart = new Chart(renderer, this);
            charts.Add(chart);
            return chart;
        }

        /// <summary>
        /// A chart with no file raises SaveFileException without an inner exception. Any failure
        /// while saving is wrapped with the file name in the message.
        /// </summary>
        public void SaveChart(IChartReader chart)
        {
            if (chart.File == null)
                throw new SaveFileException("У схемы нет файла для сохранения.", null);
            try
            {
                SaveChart(chart.File, chart);
            }
            catch (Exception exception)
            {
                throw new SaveFileException($"Не удалось сохранить схему в файл '{chart.File}'.", exception);
            }
        }

        /// <summary>
        /// This overload throws InvalidCastException for a chart that is not a Chart, and passes
        /// other failures through unwrapped.
        /// </summary>
        public void SaveChart(string fileName, IChartReader chart)
        {
            ((Chart)chart).Save(fileName);
        }

        public void LoadChart(string fileName, IChartReader chart)
        {
            ((Chart)chart).Load(fileName);
        }

        /// <summary>
        /// The chart leaves the list before its files are cleared. ActiveChart is reset only if it
        /// is this chart.
        /// </summary>
        public void RemoveChart(IChartReader chart)
        {
            charts.Remove(chart);
            ClearFiles(chart);
            if (ActiveChart == chart)
                ActiveChart = null;
        }

        /// <summary>
        /// ActiveChart must already be set to the destination Chart.
        /// </summary>
        public void MoveSelectionToNewChart(IChartReader oldChart)
        {
            ((Chart)oldChart).MoveSelectionTo((Chart)ActiveChart);
        }

        public Type GetPluginViewClass(string pluginName)
        {
            return DataConnector.GetPluginViewClass(pluginName);
        }

        /// <summary>
        /// Closes the connections and removes the charts' temporary folders.
        /// </summary>
        public void Dispose()
        {
            // Connections are closed first, through CloseAll, which raises no closing events.
            DataConnector.CloseAll();
            foreach (var chart in charts)
                ClearFiles(chart);
            charts.Clear();
            ActiveChart = null;
        }

        /// <summary>
        /// Errors are logged and not thrown, so one chart's failure does not stop Dispose or
        /// RemoveChart.
        /// </summary>
        private void ClearFiles(IChartReader chart)
        {
            try
            {
                chart.FilesManager.Clear();
            }
            catch (Exception exception)
            {
                // An icon still open in a view keeps its file.
                Logger.WriteError(exception);
            }
        }
    }
}
