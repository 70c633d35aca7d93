using System.Collections.Generic;
using System.Linq;
using Zallatra.Visio.Domain.DependencyScheme;

namespace Zallatra.Visio.Domain.Items
{
    /// <summary>
    /// An entity drawn by the user: its types (data source → entity type) and its attribute values
    /// keyed by attribute label.
    /// </summary>
    public class Entity : ChartItem, IIconChartItem, ITypedItem
    {
        public Entity(Dictionary<string, EntityType> types)
        {
            Types = types;
            Attributes = new Dictionary<string, object>();
            View = new EntityView(this);
        }

        public override ChartItemType ItemType => ChartItemType.Entity;

        public Dictionary<string, EntityType> Types { get; private set; }

        public Dictionary<string, object> Attributes { get; private set; }

        public object this[string label]
        {
            get => Attributes[label];
            set => Attributes[label] = value;
        }

        /// <summary>
        /// Label of the attribute whose value names the entity.
        /// </summary>
        public string LabelAttribute { get; set; }

        public string IconName { get; set; }

        /// <summary>
        /// The value of the label attribute as text, empty when there is none.
        /// </summary>
        public string Label
        {
            get
            {
                if (LabelAttribute == null || !Attributes.TryGetValue(LabelAttribute, out var value) || value == null)
                    return string.Empty;
                return value.ToString();
            }
        }

        public string TypeName => Types.Values.Select(t => t.Name).FirstOrDefault();

        public EntityView View { get; protected set; }

        /// <summary>
        /// Replaces the attribute values with the given ones.
        /// </summary>
        public void LoadAttributes(Dictionary<string, object> attributes)
        {
            Attributes.Clear();
            foreach (var pair in attributes)
            {
                Attributes[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Attributes of all the entity's types, each label once.
        /// </summary>
        internal IEnumerable<EntityAttribute> GetTypeAttributes()
        {
            return Types.Values.SelectMany(t => t.Attributes).GroupBy(a => a.Label).Select(g => g.First());
        }
    }
}
