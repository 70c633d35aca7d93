/*
 * Turns ChartCommands values into command objects and implements them over the chart's shared
 * state: items with geometries keyed by ChartId, and relations with relation geometries that hold
 * bend nodes. A run saves the state, calls Execute with a parameter dictionary whose keys depend
 * on the command, then calls Finish. For action commands Finish only raises OnChanged; for
 * relayout it first applies the computed places. CanExecuteCommand checks the selection conditions
 * that several commands rely on when they run, such as exactly one entity for SetEntityImage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Zallatra.Visio.Domain.Algorithms;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// The chart's commands.
    /// </summary>
    public partial class Chart
    {
        /// <summary>
        /// Decreasing uses the reciprocal, so one step up and one down returns to the size: 32 → 40
        /// → 32.
        /// </summary>
        private const double IconScale = 1.25;
        /// <summary>
        /// Icon width and height are clamped to 8–256 after each scaling.
        /// </summary>
        private const int MinIconSize = 8;
        private const int MaxIconSize = 256;

        public void ExecuteCommand(ChartCommands command)
        {
            // An empty dictionary suits only commands that read no required keys; MoveEntity, for
            // example, would throw KeyNotFoundException.
            ExecuteCommand(command, new Dictionary<string, object>());
        }

        public void ExecuteCommand(ChartCommands command, Dictionary<string, object> parameters)
        {
            // A new command object is made for each run, and Finish follows Execute directly.
            var chartCommand = GetCommand(command);
            ExecuteCommand(chartCommand, parameters);
            chartCommand.Finish();
        }

        /// <summary>
        /// Runs Execute with the state before it kept for undo; the caller calls Finish, which
        /// shows the change.
        /// </summary>
        public void ExecuteCommand(Command command, Dictionary<string, object> parameters)
        {
            // The state is saved before any change is made.
            SaveState();
            command.Execute(parameters ?? new Dictionary<string, object>());
        }

        /// <summary>
        /// Same as the overload above, but without SaveState, so no earlier state is kept for this
        /// change.
        /// </summary>
        public void ExecuteCommandWithoutSaveState(ChartCommands command, Dictionary<string, object> parameters)
        {
            var chartCommand = GetCommand(command);
            chartCommand.Execute(parameters ?? new Dictionary<string, object>());
            chartCommand.Finish();
        }

        /// <summary>
        /// Each call builds a new object. The lambdas read their inputs when Execute runs, so
        /// SetEntityFrame takes the context's frame colour at that moment.
        /// </summary>
        public Command GetCommand(ChartCommands command)
        {
            switch (command)
            {
                case ChartCommands.AddItems: return new ActionCommand(this, AddItems);
                case ChartCommands.AddRelation: return new ActionCommand(this, AddRelation);
                case ChartCommands.MoveEntity: return new ActionCommand(this, MoveEntity);
                case ChartCommands.FixMove: return new ActionCommand(this, FixMove);
                case ChartCommands.SplitRelationAfterDrop: return new ActionCommand(this, SplitRelation);
                // FrameWeight is converted with Convert.ToInt32, so any convertible value such as
                // a string of digits works.
                case ChartCommands.SetEntityFrame: return new ActionCommand(this, p => SetFrame(context.FrameColor, Convert.ToInt32(p["FrameWeight"])));
                case ChartCommands.ClearEntityFrame: return new ActionCommand(this, p => SetFrame("Transparent", null));
                case ChartCommands.IncreaseIcon: return new ActionCommand(this, p => ScaleIcons(IconScale));
                case ChartCommands.DecreaseIcon: return new ActionCommand(this, p => ScaleIcons(1 / IconScale));
                case ChartCommands.SetEntityImage: return new ActionCommand(this, SetEntityImage);
                case ChartCommands.Delete: return new ActionCommand(this, p => DeleteSelection());
                case ChartCommands.MergeEntities: return new ActionCommand(this, p => MergeEntities());
                // Relayout is its own class because it reports progress and splits its work
                // between Execute and Finish.
                case ChartCommands.RelayoutChart: return new RelayoutCommand(this);
                // Values not listed above throw.
                default: throw new ArgumentOutOfRangeException(nameof(command), command, null);
            }
        }

        public bool CanExecuteCommand(ChartCommands command)
        {
            var selection = SelectedChartItems;
            var entities = selection.OfType<Entity>().ToList();
            switch (command)
            {
                case ChartCommands.SetEntityFrame:
                case ChartCommands.ClearEntityFrame:
                    return selection.Count > 0;
                case ChartCommands.IncreaseIcon:
                case ChartCommands.DecreaseIcon:
                    return entities.Count > 0;
                case ChartCommands.SetEntityImage:
                    // Exactly one selected item, and it must be an entity, which the Single call
                    // in SetEntityImage needs.
                    return selection.Count == 1 && entities.Count == 1;
                case ChartCommands.Delete:
                    // Deletion is also allowed when only relations or relation nodes are selected.
                    return selection.Count > 0 || SelectedRelations.Any() || SelectedRelationNodes.Any();
                case ChartCommands.MergeEntities:
                    // MergeEntities makes the first entity the target, so at least two entities of
                    // the first one's ItemType are needed. Non-entity items in the selection do
                    // not block it.
                    return entities.Count >= 2 && entities.All(e => e.ItemType == entities[0].ItemType);
                case ChartCommands.AddRelation:
                    // AddRelation also needs both selected items to be ITypedItem, or it does
                    // nothing.
                    return selection.Count == 2;
                // Every other command is always allowed.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Adds new items at the algorithm's places and updates those already on the chart, then
        /// adds the relations among the given items, their ends resolved by ChartId.
        /// </summary>
        private void AddItems(Dictionary<string, object> parameters)
        {
            // Items is required; Algorithm and IsSelected are optional, and IsSelected counts only
            // as a boxed true.
            var given = (List<ChartItem>)parameters["Items"];
            var algorithm = parameters.TryGetValue("Algorithm", out var value) ? value as LinearAlgorithm : null;
            var isSelected = parameters.TryGetValue("IsSelected", out var selected) && selected is bool b && b;

            // Counts non-relation items not yet on the chart. For example, 5 given with 2 present
            // and 1 relation gives 2.
            var newCount = given.Count(i => !(i is Relation) && FindItem(i.ChartId) == null);
            if (newCount > 0)
            {
                var args = new CanceledEventArgs<int>(newCount);
                // A handler can cancel, and then nothing happens, not even updates of known items
                // or relations.
                ManyItemsCreating?.Invoke(this, args);
                if (args.Cancel)
                    return;
            }
            // The default places start at the renderer's current centre and go right in steps of
            // LinearAlgorithm.Step.
            if (algorithm == null)
            {
                algorithm = new LinearAlgorithm();
                algorithm.Init(renderer.GetCurrentCenter());
            }
            // Clearing the selection first leaves only the given items selected.
            if (isSelected)
                UnselectAll();

            // Items are handled before relations, so that relation ends can be found on the chart.
            foreach (var item in given.Where(i => !(i is Relation)))
            {
                var existing = FindItem(item.ChartId);
                if (existing == null)
                {
                    existing = item;
                    items.Add(item);
                    // Only new items take a place from the algorithm; existing items keep their
                    // geometry.
                    geometries[item.ChartId] = CreateGeometry(item, algorithm.GetNextPosition());
                }
                else
                {
                    UpdateItem(existing, item);
                }
                // The |= operator only adds selection and never removes it.
                geometries[existing.ChartId].IsSelected |= isSelected;
                DrawItemWithRelations(existing);
            }

            foreach (var relation in given.OfType<Relation>())
                AddOrUpdateRelation(relation);
            // One selection event for the whole batch.
            if (isSelected)
                OnSelectionChanged();
        }

        /// <summary>
        /// Copies another object's data into the chart's item of the same ChartId.
        /// </summary>
        private static void UpdateItem(ChartItem existing, ChartItem item)
        {
            // Same object: there is nothing to copy.
            if (ReferenceEquals(existing, item))
                return;
            // Items of different kinds are left unchanged.
            if (existing is TextBlock text && item is TextBlock newText)
            {
                text.Text = newText.Text;
                text.FontSize = newText.FontSize;
                text.FontColor = newText.FontColor;
                text.IsBold = newText.IsBold;
                text.IsItalic = newText.IsItalic;
            }
            else if (existing is Entity entity && item is Entity newEntity)
            {
                JoinEntity(entity, newEntity, true);
                // A null label attribute or icon name in the incoming entity keeps the current
                // one.
                entity.LabelAttribute = newEntity.LabelAttribute ?? entity.LabelAttribute;
                entity.IconName = newEntity.IconName ?? entity.IconName;
            }
        }

        /// <summary>
        /// Joins the other entity's types, attribute values and data sources into the entity,
        /// overwriting or only filling gaps (a data source it already holds keeps its key).
        /// </summary>
        private static void JoinEntity(Entity entity, Entity other, bool overwrite)
        {
            foreach (var type in other.Types)
            {
                // A type key already present keeps its value.
                if (!entity.Types.ContainsKey(type.Key))
                    entity.Types.Add(type.Key, type.Value);
            }
            foreach (var attribute in other.Attributes)
            {
                // Without overwrite, a value is copied only if the attribute is missing, null or
                // empty as text. For example, an existing "" takes "x", but "y" stays.
                if (overwrite || !entity.Attributes.TryGetValue(attribute.Key, out var current) || string.IsNullOrEmpty(current?.ToString()))
                    entity.Attributes[attribute.Key] = attribute.Value;
            }
            if (entity is DatastoreEntity datastoreEntity && other is DatastoreEntity otherDatastoreEntity)
            {
                var backend = otherDatastoreEntity.Backend;
                // Without overwrite, only data sources the entity lacks are added.
                foreach (var connection in backend.GetConnections().Where(c => overwrite || !datastoreEntity.Backend.GetConnections().Contains(c)))
                    datastoreEntity.Backend.Add(connection, backend.GetDataSourceName(connection), backend.GetKey(connection));
            }
        }

        /// <summary>
        /// A relation new to the chart is added between the chart's items of its ends' ChartIds (left
        /// out when either is missing); a known one takes the given data and is redrawn.
        /// </summary>
        private void AddOrUpdateRelation(Relation relation)
        {
            // Relations are matched by ChartId, not by object identity.
            var existing = FindRelation(relation.ChartId);
            if (existing == null)
            {
                // Ends are looked up by ChartId, so the relation points at the chart's own item
                // objects rather than the objects given.
                var source = FindItem(relation.Source.ChartId);
                var target = FindItem(relation.Target.ChartId);
                if (source == null || target == null)
                    return;
                // The given relation object itself is changed and stored.
                relation.Source = source;
                relation.Target = target;
                // A new relation gets no nodes, so it is drawn straight.
                AddRelationItem(relation, Enumerable.Empty<Point>());
                return;
            }
            // The same object as stored is only redrawn.
            if (!ReferenceEquals(existing, relation))
            {
                existing.Type = relation.Type;
                existing.ConnectionId = relation.ConnectionId;
                existing.Color = relation.Color;
                existing.Weight = relation.Weight;
                // Old values are nulled over a copy of the names first, so attributes the given
                // relation lacks do not keep their old values.
                foreach (var name in existing.AttributeNames.ToList())
                    existing[name] = null;
                foreach (var name in relation.AttributeNames)
                    existing[name] = relation[name];
            }
            DrawRelation(existing);
        }

        /// <summary>
        /// With a Relation: adds or updates it. Without: a user's relation between the two selected
        /// items, typed by the link type joining their types in the data sources, if any.
        /// </summary>
        private void AddRelation(Dictionary<string, object> parameters)
        {
            if (parameters.TryGetValue("Relation", out var given) && given is Relation relation)
            {
                AddOrUpdateRelation(relation);
                return;
            }
            var selection = SelectedChartItems;
            if (selection.Count != 2 || !(selection[0] is ITypedItem first) || !(selection[1] is ITypedItem second))
                return;
            // Searches every open datastore's scheme for a link type joining the two types in
            // either direction and takes the first found. When there is none, null goes to
            // GetEmptyType. The relation always runs from the first selected item to the second.
            var linkType = context.DataConnector?.DataStores?.Values
                .Where(d => d?.Scheme != null)
                .SelectMany(d => d.Scheme.LinkTypes)
                .FirstOrDefault(l => (l.StartEntityType == first.TypeName && l.EndEntityType == second.TypeName)
                                     || (l.StartEntityType == second.TypeName && l.EndEntityType == first.TypeName));
            var newRelation = new Relation(selection[0], selection[1], RelationSubType.GetEmptyType(linkType));
            AddRelationItem(newRelation, Enumerable.Empty<Point>());
        }

        private void MoveEntity(Dictionary<string, object> parameters)
        {
            var item = FindItem(((ChartItem)parameters["Item"]).ChartId);
            var geometry = geometries[item.ChartId];
            geometry.CenterX = Convert.ToDouble(parameters["X"]);
            geometry.CenterY = Convert.ToDouble(parameters["Y"]);
            DrawItemWithRelations(item);
        }

        /// <summary>
        /// Moves the selected relation nodes by the offset.
        /// </summary>
        private void FixMove(Dictionary<string, object> parameters)
        {
            // Offset must be a boxed Vector.
            var offset = (Vector)parameters["Offset"];
            foreach (var relation in relations)
            {
                // Only relations with at least one selected node move and are redrawn.
                var nodes = relationGeometries[relation.ChartId].Nodes.Where(n => n.IsSelected).ToList();
                if (nodes.Count == 0)
                    continue;
                nodes.ForEach(n => n.Center += offset);
                DrawRelation(relation);
            }
        }

        /// <summary>
        /// Adds a node at the point, in the line's segment nearest to it.
        /// </summary>
        private void SplitRelation(Dictionary<string, object> parameters)
        {
            var relation = FindRelation(((Relation)parameters["Relation"]).ChartId);
            var point = (Point)parameters["Point"];
            var geometry = relationGeometries[relation.ChartId];
            // Polyline of source centre, nodes and target centre. Segment i runs from points[i] to
            // points[i + 1], and a node inserted at index i falls between them. With nodes A and B
            // the points are S, A, B and T; the nearest segment A–B gives index 1, and the nodes
            // become A, new, B.
            var points = new List<Point> { GetCenter(relation.Source) };
            points.AddRange(geometry.Nodes.Select(n => n.Center));
            points.Add(GetCenter(relation.Target));
            // On equal distances OrderBy keeps the first segment.
            var index = Enumerable.Range(0, points.Count - 1).OrderBy(i => DistanceToSegment(point, points[i], points[i + 1])).First();
            geometry.Nodes.Insert(index, new RelationNodeGeometry(geometry, point));
            DrawRelation(relation);
        }

        private static double DistanceToSegment(Point point, Point start, Point end)
        {
            var segment = end - start;
            var length = segment.LengthSquared;
            // t is the projection onto the segment, clamped to 0–1; a zero-length segment counts
            // as a point. For example, from (0,0) to (10,0) with point (15,5), t = 150/100 = 1.5
            // is clamped to 1, and the distance to (10,0) is √50 ≈ 7.07.
            var t = length < 1e-12 ? 0 : Math.Max(0, Math.Min(1, Vector.Multiply(point - start, segment) / length));
            return (point - (start + segment * t)).Length;
        }

        /// <summary>
        /// Frames the selected entities and text blocks; a null weight keeps theirs.
        /// </summary>
        private void SetFrame(string color, int? weight)
        {
            foreach (var item in SelectedChartItems)
            {
                // Items whose geometry has no frame are not changed but are still redrawn.
                if (geometries[item.ChartId] is FramedGeometry geometry)
                {
                    geometry.FrameColor = color;
                    geometry.FrameWeight = weight ?? geometry.FrameWeight;
                }
                DrawItemWithRelations(item);
            }
        }

        private void ScaleIcons(double scale)
        {
            foreach (var item in SelectedChartItems.OfType<Entity>())
            {
                var geometry = (EntityGeometry)geometries[item.ChartId];
                // Rounded and then clamped: 32 × 1.25 = 40, 250 × 1.25 = 312.5 → 256, and 8 / 1.25
                // = 6.4 → 8. Width and height are clamped separately, so clamping can change the
                // icon's proportions.
                geometry.IconWidth = Math.Max(MinIconSize, Math.Min(MaxIconSize, (int)Math.Round(geometry.IconWidth * scale)));
                geometry.IconHeight = Math.Max(MinIconSize, Math.Min(MaxIconSize, (int)Math.Round(geometry.IconHeight * scale)));
                DrawItemWithRelations(item);
            }
        }

        private void SetEntityImage(Dictionary<string, object> parameters)
        {
            // Single throws unless exactly one entity is selected, which CanExecuteCommand checks.
            var entity = SelectedChartItems.OfType<Entity>().Single();
            entity.IconName = (string)parameters["IconName"];
            DrawItemWithRelations(entity);
        }

        /// <summary>
        /// Removes the selected items with their relations, the selected relations and the selected
        /// relation nodes.
        /// </summary>
        private void DeleteSelection()
        {
            foreach (var item in SelectedChartItems)
                RemoveItem(item);
            foreach (var relation in SelectedRelations)
                RemoveRelation(relation);
            // Only relations that actually lost a node are redrawn.
            foreach (var relation in relations)
            {
                if (relationGeometries[relation.ChartId].Nodes.RemoveAll(n => n.IsSelected) > 0)
                    DrawRelation(relation);
            }
            OnSelectionChanged();
        }

        /// <summary>
        /// The selected entities merge into the first: the others' types, attributes and data
        /// sources join it, their relations are moved to it (those between merged entities dropped)
        /// and they leave the chart.
        /// </summary>
        private void MergeEntities()
        {
            var entities = SelectedChartItems.OfType<Entity>().ToList();
            // The target is the first entity in selection order.
            var target = entities[0];
            foreach (var other in entities.Skip(1))
            {
                JoinEntity(target, other, false);
                // The list is copied because RemoveRelation changes relations while it is walked.
                foreach (var relation in relations.Where(r => r.Source == other || r.Target == other).ToList())
                {
                    if (relation.Source == other)
                        relation.Source = target;
                    if (relation.Target == other)
                        relation.Target = target;
                    // A relation between the target and another merged entity becomes a loop once
                    // both ends are the target, and is dropped. A relation between two later
                    // entities is dropped when the second is merged.
                    if (relation.Source == relation.Target)
                        RemoveRelation(relation);
                }
                // The entity is removed only after its relations have moved to the target.
                RemoveItem(other);
            }
            DrawItemWithRelations(target);
            OnSelectionChanged();
        }

        /// <summary>
        /// A command run synchronously: Execute makes the change, Finish reports it.
        /// </summary>
        private sealed class ActionCommand : Command
        {
            private readonly Chart chart;
            private readonly Action<Dictionary<string, object>> action;

            public ActionCommand(Chart chart, Action<Dictionary<string, object>> action)
            {
                this.chart = chart;
                this.action = action;
            }

            public override void Execute(Dictionary<string, object> parameters)
            {
                action(parameters);
            }

            public override void Finish()
            {
                chart.OnChanged();
            }
        }

        /// <summary>
        /// Relayout: Execute computes the places off the UI thread, Finish moves the items there,
        /// straightens the relations and draws.
        /// </summary>
        private sealed class RelayoutCommand : Command
        {
            /// <summary>
            /// After relayout the leftmost and topmost box edges sit this far from the origin.
            /// </summary>
            private const double Margin = 100;

            private readonly Chart chart;
            /// <summary>
            /// Set by Execute and read by Finish, so Execute must run first.
            /// </summary>
            private List<ChartItem> laidOut;
            private Point[] positions;
            private List<Size> sizes;

            public RelayoutCommand(Chart chart)
            {
                this.chart = chart;
            }

            public override bool IsProgressReported => true;

            public override void Execute(Dictionary<string, object> parameters)
            {
                // A snapshot of the items. The index maps each item to its slot in positions;
                // every relation end must be in the snapshot, or the lookup throws.
                laidOut = chart.items.ToList();
                sizes = laidOut.Select(chart.GetSize).ToList();
                var index = laidOut.Select((item, i) => new { item, i }).ToDictionary(p => p.item, p => p.i);
                var configuration = ApplicationConfiguration.Instance;
                // The settings are read on every relayout, and the iteration count is truncated to
                // int.
                var layout = new ForceDirectedLayout(configuration.OptimalLength, (int)configuration.IterationCount);
                positions = layout.Compute(
                    laidOut.Select(chart.GetCenter).ToList(),
                    sizes,
                    chart.relations.Select(r => Tuple.Create(index[r.Source], index[r.Target])).ToList(),
                    OnProgressChanged);
            }

            public override void Finish()
            {
                // An empty chart is not shifted.
                if (positions.Length > 0)
                {
                    // For example, a box centred at x = 40 with width 100 has its left edge at
                    // −10, so the shift is +110 and that edge lands at 100.
                    var left = positions.Select((p, i) => p.X - sizes[i].Width / 2).Min();
                    var top = positions.Select((p, i) => p.Y - sizes[i].Height / 2).Min();
                    var shift = new Vector(Margin - left, Margin - top);
                    for (var i = 0; i < laidOut.Count; i++)
                    {
                        // Items whose geometry is gone since Execute are skipped.
                        if (!chart.geometries.TryGetValue(laidOut[i].ChartId, out var geometry))
                            continue;
                        geometry.CenterX = positions[i].X + shift.X;
                        geometry.CenterY = positions[i].Y + shift.Y;
                    }
                }
                // Nodes are cleared so that each relation runs straight between the new places.
                foreach (var geometry in chart.relationGeometries.Values)
                    geometry.Nodes.Clear();
                chart.RedrawAll();
                chart.OnChanged();
            }
        }
    }
}
