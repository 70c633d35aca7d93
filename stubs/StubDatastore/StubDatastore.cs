// Stand-in for the data-source plug-ins: a data source read from an XML data file (data.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.Stubs;

[assembly: DatastorePlugin("StubDatastore", typeof(StubDatastore), typeof(StubToolbar))]

namespace Zallatra.Visio.Stubs
{
    /// <summary>
    /// Stand-in for the data-source plug-ins: the scheme, entities and links of one data file.
    /// </summary>
    public class StubDatastore : IDatastore
    {
        /// <summary>
        /// An entity of the file: its type, key, icon and values by DbName.
        /// </summary>
        public class StubEntity
        {
            public string Key;
            public EntityType Type;
            public string Icon;
            public Dictionary<string, string> Values;
        }

        /// <summary>
        /// A link of the file: its sub-type, the keys of its ends and values by DbName.
        /// </summary>
        public class StubLink
        {
            public RelationSubType SubType;
            public string From;
            public string To;
            public Dictionary<string, string> Values;
        }

        private Dictionary<string, StubEntity> entities = new Dictionary<string, StubEntity>();
        private List<StubLink> links = new List<StubLink>();

        public string Name { get; private set; }

        public DatastoreScheme Scheme { get; private set; }

        public void Open(Configuration configuration)
        {
            var path = FindFile(configuration.ConnectionString);
            var root = XDocument.Load(path).Root;
            var scheme = new DatastoreScheme();
            var icons = new Dictionary<string, string>();
            var schemeElement = root.Element("Scheme") ?? throw Broken(path, "нет раздела Scheme");
            foreach (var e in schemeElement.Elements("EntityType"))
            {
                var type = new EntityType { Name = Required(path, e, "Name") };
                type.Attributes = e.Elements("Attribute").Select(a => new EntityAttribute { DbName = Required(path, a, "DbName"), Label = Required(path, a, "Label"), Type = (string)a.Attribute("Type") ?? "String" }).ToList();
                type.Card = ReadCard(e.Elements("Card"));
                type.ChartCard = ReadCard(e.Elements("ChartCard"));
                if (type.Attributes.Count == 0)
                    throw Broken(path, $"у типа {type.Name} нет атрибутов");
                icons[type.Name] = (string)e.Attribute("Icon");
                scheme.EntityTypes.Add(type);
            }
            foreach (var e in schemeElement.Elements("LinkType"))
            {
                var linkType = new LinkType { Name = Required(path, e, "Name"), StartEntityType = Required(path, e, "StartEntityType"), EndEntityType = Required(path, e, "EndEntityType") };
                linkType.Attributes = e.Elements("Attribute").Select(a => new BaseEntityAttribute { DbName = Required(path, a, "DbName"), Label = Required(path, a, "Label"), Type = (string)a.Attribute("Type") ?? "String" }).ToList();
                linkType.SubTypes = e.Elements("SubType").Select(s => new RelationSubType
                {
                    Name = Required(path, s, "Name"),
                    Label = Required(path, s, "Label"),
                    ArrowType = (string)s.Attribute("ArrowType") ?? "Forward",
                    DashStyle = (string)s.Attribute("DashStyle") ?? "Solid",
                    MergeType = (string)s.Attribute("MergeType") ?? "Single",
                    Parent = linkType,
                    Attributes = s.Elements("Attribute").Select(a => new RelationSubTypeAttribute { DbName = Required(path, a, "DbName"), Label = Required(path, a, "Label"), Type = (string)a.Attribute("Type") ?? "String", IsDisplay = (bool?)a.Attribute("IsDisplay") ?? true }).ToList()
                }).ToList();
                scheme.LinkTypes.Add(linkType);
            }

            var newEntities = new Dictionary<string, StubEntity>();
            foreach (var e in root.Elements("Entities").Elements("Entity"))
            {
                var typeName = Required(path, e, "Type");
                var entity = new StubEntity
                {
                    Key = Required(path, e, "Key"),
                    Type = scheme.EntityTypes.FirstOrDefault(t => t.Name == typeName) ?? throw Broken(path, $"неизвестный тип объекта {typeName}"),
                    Values = ReadValues(path, e)
                };
                entity.Icon = (string)e.Attribute("Icon") ?? icons[typeName];
                if (newEntities.ContainsKey(entity.Key))
                    throw Broken(path, $"ключ {entity.Key} повторяется");
                newEntities.Add(entity.Key, entity);
            }
            var subTypes = scheme.LinkTypes.SelectMany(t => t.SubTypes).ToList();
            var newLinks = new List<StubLink>();
            foreach (var e in root.Elements("Links").Elements("Link"))
            {
                var subTypeName = Required(path, e, "SubType");
                var link = new StubLink
                {
                    SubType = subTypes.FirstOrDefault(s => s.Name == subTypeName) ?? throw Broken(path, $"неизвестный тип связи {subTypeName}"),
                    From = Required(path, e, "From"),
                    To = Required(path, e, "To"),
                    Values = ReadValues(path, e)
                };
                if (!newEntities.ContainsKey(link.From) || !newEntities.ContainsKey(link.To))
                    throw Broken(path, $"связь {link.From} — {link.To} ссылается на неизвестный объект");
                newLinks.Add(link);
            }

            Name = configuration.Name;
            Scheme = scheme;
            entities = newEntities;
            links = newLinks;
        }

