using System;
using System.Collections.Generic;

namespace Zallatra.Visio.Domain.Metadata
{
    // SKELETON: to be written (archetypes read from the resources folder).
    public class EntityArchetypeIcon
    {
        public string Name { get; set; }

        public string Caption { get; set; }

        public Uri Icon { get; set; }
    }

    public class EntityArchetype
    {
        public string Name { get; set; }

        public List<EntityArchetypeIcon> EntityTypes { get; set; }
    }

    public class Metamodel
    {
        public IEnumerable<EntityArchetype> EntityArchetypes => throw new NotImplementedException();
    }
}
