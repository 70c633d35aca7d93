using System;
using System.Collections.Generic;
using System.Windows;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Domain.Tests
{
    /// <summary>
    /// Tests-only renderer: every item is drawn 40x40; draws and deletes are logged, the last
    /// geometry drawn of each relation is kept.
    /// </summary>
    public sealed class RecordingRenderer : IChartRenderer
    {
        public readonly List<string> Log = new List<string>();

        public readonly Dictionary<Guid, RelationGeometry> Relations = new Dictionary<Guid, RelationGeometry>();

        public Point GetCurrentCenter() => new Point(500, 500);

        public IChartItemRenderer GetItem(ChartItem item) => new ItemRenderer(this, item);

        public IRelationRenderer GetRelation(Relation relation) => new RelationRenderer(this, relation);

        public void DeleteItem(ChartItem item) => Log.Add("delete " + item.ChartId);

        public void DeleteRelation(Relation relation) => Log.Add("delete " + relation.ChartId);

        private sealed class ItemRenderer : IChartItemRenderer
        {
            private readonly RecordingRenderer owner;
            private readonly ChartItem item;
            private bool isPrepared;

            public ItemRenderer(RecordingRenderer owner, ChartItem item)
            {
                this.owner = owner;
                this.item = item;
            }

            public double Width => 40;

            public double Height => 40;

            public void Prepare(ChartItemGeometry geometry) => isPrepared = true;

            public void Draw()
            {
                if (!isPrepared)
                    throw new InvalidOperationException("Draw before Prepare");
                owner.Log.Add("draw " + item.ChartId);
            }
        }

        private sealed class RelationRenderer : IRelationRenderer
        {
            private readonly RecordingRenderer owner;
            private readonly Relation relation;

            public RelationRenderer(RecordingRenderer owner, Relation relation)
            {
                this.owner = owner;
                this.relation = relation;
            }

            public void Draw(RelationGeometry geometry)
            {
                owner.Log.Add("draw " + relation.ChartId);
                owner.Relations[relation.ChartId] = geometry;
            }
        }
    }
}
