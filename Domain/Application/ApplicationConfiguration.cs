/*
 * Keeps three numeric settings that start from built-in defaults and are then replaced by any
 * parsable values found in an XML file. Save writes all three back as invariant-culture text.
 * Instance lazily creates one shared object bound to the default file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// The user's settings (watermark opacity, layout parameters), kept in a settings file and
    /// read back at the next start. Defaults stand when the file is missing or broken.
    /// </summary>
    public class ApplicationConfiguration
    {
        private static ApplicationConfiguration instance;

        private readonly string settingsFile;

        /// <summary>
        /// Settings kept in settingsFile (Instance uses the default file; tests a temporary one).
        /// </summary>
        internal ApplicationConfiguration(string settingsFile)
        {
            this.settingsFile = settingsFile;
            // Defaults are set before Read, so each setting that is missing or unparsable in the
            // file keeps its default.
            WatermarkOpacity = 0.3;
            OptimalLength = 100;
            IterationCount = 300;
            Read();
        }

        /// <summary>
        /// The object is created on the first read. Later reads return the same object, so property
        /// changes are seen everywhere, and they reach the file only through Save.
        /// </summary>
        public static ApplicationConfiguration Instance => instance ?? (instance = new ApplicationConfiguration(DefaultSettingsFile));

        /// <summary>
        /// %APPDATA%/Zallatra Visio/settings.xml.
        /// </summary>
        internal static string DefaultSettingsFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zallatra Visio", "settings.xml");

        public double WatermarkOpacity { get; set; }

        public double OptimalLength { get; set; }

        public double IterationCount { get; set; }

        public void Save()
        {
            // The folder is created first because saving to a path in a missing folder throws.
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            new XElement("Settings",
                new XElement("WatermarkOpacity", WatermarkOpacity.ToString(CultureInfo.InvariantCulture)),
                new XElement("OptimalLength", OptimalLength.ToString(CultureInfo.InvariantCulture)),
                new XElement("IterationCount", IterationCount.ToString(CultureInfo.InvariantCulture)))
                .Save(settingsFile);
        }

        private void Read()
        {
            XElement root;
            // A missing, unreadable or malformed file leaves every default in place, and the
            // exception is dropped.
            try
            {
                if (!File.Exists(settingsFile))
                    return;
                root = XElement.Load(settingsFile);
            }
            catch (Exception)
            {
                return;
            }

            WatermarkOpacity = ReadValue(root, "WatermarkOpacity", WatermarkOpacity);
            OptimalLength = ReadValue(root, "OptimalLength", OptimalLength);
            IterationCount = ReadValue(root, "IterationCount", IterationCount);
        }

        private static double ReadValue(XElement root, string name, double defaultValue)
        {
            // Casting a missing element gives a null string, so TryParse fails and the default is
            // returned. NumberStyles.Float allows a sign and an exponent but no thousands
            // separators.
            return double.TryParse((string)root.Element(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : defaultValue;
        }
    }
}
