/*
 * Main window contract: adds charts and connections, a connection carrying a FrameworkElement
 * toolbar, closes connections by id, and toggles undo and redo. It also fills the connections menu
 * from a Configuration map and reports the pending item type, which is nullable, with its
 * parameters until EndAddingItem.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Zallatra.Visio.Domain;
using Zallatra.Visio.Domain.Items;

namespace Zallatra.Visio.ViewModel.Views
{
  public interface IMainWindowView
  {
    event EventHandler EnableStatusRefreshed;

    void AddNewChart(ChartPresenter newChartPresenter);
    void AddConnection(string connectionId, string instanceName, FrameworkElement toolBar);
    void CloseConnection( string connectionId );

    void SetUndoEnabled(bool value);
    void SetRedoEnabled(bool value);

    void FillConnectionsMenu(IDictionary<string, Configuration> connections);



    /// <summary>
    /// Both overloads take an EventType and a sender; the second also carries a connection id.
    /// </summary>
    void InvokeEventHandler(EventType type, object sender);
    void InvokeEventHandler(EventType type, object sender, string connectionId);


    ChartItemType? GetAddingItemType();
    ChartItemCreationParameters GetAddingItemParameters();

    void EndAddingItem();

    void Close();
  } 
}
