using System.Collections.Generic;
using System.Linq;

namespace Zallatra.Visio.Domain.DependencyScheme
{
    /// <summary>
    /// A link between two entity types, with its attributes and sub-types.
    /// </summary>
    public class LinkType
    {
        public LinkType()
        {
            Attributes = new List<BaseEntityAttribute>();
            SubTypes = new List<RelationSubType>();
        }

        public string Name { get; set; }

        public string StartEntityType { get; set; }

        public string EndEntityType { get; set; }

        public List<BaseEntityAttribute> Attributes { get; set; }

        public List<RelationSubType> SubTypes { get; set; }
    }

    /// <summary>
    /// Whether a sub-type attribute is shown on the relation's label.
    /// </summary>
    public class RelationSubTypeAttribute : BaseEntityAttribute
    {
        public bool IsDisplay { get; set; }
    }

    /// <summary>
    /// A kind of relation: its label and look. ArrowType is one of None, Forward (at the target),
    /// Backward (at the source), Both; DashStyle "Dash" or solid; the name "Mock" marks a type the
    /// user made.
    /// </summary>
    public class RelationSubType
    {
        public const string MockName = "Mock";

        public RelationSubType()
        {
            Attributes = new List<RelationSubTypeAttribute>();
            ArrowType = "Forward";
            DashStyle = "Solid";
            MergeType = "Single";
        }

        public string Name { get; set; }

        public string Label { get; set; }

        public string ArrowType { get; set; }

        public string DashStyle { get; set; }

        public string MergeType { get; set; }

        public List<RelationSubTypeAttribute> Attributes { get; set; }

        public LinkType Parent { get; set; }

        /// <summary>
        /// A copy with copies of the attributes, under the same parent.
        /// </summary>
        public RelationSubType Clone()
        {
            var clone = (RelationSubType)MemberwiseClone();
            clone.Attributes = Attributes.Select(a => CopyAttribute(a, a.IsDisplay)).ToList();
            return clone;
        }

        /// <summary>
        /// A user's type under the link type (an empty one when null): no label, every attribute of
        /// the link type shown.
        /// </summary>
        public static RelationSubType GetEmptyType(LinkType parent)
        {
            var type = new RelationSubType { Name = MockName, Label = string.Empty, Parent = parent ?? new LinkType() };
            type.Attributes = type.Parent.Attributes.Select(a => CopyAttribute(a, true)).ToList();
            return type;
        }

        private static RelationSubTypeAttribute CopyAttribute(BaseEntityAttribute attribute, bool isDisplay) =>
            new RelationSubTypeAttribute { Label = attribute.Label, DbName = attribute.DbName, Type = attribute.Type, IsDisplay = isDisplay };
    }
}
