/*
 * Unit tests of the item classes with no context involved. Entities build their label and
 * chart-card rows from the entity types of every connection; datastore entities add a data-source
 * row first. Relations store attributes and choose a label colour, relation subtypes clone and
 * build a mock type from a link type, LabeledValue equality depends on the value alone, and enum
 * aliases share values.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Items;
using Zallatra.Visio.ViewModel;

namespace Zallatra.Visio.Domain.Tests
{
    public class ItemsTests
    {
        /// <summary>
        /// Builds a type with three attributes mapped to NAME, CITY and PHONE, plus chart-card
        /// entries for the given db names in order. Only PHONE gets an icon.
        /// </summary>
        private static EntityType Type(string name, params string[] chartCard)
        {
            var type = new EntityType
            {
                Name = name,
                Attributes =
                {
                    new EntityAttribute { Label = "Имя", DbName = "NAME" },
                    new EntityAttribute { Label = "Город", DbName = "CITY" },
                    new EntityAttribute { Label = "Телефон", DbName = "PHONE" }
                }
            };
            type.ChartCard.AddRange(chartCard.Select(c => new CardAttribute { DbName = c, Category = "Общие", Icon = c == "PHONE" ? "phone.png" : null }));
            return type;
        }

        /// <summary>
        /// Each row becomes its ItemArray, so rows compare by value.
        /// </summary>
        private static List<object[]> Rows(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToList();
        }

        [Fact]
        public void EntityLabelAndChartCardRowsComeFromItsTypes()
        {
            // Both connections use the same type name but different cards: c1 lists CITY, PHONE
            // and c2 lists PHONE, NAME, which merge to CITY, PHONE, NAME.
            var entity = new Entity(new Dictionary<string, EntityType>
            {
                { "c1", Type("Person", "CITY", "PHONE") },
                { "c2", Type("Person", "PHONE", "NAME") }
            });
            // The label stays empty until attributes are loaded and LabelAttribute is set.
            Assert.Equal(string.Empty, entity.View.Label);
            // Attributes are keyed by label, not by db name. Rows hold label, value and icon.
            entity.LoadAttributes(new Dictionary<string, object> { { "Имя", "Иванов" }, { "Город", "Москва" }, { "Телефон", "" } });
            entity.LabelAttribute = "Имя";

            Assert.Equal("Иванов", entity.View.Label);
            Assert.Equal("Person", entity.TypeName);
            // Each chart-card attribute once, in order; the empty phone is left out.
            Assert.Equal(new[] { new object[] { "Город", "Москва", "" }, new object[] { "Имя", "Иванов", "" } }, Rows(entity.View.ChartCardAttributes));

            // A second load replaces the earlier values: Город and Имя disappear, and only the
            // phone row remains, with its icon.
            entity.LoadAttributes(new Dictionary<string, object> { { "Телефон", "123" } });
            Assert.Equal(new[] { new object[] { "Телефон", "123", "phone.png" } }, Rows(entity.View.ChartCardAttributes));
        }

        [Fact]
        public void DatastoreEntityRowsStartWithItsDataSources()
        {
            // Rows here have four columns: db name, label, value and icon. The DATA_SOURCE row
            // joins the names of every backend source with ", ", including c2, which has no type.
            var entity = new DatastoreEntity(new Dictionary<string, EntityType> { { "c1", Type("Person", "CITY") } });
            entity.Backend.Add("c1", "Источник 1", "P1");
            entity.Backend.Add("c2", "Источник 2", "X7");
            entity.LoadAttributes(new Dictionary<string, object> { { "Город", "Тверь" } });

            Assert.Equal(new[]
            {
                new object[] { "DATA_SOURCE", "", "Источник 1, Источник 2", "" },
                new object[] { "CITY", "Город", "Тверь", "" }
            }, Rows(entity.View.ChartCardAttributes));
        }

        [Fact]
        public void RelationAttributesAndLabelColour()
        {
            var relation = new Relation(new TextBlock(), new TextBlock(), new RelationSubType { Label = "Знаком" });
            // Setting an attribute to null removes it.
            relation["SINCE"] = 2001.0;
            Assert.True(relation.IsContainAttribute("SINCE"));
            relation["SINCE"] = null;
            Assert.False(relation.IsContainAttribute("SINCE"));

            Assert.Equal("Знаком", relation.Label);
            // With no colour set the label is Black, and Transparent falls back to Black too.
            Assert.Equal("Black", relation.GetLabelColor());
            relation.Color = "Red";
            Assert.Equal("Red", relation.GetLabelColor());
            relation.Color = "Transparent";
            Assert.Equal("Black", relation.GetLabelColor());
        }

        [Fact]
        public void CloneCopiesAttributes_EmptyTypeIsAMockShowingTheLinkTypesAttributes()
        {
            var linkType = new LinkType { Attributes = { new BaseEntityAttribute { Label = "Должность", DbName = "POSITION", Type = "String" } } };
            var type = new RelationSubType
            {
                Name = "EMPLOYEE",
                Label = "Работает",
                Parent = linkType,
                Attributes = { new RelationSubTypeAttribute { Label = "Должность", DbName = "POSITION", IsDisplay = true } }
            };

            // Clone copies the attribute list deeply, since edits to the clone leave the original
            // alone, but it shares Parent by reference.
            var clone = type.Clone();
            clone.Label = "Другой";
            clone.Attributes[0].Label = "Иное";
            Assert.Equal("Работает", type.Label);
            Assert.Equal("Должность", type.Attributes[0].Label);
            Assert.Same(linkType, clone.Parent);

            // The mock subtype shows the link type's attributes as displayed; a null link type
            // gives a parent with no attributes.
            var empty = RelationSubType.GetEmptyType(linkType);
            Assert.Equal("Mock", empty.Name);
            Assert.Same(linkType, empty.Parent);
            Assert.Equal("POSITION", Assert.Single(empty.Attributes, a => a.IsDisplay).DbName);
            Assert.Empty(RelationSubType.GetEmptyType(null).Parent.Attributes);
        }

        [Fact]
        public void LabeledValuesWithOneValueAreOneKey()
        {
            // Both "Анна" values collapse into one whatever their labels, and default is a
            // separate key, giving 2.
            var values = new HashSet<LabeledValue> { new LabeledValue("Имя", "Анна"), new LabeledValue("Name", "Анна"), default(LabeledValue) };
            Assert.Equal(2, values.Count);
        }

        [Fact]
        public void EnumPairsNameOneValue()
        {
            // Each pair names one underlying value.
            Assert.Equal(ChartItemType.DatastoreEntity, ChartItemType.DataBaseEntity);
            Assert.Equal(ChartItemType.TextBlock, ChartItemType.Text);
            Assert.Equal(ChartCommands.AddItems, ChartCommands.AddChartItem);
            Assert.Equal(ChartItemType.TextBlock, new TextBlock().ItemType);
        }
    }
}
