using System;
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

    // SKELETON: to be written.
    public class ChartHistory
    {
        public int UndoLength => throw new NotImplementedException();

        public int RedoLength => throw new NotImplementedException();

        public void Undo() => throw new NotImplementedException();

        public void Redo() => throw new NotImplementedException();
    }
}
