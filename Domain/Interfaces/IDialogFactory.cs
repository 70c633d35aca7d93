/*
 * Lets domain code and presenters message the user and open windows through one interface.
 * ShowQueryMessage is the one call that returns the user's answer, and GetItemSideCard returns its
 * card as an untyped object.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.Domain.Interfaces
{
    /// <summary>
    /// Messages and windows the domain and the presenters open.
    /// </summary>
    public interface IDialogFactory
    {
        void ShowMessage(string message);

        void ShowError(string message);

        void ShowWarning(string message);

        bool ShowQueryMessage(string message);

        void ShowSettings();

        void ShowCard(ChartItemType itemType);

        void ShowEditTextWindow(Point positionWindow, Point positionText);

        void ShowEditTextWindow(TextBlock data);

        /// <summary>
        /// The parameters carry the archetype and icon name chosen for the new entity.
        /// </summary>
        void ShowEditEntityWindow(Point positionWindow, Point positionEntity, ChartItemCreationParameters parameters);

        void ShowEditEntityWindow(Entity data);

        void ShowEditRelationWindow(Relation relation);

        void ShowWaitingScreen(Tuple<ChartCommands, bool, Dictionary<string, object>> command);

        object GetItemSideCard(ChartItem item);
    }
}
