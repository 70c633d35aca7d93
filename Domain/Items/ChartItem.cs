using System;

namespace Zallatra.Visio.Domain.Items
{
    /// <summary>
    /// Anything a chart holds; the chart keys it by ChartId.
    /// </summary>
    public abstract class ChartItem
    {
        protected ChartItem()
        {
            ChartId = Guid.NewGuid();
        }

        public Guid ChartId { get; set; }

        public abstract ChartItemType ItemType { get; }
    }

    /// <summary>
    /// An item with an icon and a label.
    /// </summary>
    public interface IIconChartItem
    {
        string IconName { get; }

        string Label { get; }
    }

    /// <summary>
    /// An item a relation can join; TypeName is matched against the link types' entity types.
    /// </summary>
    public interface ITypedItem
    {
        string TypeName { get; }
    }

    /// <summary>
    /// Icon and label shown for an item that has none of its own.
    /// </summary>
    public class EmptyIcon : IIconChartItem
    {
        public EmptyIcon(string label)
        {
            Label = label;
        }

        public string IconName { get; set; }

        public string Label { get; private set; }
    }

    /// <summary>
    /// What the palette chose for a new entity.
    /// </summary>
    public class ChartItemCreationParameters
    {
        public string ArchetypeName { get; set; }

        public string IconName { get; set; }
    }

    /// <summary>
    /// Data of an entity's side card: a header and, by category, label → value.
    /// </summary>
    public class EntityCardData
    {
        public string Header { get; set; }

        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>> Attributes { get; set; }
    }
}
