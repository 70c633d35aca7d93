/*
 * Hosts one templated element, PART_Content, and zooms and pans it through a render transform of
 * scale followed by translation. It also reports scroll state to a ScrollViewer through
 * IScrollInfo. Layout measures the content at unlimited size to get its unscaled extent.
 * UpdateScrollOwner derives the scroll extent and offsets from that extent, the scale, the
 * translation and the viewport. Scroll calls move the translation by the opposite of the change in
 * scroll position, keeping the two in step. The transforms exist only once OnApplyTemplate finds
 * PART_Content, so zooming, panning, offset queries and arrange depend on it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Zallatra.Visio.Controls
{
    public class ZoomContentControl : ContentControl, IScrollInfo
    {
        private FrameworkElement content;
        private ScaleTransform contentScaleTransform;
        private TranslateTransform contentOffsetTransform;
        private TransformGroup renderTransform;
        /// <summary>
        /// Scroll position in scaled units, reported as HorizontalOffset and VerticalOffset; it is
        /// derived from the translation, not the other way round.
        /// </summary>
        private Point contentOffset;
        /// <summary>
        /// Line and page steps are in viewport units, so they move the same screen distance at any
        /// zoom.
        /// </summary>
        private const double LineSize = 1;
        private const double PageSize = 10;

        /// <summary>
        /// ContentScale reaches the scale transform only in OnApplyTemplate and ZoomAboutPoint.
        /// Setting it directly changes the extent calculations but not the drawing.
        /// </summary>
        public double ContentScale { get; set; }
        /// <summary>
        /// Content size measured with unlimited space, before scaling.
        /// </summary>
        private Size unScaledExtent = new Size(0, 0);

        /// <summary>
        /// Last measure constraint or arrange bounds; after measure it can hold infinity.
        /// </summary>
        Size viewport = new Size(0, 0);
        public ZoomContentControl() : base()
        {
            ContentScale = 1;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Without PART_Content the method returns and the transforms stay null.
            content = Template.FindName("PART_Content", this) as FrameworkElement;

            if (content == null)
                return;

            // Scale comes first, so screen point = content point * scale + translation, and the
            // translation is in screen units whatever the zoom.
            contentScaleTransform = new ScaleTransform(ContentScale, ContentScale);
            contentOffsetTransform = new TranslateTransform();
            renderTransform = new TransformGroup();
            renderTransform.Children.Add(contentScaleTransform);
            renderTransform.Children.Add(contentOffsetTransform);
            content.RenderTransform = renderTransform;
        }

        /// <summary>
        /// Keeps the content point under zoomCenter fixed on screen while the scale changes. The scale
        /// is clamped to the range 0.05 to 1000.
        /// </summary>
        public void ZoomAboutPoint(double newContentScale, Point zoomCenter)
        {
            // Inverts the render transform to find the content point under zoomCenter.
            double contentOffsetX = (zoomCenter.X - contentOffsetTransform.X) / contentScaleTransform.ScaleX;
            double contentOffsetY = (zoomCenter.Y - contentOffsetTransform.Y) / contentScaleTransform.ScaleY;
            Point contentPoint = new Point(contentOffsetX, contentOffsetY);

            newContentScale = Math.Min(Math.Max(newContentScale, 0.05), 1000);
            ContentScale = newContentScale;
            contentScaleTransform.ScaleX = newContentScale;
            contentScaleTransform.ScaleY = newContentScale;

            // Example: scale 1, translation 0, center (100,100) gives content point (100,100). At
            // scale 2 it maps to (200,200), so the translation shifts by -100 and 100 * 2 - 100
            // puts it back under the center.
            Point newPoint = contentOffsetTransform.Transform(contentScaleTransform.Transform(contentPoint));

            // Shifts the translation by however far that content point drifted from zoomCenter.
            double dx = newPoint.X - zoomCenter.X, dy = newPoint.Y - zoomCenter.Y;
            contentOffsetTransform.X -= dx;
            contentOffsetTransform.Y -= dy;
            UpdateScrollOwner();
        }

        /// <summary>
        /// Adds the deltas to the current translation, so this pans relative to where the content
        /// is: (5,-3) moves it 5 right and 3 up.
        /// </summary>
        public void SetContentOffset(double offsetX, double offsetY)
        {
            contentOffsetTransform.X += offsetX;
            contentOffsetTransform.Y += offsetY;
            UpdateScrollOwner();
        }

        public Point GetContentOffset()
        {
            return new Point(contentOffsetTransform.X, contentOffsetTransform.Y);
        }

        /// <summary>
        /// Maps a viewport rectangle into unscaled content coordinates with the inverse transform.
        /// Example: translation (-100,-100) and scale 2 turn (0,0,200,200) into (50,50,100,100).
        /// </summary>
        public Rect GetTransformedRectangle(Rect rect)
        {
            return new Rect()
            {
                X = (rect.X - contentOffsetTransform.X) / contentScaleTransform.ScaleX,
                Y = (rect.Y - contentOffsetTransform.Y) / contentScaleTransform.ScaleY,
                Width = rect.Width / contentScaleTransform.ScaleX,
                Height = rect.Height / contentScaleTransform.ScaleY,

            };
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Measuring at infinity lets the content report its natural size whatever the
            // viewport; that size is the extent before scaling.
            Size availableSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
            Size desiredSize = base.MeasureOverride(availableSize);

            if (desiredSize != unScaledExtent)
            {
                unScaledExtent = desiredSize;
                if (ScrollOwner != null)
                {
                    ScrollOwner.InvalidateScrollInfo();
                }
            }

            viewport = constraint;
            double width = constraint.Width;
            double height = constraint.Height;

            // WPF does not accept an infinite size from measure, so an unbounded axis falls back
            // to the content's desired size.
            if (double.IsInfinity(width))
            {
                width = desiredSize.Width;
            }

            if (double.IsInfinity(height))
            {
                height = desiredSize.Height;
            }

            UpdateScrollOwner();
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // Arranges the content at its natural size, at least the viewport, so that none of it
            // is clipped; the control itself takes the final bounds.
            base.ArrangeOverride(new Size(Math.Max(arrangeBounds.Width, content.DesiredSize.Width), Math.Max(arrangeBounds.Height, content.DesiredSize.Height)));

            // After arranging, refreshes the stored extent from the content's desired size and the
            // viewport from the final bounds, then recomputes the scroll state.
            if (content.DesiredSize != unScaledExtent)
            {
                unScaledExtent = content.DesiredSize;
                if (ScrollOwner != null)
                {
                    ScrollOwner.InvalidateScrollInfo();
                }
            }

            viewport = arrangeBounds;
            UpdateScrollOwner();

            return arrangeBounds;
        }

        private void UpdateScrollOwner()
        {
            if (ScrollOwner == null)
                return;

            // Extents are computed first because the past-the-end branches below read ExtentWidth
            // and ExtentHeight.
            ExtentWidth = GetExtentWidth();
            ExtentHeight = GetExtentHeight();

            double offsetX = contentOffsetTransform.X;
            double scaledWidth = ContentScale * unScaledExtent.Width;

            // Example with scaled width 1000 and viewport 400: translation 50 gives offset 0, -300
            // gives 300, and -700 (past the 600 range) gives extent 1700 - 400 = 1300.
            if (scaledWidth > viewport.Width)
            {
                if (offsetX >= 0)
                {
                    contentOffset.X = 0;

                }
                else
                {
                    if (Math.Abs(offsetX) < scaledWidth - viewport.Width)
                        contentOffset.X = -offsetX;
                    else
                        contentOffset.X = ExtentWidth - viewport.Width;
                }
            }
            else
                contentOffset.X = offsetX >= 0 ? 0 : Math.Abs(offsetX);

            double offsetY = contentOffsetTransform.Y;
            double scaledHeight = ContentScale * unScaledExtent.Height;

            // Same cases as the horizontal axis, using heights.
            if (scaledHeight > viewport.Height)
            {
                if (offsetY >= 0)
                {
                    contentOffset.Y = 0;

                }
                else
                {
                    if (Math.Abs(offsetY) < scaledHeight - viewport.Height)
                        contentOffset.Y = -offsetY;
                    else
                        contentOffset.Y = ExtentHeight - viewport.Height;
                }
            }
            else
                contentOffset.Y = offsetY >= 0 ? 0 : Math.Abs(offsetY);

            ScrollOwner.InvalidateScrollInfo();
        }

        public ScrollViewer ScrollOwner { get; set; }

        public bool CanVerticallyScroll { get; set; }
        public bool CanHorizontallyScroll { get; set; }

        public double ExtentWidth { get; private set; }
        public double ExtentHeight { get; private set; }

        /// <summary>
        /// Gates all four wheel methods; as a bool auto-property it starts false, so the wheel
        /// scrolls nothing until it is set.
        /// </summary>
        public bool IsCanScrollMouse { get; set; }
        public double ViewportWidth => viewport.Width;

        public double ViewportHeight => viewport.Height;

        public double HorizontalOffset => contentOffset.X;

        public double VerticalOffset => contentOffset.Y;

        /// <summary>
        /// Line steps move 1 unit and page steps 10, always through the clamping setters below.
        /// </summary>
        public void LineUp()
        {
            SetVerticalOffset(VerticalOffset - LineSize);
        }

        public void LineDown()
        {
            SetVerticalOffset(VerticalOffset + LineSize);
        }

        public void LineLeft()
        {
            SetHorizontalOffset(HorizontalOffset - LineSize);
        }

        public void LineRight()
        {
            SetHorizontalOffset(HorizontalOffset + LineSize);
        }

        public void PageUp()
        {
            SetVerticalOffset(VerticalOffset - PageSize);
        }

        public void PageDown()
        {
            SetVerticalOffset(VerticalOffset + PageSize);
        }

        public void PageLeft()
        {
            SetHorizontalOffset(HorizontalOffset - PageSize);
        }

        public void PageRight()
        {
            SetHorizontalOffset(HorizontalOffset + PageSize);
        }

        public void MouseWheelDown()
        {
            if (IsCanScrollMouse)
                LineDown();
        }

        public void MouseWheelLeft()
        {
            if (IsCanScrollMouse)
                LineLeft();
        }

        public void MouseWheelRight()
        {
            if (IsCanScrollMouse)
                LineRight();
        }

        public void MouseWheelUp()
        {
            if (IsCanScrollMouse)
                LineUp();
        }

        /// <summary>
        /// Clamps to the range 0 to ExtentWidth - ViewportWidth, and to 0 whenever the viewport is
        /// at least as wide as the extent. The translation then moves by the opposite of the
        /// change: 300 to 310 shifts it by -10. Extents are not recomputed here.
        /// </summary>
        public void SetHorizontalOffset(double newScrollPosition)
        {
            if (newScrollPosition < 0 || ViewportWidth >= ExtentWidth)
            {
                newScrollPosition = 0;
            }
            else
            {
                double maxScrollPosition = ExtentWidth - ViewportWidth;
                if (newScrollPosition >= maxScrollPosition)
                    newScrollPosition = maxScrollPosition;
            }

            double d = newScrollPosition - contentOffset.X;
            contentOffset.X = newScrollPosition;
            contentOffsetTransform.X += -d;
            if (ScrollOwner != null)
            {
                ScrollOwner.InvalidateScrollInfo();
            }
        }

        /// <summary>
        /// Same clamping and translation update as SetHorizontalOffset, on the vertical axis.
        /// </summary>
        public void SetVerticalOffset(double newScrollPosition)
        {
            if (newScrollPosition < 0 || ViewportHeight >= ExtentHeight)
            {
                newScrollPosition = 0;
            }
            else
            {
                double maxScrollPosition = ExtentHeight - ViewportHeight;
                if (newScrollPosition >= maxScrollPosition)
                {
                    newScrollPosition = maxScrollPosition;
                }
            }
            double d = newScrollPosition - contentOffset.Y;
            contentOffset.Y = newScrollPosition;
            contentOffsetTransform.Y += -d;
            if (ScrollOwner != null)
            {
                ScrollOwner.InvalidateScrollInfo();
            }
        }

        /// <summary>
        /// Scrolls, within the scrollable range, so that the visual's rectangle comes into view;
        /// the rectangle is returned as given.
        /// </summary>
        public Rect MakeVisible(Visual visual, Rect rectangle)
        {
            // A visual outside the content is returned without scrolling.
            if (!content.IsAncestorOf(visual))
                return rectangle;

            var rect = visual.TransformToAncestor(content).TransformBounds(rectangle);
            // Scroll offsets are in scaled content units.
            rect.Scale(ContentScale, ContentScale);
            var visRect = new Rect(contentOffset.X, contentOffset.Y, viewport.Width, viewport.Height);

            // No scrolling happens when the target rectangle encloses the whole visible area.
            if (rect.Contains(visRect))
                return rectangle;

            // Example: visible x from 300 to 700 and target from 750 to 800 gives x = 100, offset
            // 400, so the target's right edge meets the viewport's. When both edges stick out, the
            // left (or top) edge is aligned.
            double x = 0, y = 0;

            if (rect.Left < visRect.Left)
            {
                x = rect.Left - visRect.Left;
            }
            else if (rect.Right > visRect.Right)
            {
                x = rect.Right - visRect.Right;
            }

            if (rect.Top < visRect.Top)
            {
                y = rect.Top - visRect.Top;
            }
            else if (rect.Bottom > visRect.Bottom)
            {
                y = rect.Bottom - visRect.Bottom;
            }

            SetHorizontalOffset(contentOffset.X + x);
            SetVerticalOffset(contentOffset.Y + y);
            return rectangle;
        }

        /// <summary>
        /// Example with scaled width 1000 and viewport 400: translation 50 gives 1050, -300 gives
        /// 1000 and -700 gives 1700. Content 200 wide: translation 0 gives 0, -50 gives 650, 100
        /// gives 0 (300 &lt; 400) and 250 gives 450.
        /// </summary>
        private double GetExtentWidth()
        {
            double offsetX = contentOffsetTransform.X;
            double scaledWidth = ContentScale * unScaledExtent.Width;

            if (scaledWidth > viewport.Width)
            {
                if (offsetX >= 0)
                {
                    return scaledWidth + offsetX;
                }
                else
                {
                    if (Math.Abs(offsetX) <= scaledWidth - viewport.Width)
                        return scaledWidth;
                    else
                        return scaledWidth + Math.Abs(offsetX);
                }
            }
            else
            {
                // The 1e-10 tolerance treats rounding residue in the translation as no offset,
                // which means no scrolling.
                if (Math.Abs(offsetX) < 1e-10) return 0;

                if (offsetX < 0)
                    return Math.Abs(offsetX) + scaledWidth + viewport.Width;

                if (viewport.Width > offsetX + scaledWidth)
                    return 0;
                else
                    return offsetX + scaledWidth;
            }
        }

        /// <summary>
        /// Mirrors GetExtentWidth with heights and the vertical translation.
        /// </summary>
        private double GetExtentHeight()
        {
            double offsetY = contentOffsetTransform.Y;
            double scaledHeight = ContentScale * unScaledExtent.Height;

            if (scaledHeight > viewport.Height)
            {
                if (offsetY >= 0)
                {
                    return scaledHeight + offsetY;
                }
                else
                {
                    if (Math.Abs(offsetY) <= scaledHeight - viewport.Height)
                        return scaledHeight;
                    else
                        return scaledHeight + Math.Abs(offsetY);
                }
            }
            else
            {
                if (Math.Abs(offsetY) < 1e-10) return 0;

                if (offsetY < 0)
                    return Math.Abs(offsetY) + scaledHeight + viewport.Height;

                if (viewport.Height > offsetY + scaledHeight)
                    return 0;
                else
                    return offsetY + scaledHeight;
            }
        }
    }
}