        public void Close()
        {
            entities = new Dictionary<string, StubEntity>();
            links = new List<StubLink>();
            Scheme = null;
        }

        public object GetEntityCardControl(DatastoreEntity entity)
        {
            return BuildCard(entity);
        }

        public object GetEntitySideCardControl(ChartItem item)
        {
            return item is DatastoreEntity entity ? BuildCard(entity) : null;
        }

        /// <summary>
        /// Entities any of whose values contains the text, case aside.
        /// </summary>
        public List<StubEntity> FindEntities(string text)
        {
            return entities.Values.Where(e => e.Values.Values.Any(v => v.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0)).ToList();
        }

        /// <summary>
        /// Links that have the entity of that key at one of their ends.
        /// </summary>
        public List<StubLink> GetLinks(string key)
        {
            return links.Where(l => l.From == key || l.To == key).ToList();
        }

        /// <summary>
        /// The chart entity for the key; the same key always gives the same ChartId.
        /// </summary>
        public DatastoreEntity CreateEntity(string connectionId, string key)
        {
            var source = entities[key];
            var entity = new DatastoreEntity(new Dictionary<string, EntityType> { { connectionId, source.Type } });
            foreach (var attribute in source.Type.Attributes)
            {
                if (source.Values.TryGetValue(attribute.DbName, out var value))
                    entity[attribute.Label] = value;
            }
            entity.LabelAttribute = source.Type.Attributes[0].Label;
            entity.IconName = source.Icon;
            entity.Backend.Add(connectionId, Name, key);
            entity.ChartId = GetChartId(connectionId + "|" + key);
            return entity;
        }

        /// <summary>
        /// The chart relation for the link between the given chart entities.
        /// </summary>
        public Relation CreateRelation(string connectionId, StubLink link, DatastoreEntity source, DatastoreEntity target)
        {
            var relation = new Relation(source, target, link.SubType) { ConnectionId = connectionId };
            foreach (var value in link.Values)
            {
                relation[value.Key] = value.Value;
            }
            relation.ChartId = GetChartId(connectionId + "|" + link.From + "|" + link.SubType.Name + "|" + link.To);
            return relation;
        }

        /// <summary>
        /// The key of the entity in this data source, null when it holds none.
        /// </summary>
        public string GetKey(DatastoreEntity entity)
        {
            var connectionId = entity.Backend.GetConnections().FirstOrDefault(c => entity.Backend.GetDataSourceName(c) == Name);
            return connectionId == null ? null : entity.Backend.GetKey(connectionId);
        }

        private UIElement BuildCard(DatastoreEntity entity)
        {
            var key = GetKey(entity);
            if (key == null || !entities.TryGetValue(key, out var source))
                return null;
            var panel = new StackPanel { Margin = new Thickness(5) };
            foreach (var category in source.Type.Card.GroupBy(c => c.Category))
            {
                panel.Children.Add(new System.Windows.Controls.TextBlock { Text = category.Key, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 5, 0, 2) });
                foreach (var entry in category)
                {
                    var attribute = source.Type.Attributes.FirstOrDefault(a => a.DbName == entry.DbName);
                    if (attribute != null && source.Values.TryGetValue(attribute.DbName, out var value))
                        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = $"{attribute.Label}: {value}", TextWrapping = TextWrapping.Wrap });
                }
            }
            return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        private static Guid GetChartId(string text)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        private static string FindFile(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new FileNotFoundException("Не задан файл данных источника.");
            var candidates = new[]
            {
                Path.Combine(Path.GetDirectoryName(typeof(StubDatastore).Assembly.Location), name),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name)
            };
            return candidates.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException($"Файл данных источника не найден: {name}", name);
        }

        private static List<CardAttribute> ReadCard(IEnumerable<XElement> elements)
        {
            return elements.Select(c => new CardAttribute { DbName = (string)c.Attribute("DbName"), Category = (string)c.Attribute("Category") ?? string.Empty, Icon = (string)c.Attribute("Icon") }).ToList();
        }

        private static Dictionary<string, string> ReadValues(string path, XElement element)
        {
            var values = new Dictionary<string, string>();
            foreach (var v in element.Elements("Value"))
            {
                values[Required(path, v, "DbName")] = v.Value;
            }
            return values;
        }

        private static string Required(string path, XElement element, string name)
        {
            return (string)element.Attribute(name) ?? throw Broken(path, $"у элемента {element.Name} нет атрибута {name}");
        }

        private static InvalidDataException Broken(string path, string reason)
        {
            return new InvalidDataException($"Файл данных источника {path} повреждён: {reason}.");
        }
    }
}
