/*
 * Renders a chart owned by a ChartPresenter as WPF visuals and routes mouse input back to that
 * presenter. The presenter gets this control as its IChartView and calls GetItem and GetRelation
 * to obtain visuals. These methods return a cached visual or create one, add it to a layer of the
 * main canvas and cache it by ChartId; RemoveChartItem and RemoveEdge undo both steps. Mouse
 * events from the zoom-and-pan control and from the canvas are forwarded to whichever of the
 * pointer and manipulator modes is active. Internal handlers take a visual and its mouse event,
 * convert positions to canvas coordinates and call the presenter's selection, move and node
 * methods. Drag steps are measured from a stored press point that each step overwrites. The
 * control also exports all visuals to a JPEG and shows a popup tip for database entities.
 */
namespace Zallatra.Visio.Controls
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    using Zallatra.Visio.Domain;
    using Zallatra.Visio.Domain.Interfaces;
    using Zallatra.Visio.Domain.Items;
    using Zallatra.Visio.ViewModel;
    using Zallatra.Visio.ViewModel.Views;

    using Entity = Zallatra.Visio.Domain.Items.Entity;
    using TextBlock = Zallatra.Visio.Domain.Items.TextBlock;

    /// <summary>
    /// Логика взаимодействия для ChartControl.xaml
    /// </summary>
    public partial class ChartControl : UserControl, IChartView
    {
        /// <summary>
        /// Folder of the executing assembly, set once by the static constructor; LoadCursor builds
        /// icon paths beneath it.
        /// </summary>
        private static readonly string _currentDirectory;

        /// <summary>
        /// Holds chart data, selection and modification state; most public members here only
        /// delegate to it.
        /// </summary>
        private readonly ChartPresenter presenter;

        /// <summary>
        /// Relation visuals keyed by the relation's ChartId; each edge's label sits on a separate
        /// canvas layer and is added and removed together with its edge.
        /// </summary>
        private readonly Dictionary<Guid, EdgeVisual> edgeVisuals;

        /// <summary>
        /// Item visuals keyed by ChartId; entries are VertexVisual, TextBlockVisual or
        /// EntityVisual, and ResetSelection casts them back to the class implied by the item's
        /// ItemType.
        /// </summary>
        private readonly Dictionary<Guid, ChartItemVisual> chartItemVisuals;
        
        /// <summary>
        /// Canvas position of the last press or of the last applied drag step; the dragging methods
        /// subtract it from the current position to get an incremental delta and then overwrite it.
        /// </summary>
        private Point origContentMouseDownPoint;

        /// <summary>
        /// Canvas position of the last press on an item or relation; dragging does not change it,
        /// so VertexVisual_MouseLeftButtonUp can compare the release point with it to tell a click
        /// from a drag.
        /// </summary>
        private Point origMouseDownPoint;

        /// <summary>
        /// Input mode made active by SetManipulatorMode; while it is active the zoom-and-pan
        /// control may scroll with the mouse.
        /// </summary>
        private readonly ChartManipulatorMode manipulatorMode;

        /// <summary>
        /// Input mode that is active from construction; EnableAddNodeMode and the AddRelationNode
        /// sub-mode checked in EdgeVisual_MouseUp belong to it.
        /// </summary>
        private readonly ChartPointerMode pointerMode;
        
        /// <summary>
        /// Диалоговая фабрика
        /// </summary>
        private readonly IDialogFactory dlgFactory;

        /// <summary>
        /// Возникает при изменении выделения объектов.
        /// </summary>
        public event EventHandler<int> SelectionChanged;

        /// <summary>
        /// Возникает при изменении данных схемы.
        /// </summary>
        public event EventHandler ChartModified;

        /// <summary>
        /// Схема с данным контролом была изменена и не обработана.
        /// </summary>
        public bool IsModified => this.presenter.IsModified;

        /// <summary>
        /// Схема была загружена из файла и не была ещё сохранена снова.
        /// </summary>
        public bool IsFromFile => this.presenter.IsFromFile;

        /// <summary>
        /// Отображается ли в данный момент пояснения по сворачиванию
        /// </summary>
        public bool IsFolding => this.presenter.IsFolding;

        /// <summary>
        /// Получает <see cref="ZoomContentControl"/>.
        /// </summary>
        public ZoomContentControl ZoomAndPanContentControl => this.zoomAndPanControl;

        /// <summary>
        /// Main view taken from the presentation service; used to ask which item type is being
        /// added and to forward relation-label double-clicks.
        /// </summary>
        public IMainWindowView MainWindow { get; private set; }

        static ChartControl()
        {
            // Uses the assembly location rather than the process working directory, so cursor
            // files are found wherever the application is started from.
            _currentDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
        }

        /// <summary>
        /// Создаёт экземпляр <see cref="ChartControl"/>.
        /// </summary>
        /// <param name="viewService">Сервис представления.</param>
        /// <param name="presenter">Обработчик логики.</param>
        public ChartControl(IPresentationService viewService, ChartPresenter presenter)
        {
            this.presenter = presenter;
            // Registers this control as the presenter's view so the presenter can call back into
            // GetItem, GetRelation, RemoveChartItem and the other view methods.
            this.presenter.View = this;
            this.dlgFactory = viewService.DialogFactory;
            this.MainWindow = viewService.MainView;

            this.edgeVisuals = new Dictionary<Guid, EdgeVisual>();
            this.chartItemVisuals = new Dictionary<Guid, ChartItemVisual>();

            this.InitializeComponent();

            // The canvas takes its size from the presenter and uses the presenter as DataContext,
            // so bindings in the markup resolve against it.
            this.cnvMainChart.Width = this.presenter.Width;
            this.cnvMainChart.Height = this.presenter.Height;
            this.cnvMainChart.DataContext = this.presenter;

            // Only the pointer mode is switched on here; the manipulator mode keeps whatever
            // IsActive value its constructor sets.
            this.pointerMode = new ChartPointerMode(this, this.presenter) { IsActive = true };
            this.manipulatorMode = new ChartManipulatorMode(this);
        }

        public void SetActive()
        {
            // Delegates to the presenter; this control keeps no active state of its own.
            this.presenter.SetActive();
        }

        /// <summary>
        /// Получает позицию "центра" контрола.
        /// </summary>
        /// <returns></returns>
        public Point GetCurrentCenter()
        {
            // Takes the middle of the control's DesiredSize; an 800 by 600 control gives (400,
            // 300), which is then mapped into canvas coordinates.
            Point totalCenter = new Point(this.DesiredSize.Width / 2, this.DesiredSize.Height / 2);

            // If the canvas is not inside this control's visual tree, the point is returned in
            // control coordinates without transforming it.
            if(!cnvMainChart.IsDescendantOf(this))
            {
                return totalCenter;
            }

            GeneralTransform transformer = this.TransformToDescendant(this.cnvMainChart);

            return transformer.Transform(totalCenter);
        }

        public void RemoveChartItem(ChartItem item)
        {
            // Items without a cached visual are ignored; otherwise the visual leaves both the
            // ChartItems layer and the cache, so a later GetItem for the same ChartId builds a
            // fresh one.
            if(!chartItemVisuals.ContainsKey(item.ChartId)) return;
            
            ChartItemVisual visualItem = chartItemVisuals[item.ChartId];
            cnvMainChart[Layer.ChartItems].DeleteVisual(visualItem);
            chartItemVisuals.Remove(item.ChartId);
        }

        public void RemoveEdge(Relation relation)
        {
            if(!edgeVisuals.ContainsKey(relation.ChartId)) return;
            
            EdgeVisual visualEdge = edgeVisuals[relation.ChartId];

            // The label is removed from its own layer as well as the edge, because GetRelation
            // added both.
            cnvMainChart[Layer.RelationLabels].DeleteVisual(visualEdge.Label);
            cnvMainChart[Layer.Relations].DeleteVisual(visualEdge);
            edgeVisuals.Remove(relation.ChartId);
        }

        public void SetChartSize(double width, double height)
        {
            // Resizes only the canvas; the presenter's Width and Height are read once, in the
            // constructor.
            cnvMainChart.Width = width;
            cnvMainChart.Height = height;
        }

        public IChartItemRenderer GetItem(ChartItem item)
        {
            // Get-or-create: a visual already cached for this ChartId is returned as is, so
            // repeated calls never add a second visual for one item.
            if(chartItemVisuals.ContainsKey(item.ChartId)) return chartItemVisuals[item.ChartId];

            ChartItemVisual visual;

            // The casts rely on ItemType matching the item's runtime class; any other ItemType
            // throws InvalidOperationException before anything is added to the canvas or cache.
            if (item.ItemType == ChartItemType.DataBaseEntity)
            {
                visual = new VertexVisual(this.presenter.Chart, (DatastoreEntity)item);
            }
            else if (item.ItemType == ChartItemType.TextBlock)
            {
                visual = new TextBlockVisual((TextBlock)item);
            }
            else if (item.ItemType == ChartItemType.Entity)
            {
                visual = new EntityVisual(this.presenter.Chart, (Entity)item);
            }
            else
            {
                throw new InvalidOperationException("Данный тип объекта схемы не поддерживается.");
            }

            cnvMainChart[Layer.ChartItems].AddVisual(visual);
            chartItemVisuals.Add(item.ChartId, visual);
            return visual;
        }

        public IRelationRenderer GetRelation(Relation relation)
        {
            if(edgeVisuals.ContainsKey(relation.ChartId)) return edgeVisuals[relation.ChartId];

            // The label is built first because the edge visual takes it in its constructor; edge
            // and label then go onto the Relations and RelationLabels layers.
            EdgeLabelVisual relationLabel = new EdgeLabelVisual(this.presenter.Chart, relation);
            EdgeVisual edgeV = new EdgeVisual(relation, relationLabel);
            cnvMainChart[Layer.Relations].AddVisual(edgeV);
            cnvMainChart[Layer.RelationLabels].AddVisual(relationLabel);
            // The cache key is read from the new edge's DataContext.
            edgeVisuals.Add(edgeV.DataContext.ChartId, edgeV);

            return edgeV;
        }

        #region Методы для работы с файлами.

        public void RefreshSelection(int count)
        {
            // Raises SelectionChanged with whatever count the caller supplies; nothing is
            // recounted here.
            this.OnSelectionChanged(count);
        }
        
        /// <summary>
        /// Сохраняет схему в файл. 
        /// Об ошибках при Save следует уведомлять всплывающими окнами и т.п. через view, а не Exception-ами (это считается исключительной ситуацией).
        /// </summary>
        /// <param name="fileName">Имя файла.</param>
        public void Save(string fileName)
        {
            this.presenter.Save(fileName);
        }

        /// <summary>
        /// Сохраняет схему в файл. 
        /// Об ошибках при Save следует уведомлять всплывающими окнами и т.п. через view, а не Exception-ами (это считается исключительной ситуацией).
        /// </summary>
        public void Save()
        {
            this.presenter.Save();
        }

        /// <summary>
        /// Загружает схему из файла.
        /// </summary>
        /// <param name="fileName">Имя файла.</param>
        public void Load(string fileName)
        {
            this.presenter.Load(fileName);
        }

        /// <summary>
        /// Закрывает схему.
        /// </summary>
        public void Close()
        {
            this.presenter.Close();
        }
        #endregion

        public virtual void OnChartModified()
        {
            // Copies the handler into a local before the null check, so an unsubscribe between the
            // check and the call cannot leave it null.
            EventHandler handler = ChartModified;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Устанавливает выбранность дочерних объектов схемы.
        /// </summary>
        /// <param name="value">Выбрать?</param>
        public void ResetSelection(bool value)
        {
            // Sets only the visual state of objects the presenter already counts as selected; the
            // selection itself is not changed. Each selected object must have a cached visual,
            // otherwise the dictionary indexer throws KeyNotFoundException.
            foreach (ChartItem item in this.presenter.Chart.SelectedChartItems)
            {
                // Three independent checks cast by ItemType; an item of any other type is skipped.
                if (item.ItemType == ChartItemType.Entity)
                {
                    EntityVisual visual = (EntityVisual)this.chartItemVisuals[item.ChartId];
                    visual.SetSelected(value);
                }

                if (item.ItemType == ChartItemType.DataBaseEntity)
                {
                    VertexVisual visual = (VertexVisual)this.chartItemVisuals[item.ChartId];
                    visual.SetSelected(value);
                }

                if (item.ItemType == ChartItemType.TextBlock)
                {
                    TextBlockVisual visual = (TextBlockVisual)this.chartItemVisuals[item.ChartId];
                    visual.SetSelected(value);
                }
            }

            foreach (Relation curRelation in this.presenter.Chart.SelectedRelations)
            {
                this.edgeVisuals[curRelation.ChartId].SetSelected(value);
            }

            foreach (RelationNodeGeometry curNodeGeom in this.presenter.Chart.SelectedRelationNodes)
            {
                // Nodes are matched to the edge visual of the relation that owns their parent
                // geometry, so a relation with two selected nodes receives SetNodesSelected twice.
                Guid key = curNodeGeom.Parent.Data.ChartId;
                this.edgeVisuals[key].SetNodesSelected(value);
            }
        }

        /// <summary>
        /// Снимает выделение объектов.
        /// </summary>
        public void ClearSelection()
        {
            // Delegates to the presenter, which owns the selection.
            this.presenter.ClearSelection();
        }

        /// <summary>
        /// Сохраняет схему в JPG.
        /// </summary>
        /// <param name="fileName">Имя файла.</param>
        /// <param name="dpi">Коэффициент растра.</param>
        public bool SaveAsImage(string fileName, int dpi)
        {
            // Сдвигаем схему так, чтобы минимальный Left и Top равнялись 20.
            Rect bounds = this.presenter.GetChartBounds();
            // With bounds.Left = 150, xOffset = -130, so content at x = 150 is drawn at x = 20.
            double xOffset = 20 - bounds.Left;
            double yOffset = 20 - bounds.Top;

            // Bitmap size is the bounds plus a 20-unit margin on each side, scaled from 96 units
            // per inch to the requested dpi and rounded up. A chart 500 wide saved at 192 dpi
            // gives (500 + 40) * 192 / 96 = 1080 pixels.
            int width = (int)Math.Ceiling((bounds.Right - bounds.Left + 2 * 20) * dpi / 96.0d);
            int height = (int)Math.Ceiling((bounds.Bottom - bounds.Top + 2 * 20) * dpi / 96.0d);

            // Forces a collection before the possibly large bitmap is allocated.
            GC.Collect();

            try
            {
                // Сам рендерер изображения
                RenderTargetBitmap renderer = new RenderTargetBitmap(width, height, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);

                // Paints a white background first. Each Render call on a RenderTargetBitmap draws
                // on top of what is already there, so the order of the calls below sets the
                // stacking order.
                System.Windows.Media.DrawingVisual drawingVisual = new System.Windows.Media.DrawingVisual();
                System.Windows.Media.DrawingContext drawingContext = drawingVisual.RenderOpen();
                drawingContext.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, width, height));
                drawingContext.Close();
                renderer.Render(drawingVisual);

                // Each edge is copied through a VisualBrush into its own ContentBounds shifted by
                // the offsets, and its label is rendered right after it, so labels lie over their
                // edges.
                foreach (EdgeVisual curEdge in this.edgeVisuals.Values)
                {
                    System.Windows.Media.DrawingVisual drawVisual = new System.Windows.Media.DrawingVisual();

                    using (System.Windows.Media.DrawingContext ctx = drawVisual.RenderOpen())
                    {
                        System.Windows.Media.VisualBrush brush = new System.Windows.Media.VisualBrush(curEdge);

                        Point rectOrigin = curEdge.ContentBounds.Location;
                        rectOrigin.X += xOffset;
                        rectOrigin.Y += yOffset;
                        Rect rect = new Rect(rectOrigin, curEdge.ContentBounds.Size);

                        ctx.DrawRectangle(brush, null, rect);
                    }

                    renderer.Render(drawVisual);

                    System.Windows.Media.DrawingVisual labelDrawingVisual = new System.Windows.Media.DrawingVisual();

                    using (System.Windows.Media.DrawingContext ctx = labelDrawingVisual.RenderOpen())
                    {
                        System.Windows.Media.VisualBrush brush = new System.Windows.Media.VisualBrush(curEdge.Label);
                        Point origin = curEdge.Label.ContentBounds.Location;
                        origin.X += xOffset;
                        origin.Y += yOffset;
                        Rect rect = new Rect(origin, curEdge.Label.ContentBounds.Size);

                        ctx.DrawRectangle(brush, null, rect);
                    }

                    renderer.Render(labelDrawingVisual);
                }

                // Items are rendered after all edges and labels, so they cover any relation lines
                // under them.
                foreach (ChartItemVisual curVertex in this.chartItemVisuals.Values)
                {
                    System.Windows.Media.DrawingVisual drawVisual = new System.Windows.Media.DrawingVisual();

                    using (System.Windows.Media.DrawingContext ctx = drawVisual.RenderOpen())
                    {
                        System.Windows.Media.VisualBrush brush = new System.Windows.Media.VisualBrush(curVertex);

                        Point rectOrigin = curVertex.ContentBounds.Location;
                        rectOrigin.X += xOffset;
                        rectOrigin.Y += yOffset;
                        Rect rect = new Rect(rectOrigin, curVertex.ContentBounds.Size);

                        ctx.DrawRectangle(brush, null, rect);
                    }

                    renderer.Render(drawVisual);
                }

                // Рендерим в JPEG.
                JpegBitmapEncoder bitmapEncoder = new JpegBitmapEncoder();
                // Wraps the accumulated bitmap as the single frame of the JPEG.
                BitmapFrame bitmapFrame = BitmapFrame.Create(renderer);
                bitmapEncoder.Frames.Add(bitmapFrame);

                // Сохраняем в файл.
                using (FileStream fStream = File.Create(fileName))
                {
                    // An ArgumentException while encoding is reported as a chart too large to
                    // save, and the method returns false instead of throwing.
                    try
                    {
                        bitmapEncoder.Save(fStream);
                    }
                    catch (ArgumentException)
                    {
                        dlgFactory.ShowWarning("Схема слишком большая. Изображение сохранить невозможно.");
                        GC.Collect();
                        return false;
                    }
                }
                return true;
            }
            catch (OverflowException)
            {
                // OverflowException and OutOfMemoryException raised while building or rendering
                // the bitmap get the same warning and a false result; any other exception reaches
                // the caller.
                dlgFactory.ShowWarning("Схема слишком большая. Изображение сохранить невозможно.");
                GC.Collect();
                return false;
            }
            catch (OutOfMemoryException)
            {
                dlgFactory.ShowWarning("Схема слишком большая. Изображение сохранить невозможно.");
                GC.Collect();
                return false;
            }
        }

        /// <summary>
        /// Увеличивает схему в центре экрана.
        /// </summary>
        public void ZoomInCenter()
        {
            // Uses the middle of the control in control coordinates, the same space the
            // mouse-wheel handler passes to ZoomIn.
            double x = this.DesiredSize.Width / 2;
            double y = this.DesiredSize.Height / 2;

            this.ZoomIn(new Point(x, y));
        }

        /// <summary>
        /// Уменьшает схему в центре экрана.
        /// </summary>
        public void ZoomOutCenter()
        {
            // Same centre as ZoomInCenter, with a scale step of -0.1 instead of +0.1.
            double x = this.DesiredSize.Width / 2;
            double y = this.DesiredSize.Height / 2;

            this.ZoomOut(new Point(x, y));
        }

        public void SetPointerMode()
        {
            // Exactly one mode is active after this call, and mouse scrolling of the zoom-and-pan
            // control is turned off.
            this.pointerMode.IsActive = true;
            this.manipulatorMode.IsActive = false;
            this.zoomAndPanControl.IsCanScrollMouse = false;
        }

        public void SetManipulatorMode()
        {
            // Any open entity tip is closed before input passes to the manipulator mode.
            this.CloseCurrentEntityTip();
            this.pointerMode.IsActive = false;
            this.manipulatorMode.IsActive = true;
            this.zoomAndPanControl.IsCanScrollMouse = true;
        }

        public void SetFolding(bool value)
        {
            this.presenter.SetFolding(value);
        }

        public void EnableAddNodeMode()
        {
            // Does nothing unless the pointer mode is active.
            if(!this.pointerMode.IsActive) return;
            this.pointerMode.EnableAddNodeMode();
        }
        
        #region Вспомогательные методы

        /// <summary>
        /// Получает курсор по имени файла картинки из папки Icons.
        /// </summary>
        /// <param name="fileName">Имя файла.</param>
        /// <returns>Курсор.</returns>
        internal Cursor LoadCursor(string fileName)
        {
            // Builds a file URI from the assembly folder and the Icons subfolder; LocalPath turns
            // it back into a file-system path for the Cursor constructor.
            Uri uri = new Uri($"file:///{_currentDirectory}/Icons/{fileName}");
            return new Cursor(uri.LocalPath);
        }

        /// <summary>
        /// Инциализация прямоугольника выделения.
        /// </summary>
        /// <param name="pt1">Точка начала рисования прямоугольника.</param>
        /// <param name="pt2">Точки продолжения рисования прямоугольника.</param>
        internal void InitDragSelectionRect(Point pt1, Point pt2)
        {
            // The geometry is set before the overlay is shown, so the rectangle never appears at
            // its previous size or position.
            this.UpdateDragSelectionRect(pt1, pt2);
            this.dragSelectionCanvas.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Отображение выделения. 
        /// </summary>
        /// <param name="pt1">Точка начала рисования прямоугольника.</param>
        /// <param name="pt2">Точки продолжения рисования прямоугольника.</param>
        internal void UpdateDragSelectionRect(Point pt1, Point pt2)
        {
            double x;
            double y;
            double width;
            double height;

            // Определяем размеры.
            if (pt2.X < pt1.X)
            {
                x = pt2.X;
                width = pt1.X - pt2.X;
            }
            else
            {
                x = pt1.X;
                width = pt2.X - pt1.X;
            }

            if (pt2.Y < pt1.Y)
            {
                y = pt2.Y;
                height = pt1.Y - pt2.Y;
            }
            else
            {
                y = pt1.Y;
                height = pt2.Y - pt1.Y;
            }

            // Задаём выделению отображение.
            Canvas.SetLeft(this.dragSelectionBorder, x);
            Canvas.SetTop(this.dragSelectionBorder, y);
            this.dragSelectionBorder.Width = width;
            this.dragSelectionBorder.Height = height;
        }

        /// <summary>
        /// Обработка применённого выделения.
        /// </summary>
        internal void ApplyDragSelectionRect()
        {
            // Hides the overlay, then rebuilds the rectangle from the border's canvas position and
            // size, which UpdateDragSelectionRect set.
            this.dragSelectionCanvas.Visibility = Visibility.Collapsed;

            double x = Canvas.GetLeft(this.dragSelectionBorder);
            double y = Canvas.GetTop(this.dragSelectionBorder);
            double width = this.dragSelectionBorder.Width;
            double height = this.dragSelectionBorder.Height;
            Rect rect = new Rect(x, y, width, height);

            // The rectangle goes through the zoom-and-pan control's GetTransformedRectangle before
            // the presenter selects with it.
            this.presenter.SelectByRectangle(this.zoomAndPanControl.GetTransformedRectangle(rect));
        }

        /// <summary>
        /// Получает визуальный объект по событию мыши.
        /// </summary>
        /// <param name="e">Событие мыши.</param>
        /// <returns>Визуальный объект.</returns>
        internal DrawingVisual GetVisualByMouseEvent(MouseEventArgs e)
        {
            // Hit-tests the chart canvas at the mouse position in canvas coordinates and returns
            // whatever the canvas finds there.
            Point position = e.GetPosition(this.cnvMainChart);
            return this.cnvMainChart.GetVisual(position);
        }

        #endregion
        
        #region Работа с объектами схемы

        /// <summary>
        /// Метод обработки события ДАБЛ-КЛИКА на Label отношения.
        /// </summary>
        /// <param name="labelVisual">Визуальное представление нажатого эдж-лейбела.</param>
        /// <param name="e">Данные о событии мыши.</param>
        internal void EdgeLabel_MouseDoubleClick(EdgeLabelVisual labelVisual, MouseButtonEventArgs e)
        {
            // Labels whose relation has no ConnectionId are ignored.
            if (labelVisual.DataContext.ConnectionId == null)
            {
                return;
            }

            // Only relations whose type has the MergeType "Single" are forwarded to the main
            // window, together with the relation and its connection id.
            if (labelVisual.DataContext.Type.MergeType == "Single" && labelVisual.DataContext.ConnectionId != null)
            {
                this.MainWindow.InvokeEventHandler(EventType.RelationLabelDoubleClick, labelVisual.DataContext, labelVisual.DataContext.ConnectionId);
            }
        }

        /// <summary>
        /// Метод обработки события ДАБЛ-КЛИКА на связь.
        /// </summary>
        /// <param name="edgeVisual">Визуальное представление нажатого эдж-лейбела.</param>
        /// <param name="e">Данные о событии мыши.</param>
        internal void Edge_MouseDoubleClick(EdgeVisual edgeVisual, MouseButtonEventArgs e)
        {
            // Opens the relation editor through the presenter, not through the dialog factory.
            this.presenter.ShowEditRelationWindow(edgeVisual.DataContext);
        }

        /// <summary>
        /// Метод обработки события нажатия кнопки мыши на связи.
        /// </summary>
        /// <param name="edge">Связь, над которой произошло событие.</param>
        /// <param name="e">Данные о событии мыши.</param>
        internal void EdgeVisual_MouseDown(EdgeVisual edge, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(this.cnvMainChart);
            // The presenter receives the press position and whether either Ctrl key is held.
            bool isControlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            
            this.presenter.SelectRelation(edge.DataContext, position, isControlDown);

            // Both press points are reset here so that a following RelationNodeDragging measures
            // its first step from this press.
            this.origMouseDownPoint = e.GetPosition(this.cnvMainChart);
            this.origContentMouseDownPoint = e.GetPosition(this.cnvMainChart);
        }

        /// <summary>
        /// Метод обработки события отпускания клавиши мыши поверх связи.
        /// </summary>
        /// <param name="edge">Связь, над которой произошло событие.</param>
        /// <param name="e">Данные о событии мыши.</param>
        internal void EdgeVisual_MouseUp(EdgeVisual edge, MouseButtonEventArgs e)
        {
            // A node is added only in the AddRelationNode sub-mode, at the release position in
            // canvas coordinates.
            if (this.pointerMode.SubMode == MouseHandlingMode.AddRelationNode)
            {
                this.presenter.AddNode(edge.DataContext, e.GetPosition(this.cnvMainChart));
            }
        }

        /// <summary>
        /// Метод обработки события нажатия кнопки мыши на элементе.
        /// </summary>
        /// <param name="visual">Визуальное представление объекта, над которым нажимают кнопку мыши.</param>
        /// <param name="e">Данные о событии мыши.</param>
        internal void VertexVisual_MouseRightButtonDown(ChartItemVisual visual, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Метод обработки события нажатия кнопки мыши на элементе.
        /// </summary>
        /// <param name="vertex">Визуальное представление объекта, над которым нажимают кнопку мыши.</param>
        /// <param name="e">Данные о событии мыши.</param>
        internal void VertexVisual_MouseRightButtonUp(ChartItemVisual vertex, MouseButtonEventArgs e)
        {
            // Only database entities react to a right-button release: the item becomes the only
            // selection, SelectionChanged reports 1, the press points are reset and the tip is
            // shown.
            if (vertex.DataContext.ItemType == ChartItemType.DataBaseEntity)
            {
                this.presenter.ClearSelection();
                this.presenter.AddChartItemToSelection(vertex.DataContext, false);
                this.OnSelectionChanged(1);

                this.origMouseDownPoint = e.GetPosition(this.cnvMainChart);
                this.origContentMouseDownPoint = e.GetPosition(this.cnvMainChart);
                
                this.ShowEntityTip(vertex);
            }

            // The event is marked handled for every item type, including those that do nothing
            // here.
            e.Handled = true;
        }

        /// <summary>
        /// Метод обработки события нажатия кнопки мыши на элементе.
        /// </summary>
        /// <param name="visual">Визуальное представление объекта, над которым нажимают кнопку мыши.</param>
        /// <param name="e">Данные о событии мыши.</param>
        internal void VertexVisual_MouseLeftButtonDown(ChartItemVisual visual, MouseButtonEventArgs e)
        {
            // Shift clears the selection first, so Shift+press selects only this item.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                this.presenter.ClearSelection();
            }

            bool isControlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

            // The Ctrl state is passed on to the presenter; the count raised afterwards covers
            // selected items only, not relations.
            this.presenter.AddChartItemToSelection(visual.DataContext, isControlDown);
            this.OnSelectionChanged(this.presenter.Chart.SelectedChartItems.Count);
            // Both press points are recorded: one for the click test on release, the other as the
            // origin of the first drag step.
            this.origMouseDownPoint = e.GetPosition(this.cnvMainChart);
            this.origContentMouseDownPoint = e.GetPosition(this.cnvMainChart);
        }

        /// <summary>
        /// Метод обработки события нажатия кнопки мыши на элементе.
        /// </summary>
        /// <param name="vertex">Визуальное представление объекта, над которым нажимают и отпускают кнопку мыши.</param>
        /// <param name="e">Данные о событии мыши.</param>
        internal void VertexVisual_MouseLeftButtonUp(ChartItemVisual vertex, MouseButtonEventArgs e)
        {
            // A release at essentially the press position counts as a click, not a drag. Without
            // Ctrl, the item then becomes the only selection.
            if ((e.GetPosition(this.cnvMainChart) - this.origMouseDownPoint).Length < 0.0001)
            {
                // A Ctrl-click leaves the selection as the press handler built it.
                if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    this.ClearSelection();
                    this.presenter.AddChartItemToSelection(vertex.DataContext, false);
                }
            }

            // Raised for every release, after any reset of the selection.
            this.OnSelectionChanged(this.presenter.Chart.SelectedChartItems.Count);

            // A release with ClickCount above 1 ends here, so the second click of a double-click
            // never opens a tip.
            if (e.ClickCount > 1)
            {
                e.Handled = true;
                return;
            }

            if (vertex.DataContext.ItemType == ChartItemType.DataBaseEntity)
            {
                // Shift held at release on a database entity opens its tip; since Shift also
                // cleared the selection on press, the entity is then the only selected item.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    this.ShowEntityTip(vertex);
                    e.Handled = true;
                    return;
                }
            }

            e.Handled = true;
        }

        private void ShowEntityTip(ChartItemVisual vertex)
        {
            // Any previous tip is closed first, so at most one tip is open.
            this.CloseCurrentEntityTip();
            // The drag's capture is released first, so that a click elsewhere closes the tip.
            this.cnvMainChart.ReleaseMouseCapture();

            // Maps the item's ContentBounds corners from canvas coordinates, which ignore zoom and
            // pan, into this control's coordinates, which the tip's relative placement uses.
            var transformer = this.cnvMainChart.TransformToAncestor(this);
            var tl = vertex.ContentBounds.TopLeft;
            var br = vertex.ContentBounds.BottomRight;

            var tr1 = transformer.Transform(tl);
            var br1 = transformer.Transform(br);

            var width = br1.X - tr1.X;

            this.currentTip = new EntityManipulationTip((DatastoreEntity)vertex.DataContext)
                                  {
                                      Placement = PlacementMode.Relative,
                                      PlacementTarget = this
                                  };
            // Centres the tip over the item and puts its bottom edge on the item's top; tr1.X =
            // 300, item width 80 and tip width 200 give 300 - (200 - 80) / 2 = 240, so the tip
            // spans 240 to 440 around the item's centre at 340.
            this.currentTip.HorizontalOffset = tr1.X - (this.currentTip.Width - width) / 2;
            this.currentTip.VerticalOffset = tr1.Y - this.currentTip.Height;
            this.currentTip.ExpandButtonClick += this.CurrentTipOnExpandButtonClick;
            this.currentTip.ExpandPreviewButtonClick += this.CurrentTipOnExpandPreviewButtonClick;
            this.currentTip.IsOpen = true;
        }

        /// <summary>
        /// Метод обработки события двойного щелчка мыши на связе/элементе.
        /// </summary>
        /// <param name="sender">Объект, вызывающий обработку события.</param>
        /// <param name="e">Состояние события.</param>
        internal void VertexVisual_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Dispatches on the runtime class of the sender: text blocks and entities open their
            // edit windows and return at once.
            TextBlockVisual textVisual = sender as TextBlockVisual;
            if (textVisual != null)
            {
                this.dlgFactory.ShowEditTextWindow((TextBlock)textVisual.DataContext);
                e.Handled = true;
                return;
            }

            EntityVisual entityVisual = sender as EntityVisual;
            if (entityVisual != null)
            {
                Entity childItem = (Entity)entityVisual.DataContext;
                this.dlgFactory.ShowEditEntityWindow(childItem);
                e.Handled = true;
                return;
            }

            VertexVisual vertexVisual = sender as VertexVisual;
            if (vertexVisual != null)
            {
                // The card shows the selection, so the double-clicked item becomes the selection.
                this.presenter.ClearSelection();
                this.presenter.AddChartItemToSelection(vertexVisual.DataContext, false);
                this.dlgFactory.ShowCard(vertexVisual.DataContext.ItemType);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Метод обработки события старта перетаскивания фигур мышью на схеме.
        /// </summary>
        internal void StartMoveItem()
        {
            // Starts a move on the presenter; EndMoveItem closes it after the dragging calls in
            // between.
            this.presenter.StartMove();
        }

        /// <summary>
        /// Метод обработки события начала перетаскивания фигур мышью на чарте.
        /// </summary>
        /// <param name="e">Параметр, хранящий состояние мыши во время перетаскивания.</param>
        internal void VertexVisualDragging(MouseEventArgs e)
        {
            // Moves by increments: after a press at (100, 100), a move to (105, 102) calls
            // MoveSelection with (5, 2) and stores (105, 102); a next move to (107, 102) sends (2,
            // 0).
            Point curContentMousePoint = e.GetPosition(this.cnvMainChart);
            Vector dragOffset = curContentMousePoint - this.origContentMouseDownPoint;
            if (dragOffset.Length > 0.00000001d) // Если не нулевое смещение, то конечно перемещаем.
            {
                // Обновляем координаты для получения следущей дельты.
                this.origContentMouseDownPoint = curContentMousePoint;
                this.presenter.MoveSelection(dragOffset);
            }
        }

        /// <summary>
        /// Метод обработки события начала перетаскивания вершин фигур мышью на чарте.
        /// </summary>
        /// <param name="e">Параметр, хранящий состояние мыши во время перетаскивания.</param>
        internal void RelationNodeDragging(MouseEventArgs e)
        {
            // Shares origContentMouseDownPoint with item dragging, so the press handler must set
            // it before the first step, as EdgeVisual_MouseDown does.
            Point curContentMousePoint = e.GetPosition(this.cnvMainChart);
            Vector dragOffset = curContentMousePoint - this.origContentMouseDownPoint;
            if (dragOffset.Length > 0.00000001d) // Если не нулевое смещение, то конечно перемещаем.
            {
                // Обновляем координаты для получения следущей дельты.
                this.origContentMouseDownPoint = curContentMousePoint;
                this.presenter.MoveRelationNode(dragOffset);
            }
        }

        /// <summary>
        /// Метод обработки события завершения перетаскивания фигур мышью на чарте.
        /// </summary>
        internal void EndMoveItem()
        {
            // Closes the move started by StartMoveItem.
            this.presenter.EndMove();
        }

        /// <summary>
        /// Метод обработки события добавления нового элемента на схему.
        /// </summary>
        /// <param name="positionWindow">Позиция окна добавляемого элемента.</param>
        /// <param name="positionItem">Позиция поля добавляемого элемента.</param>
        internal void AddItem(Point positionWindow, Point positionItem)
        {
            // The main window decides which item type is being added; text blocks and entities
            // open creation dialogs with both positions, and any other type does nothing.
            var mode = this.MainWindow.GetAddingItemType();

            if (mode == ChartItemType.TextBlock)
            {
                this.dlgFactory.ShowEditTextWindow(positionWindow, positionItem);
            }

            if (mode == ChartItemType.Entity)
            {
                this.dlgFactory.ShowEditEntityWindow(positionWindow, positionItem, this.MainWindow.GetAddingItemParameters());
            }
        }

        #endregion

        protected virtual void OnSelectionChanged(int count)
        {
            // Copied into a local before invoking for the same reason as in OnChartModified; the
            // meaning of count depends on the caller.
            var handler = this.SelectionChanged;
            handler?.Invoke(this, count);
        }

        private void zoomAndPanControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Both modes are checked independently, and the event is marked handled whichever mode
            // runs.
            if (this.pointerMode.IsActive)
            {
                this.pointerMode.BottomLayerMouseDown(e);
            }

            if (this.manipulatorMode.IsActive)
            {
                this.manipulatorMode.BottomLayerMouseDown(e);
            }

            e.Handled = true;
        }

        private void zoomAndPanControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Same routing as the press handler, for releases on the zoom-and-pan control.
            if (this.pointerMode.IsActive)
            {
                this.pointerMode.BottomLayerMouseUp(e);
            }

            if (this.manipulatorMode.IsActive)
            {
                this.manipulatorMode.BottomLayerMouseUp(e);
            }

            e.Handled = true;
        }

        private void zoomAndPanControl_MouseMove(object sender, MouseEventArgs e)
        {
            // Same routing as the press handler, for moves over the zoom-and-pan control.
            if (this.pointerMode.IsActive)
            {
                this.pointerMode.BottomLayerMouseMove(e);
            }
            
            if (this.manipulatorMode.IsActive)
            {
                this.manipulatorMode.BottomLayerMouseMove(e);
            }

            e.Handled = true;
        }

        private void zoomAndPanControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The event is marked handled before zooming, and a zero Delta changes nothing.
            e.Handled = true;

            if (e.Delta > 0)
            {
                // The zoom centre is the mouse position in this control's coordinates.
                Point curOriginContentMouseDownPoint = e.GetPosition(this);
                this.ZoomIn(curOriginContentMouseDownPoint);
            }
            else if (e.Delta < 0)
            {
                Point curOriginContentMouseDownPoint = e.GetPosition(this);
                this.ZoomOut(curOriginContentMouseDownPoint);
            }
        }

        private void ZoomOut(Point contentZoomCenter)
        {
            // The scale step is a fixed 0.1, not a factor: 1.0 becomes 0.9 and 0.5 becomes 0.4; no
            // lower bound is checked here.
            this.zoomAndPanControl.ZoomAboutPoint(this.zoomAndPanControl.ContentScale - 0.1, contentZoomCenter);
        }

        private void ZoomIn(Point contentZoomCenter)
        {
            // A fixed +0.1 step: 1.0 becomes 1.1.
            this.zoomAndPanControl.ZoomAboutPoint(this.zoomAndPanControl.ContentScale + 0.1, contentZoomCenter);
        }

        #region Обработчики событий рабочего поля.

        private void CnvMainChart_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // On the canvas the manipulator mode still gets its bottom-layer handler, while the
            // pointer mode gets its top-layer one.
            if (this.manipulatorMode.IsActive)
            {
                this.manipulatorMode.BottomLayerMouseDown(e);
            }

            if (this.pointerMode.IsActive)
            {
                this.pointerMode.TopLayerMouseLeftDown(e);
            }
            e.Handled = true;
        }

        private void CnvMainChart_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same split as the press handler: bottom-layer release for the manipulator mode,
            // top-layer release for the pointer mode.
            if (this.manipulatorMode.IsActive)
            {
                this.manipulatorMode.BottomLayerMouseUp(e);
            }

            if (this.pointerMode.IsActive)
            {
                this.pointerMode.TopLayerMouseLeftUp(e);
            }

            e.Handled = true;
        }

        private void CnvMainChart_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The manipulator mode does nothing on a right-button release; only the pointer mode
            // reacts.
            if (this.manipulatorMode.IsActive)
            {

            }

            if (this.pointerMode.IsActive)
            {
                this.pointerMode.TopLayerMouseRightUp(e);
            }

            e.Handled = true;
        }
        
        private void CnvMainChart_OnMouseMove(object sender, MouseEventArgs e)
        {
            // Same split as the press handler, for mouse moves over the canvas.
            if (this.manipulatorMode.IsActive)
            {
                this.manipulatorMode.BottomLayerMouseMove(e);
            }

            if (this.pointerMode.IsActive)
            {
                this.pointerMode.TopLayerMouseMove(e);
            }

            e.Handled = true;
        }
        #endregion

        /// <summary>
        /// The one open entity tip, or null when none is open; ShowEntityTip sets it and
        /// CloseCurrentEntityTip clears it.
        /// </summary>
        private EntityManipulationTip currentTip = null;

        private void CurrentTipOnExpandPreviewButtonClick(object sender, string connectionName)
        {
            // Passes the connection name chosen in the tip to the presenter's preview expansion.
            this.presenter.ExpandSelectionPreview(connectionName);
        }

        private void CurrentTipOnExpandButtonClick(object sender, string connectionName)
        {
            // Passes the connection name chosen in the tip to the presenter's expansion of the
            // selection.
            this.presenter.ExpandSelection(connectionName);
        }

        internal void CloseCurrentEntityTip()
        {
            // Does nothing when no tip is open; otherwise closes the popup and drops the
            // reference.
            if (this.currentTip != null)
            {
                this.currentTip.IsOpen = false;
                this.currentTip = null;
            }
        }

        private void ChartControl_OnGotMouseCapture(object sender, MouseEventArgs e)
        {
            // Gives this control keyboard focus each time it gains mouse capture.
            this.Focus();
        }
    }
}
