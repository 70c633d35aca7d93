/*
 * Pans the chart content by dragging with the left mouse button. IsActive swaps the owner's cursor
 * between the open hand and no override. A left press saves the current cursor, shows the closed
 * hand and captures the mouse on the zoom-and-pan control. Each move then shifts the content by
 * the distance moved since the previous event. Release restores the saved cursor and the capture.
 */
using System.Windows;
using System.Windows.Input;

namespace Zallatra.Visio.Controls
{
    internal class ChartManipulatorMode
    {
        #region Private fields

        private readonly ChartControl owner;
        private MouseHandlingMode mouseHandlingMode = MouseHandlingMode.None;
        private bool isActive;
        private Cursor defaultCursor;

        private readonly Cursor openedHandCursor;
        private readonly Cursor closedHandCursor;

        /// <summary>
        /// Last pointer position seen during a pan, replaced on every move so each offset is
        /// incremental: moving from (100,100) to (110,95) passes (10,-5), and the next move
        /// measures from (110,95).
        /// </summary>
        private Point contentDragStartPoint;

        #endregion

        public bool IsActive
        {
            get { return isActive; }
            set
            {
                isActive = value;
                if (isActive)
                    owner.Cursor = openedHandCursor;
                else
                    owner.Cursor = null;
            }
        }

        public ChartManipulatorMode(ChartControl ownerControl)
        {
            owner = ownerControl;
            openedHandCursor = owner.LoadCursor("hand.cur");
            closedHandCursor = owner.LoadCursor("closedHandCursor.cur");
        }

        public void BottomLayerMouseDown(MouseButtonEventArgs e)
        {
            contentDragStartPoint = e.GetPosition(owner);
            if (e.ChangedButton == MouseButton.Left)
            {
                mouseHandlingMode = MouseHandlingMode.Panning;
                // Kept so the release can put back whatever cursor was showing, normally the open
                // hand set by IsActive.
                defaultCursor = owner.Cursor;
                owner.Cursor = closedHandCursor;
                owner.ZoomAndPanContentControl.CaptureMouse();
            }
        }


        public void BottomLayerMouseUp(MouseButtonEventArgs e)
        {
            // Only a left press sets panning, so a release after any other button does nothing.
            if (mouseHandlingMode == MouseHandlingMode.None)
                return;
            owner.Cursor = defaultCursor;
            owner.ZoomAndPanContentControl.ReleaseMouseCapture();
            mouseHandlingMode = MouseHandlingMode.None;
        }

        public void BottomLayerMouseMove(MouseEventArgs e)
        {
            if (mouseHandlingMode != MouseHandlingMode.Panning)
                return;
            var newContentPos = e.GetPosition(owner);
            var deltaDrag = newContentPos - contentDragStartPoint;
            contentDragStartPoint = newContentPos;
            owner.ZoomAndPanContentControl.SetContentOffset(deltaDrag.X, deltaDrag.Y);
        }
    }
}
