/*
 * Runs one long operation behind a waiting screen: either a command tuple or an
 * IAsynchronousAction, depending on which constructor was used. Execute posts progress reports to
 * the view through the given synchronization context. Finish warns when a command reported errors
 * and then finishes it. The View setter must be called before Show, Close or progress reporting,
 * because it links the view's Completed event to this presenter's Completed event, and those calls
 * read View.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.ViewModel.Views;

namespace Zallatra.Visio.ViewModel
{
    public class WaitingScreenPresenter : IWaitingScreen
    {
        private Views.IWaitingScreenView view;
        /// <summary>
        /// Set only by the two obsolete constructors. When it is null, action is used instead, and
        /// IsProgressReported, Execute and Finish branch on that check.
        /// </summary>
        private readonly Tuple<Command, bool, Dictionary<string, object>> command;
        private readonly IAsynchronousAction action;
        private readonly IPresentationService presentationService;
        private readonly IApplicationContext applicationContext;


        [Obsolete]
        public WaitingScreenPresenter(IPresentationService viewService, Tuple<ChartCommands, bool, Dictionary<string, object>> command)
        {
            presentationService = viewService;
            applicationContext = viewService.DomainService;
            // Resolves the chart command to a Command object on the chart that is active at
            // construction time.
            this.command = Tuple.Create(applicationContext.ActiveChart.GetCommand(command.Item1), command.Item2, command.Item3);
        }

        [Obsolete]
        public WaitingScreenPresenter(IPresentationService viewService, Tuple<Command, bool, Dictionary<string, object>> command)
        {
            presentationService = viewService;
            applicationContext = viewService.DomainService;
            this.command = command;
        }


        public WaitingScreenPresenter(IPresentationService viewService, IAsynchronousAction action)
        {
            presentationService = viewService;
            applicationContext = viewService.DomainService;
            this.action = action;
        }


        public bool IsProgressReported => command != null ? command.Item1.IsProgressReported : action.IsProgressReported;

       
        public IWaitingScreenView View
        {
            private get => view;
            // The handler is attached on every assignment, and it raises this presenter's
            // Completed event whenever the view completes.
            set
            {
                view = value;
                view.Completed += (sender, e) => OnCompleted();
            }
        }

        public event EventHandler<IAsynchronousAction> Completed;

        public void Execute(SynchronizationContext viewContext)
        {
            if (command != null)
            {
                ExecuteCommand(viewContext);
            }
            else
            {
                // Progress is forwarded only when the action reports it. Posting keeps the view
                // updates on the view's context.
                if (action.IsProgressReported)
                    action.ProgressChanged += (sender, e) => { viewContext.Post(View.ProgressChanged, e); };
                action.Execute();
            }
        }

        /// <summary>
        /// Only the command path has finishing work; with an action, Finish does nothing.
        /// </summary>
        public void Finish()
        {
            if (command != null)
            {
                if (command.Item1.HasError)
                {
                    presentationService.DialogFactory.ShowWarning(
                        "Во время выполнения операции возникли ошибки. Возможно, на схеме не полные данные.");
                }
                command.Item1.Finish();
            }

        }

        public void Show()
        {
            View.Show();
        }

        public void Close()
        {
            View.Close();
        }


        /// <summary>
        /// The event argument is action, which is null when the presenter was built from a command
        /// tuple.
        /// </summary>
        protected virtual void OnCompleted()
        {
            EventHandler<IAsynchronousAction> handler = Completed;
            if (handler != null)
            {
                handler(this, action);
            }
        }


        /// <summary>
        /// Progress is posted, not sent, so the executing thread does not wait for the view. The
        /// second tuple item picks the route: true runs the command through the active chart with
        /// the parameters, and false calls the command's Execute directly.
        /// </summary>
        private void ExecuteCommand(SynchronizationContext viewContext)
        {
            if (viewContext != null && IsProgressReported)
                command.Item1.ProgressChanged += (sender, e) => { viewContext.Post(View.ProgressChanged, e); };

            if (command.Item2)
            {
                applicationContext.ActiveChart.ExecuteCommand(command.Item1, command.Item3);
            }
            else
            {
                command.Item1.Execute(command.Item3);
            }
        }
    }
}
