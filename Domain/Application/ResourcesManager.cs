using System;
using System.IO;
using System.Linq;

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// The program's global resources: the files of the resources folder beside the program.
    /// </summary>
    public class ResourcesManager
    {
        public ResourcesManager(string resourcesDirectory)
        {
            ResourcesDirectory = resourcesDirectory;
        }

        public string ResourcesDirectory { get; private set; }

        public string ArchetypesDirectory => Path.Combine(ResourcesDirectory, "archetypes");

        /// <summary>
        /// A file under the resources folder (at any depth) named name, with or without its
        /// extension; FileNotFoundException when there is none.
        /// </summary>
        public Uri FindGlobalResource(string name)
        {
            var file = Directory.Exists(ResourcesDirectory) && !string.IsNullOrEmpty(name)
                ? Directory.EnumerateFiles(ResourcesDirectory, "*", SearchOption.AllDirectories)
                    .OrderBy(f => f.Length)
                    .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
                : null;
            if (file == null)
                throw new FileNotFoundException($"Ресурс '{name}' не найден.", name);
            return new Uri(Path.GetFullPath(file));
        }

        public string GetDirectoryByArchetype(string archetypeName)
        {
            return Path.Combine(ArchetypesDirectory, archetypeName);
        }
    }
}
