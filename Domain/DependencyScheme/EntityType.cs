using System.Collections.Generic;

namespace Zallatra.Visio.Domain.DependencyScheme
{
    /// <summary>
    /// An attribute: the label shown, the data source's name for it and its type ("String",
    /// "Number", "Date").
    /// </summary>
    public class BaseEntityAttribute
    {
        public string Label { get; set; }

        public string DbName { get; set; }

        public string Type { get; set; }
    }

    public class EntityAttribute : BaseEntityAttribute
    {
    }

    /// <summary>
    /// An entry of a card: the attribute by DbName, the card's category and an optional icon.
    /// </summary>
    public class CardAttribute
    {
        public string DbName { get; set; }

        public string Category { get; set; }

        public string Icon { get; set; }
    }

    /// <summary>
    /// A data source's type of entity: its attributes, its card and what the chart shows of it.
    /// </summary>
    public class EntityType
    {
        public EntityType()
        {
            Attributes = new List<EntityAttribute>();
            Card = new List<CardAttribute>();
            ChartCard = new List<CardAttribute>();
        }

        public string Name { get; set; }

        public List<EntityAttribute> Attributes { get; set; }

        public List<CardAttribute> Card { get; set; }

        public List<CardAttribute> ChartCard { get; set; }
    }

    /// <summary>
    /// What a data source holds: its entity types and link types.
    /// </summary>
    public class DatastoreScheme
    {
        public DatastoreScheme()
        {
            EntityTypes = new List<EntityType>();
            LinkTypes = new List<LinkType>();
        }

        public List<EntityType> EntityTypes { get; set; }

        public List<LinkType> LinkTypes { get; set; }
    }
}
