/*
 * Holds free text with its font settings, which default to size 14, black, neither bold nor
 * italic. Its View reads these properties on each access, so later edits show through.
 */
namespace Zallatra.Visio.Domain.Items
{
    /// <summary>
    /// Free text on the chart.
    /// </summary>
    public class TextBlock : ChartItem, ITypedItem
    {
        public TextBlock()
        {
            FontSize = 14;
            FontColor = "Black";
            View = new TextBlockView(this);
        }

        public override ChartItemType ItemType => ChartItemType.TextBlock;

        public string Text { get; set; }

        public int FontSize { get; set; }

        public string FontColor { get; set; }

        public bool IsBold { get; set; }

        public bool IsItalic { get; set; }

        /// <summary>
        /// Constant, so every text block matches the same link types.
        /// </summary>
        public string TypeName => "Text";

        public TextBlockView View { get; private set; }
    }
}
