/*
 * Hosts the source tree and the preview map, and draws on that map for the preview controllers
 * through IMapPreviewer. SetViewModel wires the view model's events to dialogs and message boxes,
 * and forwards drawn extents back to it. mapToLonLat, which PreviewController changes replace,
 * converts map coordinates to longitude and latitude. Viewport and selection extents are published
 * through two ExtentsProvider instances. Tree rename and drag-and-drop handlers call back into the
 * view model. Tile layers and fixed shapes are tracked so they can be removed by object or by
 * kind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;
using GeodeWPFInterop;
using GeodeWPFInterop.CoordLib;
using MapControl;

namespace GeodeWPF
{
    /// <summary>
    /// The main screen: the source tree, the preview map (this window is the previewer the preview
    /// controllers draw on) and the download controls. It answers the view model's requests with
    /// the dialogs and message boxes.
    /// </summary>
    public partial class MainWindow : Window, IMapPreviewer
    {
        /// <summary>
        /// Tile layers are kept at the start of Map.Children in the order they were added; its
        /// Count is the index for the next insert.
        /// </summary>
        private readonly List<TileLayer> tileLayers = new List<TileLayer>();
        /// <summary>
        /// Maps each fixed image, line or point object to the element drawn for it, so the same
        /// object can be replaced or removed later.
        /// </summary>
        private readonly Dictionary<object, UIElement> shapes = new Dictionary<object, UIElement>();
        private readonly ExtentsProvider viewportExtents = new ExtentsProvider();
        private readonly ExtentsProvider selectionExtents = new ExtentsProvider();
        private IAttributionProvider viewportAttributionProvider;
        /// <summary>From the map's coordinates, those of its preview controller's CRS, to longitude and latitude.</summary>
        private CoordConverter mapToLonLat = CoordConverter.Identity;
        private Point? dragStart;
        private DragAdorner dragAdorner;

        public MainWindow()
        {
            InitializeComponent();
            // The bottom-left and top-right viewport corners become a longitude/latitude rect. Its
            // bounds, together with the rounded zoom, become the viewport extents. The view
            // model's RadiusCenter is kept at the map centre.
            Map.ViewportChanged += (s, e) =>
            {
                Location sw = Map.ViewportPointToLocation(new Point(0, Map.ActualHeight));
                Location ne = Map.ViewportPointToLocation(new Point(Map.ActualWidth, 0));
                Rect r = mapToLonLat.Transform(new Rect(new Point(sw.Longitude, sw.Latitude), new Point(ne.Longitude, ne.Latitude)));
                // Rect's Bottom is the larger latitude, so it is passed as north and Top as south.
                // ToBounds falls back to the whole world when they are invalid.
                viewportExtents.MapExtents = new MapExtents((int)Math.Round(Map.ZoomLevel), ToBounds(r.Left, r.Right, r.Bottom, r.Top));
                if (ViewModel != null)
                {
                    ViewModel.RadiusCenter = mapToLonLat.Transform(new Point(Map.Center.Longitude, Map.Center.Latitude));
                }
            };
        }

        public MainViewModel ViewModel { get; private set; }

        /// <summary>Shows the view model's tree and answers its requests.</summary>
        public void SetViewModel(MainViewModel viewModel)
        {
            ViewModel = viewModel;
            DataContext = viewModel;
            viewModel.EditMapSource += ViewModel_EditMapSource;
            // A confirmation counts as true only when Yes is clicked. Closing the box counts as
            // No.
            viewModel.ConfirmAction += (s, e) => e.Result = MessageBox.Show(this, e.Description, e.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            viewModel.ShowMapInfo += (s, e) => MessageBox.Show(this, MainViewModel.GetInfoText(e.Map), e.Map.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            viewModel.Message += (s, e) => MessageBox.Show(this, e.Message, e.Title, MessageBoxButton.OK,
                e.MessageLevel == MessageLevel.ERROR ? MessageBoxImage.Error : e.MessageLevel == MessageLevel.WARNING ? MessageBoxImage.Warning : MessageBoxImage.Information);
            viewModel.Download += ViewModel_Download;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            // the extents drawn on the map, in its CRS, become the view model's in longitude and latitude
            DependencyPropertyDescriptor.FromProperty(MapControlBehaviors.DefinedExtentsProperty, typeof(MapBase)).AddValueChanged(Map,
                (s, e) => viewModel.DownloadExtents = mapToLonLat.Transform(MapControlBehaviors.GetDefinedExtents(Map)));
            SetMouseDragBehavior();
        }

        private void SetMouseDragBehavior()
        {
            // Dragging draws extents only in EXTENTS mode; in every other mode it pans the map.
            MapControlBehaviors.SetMouseDragBehavior(Map, ViewModel.DownloadAreaType == DownloadAreaType.EXTENTS ? MapDragBehavior.EXTENTS : MapDragBehavior.PAN);
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.DownloadAreaType))
            {
                SetMouseDragBehavior();
            }
            else if (e.PropertyName == nameof(MainViewModel.PreviewController) && ViewModel.PreviewController != null)
            {
                // the map is drawn in the preview's CRS, on the tile grid of CRSMapTileSource
                string crs = ViewModel.PreviewController.CRS;
                // Built only when a controller arrives. Setting PreviewController to null keeps
                // the last converter and transform.
                mapToLonLat = CoordConverter.Create(crs, "EPSG:4326");
                Map.MapTransform = new CoordConverterMapTransform(crs, "EPSG:4326", CRSMapTileSource.WebMercatorWorld);
            }
            else if (e.PropertyName == nameof(MainViewModel.DownloadExtents) && !ViewModel.DownloadExtents.IsEmpty)
            {
                Rect r = ViewModel.DownloadExtents;
                // Uses the current zoom level rounded to an integer. An empty DownloadExtents
                // leaves the selection extents unchanged.
                selectionExtents.MapExtents = new MapExtents((int)Math.Round(Map.ZoomLevel), ToBounds(r.Left, r.Right, r.Bottom, r.Top));
            }
        }

        private static LatLonBounds ToBounds(double west, double east, double north, double south)
        {
            // Invalid edges give LatLonBounds.All rather than an exception.
            return LatLonBounds.AreValid(west, east, north, south) ? new LatLonBounds(west, east, north, south) : LatLonBounds.All;
        }

        private void ViewModel_EditMapSource(object sender, EditMapSourceEventArgs e)
        {
            // Without a Map the dialog creates a source; otherwise it edits a copy and passes the
            // predefined flag. Map is replaced only when the dialog returns true, and the model is
            // disposed afterwards.
            using (var model = e.Map == null ? new EditMapSourceViewModel() : new EditMapSourceViewModel(e.Map, e.Map.IsPredefined))
            {
                var dialog = new EditMapSourceDialog(model) { Owner = this };
                e.Result = dialog.ShowDialog();
                if (e.Result == true)
                {
                    e.Map = model.Map;
                }
            }
        }

        private void ViewModel_Download(object sender, StartDownloadEventArgs e)
        {
            var app = (App)Application.Current;
            // The app's export mode is saved here and restored in finally, so the temporary choice
            // of DEM or IMG lasts only for this dialog, even when it throws.
            ExportMode asked = app.ExportMode;
            // stand-alone, the map's own kind of data is downloaded
            if (asked == ExportMode.ANY)
            {
                app.ExportMode = e.MapInfo.Map.DataType == MapDataType.DEM ? ExportMode.DEM : ExportMode.IMG;
            }
            try
            {
                using (var model = new DownloadViewModel(app.ExportMode, "Download Map", e.MapInfo, e.DownloadArea,
                    InteropCachedBitmap.Constants.EXPORT_PIXEL_FORMAT, e.DownloadImageSize, true))
                {
                    if (e.FixedImage != null)
                    {
                        model.SetFixedImageSource(e.FixedImage, e.FixedImageBounds);
                    }
                    e.Result = new DownloadDialog(model) { Owner = this }.ShowDialog();
                }
            }
            finally
            {
                app.ExportMode = asked;
            }
            // the parent application has its data: the download window's work is done
            if (e.Result == true && ParentApp.Default.HasParent)
            {
                Close();
            }
        }

        #region Tree: rename, drag and drop

        private void RenameBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the rename box becomes visible, it takes focus and selects its text, so typing
            // replaces the old title.
            if ((bool)e.NewValue)
            {
                var box = (TextBox)sender;
                box.Focus();
                box.SelectAll();
            }
        }

        private void RenameBox_KeyDown(object sender, KeyEventArgs e)
        {
            var box = (TextBox)sender;
            if (e.Key == Key.Enter)
            {
                // CommitRename clears IsEditing. Because of that, the LostFocus that follows does
                // not commit a second time.
                ViewModel.CommitRename((ViewMapContainer)box.DataContext, box.Text);
            }
            else if (e.Key == Key.Escape)
            {
                ((ViewMapContainer)box.DataContext).IsEditing = false;
            }
        }

        private void RenameBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var box = (TextBox)sender;
            if (((ViewMapContainer)box.DataContext).IsEditing)
            {
                ViewModel.CommitRename((ViewMapContainer)box.DataContext, box.Text);
            }
        }

        private void SourceTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragStart = e.GetPosition(SourceTree);
        }

        private void SourceTree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || dragStart == null)
            {
                return;
            }
            Vector moved = e.GetPosition(SourceTree) - dragStart.Value;
            var item = ((DependencyObject)e.OriginalSource).ParentOfType<TreeViewItem>();
            // A drag starts only when the press is over a tree item and the pointer has moved at
            // least the system drag distance along either axis.
            if (item == null || (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance))
            {
                return;
            }
            // Clearing dragStart makes one press start at most one drag. DoDragDrop blocks until
            // the drop ends, and after that the adorner is removed.
            dragStart = null;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(SourceTree);
            dragAdorner = new DragAdorner(SourceTree, item, 0.6);
            layer.Add(dragAdorner);
            DragDrop.DoDragDrop(item, item.DataContext, DragDropEffects.Move);
            layer.Remove(dragAdorner);
            dragAdorner = null;
        }

        private void SourceTree_DragOver(object sender, DragEventArgs e)
        {
            var target = DropTarget(e, out DropTargetPos pos);
            // An invalid target shows the no-drop cursor. Marking the handled event stops the
            // default drag handling.
            e.Effects = target != null ? DragDropEffects.Move : DragDropEffects.None;
            if (dragAdorner != null)
            {
                dragAdorner.Center = e.GetPosition(SourceTree);
            }
            if (target != null)
            {
                target.DropTargetPosition = pos;
            }
            e.Handled = true;
        }

        private void SourceTree_Drop(object sender, DragEventArgs e)
        {
            var target = DropTarget(e, out DropTargetPos pos);
            if (target != null)
            {
                // The drop marker is cleared before the move, so it doesn't stay on the target.
                target.DropTargetPosition = DropTargetPos.NONE;
                ViewModel.MoveContainer((ViewMapContainer)e.Data.GetData(typeof(ViewMapContainer)), target, pos);
            }
        }

        /// <summary>The node under the pointer, when the dragged node can move beside it.</summary>
        private static ViewMapContainer DropTarget(DragEventArgs e, out DropTargetPos pos)
        {
            pos = DropTargetPos.NONE;
            var item = ((DependencyObject)e.OriginalSource).ParentOfType<TreeViewItem>();
            var dragged = e.Data.GetData(typeof(ViewMapContainer)) as ViewMapContainer;
            var target = item?.DataContext as ViewMapContainer;
            // Only a sibling of the dragged node, never the node itself, can be a target.
            if (target == null || dragged == null || target == dragged || target.Parent != dragged.Parent)
            {
                return null;
            }
            // The upper half of the item means above. For example, in an item 20 px high, a
            // pointer at Y = 8 gives ABOVE and one at Y = 12 gives BELOW.
            pos = e.GetPosition(item).Y < item.ActualHeight / 2 ? DropTargetPos.ABOVE : DropTargetPos.BELOW;
            return target;
        }

        #endregion

        private void RequestPreview_Click(object sender, RoutedEventArgs e)
        {
            ICommand request = ViewModel.PreviewController?.RequestPreviewCommand;
            // The visible map's bounds are passed to the controller's command, but only when a
            // controller exists and the command accepts them.
            LatLonBounds area = viewportExtents.MapExtents?.Bounds;
            if (request != null && area != null && request.CanExecute(area))
            {
                request.Execute(area);
            }
        }

        #region IMapPreviewer

        public void AddTileLayer(TileLayer layer)
        {
            if (!Map.Children.Contains(layer))
            {
                // Inserting at the current count puts each new layer after the earlier ones but
                // before any shape. Shapes are appended at the end, so they draw above the tiles.
                // A layer already on the map is ignored.
                Map.Children.Insert(tileLayers.Count, layer);
                tileLayers.Add(layer);
            }
        }

        public void RemoveTileLayer(TileLayer layer)
        {
            Map.Children.Remove(layer);
            tileLayers.Remove(layer);
        }

        public void RemoveAllTileLayers()
        {
            // Iterates a copy, because RemoveTileLayer changes tileLayers and changing a list
            // during foreach would throw.
            foreach (TileLayer layer in tileLayers.ToList())
            {
                RemoveTileLayer(layer);
            }
        }

        public void AddFixedImage(FixedMapImage image)
        {
            // A closed outline through the SW, NW, NE and SE corners, filled with the image
            // stretched to that quadrilateral. Location takes latitude first.
            var polygon = new MapPolyline
            {
                IsClosed = true,
                Locations = new[]
                {
                    new Location(image.Bounds.South, image.Bounds.West), new Location(image.Bounds.North, image.Bounds.West),
                    new Location(image.Bounds.North, image.Bounds.East), new Location(image.Bounds.South, image.Bounds.East)
                },
                Fill = new ImageBrush(image.Image) { Stretch = Stretch.Fill }
            };
            AddShape(image, polygon);
        }

        public void RemoveFixedImage(FixedMapImage image)
        {
            RemoveShape(image);
        }

        public void RemoveAllFixedImages()
        {
            RemoveShapes<FixedMapImage>();
        }

        public void AddFixedLine(FixedMapPolyline line)
        {
            AddShape(line, new MapPolyline { Locations = line.Locations, Stroke = Brushes.Red, StrokeThickness = 2 });
        }

        public void RemoveFixedLine(FixedMapPolyline line)
        {
            RemoveShape(line);
        }

        public void RemoveAllFixedLines()
        {
            RemoveShapes<FixedMapPolyline>();
        }

        public void AddFixedPoint(FixedMapPoint point)
        {
            // A zero-length line with round caps draws a dot about 6 px across at the point.
            AddShape(point, new MapPolyline
            {
                Locations = new[] { point.Location, point.Location },
                Stroke = Brushes.Red,
                StrokeThickness = 6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        }

        public void RemoveFixedPoint(FixedMapPoint point)
        {
            RemoveShape(point);
        }

        public void RemoveAllFixedPoints()
        {
            RemoveShapes<FixedMapPoint>();
        }

        public IMapExtentsProvider ViewportExtentsProvider => viewportExtents;

        public IMapExtentsProvider SelectionExtentsProvider => selectionExtents;

        /// <summary>The attribution shown under the map.</summary>
        public IAttributionProvider ViewportAttributionProvider
        {
            get { return viewportAttributionProvider; }
            set
            {
                // The previous provider is unsubscribed before the new one is subscribed, so only
                // the current provider updates the text. Its present attribution, or none, is
                // shown at once.
                if (viewportAttributionProvider != null)
                {
                    viewportAttributionProvider.AttributionChanged -= AttributionChanged;
                }
                viewportAttributionProvider = value;
                if (value != null)
                {
                    value.AttributionChanged += AttributionChanged;
                }
                ShowAttribution(value?.Attribution);
            }
        }

        public IAttributionProvider SelectionAttributionProvider { get; set; }

        public IRemoteServerInfoProvider RemoteServerInfoProvider { get; set; }

        public IGeodeTileGetter DownloadTileGetter { get; set; }

        #endregion

        private void AttributionChanged(object sender, AttributionChangeEventArgs e)
        {
            // BeginInvoke queues the update on the window's dispatcher, which owns the Attribution
            // inlines, so a provider may raise the event from another thread.
            Dispatcher.BeginInvoke(new Action(() => ShowAttribution(e.Attribution)));
        }

        /// <summary>The attribution's live texts, those with an address as links.</summary>
        private void ShowAttribution(AttributionInfo attribution)
        {
            // A null attribution only clears the text. Each live text is followed by a space, and
            // those with an address become clickable links.
            Attribution.Inlines.Clear();
            foreach (AttributionText text in attribution?.TextItems.Where(t => t.HasLiveVisibility) ?? Enumerable.Empty<AttributionText>())
            {
                if (text.NavigationUri != null)
                {
                    var link = new System.Windows.Documents.Hyperlink(new Run(text.Text));
                    link.Click += (s, e) => WebUtils.Hyperlink.Navigate(text.NavigationUri);
                    Attribution.Inlines.Add(link);
                }
                else
                {
                    Attribution.Inlines.Add(new Run(text.Text));
                }
                Attribution.Inlines.Add(new Run(" "));
            }
        }

        private void AddShape(object key, UIElement shape)
        {
            // Removing any element already stored under this key first means that adding the same
            // object again replaces its drawing instead of duplicating it.
            RemoveShape(key);
            shapes[key] = shape;
            Map.Children.Add(shape);
        }

        private void RemoveShape(object key)
        {
            if (shapes.TryGetValue(key, out UIElement shape))
            {
                Map.Children.Remove(shape);
                shapes.Remove(key);
            }
        }

        private void RemoveShapes<T>()
        {
            // Selects the keys of one kind, such as every FixedMapPoint. The list is copied before
            // removal because RemoveShape changes the dictionary.
            foreach (object key in shapes.Keys.OfType<T>().Cast<object>().ToList())
            {
                RemoveShape(key);
            }
        }

        /// <summary>
        /// An extent of the map that raises MapExtentsChanged when it changes.
        /// </summary>
        private class ExtentsProvider : IMapExtentsProvider
        {
            private MapExtents extents;

            public MapExtents MapExtents
            {
                get { return extents; }
                set
                {
                    // object.Equals also handles null, so the event fires only on a real change,
                    // including a change to or from null.
                    if (!Equals(extents, value))
                    {
                        extents = value;
                        MapExtentsChanged?.Invoke(this, new MapExtentsChangedEventArgs(value));
                    }
                }
            }

            public event EventHandler<MapExtentsChangedEventArgs> MapExtentsChanged;
        }
    }
}
