using System.Data;
using System.Linq;

namespace Zallatra.Visio.Domain.Items
{
    /// <summary>
    /// What an entity shows on the chart, read from the entity each time.
    /// </summary>
    public class EntityView
    {
        private readonly Entity entity;

        public EntityView(Entity entity)
        {
            this.entity = entity;
        }

        public string Label => entity.Label;

        public string IconName => entity.IconName;

        /// <summary>
        /// One row (label, value, icon) for each chart-card entry of the entity's types that has a
        /// value.
        /// </summary>
        public virtual DataTable ChartCardAttributes
        {
            get
            {
                var table = new DataTable();
                table.Columns.Add("label");
                table.Columns.Add("value");
                table.Columns.Add("icon");
                foreach (var row in ChartCard.GetRows(entity))
                {
                    table.Rows.Add(row.Label, row.Value, row.Icon);
                }
                return table;
            }
        }
    }

    /// <summary>
    /// What a data-source entity shows on the chart: rows (id, label, value, icon), the first
    /// naming its data sources with id DATA_SOURCE.
    /// </summary>
    public class DatastoreEntityView : EntityView
    {
        public const string DataSourceRowId = "DATA_SOURCE";

        private readonly DatastoreEntity entity;

        public DatastoreEntityView(DatastoreEntity entity) : base(entity)
        {
            this.entity = entity;
        }

        public override DataTable ChartCardAttributes
        {
            get
            {
                var table = new DataTable();
                table.Columns.Add("id");
                table.Columns.Add("label");
                table.Columns.Add("value");
                table.Columns.Add("icon");
                var sources = entity.Backend.GetConnections().Select(entity.Backend.GetDataSourceName).Distinct();
                table.Rows.Add(DataSourceRowId, string.Empty, string.Join(", ", sources), string.Empty);
                foreach (var row in ChartCard.GetRows(entity))
                {
                    table.Rows.Add(row.DbName, row.Label, row.Value, row.Icon);
                }
                return table;
            }
        }
    }

    /// <summary>
    /// What a text block shows.
    /// </summary>
    public class TextBlockView
    {
        private readonly TextBlock block;

        public TextBlockView(TextBlock block)
        {
            this.block = block;
        }

        public string Text => block.Text ?? string.Empty;

        public int FontSize => block.FontSize;

        public string FontColor => block.FontColor;

        public bool IsBold => block.IsBold;

        public bool IsItalic => block.IsItalic;
    }
}
