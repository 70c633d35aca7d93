using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.ViewModel;

namespace Zallatra.Visio
{
    /// <summary>
    /// Окно добавления и изменения текстового блока схемы.
    /// </summary>
    public partial class EditTextWindow : Window
    {
        private readonly IApplicationContext applicationContext;
        private readonly EditTextWindowPresenter presenter;
        private readonly Domain.Items.TextBlock textBlock;
        private readonly Point positionText;

        /// <summary>
        /// Новый текстовый блок: окно в точке positionWindow, текст в точке positionText схемы.
        /// </summary>
        public EditTextWindow(IApplicationContext appContext, Point positionWindow, Point positionText)
            : this(appContext, null)
        {
            this.positionText = positionText;
            Left = positionWindow.X;
            Top = positionWindow.Y;
        }

        /// <summary>
        /// Изменение существующего текстового блока (null - новый блок).
        /// </summary>
        public EditTextWindow(IApplicationContext appContext, Domain.Items.TextBlock data)
        {
            InitializeComponent();
            applicationContext = appContext;
            textBlock = data;
            cbFontColor.ItemsSource = GetColorNames();
            presenter = new EditTextWindowPresenter(appContext, data);
            DataContext = presenter;
            Loaded += (sender, e) => tbText.Focus();
        }

        /// <summary>
        /// Имена цветов из System.Windows.Media.Colors.
        /// </summary>
        internal static List<string> GetColorNames()
        {
            return typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Select(p => p.Name).ToList();
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            if (textBlock == null)
            {
                presenter.AddTextToChart(positionText.X, positionText.Y);
            }
            else
            {
                // An existing block stays where it is on the chart.
                var geometry = applicationContext.ActiveChart.ChartItemsGeometries[textBlock.ChartId];
                presenter.AddTextToChart(geometry.CenterX, geometry.CenterY);
            }
            DialogResult = true;
        }
    }
}
