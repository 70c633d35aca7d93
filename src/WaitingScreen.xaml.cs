using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.ViewModel;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio
{
    /// <summary>
    /// Окно ожидания: выполняет операцию в фоне, показывает её ход и закрывается по окончании.
    /// </summary>
    public partial class WaitingScreen : Window, IWaitingScreenView
    {
        private readonly IApplicationContext applicationContext;
        private readonly WaitingScreenPresenter presenter;
        private bool isRunning;

        public event EventHandler Completed;

        public WaitingScreen(IApplicationContext appContext, WaitingScreenPresenter waitingScreenPresenter)
        {
            InitializeComponent();
            applicationContext = appContext;
            presenter = waitingScreenPresenter;
            presenter.View = this;
            pbProgress.IsIndeterminate = !presenter.IsProgressReported;
            // The window stays open until the operation ends.
            Closing += (sender, e) => e.Cancel = isRunning;
        }

        public void ProgressChanged(object value)
        {
            pbProgress.Value = Convert.ToDouble(value);
        }

        /// <summary>
        /// Execute runs off the UI thread with the UI context for progress; Finish and Completed
        /// follow on the UI thread.
        /// </summary>
        private async void WaitingScreen_OnLoaded(object sender, RoutedEventArgs e)
        {
            var viewContext = SynchronizationContext.Current;
            isRunning = true;
            try
            {
                await Task.Run(() => presenter.Execute(viewContext));
                presenter.Finish();
                Completed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                applicationContext.Logger.WriteError(ex);
                applicationContext.DialogFactory.ShowError("Ошибка при выполнении операции: " + ex.Message);
            }
            isRunning = false;
            Close();
        }
    }
}
