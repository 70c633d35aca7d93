using System.Collections.Generic;
using Zallatra.Visio.Domain.DependencyScheme;

namespace Zallatra.Visio.Domain.Items
{
    /// <summary>
    /// A relation between two chart items; its attribute values are keyed by DbName. ConnectionId
    /// is null for one drawn by the user.
    /// </summary>
    public class Relation : ChartItem
    {
        private readonly Dictionary<string, object> attributes = new Dictionary<string, object>();

        public Relation(ChartItem source, ChartItem target, RelationSubType type)
        {
            Source = source;
            Target = target;
            Type = type;
            Color = "Black";
            Weight = 1;
        }

        public override ChartItemType ItemType => ChartItemType.Relation;

        public ChartItem Source { get; set; }

        public ChartItem Target { get; set; }

        public RelationSubType Type { get; set; }

        public string ConnectionId { get; set; }

        public string Color { get; set; }

        public double Weight { get; set; }

        public string Label => Type?.Label ?? string.Empty;

        public IEnumerable<string> AttributeNames => attributes.Keys;

        /// <summary>
        /// Setting null removes the value.
        /// </summary>
        public object this[string dbName]
        {
            get => attributes[dbName];
            set
            {
                if (value == null)
                    attributes.Remove(dbName);
                else
                    attributes[dbName] = value;
            }
        }

        public bool IsContainAttribute(string dbName)
        {
            return attributes.ContainsKey(dbName);
        }

        /// <summary>
        /// The label is drawn in the line's colour; black where the line has none.
        /// </summary>
        public string GetLabelColor()
        {
            return string.IsNullOrEmpty(Color) || Color == "Transparent" ? "Black" : Color;
        }
    }
}
