using System.Windows.Controls;

namespace Zallatra.Visio
{
    /// <summary>
    /// Боковая карточка текстового блока: его текст.
    /// </summary>
    public partial class TextBlockSideCard : UserControl
    {
        public TextBlockSideCard()
        {
            InitializeComponent();
        }

        public void FillCard(string text)
        {
            tbText.Text = text;
        }
    }
}
