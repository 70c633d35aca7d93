/*
 * Checks the chart lifecycle on ApplicationContext. xUnit builds a fresh instance for each test,
 * so every test gets its own ContextFolder and a context created over it, and both are disposed
 * afterwards. AddText puts one TextBlock on a chart through the AddChartItem command, and Texts
 * reads the texts back in sorted order. The tests cover save, in-place save, remove and load; save
 * failures surfacing as SaveFileException; and moving the selection to the active chart, with temp
 * folders removed on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zallatra.Visio.Domain.Exceptions;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Domain.Tests
{
    public sealed class ContextTests : IDisposable
    {
        private readonly ContextFolder folder = new ContextFolder();
        private readonly ApplicationContext context;

        public ContextTests()
        {
            context = new ApplicationContext(null, folder.Path);
        }

        /// <summary>
        /// The context is disposed before the folder it was created over is removed.
        /// </summary>
        public void Dispose()
        {
            context.Dispose();
            folder.Dispose();
        }

        /// <summary>
        /// The dictionary carries one item, an empty highlight colour, no algorithm and the
        /// selection flag; MoveSelectionToNewChart relies on that flag.
        /// </summary>
        private static void AddText(IChartReader chart, string text, bool isSelected = false)
        {
            chart.ExecuteCommand(ChartCommands.AddChartItem, new Dictionary<string, object>
            {
                { "Items", new List<ChartItem> { new TextBlock { Text = text } } }, { "HighlightColor", "" }, { "Algorithm", null }, { "IsSelected", isSelected }
            });
        }

        /// <summary>
        /// Requires the reader to be a Chart; sorting keeps the assertions free of insertion order.
        /// </summary>
        private static string[] Texts(IChartReader chart) =>
            ((Chart)chart).Items.OfType<TextBlock>().Select(t => t.Text).OrderBy(t => t).ToArray();

        [Fact]
        public void ChartIsCreatedEditedSavedClosedAndLoaded()
        {
            var chart = context.CreateNewChart(new RecordingRenderer());
            context.ActiveChart = chart;
            AddText(chart, "Привет");
            var file = folder.Combine("chart.dvch");

            // Saving with a path sets the chart's file, so the next call saves in place to the
            // same file and the loaded chart holds both texts.
            context.SaveChart(file, chart);
            AddText(chart, "Ещё");
            context.SaveChart(chart);
            // The path is captured first because RemoveChart is expected to delete the folder.
            var temp = chart.FilesManager.TempDirectory.FullName;
            context.RemoveChart(chart);

            Assert.Null(context.ActiveChart);
            Assert.False(Directory.Exists(temp));
            var loaded = context.CreateNewChart(new RecordingRenderer());
            context.LoadChart(file, loaded);
            Assert.Equal(new[] { "Ещё", "Привет" }, Texts(loaded));
            Assert.Equal(file, loaded.File);
            Assert.False(loaded.IsModified);
        }

        [Fact]
        public void SaveInPlaceWithoutFileOrFailing_ThrowsSaveFileException()
        {
            var chart = context.CreateNewChart(new RecordingRenderer());
            // A chart that has never been saved has no file to save in place.
            Assert.Throws<SaveFileException>(() => context.SaveChart(chart));

            var file = folder.Combine("chart.dvch");
            context.SaveChart(file, chart);
            File.Delete(file);
            // A directory at the file's path makes the in-place write fail, and that failure is
            // expected to be wrapped as the inner exception.
            Directory.CreateDirectory(file);

            var exception = Assert.Throws<SaveFileException>(() => context.SaveChart(chart));
            Assert.NotNull(exception.InnerException);
        }

        [Fact]
        public void SelectionMovesToTheNewActiveChart_DisposeRemovesTempFolders()
        {
            var old = context.CreateNewChart(new RecordingRenderer());
            AddText(old, "Остаётся");
            // Only "Уходит" is selected, so only it should move to the active chart.
            AddText(old, "Уходит", true);
            var target = context.CreateNewChart(new RecordingRenderer());
            context.ActiveChart = target;

            context.MoveSelectionToNewChart(old);
            context.Dispose();

            Assert.Equal(new[] { "Остаётся" }, Texts(old));
            Assert.Equal(new[] { "Уходит" }, Texts(target));
            Assert.False(Directory.Exists(old.FilesManager.TempDirectory.FullName) || Directory.Exists(target.FilesManager.TempDirectory.FullName));
        }
    }
}
