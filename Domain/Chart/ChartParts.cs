using System;
using System.Collections.Generic;
using System.IO;

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// Font sizes the chart's items are drawn with.
    /// </summary>
    public class RenderConfiguration
    {
        public RenderConfiguration()
        {
            VertexLabelFontSize = 12;
            VertexAttributeFontSize = 10;
        }

        public int VertexLabelFontSize { get; set; }

        public int VertexAttributeFontSize { get; set; }
    }

    /// <summary>
    /// The chart's temporary folder, with a resources folder for the chart's own icons.
    /// </summary>
    public class ChartFilesManager
    {
        public ChartFilesManager()
        {
            TempDirectory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "ZallatraVisio", Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(ResourcesDirectory);
        }

        public DirectoryInfo TempDirectory { get; private set; }

        public string ResourcesDirectory => Path.Combine(TempDirectory.FullName, "resources");

        /// <summary>
        /// Removes the temporary folder.
        /// </summary>
        public void Clear()
        {
            if (TempDirectory.Exists)
                TempDirectory.Delete(true);
        }
    }

    /// <summary>
    /// The chart's undo and redo: each step keeps the whole state (items, geometries, relations)
    /// as the chart's serializer writes it.
    /// </summary>
    public class ChartHistory
    {
        private readonly Chart chart;
        private readonly Stack<string> undo = new Stack<string>();
        private readonly Stack<string> redo = new Stack<string>();

        internal ChartHistory(Chart chart)
        {
            this.chart = chart;
        }

        public int UndoLength => undo.Count;

        public int RedoLength => redo.Count;

        /// <summary>
        /// The state the chart is in after its last recorded change.
        /// </summary>
        internal string Current { get; set; }

        public void Undo()
        {
            Step(undo, redo);
        }

        public void Redo()
        {
            Step(redo, undo);
        }

        /// <summary>
        /// A change was made: the state before it can be undone, nothing can be redone.
        /// </summary>
        internal void Record(string before)
        {
            undo.Push(before);
            redo.Clear();
        }

        internal void Reset(string state)
        {
            undo.Clear();
            redo.Clear();
            Current = state;
        }

        private void Step(Stack<string> from, Stack<string> to)
        {
            if (from.Count == 0)
                return;
            to.Push(Current);
            Current = from.Pop();
            chart.RestoreState(Current);
        }
    }
}
