using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Zallatra.Visio.Domain;
using Zallatra.Visio.ViewModel;

namespace Zallatra.Visio
{
    /// <summary>
    /// Точка входа: создаёт контекст приложения, фабрику диалогов и главное окно; перехватывает
    /// необработанные исключения.
    /// </summary>
    public partial class App : Application
    {
        private DialogFactory dialogFactory;
        private ApplicationContext context;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += App_OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_OnUnhandledException;

            dialogFactory = new DialogFactory();
            context = new ApplicationContext(dialogFactory);
            dialogFactory.SetApplicationContext(context);

            // Файл схемы может быть передан первым аргументом командной строки.
            var openFile = e.Args.Length > 0 ? new FileInfo(e.Args[0]) : null;
            new PresentationService(context).ShowMainWindow(openFile);
        }

        private void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            ReportAndClose(e.Exception);
        }

        private void CurrentDomain_OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;
            if (exception != null)
                Dispatcher.Invoke(() => ReportAndClose(exception));
        }

        /// <summary>
        /// Пишет ошибку в журнал, показывает её и закрывает главное окно без запросов о сохранении.
        /// </summary>
        private void ReportAndClose(Exception exception)
        {
            context?.Logger.WriteError(exception);
            dialogFactory?.ShowError("Непредвиденная ошибка: " + exception.Message);

            var window = MainWindow as MainWindow;
            if (window != null)
            {
                window.MarkUnexpectedShutdown();
                window.Close();
            }
            // Окно могло ещё не открыться: завершаем приложение явно.
            Shutdown(1);
        }
    }
}
