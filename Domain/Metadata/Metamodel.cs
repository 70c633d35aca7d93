using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zallatra.Visio.Domain.Metadata
{
    /// <summary>
    /// One icon of an archetype: an image file of its folder.
    /// </summary>
    public class EntityArchetypeIcon
    {
        public string Name { get; set; }

        public string Caption { get; set; }

        public Uri Icon { get; set; }
    }

    /// <summary>
    /// A kind of entity (its name is the entity type name of the data sources) with its icons.
    /// </summary>
    public class EntityArchetype
    {
        public string Name { get; set; }

        public List<EntityArchetypeIcon> EntityTypes { get; set; }
    }

    /// <summary>
    /// The archetypes read from the archetypes folder: one folder an archetype, one image an icon.
    /// </summary>
    public class Metamodel
    {
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

        private readonly string archetypesDirectory;

        public Metamodel(string archetypesDirectory)
        {
            this.archetypesDirectory = archetypesDirectory;
        }

        public IEnumerable<EntityArchetype> EntityArchetypes
        {
            get
            {
                if (!Directory.Exists(archetypesDirectory))
                    return Enumerable.Empty<EntityArchetype>();

                return new DirectoryInfo(archetypesDirectory).GetDirectories()
                    .OrderBy(d => d.Name, StringComparer.CurrentCulture)
                    .Select(d => new EntityArchetype
                    {
                        Name = d.Name,
                        EntityTypes = d.GetFiles()
                            .Where(f => ImageExtensions.Contains(f.Extension.ToLowerInvariant()))
                            .OrderBy(f => f.Name, StringComparer.CurrentCulture)
                            .Select(f => new EntityArchetypeIcon
                            {
                                Name = f.Name,
                                Caption = Path.GetFileNameWithoutExtension(f.Name),
                                Icon = new Uri(f.FullName)
                            })
                            .ToList()
                    })
                    .ToList();
            }
        }
    }
}
