/*
 * Checks that an application context built over a temporary program folder finds global resources
 * and entity archetypes on disk, and that an empty folder yields none. ContextFolder creates the
 * files and is disposed at the end of each test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zallatra.Visio.Domain;

namespace Zallatra.Visio.Domain.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void ResourcesAndArchetypesAreFoundOnDisk()
        {
            using (var folder = new ContextFolder())
            {
                var watermark = folder.Write("resources/watermark.png", "png");
                var man = folder.Write("resources/archetypes/Person/man.png", "png");
                folder.Write("resources/archetypes/Person/woman.jpg", "jpg");
                folder.Write("resources/archetypes/Person/readme.txt", "text");
                Directory.CreateDirectory(folder.Combine("resources", "archetypes", "Car"));
                var context = new ApplicationContext(null, folder.Path);

                // A name without an extension resolves to watermark.png and comes back as a file
                // Uri.
                Assert.Equal(new Uri(watermark), context.ResourcesManager.FindGlobalResource("watermark"));
                Assert.Equal(man, context.ResourcesManager.FindGlobalResource("man.png").LocalPath);
                // The lookup goes by file name, not content, so no file matches.
                Assert.Throws<FileNotFoundException>(() => context.ResourcesManager.FindGlobalResource("text"));
                Assert.Equal(folder.Combine("resources", "archetypes", "Person"), context.ResourcesManager.GetDirectoryByArchetype("Person"));

                var archetypes = context.Metamodel.EntityArchetypes.ToList();
                // The empty Car folder still counts as an archetype, and Car comes before Person
                // although Person was written first.
                Assert.Equal(new[] { "Car", "Person" }, archetypes.Select(a => a.Name));
                Assert.Empty(archetypes[0].EntityTypes);
                var icon = archetypes[1].EntityTypes[0];
                // readme.txt does not become an entity type; only the image files do.
                Assert.Equal(new[] { "man.png", "woman.jpg" }, archetypes[1].EntityTypes.Select(i => i.Name));
                // The caption is the file name without its extension.
                Assert.Equal("man", icon.Caption);
                Assert.Equal(new Uri(man), icon.Icon);
            }
        }

        [Fact]
        public void EmptyProgramFolderHasNoSourcesArchetypesOrResources()
        {
            using (var folder = new ContextFolder())
            {
                var context = new ApplicationContext(null, folder.Path);

                Assert.Empty(context.DataConnector.Connections);
                Assert.Empty(context.Metamodel.EntityArchetypes);
                Assert.Throws<FileNotFoundException>(() => context.ResourcesManager.FindGlobalResource("watermark"));
            }
        }
    }
}
