/*
 * Checks that ApplicationConfiguration writes its settings and reads them back at the next start.
 * Unset properties keep their defaults, and a malformed file gives defaults instead.
 */
using Xunit;
using Zallatra.Visio.Domain;

namespace Zallatra.Visio.Domain.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsAreReadBackAtTheNextStart()
        {
            using (var folder = new ContextFolder())
            {
                // The settings subfolder does not exist yet, so Save has to create it.
                var file = folder.Combine("settings", "settings.xml");
                var settings = new ApplicationConfiguration(file) { OptimalLength = 150.5, IterationCount = 42 };
                settings.Save();

                var next = new ApplicationConfiguration(file);

                Assert.Equal(150.5, next.OptimalLength);
                Assert.Equal(42, next.IterationCount);
                // WatermarkOpacity was never set, so the default comes back.
                Assert.Equal(0.3, next.WatermarkOpacity);
            }
        }

        [Fact]
        public void BrokenSettingsFileGivesDefaults()
        {
            using (var folder = new ContextFolder())
            {
                // The XML is cut off partway through.
                var settings = new ApplicationConfiguration(folder.Write("settings.xml", "<Settings><OptimalLength>abc"));

                Assert.Equal(100, settings.OptimalLength);
                Assert.Equal(300, settings.IterationCount);
            }
        }
    }
}
