/*
 * Routes chart mouse events for the selection pointer, separating hits on visuals (top layer) from
 * presses on empty area (bottom layer), with one sub-mode shared by both. Pressing an item starts
 * an item drag, and pressing an edge while the presenter reports a selected node starts a node
 * drag. Pressing empty area either places a pending new item or starts a rubber-band selection
 * once the pointer moves past a threshold. Drags capture the mouse on the canvas and selection
 * captures it on the zoom-and-pan control; the matching close routine releases that capture and
 * resets the cursor. Deactivation closes both layers so no drag or capture outlives the mode.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Zallatra.Visio.Controls
{
    internal class ChartPointerMode
    {
        #region Private fields

        private readonly ChartControl owner;
        private readonly ViewModel.ChartPresenter presenter;
        private MouseHandlingMode mouseHandlingMode = MouseHandlingMode.None;
        private bool isActive;

        /// <summary>
        /// Anchor of a rubber-band selection; it stays fixed for the whole drag, so the rectangle
        /// always spans from the press point to the current pointer.
        /// </summary>
        private Point origMouseDownPoint;
        private readonly Cursor emptyCircleCursor;
        private readonly Cursor addCircleCursor;

        /// <summary>
        /// Minimum pointer travel, in the owner's coordinate units, before a press on empty area
        /// becomes a selection rectangle; a smaller movement counts as a plain click.
        /// </summary>
        private static readonly double DragThreshold = 5;
        #endregion

        #region Public properties

        internal MouseHandlingMode SubMode
        {
            get { return mouseHandlingMode; }
        }

        internal bool IsActive
        {
            get { return isActive; }
            set
            {
                isActive = value;
                // The bottom layer closes first, so a pending selection rectangle is applied and
                // capture released before the top layer resets the sub-mode to None.
                if (!isActive)
                {
                    BottomLayerCloseMode();
                    TopLayerCloseMode();
                }
            }
        }

        #endregion

        internal ChartPointerMode(ChartControl ownerControl, ViewModel.ChartPresenter ownerPresenter)
        {
            owner = ownerControl;
            presenter = ownerPresenter;
            emptyCircleCursor = owner.LoadCursor("empty_circle.cur");
            addCircleCursor = owner.LoadCursor("add_node.cur");
        }

        internal void TopLayerMouseLeftDown(MouseButtonEventArgs e)
        {
            var activeVisual = owner.GetVisualByMouseEvent(e);
            if (activeVisual == null)
            {
                BottomLayerMouseDown(e);
                return;
            }

            owner.Focus();
            var chartItemVisual = activeVisual as ChartItemVisual;
            if (chartItemVisual != null)
            {
                // A double click goes only to the double-click handler. A single press selects the
                // item, starts the move and captures the canvas, so moves and the release keep
                // arriving even when the pointer leaves the item.
                if (e.ClickCount > 1)
                    owner.VertexVisual_MouseDoubleClick(activeVisual, e);
                else
                {
                    owner.VertexVisual_MouseLeftButtonDown(chartItemVisual, e);
                    mouseHandlingMode = MouseHandlingMode.DraggingItems;
                    owner.StartMoveItem();
                    owner.cnvMainChart.CaptureMouse();
                }
            }
            else
            {
                var edgeLabelVisual = activeVisual as EdgeLabelVisual;
                if (edgeLabelVisual != null)
                {
                    // A single press on a label falls through, and because a label is not an
                    // EdgeVisual nothing more happens.
                    if (e.ClickCount > 1)
                    {
                        owner.EdgeLabel_MouseDoubleClick(edgeLabelVisual, e);
                        return;
                    }
                }
                var edgeVisual = activeVisual as EdgeVisual;
                if (edgeVisual != null)
                {
                    if (e.ClickCount > 1)
                        owner.Edge_MouseDoubleClick(edgeVisual, e);
                    else
                    {
                        owner.EdgeVisual_MouseDown(edgeVisual, e);
                        // A node drag starts only when the press on the edge left a relation node
                        // selected; otherwise the press just goes to the edge handler and the mode
                        // is unchanged.
                        if (presenter.IsSelectedNode())
                        {
                            mouseHandlingMode = MouseHandlingMode.DraggingRelationNode;
                            owner.StartMoveItem();
                            owner.cnvMainChart.CaptureMouse();
                        }
                    }
                }
            }
        }


        internal void TopLayerMouseLeftUp(MouseButtonEventArgs e)
        {
            var activeVisual = owner.GetVisualByMouseEvent(e);
            // A selection band released over an item or link ends as one released on empty area.
            if (activeVisual == null || mouseHandlingMode == MouseHandlingMode.DraggingSelectionInit || mouseHandlingMode == MouseHandlingMode.DraggingSelection)
            {
                BottomLayerMouseUp(e);
                return;
            }
            var chartItemVisual = activeVisual as ChartItemVisual;
            if (chartItemVisual != null)
            {
                owner.VertexVisual_MouseLeftButtonUp(chartItemVisual, e);
            }
            var edgeVisual = activeVisual as EdgeVisual;
            if (edgeVisual != null)
            {
                owner.EdgeVisual_MouseUp(edgeVisual, e);
            }
            // Resets the mode after every release over a visual, so a release over an item or edge
            // also ends AddRelationNode mode.
            TopLayerCloseMode();
        }

        internal void TopLayerMouseMove(MouseEventArgs e)
        {
            // During a drag, moves go straight to the owner whatever lies under the pointer, and
            // the hit test below is skipped.
            if (mouseHandlingMode == MouseHandlingMode.DraggingItems)
            {
                owner.VertexVisualDragging(e);
                return;
            }

            if (mouseHandlingMode == MouseHandlingMode.DraggingRelationNode)
            {
                owner.RelationNodeDragging(e);
                return;
            }

            var activeVisual = owner.GetVisualByMouseEvent(e);
            if (activeVisual == null)
            {
                BottomLayerMouseMove(e);
                return;
            }

            // Over an edge the add-node cursor appears only in AddRelationNode mode, and otherwise
            // the cursor is left unchanged. Over other visuals the empty circle shows in that
            // mode, and in any other mode the override is cleared.
            if (activeVisual is EdgeVisual)
            {
                if (mouseHandlingMode == MouseHandlingMode.AddRelationNode)
                    owner.Cursor = addCircleCursor;
            }
            else
            {
                if (mouseHandlingMode == MouseHandlingMode.AddRelationNode)
                    owner.Cursor = emptyCircleCursor;
                else
                    owner.Cursor = null;
            }
        }

        internal void TopLayerMouseRightUp(MouseButtonEventArgs e)
        {
            var activeVisual = owner.GetVisualByMouseEvent(e);
            // Right releases on empty area and on edges are ignored; only chart items get a
            // handler.
            if (activeVisual == null)
                return;
            var chartItemVisual = activeVisual as ChartItemVisual;
            if (chartItemVisual != null)
            {
                owner.VertexVisual_MouseRightButtonUp(chartItemVisual, e);
            }
        }

        #region Bottom layer mouse controll

        internal void BottomLayerMouseDown(MouseButtonEventArgs e)
        {
            // The press point is recorded before the button check, so any button updates it,
            // though only a left press changes the mode.
            origMouseDownPoint = e.GetPosition(owner);
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            // A left press on empty area clears the selection first and replaces the current mode,
            // AddRelationNode included.
            owner.ClearSelection();
            // With an item type pending in the main window, the press places that item using its
            // position in window and canvas coordinates, then ends adding; no capture is taken and
            // no drag mode starts.
            if (owner.MainWindow.GetAddingItemType() != null)
            {
                owner.AddItem(e.GetPosition((IInputElement)owner.MainWindow), e.GetPosition(owner.cnvMainChart));
                owner.MainWindow.EndAddingItem();
            }
            else
            {
                mouseHandlingMode = MouseHandlingMode.DraggingSelectionInit;
                owner.ZoomAndPanContentControl.CaptureMouse();
            }
        }

        internal void BottomLayerMouseUp(MouseButtonEventArgs e)
        {
            BottomLayerCloseMode();
        }

        internal void BottomLayerMouseMove(MouseEventArgs e)
        {
            if (mouseHandlingMode == MouseHandlingMode.DraggingSelectionInit)
            {
                var currentMouseProjection = e.GetPosition(owner);
                var dragVector = currentMouseProjection - origMouseDownPoint;
                // With the threshold at 5 and a press at (10,10), a move to (13,14) is exactly 5
                // away and stays a click, while (14,14) is about 5.66 away and creates the
                // rectangle.
                var dragDistance = Math.Abs(dragVector.Length);
                if (dragDistance > DragThreshold)
                {
                    owner.InitDragSelectionRect(origMouseDownPoint, currentMouseProjection);
                    mouseHandlingMode = MouseHandlingMode.DraggingSelection;
                }
            }
            // This is a separate check rather than an else, so the move that crosses the threshold
            // also updates the new rectangle in the same call.
            if (mouseHandlingMode == MouseHandlingMode.DraggingSelection)
            {
                var currentMouseProjection = e.GetPosition(owner);
                owner.UpdateDragSelectionRect(origMouseDownPoint, currentMouseProjection);
            }
            if (mouseHandlingMode == MouseHandlingMode.AddRelationNode)
                owner.Cursor = emptyCircleCursor;
        }

        internal void EnableAddNodeMode()
        {
            // The sub-mode lasts until a left release or a left press on empty area resets or
            // replaces it.
            mouseHandlingMode = MouseHandlingMode.AddRelationNode;
            owner.Cursor = emptyCircleCursor;
        }

        #endregion
        #region Private methods

        private void BottomLayerCloseMode()
        {
            // A drag released off its item ends as one released on it.
            if (mouseHandlingMode == MouseHandlingMode.DraggingItems || mouseHandlingMode == MouseHandlingMode.DraggingRelationNode)
            {
                TopLayerCloseMode();
                return;
            }
            // With no mode active nothing is captured, and the cursor is left as it is.
            if (mouseHandlingMode == MouseHandlingMode.None)
                return;
            // Only a real rectangle is applied. A press released before passing the threshold, or
            // AddRelationNode mode, just releases capture and resets.
            if (mouseHandlingMode == MouseHandlingMode.DraggingSelection)
            {
                owner.ApplyDragSelectionRect();
            }
            owner.ZoomAndPanContentControl.ReleaseMouseCapture();
            mouseHandlingMode = MouseHandlingMode.None;
            owner.Cursor = null;
        }

        private void TopLayerCloseMode()
        {
            // Only the drag modes hold the canvas capture and an open move, so only they end the
            // move; every mode then returns to None with the cursor override cleared.
            if (mouseHandlingMode == MouseHandlingMode.DraggingItems || mouseHandlingMode == MouseHandlingMode.DraggingRelationNode)
            {
                owner.EndMoveItem();
                owner.cnvMainChart.ReleaseMouseCapture();
            }

            mouseHandlingMode = MouseHandlingMode.None;
            owner.Cursor = null;
        }

        #endregion
    }
}
