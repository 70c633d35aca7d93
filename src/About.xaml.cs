using System.Reflection;
using System.Windows;

namespace Zallatra.Visio
{
    /// <summary>
    /// Окно «О программе»: название и версия сборки.
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            tbVersion.Text = "Версия " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
