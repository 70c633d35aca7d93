using System.Windows;
using System.Windows.Controls;
using Zallatra.Visio.ViewModel;

namespace Zallatra.Visio
{
    /// <summary>
    /// Окно настроек раскладки схемы: оптимальная длина связи и число итераций.
    /// </summary>
    public partial class Settings : Window
    {
        private readonly SettingsPresenter presenter;

        public Settings()
        {
            InitializeComponent();
            presenter = new SettingsPresenter();
            DataContext = presenter;
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            // Enter on the default button leaves the focus in the field: take its text first.
            tbOptimalLength.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbIterationCount.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            presenter.Save();
            DialogResult = true;
        }
    }
}
