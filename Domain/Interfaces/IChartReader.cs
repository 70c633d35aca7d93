using System;
using System.Collections.Generic;
using System.Windows;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Domain.Interfaces
{
    /// <summary>
    /// One chart: its items, relations and geometries, selection, commands, history and file. It
    /// draws through the IChartRenderer it was created with.
    /// </summary>
    public interface IChartReader
    {
        double Width { get; }

        double Height { get; }

        bool IsModified { get; }

        /// <summary>
        /// Null until the chart is loaded or saved.
        /// </summary>
        string File { get; }

        bool IsFolding { get; }

        ChartHistory History { get; }

        ChartFilesManager FilesManager { get; }

        RenderConfiguration RenderConfiguration { get; }

        IReadOnlyList<ChartItem> SelectedChartItems { get; }

        IEnumerable<Relation> SelectedRelations { get; }

        IEnumerable<RelationNodeGeometry> SelectedRelationNodes { get; }

        IReadOnlyDictionary<Guid, ChartItemGeometry> ChartItemsGeometries { get; }

        event EventHandler ChartModified;

        event EventHandler<int> SelectionChanged;

        event EventHandler ChartSizeChanged;

        event EventHandler<CanceledEventArgs<int>> ManyItemsCreating;

        /// <summary>
        /// The selected items of type T, relations included when T admits them.
        /// </summary>
        List<T> GetSelection<T>() where T : ChartItem;

        /// <summary>
        /// The chart's own resource of that name, else the global one.
        /// </summary>
        Uri FindResource(string iconName);

        void AddToSelection(ChartItem item, bool isGroupModifier);

        void SelectRelation(Relation relation, Point point, bool isGroupModifier);

        void SelectByRectangle(Rect rectangle);

        void SelectAll();

        void ClearSelection();

        void ExecuteCommand(ChartCommands command);

        void ExecuteCommand(ChartCommands command, Dictionary<string, object> parameters);

        void ExecuteCommand(Command command, Dictionary<string, object> parameters);

        void ExecuteCommandWithoutSaveState(ChartCommands command, Dictionary<string, object> parameters);

        bool CanExecuteCommand(ChartCommands command);

        Command GetCommand(ChartCommands command);

        void BeginUndoableCommand();

        void EndUndoableCommand();

        void SetFolding(bool value);

        void IncreaseFont();

        void DecreaseFont();

        void RemoveNoFrame();

        Rect GetChartBounds();
    }
}
