/*
 * Keeps a chart's items, relations and their geometries in parallel collections keyed by ChartId,
 * and redraws through the renderer whatever a selection, view or content change touches. Drawing
 * feeds back into the model: each drawn item's size is stored, relation ends and the chart's
 * bounds are computed from it, and the chart grows to fit. Content changes are bracketed by
 * SaveState (or BeginUndoableCommand) and OnChanged (or EndUndoableCommand), which compare
 * serialized snapshots to decide what the history records. Loading, restoring and moving content
 * rebuild items from serialized XML, adding items before relations because drawing a relation
 * reads its ends' geometries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// One chart: its items with their geometries, the relations between them, the selection, the
    /// commands, the history and the file. Everything is drawn through the renderer.
    /// </summary>
    public partial class Chart : IChartReader
    {
        /// <summary>
        /// Starting width and height; Load never sets either below this value.
        /// </summary>
        internal const double InitialSize = 3000;
        /// <summary>
        /// Room kept beyond an item's right and bottom edges: a box ending at X 2900 needs 3100, so
        /// a 3000-wide chart grows to 3100.
        /// </summary>
        private const double SizeMargin = 200;
        /// <summary>
        /// DecreaseFont never takes either font size below this value.
        /// </summary>
        private const int MinFontSize = 6;
        /// <summary>
        /// A click within this distance of a relation node's centre hits the node rather than the
        /// line.
        /// </summary>
        private const double NodeHitDistance = 8;

        private readonly IChartRenderer renderer;
        private readonly IApplicationContext context;

        /// <summary>
        /// Every entry here must have a geometry under its ChartId, because the selection and
        /// drawing code index the dictionary without checking.
        /// </summary>
        private readonly List<ChartItem> items = new List<ChartItem>();
        private readonly Dictionary<Guid, ChartItemGeometry> geometries = new Dictionary<Guid, ChartItemGeometry>();
        /// <summary>
        /// Sizes the renderer reported after the last draw; an item that was never drawn counts as
        /// 0 by 0.
        /// </summary>
        private readonly Dictionary<Guid, Size> sizes = new Dictionary<Guid, Size>();
        private readonly List<Relation> relations = new List<Relation>();
        private readonly Dictionary<Guid, RelationGeometry> relationGeometries = new Dictionary<Guid, RelationGeometry>();

        public Chart(IChartRenderer renderer, IApplicationContext context)
        {
            this.renderer = renderer;
            this.context = context;
            Width = InitialSize;
            Height = InitialSize;
            RenderConfiguration = new RenderConfiguration();
            FilesManager = new ChartFilesManager();
            History = new ChartHistory(this);
            // Done last so the baseline snapshot is of the empty, fully set-up chart.
            History.Reset(GetState());
        }

        public double Width { get; private set; }

        public double Height { get; private set; }

        public bool IsModified { get; private set; }

        public string File { get; private set; }

        public bool IsFolding { get; private set; }

        public ChartHistory History { get; private set; }

        public ChartFilesManager FilesManager { get; private set; }

        public RenderConfiguration RenderConfiguration { get; private set; }

        /// <summary>
        /// A new list on each read, in item order, filtered by each geometry's selection flag.
        /// </summary>
        public IReadOnlyList<ChartItem> SelectedChartItems => items.Where(i => geometries[i.ChartId].IsSelected).ToList();

        public IEnumerable<Relation> SelectedRelations => relations.Where(r => relationGeometries[r.ChartId].IsSelected).ToList();

        public IEnumerable<RelationNodeGeometry> SelectedRelationNodes =>
            relations.SelectMany(r => relationGeometries[r.ChartId].Nodes).Where(n => n.IsSelected).ToList();

        public IReadOnlyDictionary<Guid, ChartItemGeometry> ChartItemsGeometries => geometries;

        internal IReadOnlyList<ChartItem> Items => items;

        internal IReadOnlyList<Relation> Relations => relations;

        internal IReadOnlyDictionary<Guid, RelationGeometry> RelationGeometries => relationGeometries;

        public event EventHandler ChartModified;

        public event EventHandler<int> SelectionChanged;

        public event EventHandler ChartSizeChanged;

        public event EventHandler<CanceledEventArgs<int>> ManyItemsCreating;

        public List<T> GetSelection<T>() where T : ChartItem
        {
            // Items first, then relations; selected nodes are not counted here, so
            // OnSelectionChanged reports items plus relations.
            return SelectedChartItems.OfType<T>().Concat(SelectedRelations.OfType<T>()).ToList();
        }

        public Uri FindResource(string iconName)
        {
            if (string.IsNullOrEmpty(iconName))
                return null;
            // A name taken from a file Uri's segments comes escaped.
            iconName = Uri.UnescapeDataString(iconName);
            // A copy in the chart's own resources directory wins over a global resource of the
            // same name.
            var local = Path.Combine(FilesManager.ResourcesDirectory, iconName);
            if (System.IO.File.Exists(local))
                return new Uri(Path.GetFullPath(local));
            // Only a missing global file turns into null; other exceptions from the resources
            // manager propagate.
            try
            {
                return context.ResourcesManager.FindGlobalResource(iconName);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        #region Selection

        public void AddToSelection(ChartItem item, bool isGroupModifier)
        {
            var geometry = geometries[item.ChartId];
            // With the modifier the item toggles and the rest of the selection stays.
            if (isGroupModifier)
            {
                geometry.IsSelected = !geometry.IsSelected;
                DrawItem(item);
            }
            else if (!geometry.IsSelected)
            {
                UnselectAll();
                geometry.IsSelected = true;
                DrawItem(item);
            }
            // Raised in every branch, even when nothing changed.
            OnSelectionChanged();
        }

        public void SelectRelation(Relation relation, Point point, bool isGroupModifier)
        {
            var geometry = relationGeometries[relation.ChartId];
            // The first node in order within range wins: a click at (105, 104) hits a node at
            // (100, 100), since 6.4 ≤ 8.
            var node = geometry.Nodes.FirstOrDefault(n => (n.Center - point).Length <= NodeHitDistance);
            if (!isGroupModifier)
                UnselectAll();
            if (node != null)
                node.IsSelected = !isGroupModifier || !node.IsSelected;
            else
                geometry.IsSelected = !isGroupModifier || !geometry.IsSelected;
            DrawRelation(relation);
            OnSelectionChanged();
        }

        public void SelectByRectangle(Rect rectangle)
        {
            UnselectAll();
            foreach (var item in items)
            {
                var geometry = geometries[item.ChartId];
                // Only an item's centre counts, so a box half inside the rectangle is taken while
                // relations are never selected this way.
                if (rectangle.Contains(new Point(geometry.CenterX, geometry.CenterY)))
                {
                    geometry.IsSelected = true;
                    DrawItem(item);
                }
            }
            OnSelectionChanged();
        }

        public void SelectAll()
        {
            // Relations and nodes are left as they are; only unselected items are redrawn.
            foreach (var item in items.Where(i => !geometries[i.ChartId].IsSelected))
            {
                geometries[item.ChartId].IsSelected = true;
                DrawItem(item);
            }
            OnSelectionChanged();
        }

        public void ClearSelection()
        {
            // The event is raised only when something was actually selected.
            if (UnselectAll())
                OnSelectionChanged();
        }

        /// <summary>
        /// Unselects items, relations and nodes, redrawing what changed; true when anything did.
        /// </summary>
        private bool UnselectAll()
        {
            var changed = false;
            // Relations whose line and nodes are all unselected are skipped below, so only changed
            // parts are redrawn.
            foreach (var item in items.Where(i => geometries[i.ChartId].IsSelected).ToList())
            {
                geometries[item.ChartId].IsSelected = false;
                DrawItem(item);
                changed = true;
            }
            foreach (var relation in relations)
            {
                var geometry = relationGeometries[relation.ChartId];
                if (!geometry.IsSelected && !geometry.Nodes.Any(n => n.IsSelected))
                    continue;
                geometry.IsSelected = false;
                geometry.Nodes.ForEach(n => n.IsSelected = false);
                DrawRelation(relation);
                changed = true;
            }
            return changed;
        }

        private void OnSelectionChanged()
        {
            SelectionChanged?.Invoke(this, GetSelection<ChartItem>().Count);
        }

        #endregion

        #region View settings

        public void SetFolding(bool value)
        {
            // DrawItem and DrawRelation read IsFolding, so everything is redrawn; the change marks
            // the chart modified but gives the history no entry.
            IsFolding = value;
            RedrawAll();
            MarkModified();
        }

        public void IncreaseFont()
        {
            // No upper bound, unlike DecreaseFont.
            RenderConfiguration.VertexLabelFontSize++;
            RenderConfiguration.VertexAttributeFontSize++;
            RedrawAll();
            MarkModified();
        }

        public void DecreaseFont()
        {
            // Each size is floored on its own: 7 becomes 6, and 6 stays 6.
            RenderConfiguration.VertexLabelFontSize = Math.Max(MinFontSize, RenderConfiguration.VertexLabelFontSize - 1);
            RenderConfiguration.VertexAttributeFontSize = Math.Max(MinFontSize, RenderConfiguration.VertexAttributeFontSize - 1);
            RedrawAll();
            MarkModified();
        }

        public Rect GetChartBounds()
        {
            // Rect.Empty stays empty through unions when there is nothing, hence the zero
            // rectangle at the origin below; relation ends count only through their nodes.
            var rect = Rect.Empty;
            foreach (var item in items)
                rect.Union(GetBox(item));
            foreach (var node in relationGeometries.Values.SelectMany(g => g.Nodes))
                rect.Union(node.Center);
            return rect.IsEmpty ? new Rect(0, 0, 0, 0) : rect;
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Prepares and draws the item, keeps its drawn size and grows the chart to hold it.
        /// </summary>
        private void DrawItem(ChartItem item)
        {
            var geometry = geometries[item.ChartId];
            // The folding flag is written into the stored geometry before it is cloned, so the
            // copy given to the renderer carries it.
            if (geometry is EntityGeometry entityGeometry)
                entityGeometry.IsFolded = IsFolding;
            var itemRenderer = renderer.GetItem(item);
            itemRenderer.Prepare(geometry.Clone());
            itemRenderer.Draw();
            // Read after Draw, since the drawn size is what GetBox, GetBorderPoint and the bounds
            // use.
            sizes[item.ChartId] = new Size(itemRenderer.Width, itemRenderer.Height);
            var box = GetBox(item);
            // The chart only grows here, and the event is raised only when it does.
            if (box.Right + SizeMargin > Width || box.Bottom + SizeMargin > Height)
            {
                Width = Math.Max(Width, box.Right + SizeMargin);
                Height = Math.Max(Height, box.Bottom + SizeMargin);
                ChartSizeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void DrawItemWithRelations(ChartItem item)
        {
            DrawItem(item);
            // These relations are redrawn because their end points lie on this item's box.
            foreach (var relation in relations.Where(r => r.Source == item || r.Target == item))
                DrawRelation(relation);
        }

        /// <summary>
        /// Computes the relation's line, arrows and label place from its ends and nodes, then draws
        /// it.
        /// </summary>
        private void DrawRelation(Relation relation)
        {
            var geometry = relationGeometries[relation.ChartId];
            var nodes = geometry.Nodes.Select(n => n.Center).ToList();
            var source = GetCenter(relation.Source);
            var target = GetCenter(relation.Target);
            // Each end aims at its nearest node, or at the other item's centre when there are no
            // nodes.
            var first = GetBorderPoint(relation.Source, nodes.Count > 0 ? nodes[0] : target);
            var last = GetBorderPoint(relation.Target, nodes.Count > 0 ? nodes[nodes.Count - 1] : source);
            geometry.Color = relation.Color;
            geometry.Weight = relation.Weight;
            geometry.IsFolded = IsFolding;
            geometry.LinePoints = new List<Point> { first, last };

            var points = new List<Point> { first };
            points.AddRange(nodes);
            points.Add(last);
            // A missing relation type means no arrows.
            var arrowType = relation.Type?.ArrowType ?? "None";
            var arrows = new List<Point>();
            if (arrowType == "Forward" || arrowType == "Both")
                arrows.AddRange(GetArrow(points[points.Count - 2], last, relation.Weight));
            if (arrowType == "Backward" || arrowType == "Both")
                arrows.AddRange(GetArrow(points[1], first, relation.Weight));
            // Null rather than an empty list when there are no arrows.
            geometry.ArrowPoints = arrows.Count > 0 ? arrows : null;

            // The label goes at the middle of the middle segment: with no nodes there are 2
            // points, middle 0, so it is midway between the ends; with 3 nodes there are 5 points,
            // middle 2, so it sits on the segment from points[2] to points[3].
            var middle = (points.Count - 1) / 2;
            geometry.LabelPosition = points[middle] + (points[middle + 1] - points[middle]) / 2;

            renderer.GetRelation(relation).Draw(geometry);
        }

        /// <summary>
        /// A closed triangle whose tip is at tip, pointing away from from.
        /// </summary>
        private static IEnumerable<Point> GetArrow(Point from, Point tip, double weight)
        {
            var direction = tip - from;
            // Coincident points give no direction, so no arrow is drawn.
            if (direction.Length < 1e-9)
                return Enumerable.Empty<Point>();
            direction.Normalize();
            var normal = new Vector(-direction.Y, direction.X);
            // Length 10 + 2·weight and half width 4 + weight: weight 1 puts the base 12 back from
            // the tip and its corners 5 to either side.
            var basePoint = tip - direction * (10 + 2 * weight);
            var half = 4 + weight;
            // The tip is repeated so the outline closes.
            return new[] { tip, basePoint + normal * half, basePoint - normal * half, tip };
        }

        private void RedrawAll()
        {
            foreach (var item in items)
                DrawItem(item);
            foreach (var relation in relations)
                DrawRelation(relation);
        }

        private Point GetCenter(ChartItem item)
        {
            var geometry = geometries[item.ChartId];
            return new Point(geometry.CenterX, geometry.CenterY);
        }

        internal Size GetSize(ChartItem item)
        {
            return sizes.TryGetValue(item.ChartId, out var size) ? size : new Size(0, 0);
        }

        private Rect GetBox(ChartItem item)
        {
            var size = GetSize(item);
            var center = GetCenter(item);
            // The stored centre is the box's middle, so the box starts half a size up and left of
            // it.
            return new Rect(center.X - size.Width / 2, center.Y - size.Height / 2, size.Width, size.Height);
        }

        /// <summary>
        /// Where the line from the item's centre towards the point leaves the item's box.
        /// </summary>
        private Point GetBorderPoint(ChartItem item, Point toward)
        {
            var center = GetCenter(item);
            var size = GetSize(item);
            // The direction is scaled so it just reaches the nearer edge: centre (0,0), size 100
            // by 40, toward (200,50) gives 50/200 = 0.25 against 20/50 = 0.4, so the point is (50,
            // 12.5).
            var direction = toward - center;
            // Capped at 1, so a target inside the box is returned as it is, and an undrawn item of
            // size 0 gives its centre.
            var scale = 1.0;
            if (Math.Abs(direction.X) > 1e-9)
                scale = Math.Min(scale, size.Width / 2 / Math.Abs(direction.X));
            if (Math.Abs(direction.Y) > 1e-9)
                scale = Math.Min(scale, size.Height / 2 / Math.Abs(direction.Y));
            return center + direction * scale;
        }

        #endregion

        #region Items

        internal ChartItem FindItem(Guid chartId)
        {
            return items.FirstOrDefault(i => i.ChartId == chartId);
        }

        private Relation FindRelation(Guid chartId)
        {
            return relations.FirstOrDefault(r => r.ChartId == chartId);
        }

        private void AddItem(ChartItem item, ChartItemGeometry geometry)
        {
            items.Add(item);
            geometries[item.ChartId] = geometry;
            DrawItem(item);
        }

        private static ChartItemGeometry CreateGeometry(ChartItem item, Point center)
        {
            // TextBlocks get a TextBlockGeometry, all other items an EntityGeometry; only the
            // centre is set.
            ChartItemGeometry geometry = item is TextBlock ? new TextBlockGeometry() : (ChartItemGeometry)new EntityGeometry();
            geometry.CenterX = center.X;
            geometry.CenterY = center.Y;
            return geometry;
        }

        /// <summary>
        /// Adds a relation between items of the chart, nodes given, and draws it.
        /// </summary>
        private void AddRelationItem(Relation relation, IEnumerable<Point> nodes)
        {
            var geometry = new RelationGeometry(relation);
            // Each node geometry is tied to the relation geometry that owns it.
            geometry.Nodes.AddRange(nodes.Select(p => new RelationNodeGeometry(geometry, p)));
            relations.Add(relation);
            relationGeometries[relation.ChartId] = geometry;
            // Both end items must already be in the chart, since drawing reads their geometries
            // and sizes.
            DrawRelation(relation);
        }

        private void RemoveRelation(Relation relation)
        {
            relations.Remove(relation);
            relationGeometries.Remove(relation.ChartId);
            renderer.DeleteRelation(relation);
        }

        /// <summary>
        /// Removes the item with its relations.
        /// </summary>
        private void RemoveItem(ChartItem item)
        {
            // Relations go first, over a copied list because RemoveRelation changes the list being
            // filtered.
            foreach (var relation in relations.Where(r => r.Source == item || r.Target == item).ToList())
                RemoveRelation(relation);
            items.Remove(item);
            geometries.Remove(item.ChartId);
            sizes.Remove(item.ChartId);
            renderer.DeleteItem(item);
        }

        private void RemoveAll()
        {
            foreach (var item in items.ToList())
                RemoveItem(item);
        }

        #endregion

        #region State and history

        /// <summary>
        /// Nesting depth of undoable commands; only the outermost Begin and End act, so Begin,
        /// Begin, End, End records one step at the last End.
        /// </summary>
        private int undoableDepth;
        /// <summary>
        /// History.Current when the outermost undoable command began.
        /// </summary>
        private string undoableBase;
        /// <summary>
        /// History.Current saved by SaveState for a single command; OnChanged consumes and clears
        /// it.
        /// </summary>
        private string commandBase;

        public void BeginUndoableCommand()
        {
            if (undoableDepth++ == 0)
                undoableBase = History.Current;
        }

        public void EndUndoableCommand()
        {
            // An End without a matching Begin is ignored, and inner Ends only decrease the depth.
            if (undoableDepth == 0 || --undoableDepth > 0)
                return;
            var state = GetState();
            // A command that left the state as it found it records nothing and raises nothing.
            if (state == undoableBase)
                return;
            History.Record(undoableBase);
            History.Current = state;
            ChartModified?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveNoFrame()
        {
            SaveState();
            // Entities whose frame colour is "Transparent" go, together with their relations.
            foreach (var item in items.Where(i => geometries[i.ChartId] is EntityGeometry g && g.FrameColor == "Transparent").ToList())
                RemoveItem(item);
            OnSelectionChanged();
            OnChanged();
        }

        /// <summary>
        /// Marks the start of an undoable change: the state before it is recorded once it is done.
        /// </summary>
        private void SaveState()
        {
            // Inside an undoable command the base taken at its Begin is used instead.
            if (undoableDepth == 0)
                commandBase = History.Current;
        }

        /// <summary>
        /// After every command: unless it changed nothing, the chart is modified, the history
        /// learns the new state (recording the one before an undoable change) and ChartModified is
        /// raised.
        /// </summary>
        internal void OnChanged()
        {
            // Inside an undoable command the history is left to EndUndoableCommand, and only the
            // modified flag and event are set here.
            if (undoableDepth == 0)
            {
                var state = GetState();
                var before = commandBase;
                // Cleared so a later change made without SaveState never records a stale base.
                commandBase = null;
                // When the snapshot equals the current one, nothing counts as modified.
                if (state == History.Current)
                    return;
                // With no SaveState before, the new state replaces Current without an undo entry.
                if (before != null && before != state)
                    History.Record(before);
                History.Current = state;
            }
            MarkModified();
        }

        private void MarkModified()
        {
            IsModified = true;
            ChartModified?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The items, geometries and relations as text, for the history.
        /// </summary>
        private string GetState()
        {
            // Unformatted, so equal contents give equal strings and snapshots can be compared with
            // ==.
            return ChartSerializer.WriteItems(items, geometries, relations, relationGeometries).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Puts back a state the history kept: everything is replaced and redrawn, nothing selected.
        /// </summary>
        internal void RestoreState(string state)
        {
            // History is not touched here; the caller manages which state is current.
            RemoveAll();
            Apply(ChartSerializer.ReadItems(System.Xml.Linq.XElement.Parse(state)));
            OnSelectionChanged();
            MarkModified();
        }

        /// <summary>
        /// Adds what was read (items, then relations) to the chart and draws it.
        /// </summary>
        private void Apply(ChartSerializer.Content content)
        {
            // Items are added before relations because drawing a relation reads its ends'
            // geometries.
            foreach (var item in content.Items)
                AddItem(item, content.Geometries[item.ChartId]);
            foreach (var relation in content.Relations)
                AddRelationItem(relation, content.Nodes[relation.ChartId]);
        }

        #endregion

        #region File

        internal void Save(string path)
        {
            ChartSerializer.WriteChart(this).Save(path);
            File = path;
            // No event is raised; callers that show the modified flag must read it themselves.
            IsModified = false;
        }

        internal void Load(string path)
        {
            ChartSerializer.ChartFile loaded;
            try
            {
                // The file is read before anything is cleared, so a failed read leaves the chart
                // as it was and surfaces as InvalidOperationException.
                loaded = ChartSerializer.ReadChart(System.Xml.Linq.XElement.Load(path));
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException($"Не удалось прочитать файл схемы '{path}'.", exception);
            }

            RemoveAll();
            foreach (var resource in loaded.Resources)
                System.IO.File.WriteAllBytes(Path.Combine(FilesManager.ResourcesDirectory, resource.Key), resource.Value);
            IsFolding = loaded.IsFolding;
            RenderConfiguration.VertexLabelFontSize = loaded.LabelFontSize;
            RenderConfiguration.VertexAttributeFontSize = loaded.AttributeFontSize;
            // A saved size smaller than the initial size is raised to it.
            Width = Math.Max(InitialSize, loaded.Width);
            Height = Math.Max(InitialSize, loaded.Height);
            ChartSizeChanged?.Invoke(this, EventArgs.Empty);
            Apply(loaded.Content);
            // The loaded content becomes the history's new baseline, so undo cannot step back past
            // the load.
            History.Reset(GetState());
            File = path;
            IsModified = false;
            OnSelectionChanged();
            ChartModified?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The selection, with the relations among it, leaves this chart for the target chart
        /// with its geometries and the resources its icons need; one undoable step in each.
        /// </summary>
        internal void MoveSelectionTo(Chart target)
        {
            var moving = SelectedChartItems;
            var moved = new HashSet<ChartItem>(moving);
            // Only relations with both ends in the selection move; the others are removed with
            // their items below.
            var movingRelations = relations.Where(r => moved.Contains(r.Source) && moved.Contains(r.Target)).ToList();
            // A write-then-read round trip, so the target receives objects read from the
            // serialized XML rather than this chart's items.
            var content = ChartSerializer.ReadItems(ChartSerializer.WriteItems(moving, geometries, movingRelations, relationGeometries));

            // The removal is one undoable step here, recorded by OnChanged.
            SaveState();
            foreach (var item in moving)
                RemoveItem(item);
            OnSelectionChanged();
            OnChanged();

            // Icon names are unescaped, as FindResource does, and each is copied once; a file
            // already at the destination is kept.
            foreach (var icon in content.Items.OfType<IIconChartItem>().Select(i => i.IconName).Where(n => !string.IsNullOrEmpty(n)).Select(Uri.UnescapeDataString).Distinct())
            {
                var source = Path.Combine(FilesManager.ResourcesDirectory, icon);
                var destination = Path.Combine(target.FilesManager.ResourcesDirectory, icon);
                if (System.IO.File.Exists(source) && !System.IO.File.Exists(destination))
                    System.IO.File.Copy(source, destination);
            }
            // The source has already changed by now, so the target's add is a separate step in its
            // own history.
            target.AddContent(content);
        }

        /// <summary>
        /// Adds items and relations from another chart as one undoable step; items already here
        /// are kept.
        /// </summary>
        private void AddContent(ChartSerializer.Content content)
        {
            SaveState();
            // An item whose ChartId is already here is skipped, and the existing one kept.
            foreach (var item in content.Items.Where(i => FindItem(i.ChartId) == null))
                AddItem(item, content.Geometries[item.ChartId]);
            foreach (var relation in content.Relations.Where(r => FindRelation(r.ChartId) == null))
            {
                // Relation ends are rebound by ChartId to the items held by this chart, including
                // ones that were already here.
                relation.Source = FindItem(relation.Source.ChartId);
                relation.Target = FindItem(relation.Target.ChartId);
                AddRelationItem(relation, content.Nodes[relation.ChartId]);
            }
            OnSelectionChanged();
            OnChanged();
        }

        #endregion
    }
}
