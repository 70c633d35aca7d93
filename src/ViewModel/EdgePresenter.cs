/*
 * Holds a relation together with the dialog factory passed to its constructor; both fields are
 * readonly and are set only there.
 */
using Zallatra.Visio;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Algorithms;
using Zallatra.Visio.Domain.DependencyScheme;
using Zallatra.Visio.Domain.Interfaces;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.ViewModel
{
    public class EdgePresenter
    {
        #region Private fields

        private readonly Relation edge;

        private readonly IDialogFactory dialogFactory;

        #endregion

        public EdgePresenter(Relation edge, IDialogFactory dlgFactory)
        {
            this.edge = edge;
            this.dialogFactory = dlgFactory;
        }

    }
}
