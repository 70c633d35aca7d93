/*
 * Converts a chart's state to XML and back, both for the undo history and for the saved chart
 * file. WriteChart wraps the State element from WriteItems with the view settings and the resource
 * files, and ReadChart reverses this by handing the State element to ReadItems. While writing
 * items and relations, each entity type and link type met is appended once to a list through
 * IndexOf, and the XML refers to it by its position in that list. Reading rebuilds those lists
 * first, then the items keyed by their Guid, then the relations, which look up their two ends
 * among those items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Domain
{
    /// <summary>
    /// Writes a chart's items, geometries and relations as XML and reads them back as new
    /// objects: the history's states and the .dvch file (which adds the view settings and the
    /// chart's resources as base64). Entity types and link types shared by several items are
    /// written once and shared again when read.
    /// </summary>
    internal static class ChartSerializer
    {
        /// <summary>
        /// Items with their geometries and relations with their nodes, read from XML.
        /// </summary>
        internal class Content
        {
            public readonly List<ChartItem> Items = new List<ChartItem>();
            public readonly Dictionary<Guid, ChartItemGeometry> Geometries = new Dictionary<Guid, ChartItemGeometry>();
            public readonly List<Relation> Relations = new List<Relation>();
            public readonly Dictionary<Guid, List<Point>> Nodes = new Dictionary<Guid, List<Point>>();
        }

        /// <summary>
        /// What a .dvch file holds.
        /// </summary>
        internal class ChartFile
        {
            public Content Content;
            public double Width;
            public double Height;
            public bool IsFolding;
            public int LabelFontSize;
            public int AttributeFontSize;
            public readonly Dictionary<string, byte[]> Resources = new Dictionary<string, byte[]>();
        }

        /// <summary>
        /// The root records a version, the chart size, the folding flag and both font sizes. Each
        /// file in the resources folder is embedded as base64 text under its bare file name.
        /// </summary>
        internal static XElement WriteChart(Chart chart)
        {
            return new XElement("Chart",
                new XAttribute("Version", 1),
                new XAttribute("Width", chart.Width),
                new XAttribute("Height", chart.Height),
                new XAttribute("IsFolding", chart.IsFolding),
                new XAttribute("LabelFontSize", chart.RenderConfiguration.VertexLabelFontSize),
                new XAttribute("AttributeFontSize", chart.RenderConfiguration.VertexAttributeFontSize),
                WriteItems(chart.Items, chart.ChartItemsGeometries, chart.Relations, chart.RelationGeometries),
                new XElement("Resources", Directory.GetFiles(chart.FilesManager.ResourcesDirectory).Select(f =>
                    new XElement("Resource", new XAttribute("Name", Path.GetFileName(f)), Convert.ToBase64String(File.ReadAllBytes(f))))));
        }

        /// <summary>
        /// Numeric and boolean attributes use the explicit XAttribute conversions, which throw when
        /// the attribute is missing or cannot be parsed. String attributes come back as null
        /// instead.
        /// </summary>
        internal static ChartFile ReadChart(XElement root)
        {
            if (root.Name != "Chart")
                throw new InvalidDataException("Файл не является схемой.");
            var file = new ChartFile
            {
                Width = (double)root.Attribute("Width"),
                Height = (double)root.Attribute("Height"),
                IsFolding = (bool)root.Attribute("IsFolding"),
                LabelFontSize = (int)root.Attribute("LabelFontSize"),
                AttributeFontSize = (int)root.Attribute("AttributeFontSize"),
                Content = ReadItems(root.Element("State"))
            };
            // Path.GetFileName keeps only the file-name part of the stored name. If a name appears
            // twice, the later resource replaces the earlier one.
            foreach (var resource in root.Element("Resources").Elements("Resource"))
                file.Resources[Path.GetFileName((string)resource.Attribute("Name"))] = Convert.FromBase64String(resource.Value);
            return file;
        }

        /// <summary>
        /// Type tables come first in the State element, while items and relations refer to those
        /// tables by index. The tables only include types that some written item or relation
        /// actually reaches.
        /// </summary>
        internal static XElement WriteItems(IEnumerable<ChartItem> items, IReadOnlyDictionary<Guid, ChartItemGeometry> geometries,
            IEnumerable<Relation> relations, IReadOnlyDictionary<Guid, RelationGeometry> relationGeometries)
        {
            // These lists start empty and fill while the items and relations are written. A type's
            // position in its list becomes its Ref or Parent value.
            var entityTypes = new List<EntityType>();
            var linkTypes = new List<LinkType>();
            // The XElement constructor enumerates the Select at once, so both lists are complete
            // before the tables are built below. Every item needs a geometry under its ChartId,
            // because the dictionary indexer throws otherwise.
            var itemsElement = new XElement("Items", items.Select(i => WriteItem(i, geometries[i.ChartId], entityTypes)));
            var relationsElement = new XElement("Relations", relations.Select(r => WriteRelation(r, relationGeometries[r.ChartId], linkTypes)));
            // EntityTypes and LinkTypes are placed before Items and Relations, so ReadItems can
            // build the lists before any index into them is resolved.
            return new XElement("State",
                new XElement("EntityTypes", entityTypes.Select(t => new XElement("EntityType", Attr("Name", t.Name),
                    t.Attributes.Select(a => WriteAttribute("Attribute", a)),
                    t.Card.Select(c => WriteCard("Card", c)),
                    t.ChartCard.Select(c => WriteCard("ChartCard", c))))),
                new XElement("LinkTypes", linkTypes.Select(t => new XElement("LinkType", Attr("Name", t.Name),
                    Attr("Start", t.StartEntityType), Attr("End", t.EndEntityType),
                    t.Attributes.Select(a => WriteAttribute("Attribute", a))))),
                itemsElement,
                relationsElement);
        }

        /// <summary>
        /// Types are read first, then items, then relations. A relation whose Source or Target
        /// names no item in this same state fails at the byId lookup.
        /// </summary>
        internal static Content ReadItems(XElement state)
        {
            // The list order follows the element order, so index n matches the Ref value n written
            // by WriteItem.
            var entityTypes = state.Element("EntityTypes").Elements().Select(t => new EntityType
            {
                Name = (string)t.Attribute("Name"),
                Attributes = t.Elements("Attribute").Select(a => ReadAttribute(a, new EntityAttribute())).ToList(),
                Card = t.Elements("Card").Select(ReadCard).ToList(),
                ChartCard = t.Elements("ChartCard").Select(ReadCard).ToList()
            }).ToList();
            // Link types are rebuilt without their sub-types. Relations reach them only through
            // the Parent index of their own SubType.
            var linkTypes = state.Element("LinkTypes").Elements().Select(t => new LinkType
            {
                Name = (string)t.Attribute("Name"),
                StartEntityType = (string)t.Attribute("Start"),
                EndEntityType = (string)t.Attribute("End"),
                Attributes = t.Elements("Attribute").Select(a => ReadAttribute(a, new BaseEntityAttribute())).ToList()
            }).ToList();

            var content = new Content();
            // Position and Id sit on the item element itself, so ReadItem only builds the item and
            // its geometry, and this loop fills in the shared parts.
            foreach (var element in state.Element("Items").Elements())
            {
                var (item, geometry) = ReadItem(element, entityTypes);
                item.ChartId = (Guid)element.Attribute("Id");
                geometry.CenterX = (double)element.Attribute("X");
                geometry.CenterY = (double)element.Attribute("Y");
                content.Items.Add(item);
                content.Geometries.Add(item.ChartId, geometry);
            }

            // ToDictionary throws on a repeated ChartId, so item ids must be unique within a
            // state.
            var byId = content.Items.ToDictionary(i => i.ChartId);
            foreach (var element in state.Element("Relations").Elements("Relation"))
            {
                var typeElement = element.Element("SubType");
                // A relation with no SubType element gets a null type, which matches how
                // WriteRelation leaves that element out.
                var relation = new Relation(byId[(Guid)element.Attribute("Source")], byId[(Guid)element.Attribute("Target")],
                    typeElement == null ? null : ReadSubType(typeElement, linkTypes))
                {
                    ChartId = (Guid)element.Attribute("Id"),
                    ConnectionId = (string)element.Attribute("ConnectionId"),
                    Color = (string)element.Attribute("Color"),
                    Weight = (double)element.Attribute("Weight")
                };
                foreach (var value in element.Elements("Value"))
                    relation[(string)value.Attribute("Name")] = ReadValue(value);
                content.Relations.Add(relation);
                // Bend points keep the order of the Node elements. Add throws if two relations
                // share an id.
                content.Nodes.Add(relation.ChartId, element.Elements("Node").Select(n => new Point((double)n.Attribute("X"), (double)n.Attribute("Y"))).ToList());
            }
            return content;
        }

        /// <summary>
        /// DatastoreEntity is tested before Entity because a DatastoreEntity is also an Entity, and
        /// the reverse order would label it Entity. Anything that is neither is named TextBlock.
        /// </summary>
        private static XElement WriteItem(ChartItem item, ChartItemGeometry geometry, List<EntityType> entityTypes)
        {
            var element = new XElement(item is DatastoreEntity ? "DatastoreEntity" : item is Entity ? "Entity" : "TextBlock",
                new XAttribute("Id", item.ChartId),
                new XAttribute("X", geometry.CenterX),
                new XAttribute("Y", geometry.CenterY));
            if (item is TextBlock text)
            {
                // A TextBlock's geometry must be a TextBlockGeometry; the cast throws otherwise.
                var textGeometry = (TextBlockGeometry)geometry;
                element.Add(Attr("Text", text.Text), new XAttribute("FontSize", text.FontSize), Attr("FontColor", text.FontColor),
                    new XAttribute("IsBold", text.IsBold), new XAttribute("IsItalic", text.IsItalic),
                    Attr("FrameColor", textGeometry.FrameColor), new XAttribute("FrameWeight", textGeometry.FrameWeight));
                return element;
            }

            var entity = (Entity)item;
            var entityGeometry = (EntityGeometry)geometry;
            // Attr drops null values, so a missing LabelAttribute or IconName reads back as null.
            // Each Type element records the source key and the index of the shared EntityType,
            // adding the type to the list the first time it appears.
            element.Add(Attr("LabelAttribute", entity.LabelAttribute), Attr("IconName", entity.IconName),
                Attr("FrameColor", entityGeometry.FrameColor), new XAttribute("FrameWeight", entityGeometry.FrameWeight),
                new XAttribute("IconWidth", entityGeometry.IconWidth), new XAttribute("IconHeight", entityGeometry.IconHeight),
                entity.Types.Select(t => new XElement("Type", new XAttribute("Source", t.Key), new XAttribute("Ref", IndexOf(entityTypes, t.Value)))),
                entity.Attributes.Select(a => WriteValue(a.Key, a.Value)));
            if (entity is DatastoreEntity datastoreEntity)
            {
                var backend = datastoreEntity.Backend;
                // One Backend element is written for each connection, holding that connection's
                // data source name and key.
                element.Add(backend.GetConnections().Select(c => new XElement("Backend", new XAttribute("Connection", c),
                    Attr("DataSource", backend.GetDataSourceName(c)), Attr("Key", backend.GetKey(c)))));
            }
            return element;
        }

        /// <summary>
        /// Builds a TextBlock or an Entity from the element name, together with its geometry. The
        /// Id and position are left for the caller to set.
        /// </summary>
        private static (ChartItem, ChartItemGeometry) ReadItem(XElement element, List<EntityType> entityTypes)
        {
            if (element.Name == "TextBlock")
            {
                var text = new TextBlock
                {
                    Text = (string)element.Attribute("Text"),
                    FontSize = (int)element.Attribute("FontSize"),
                    FontColor = (string)element.Attribute("FontColor"),
                    IsBold = (bool)element.Attribute("IsBold"),
                    IsItalic = (bool)element.Attribute("IsItalic")
                };
                return (text, new TextBlockGeometry { FrameColor = (string)element.Attribute("FrameColor"), FrameWeight = (int)element.Attribute("FrameWeight") });
            }

            // Ref indexes the entity type list built by ReadItems, so entities that shared a type
            // on writing share one EntityType object again. A repeated Source throws.
            var types = element.Elements("Type").ToDictionary(t => (string)t.Attribute("Source"), t => entityTypes[(int)t.Attribute("Ref")]);
            Entity entity;
            if (element.Name == "Entity")
                entity = new Entity(types);
            else if (element.Name == "DatastoreEntity")
                entity = new DatastoreEntity(types);
            else
                throw new InvalidDataException($"Неизвестный элемент схемы '{element.Name}'.");
            entity.LabelAttribute = (string)element.Attribute("LabelAttribute");
            entity.IconName = (string)element.Attribute("IconName");
            foreach (var value in element.Elements("Value"))
                entity.Attributes[(string)value.Attribute("Name")] = ReadValue(value);
            // WriteItem only produces Backend elements for a DatastoreEntity.
            foreach (var backend in element.Elements("Backend"))
                ((DatastoreEntity)entity).Backend.Add((string)backend.Attribute("Connection"), (string)backend.Attribute("DataSource"), (string)backend.Attribute("Key"));
            return (entity, new EntityGeometry
            {
                FrameColor = (string)element.Attribute("FrameColor"),
                FrameWeight = (int)element.Attribute("FrameWeight"),
                IconWidth = (int)element.Attribute("IconWidth"),
                IconHeight = (int)element.Attribute("IconHeight")
            });
        }

        /// <summary>
        /// The sub-type is written in full on every relation. Only its Parent link type is shared,
        /// by index, and XElement ignores the null content produced when the type or parent is
        /// missing.
        /// </summary>
        private static XElement WriteRelation(Relation relation, RelationGeometry geometry, List<LinkType> linkTypes)
        {
            var type = relation.Type;
            return new XElement("Relation",
                new XAttribute("Id", relation.ChartId),
                new XAttribute("Source", relation.Source.ChartId),
                new XAttribute("Target", relation.Target.ChartId),
                Attr("ConnectionId", relation.ConnectionId),
                Attr("Color", relation.Color),
                new XAttribute("Weight", relation.Weight),
                type == null ? null : new XElement("SubType", Attr("Name", type.Name), Attr("Label", type.Label), Attr("ArrowType", type.ArrowType),
                    Attr("DashStyle", type.DashStyle), Attr("MergeType", type.MergeType),
                    type.Parent == null ? null : new XAttribute("Parent", IndexOf(linkTypes, type.Parent)),
                    type.Attributes.Select(a => WriteAttribute("Attribute", a))),
                relation.AttributeNames.Select(n => WriteValue(n, relation[n])),
                geometry.Nodes.Select(n => new XElement("Node", new XAttribute("X", n.Center.X), new XAttribute("Y", n.Center.Y))));
        }

        /// <summary>
        /// Each relation gets its own RelationSubType object. Parent resolves to the shared
        /// LinkType, and the int? conversion gives null when the attribute is absent.
        /// </summary>
        private static RelationSubType ReadSubType(XElement element, List<LinkType> linkTypes)
        {
            var parent = (int?)element.Attribute("Parent");
            return new RelationSubType
            {
                Name = (string)element.Attribute("Name"),
                Label = (string)element.Attribute("Label"),
                ArrowType = (string)element.Attribute("ArrowType"),
                DashStyle = (string)element.Attribute("DashStyle"),
                MergeType = (string)element.Attribute("MergeType"),
                Parent = parent == null ? null : linkTypes[parent.Value],
                Attributes = element.Elements("Attribute").Select(a => ReadAttribute(a, new RelationSubTypeAttribute())).ToList()
            };
        }

        /// <summary>
        /// IsDisplay is written only for RelationSubTypeAttribute, the one subclass that has it.
        /// </summary>
        private static XElement WriteAttribute(string name, BaseEntityAttribute attribute)
        {
            return new XElement(name, Attr("Label", attribute.Label), Attr("DbName", attribute.DbName), Attr("Type", attribute.Type),
                attribute is RelationSubTypeAttribute subTypeAttribute ? new XAttribute("IsDisplay", subTypeAttribute.IsDisplay) : null);
        }

        /// <summary>
        /// Fills the instance the caller passes, so the caller chooses the concrete attribute
        /// class. A RelationSubTypeAttribute needs IsDisplay present, because the bool conversion
        /// throws otherwise.
        /// </summary>
        private static T ReadAttribute<T>(XElement element, T attribute) where T : BaseEntityAttribute
        {
            attribute.Label = (string)element.Attribute("Label");
            attribute.DbName = (string)element.Attribute("DbName");
            attribute.Type = (string)element.Attribute("Type");
            if (attribute is RelationSubTypeAttribute subTypeAttribute)
                subTypeAttribute.IsDisplay = (bool)element.Attribute("IsDisplay");
            return attribute;
        }

        private static XElement WriteCard(string name, CardAttribute card)
        {
            return new XElement(name, Attr("DbName", card.DbName), Attr("Category", card.Category), Attr("Icon", card.Icon));
        }

        /// <summary>
        /// Any attribute that is absent reads back as a null string.
        /// </summary>
        private static CardAttribute ReadCard(XElement element)
        {
            return new CardAttribute
            {
                DbName = (string)element.Attribute("DbName"),
                Category = (string)element.Attribute("Category"),
                Icon = (string)element.Attribute("Icon")
            };
        }

        /// <summary>
        /// An attribute value with its kind, so numbers and dates come back as they were.
        /// </summary>
        private static XElement WriteValue(string name, object value)
        {
            // Kind holds the CLR type name, for example int 5 becomes Kind="Int32" with content
            // "5". XElement formats these values with XmlConvert, so the text does not depend on
            // the current culture. Any other type, such as a Guid, is saved through ToString and
            // comes back as a string.
            var element = new XElement("Value", new XAttribute("Name", name));
            switch (value)
            {
                case null:
                    element.Add(new XAttribute("Kind", "Null"));
                    break;
                case double _:
                case float _:
                case decimal _:
                case int _:
                case long _:
                case bool _:
                case DateTime _:
                    element.Add(new XAttribute("Kind", value.GetType().Name), value);
                    break;
                default:
                    element.Add(new XAttribute("Kind", "String"), value.ToString());
                    break;
            }
            return element;
        }

        /// <summary>
        /// The case labels match the Type.Name values that WriteValue writes: Double, Single,
        /// Decimal, Int32, Int64, Boolean and DateTime. Any other Kind returns the raw text.
        /// </summary>
        private static object ReadValue(XElement element)
        {
            switch ((string)element.Attribute("Kind"))
            {
                case "Null": return null;
                case "Double": return (double)element;
                case "Single": return (float)element;
                case "Decimal": return (decimal)element;
                case "Int32": return (int)element;
                case "Int64": return (long)element;
                case "Boolean": return (bool)element;
                case "DateTime": return (DateTime)element;
                default: return element.Value;
            }
        }

        /// <summary>
        /// Matches by reference rather than by Equals, so two separate but identical types stay as
        /// separate entries. For example, writing A, B, A produces refs 0, 1, 0 and the list [A,
        /// B].
        /// </summary>
        private static int IndexOf<T>(List<T> list, T value) where T : class
        {
            var index = list.FindIndex(v => ReferenceEquals(v, value));
            if (index >= 0)
                return index;
            list.Add(value);
            return list.Count - 1;
        }

        /// <summary>
        /// Returns null for a null value. XElement skips null content, so the attribute is simply
        /// not written.
        /// </summary>
        private static XAttribute Attr(string name, object value)
        {
            return value == null ? null : new XAttribute(name, value);
        }
    }
}
