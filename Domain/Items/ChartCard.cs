using System.Collections.Generic;
using System.Linq;

namespace Zallatra.Visio.Domain.Items
{
    /// <summary>
    /// The chart-card rows of an entity: the ChartCard entries of its types, each attribute once,
    /// with the entity's value for it; entries without a value are left out.
    /// </summary>
    internal static class ChartCard
    {
        internal class Row
        {
            public string DbName;
            public string Label;
            public object Value;
            public string Icon;
        }

        internal static IEnumerable<Row> GetRows(Entity entity)
        {
            var attributes = entity.GetTypeAttributes().ToList();
            var seen = new HashSet<string>();
            foreach (var entry in entity.Types.Values.SelectMany(t => t.ChartCard))
            {
                var attribute = attributes.FirstOrDefault(a => a.DbName == entry.DbName);
                if (attribute == null || !seen.Add(attribute.DbName))
                    continue;
                if (!entity.Attributes.TryGetValue(attribute.Label, out var value) || value == null || value.ToString() == string.Empty)
                    continue;
                yield return new Row { DbName = attribute.DbName, Label = attribute.Label, Value = value, Icon = entry.Icon ?? string.Empty };
            }
        }
    }
}
