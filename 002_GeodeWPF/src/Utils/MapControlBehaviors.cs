/*
 * Attached properties that give a MapControl map mouse-wheel zoom, left-button panning or
 * rectangle selection of extents, and zoom to a rectangle. Setting MouseWheelZoom or
 * MouseDragBehavior attaches or detaches static mouse handlers on the map. All maps share those
 * handlers and a set of static fields: the cursors, the current press position, the drag flag and
 * a single extents outline. A drag runs as button down (capture and record), moves (pan or reshape
 * the outline) and button up (release and, for extents, store the box in DefinedExtents). Setting
 * DownloadExtentsZoom zooms the map to a longitude/latitude rectangle.
 */
using GeodeWPF.Model;
using MapControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GeodeWPF.Utils
{
    public static class MapControlBehaviors
    {
        #region MouseWheelZoom behavior

        /// <summary>
        /// False by default; the change callback subscribes or unsubscribes the wheel handler, so
        /// the map zooms on the wheel only while this is true.
        /// </summary>
        public static readonly DependencyProperty MouseWheelZoomProperty
            = DependencyProperty.RegisterAttached(
                "MouseWheelZoom",
                typeof(bool),
                typeof(MapControlBehaviors),
                new UIPropertyMetadata(false, OnMouseWheelZoomChanged));

        public static bool GetMouseWheelZoom(MapBase map)
        {
            return (bool)map.GetValue(MouseWheelZoomProperty);
        }

        public static void SetMouseWheelZoom(MapBase map, bool value)
        {
            map.SetValue(MouseWheelZoomProperty, value);
        }

        private static void OnMouseWheelZoomChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            // Only MapBase targets with a bool value are handled; on other objects the property
            // has no effect.
            if (depObj is MapBase map && e.NewValue is bool)
            {
                if ((bool)e.NewValue)
                    map.MouseWheel += OnMouseWheel;
                else
                    map.MouseWheel -= OnMouseWheel;
            }
        }

        private static void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is MapBase map)
            {
                // Wheel deltas come in steps of 120 per notch, so one notch forward gives +1 zoom
                // level and two notches back (-240) give -2; finer-grained devices can give
                // fractions such as 0.5.
                double delta = (double)e.Delta / 120d;
                // Zooms around the pointer and adds to TargetZoomLevel, the level being animated
                // towards, so notches that arrive during an animation add up.
                map.ZoomMap(
                    e.GetPosition(map),
                    map.TargetZoomLevel + delta);
            }
        }
        #endregion

        #region MouseDragBehavior behavior
        /// <summary>
        /// PAN mode shows grabCursor while idle and grabbingCursor while the button is held; the
        /// static constructor loads both once.
        /// </summary>
        public static Cursor grabCursor;
        public static Cursor grabbingCursor;
        /// <summary>
        /// Last press or move position for each map that has a drag behavior; null means no button
        /// is held. A map with an entry has its button and move handlers attached.
        /// </summary>
        static Dictionary<MapBase, Point?> dragPositions = new Dictionary<MapBase, Point?>();
        /// <summary>
        /// Caches which map lastMousePos belongs to; the move and up handlers reload from
        /// dragPositions when an event comes from a different map.
        /// </summary>
        static MapBase lastMap = null;
        static Point? lastMousePos = null;
        /// <summary>
        /// Geographic point where an EXTENTS press began; it stays as the fixed corner of the box.
        /// </summary>
        static Location startExtentsLocation = null;

        /// <summary>
        /// The four corners of the extents box, shared by every map; the polyline below draws them
        /// because its Locations is this collection.
        /// </summary>
        static ObservableCollection<Location> extentsPoints = new ObservableCollection<Location>();
        /// <summary>
        /// One outline object serves all maps; it is added to a map's children on the first drag
        /// move and removed on button up.
        /// </summary>
        static MapPolyline extentsMarker = new MapPolyline()
        {
            IsClosed = true,
            Locations = extentsPoints,
            Stroke = new SolidColorBrush(Colors.Cyan),
            StrokeThickness = 2,
            Fill = new SolidColorBrush(Colors.AliceBlue) { Opacity = .6 }
        };

        /// <summary>
        /// Becomes true once the pointer has moved the system drag distance from the press; an
        /// EXTENTS press resets it to false.
        /// </summary>
        static bool dragging = false;

        /// <summary>
        /// NONE by default; the change callback attaches or detaches the button and move handlers
        /// and picks the cursor.
        /// </summary>
        public static readonly DependencyProperty MouseDragBehaviorProperty
            = DependencyProperty.RegisterAttached(
                "MouseDragBehavior",
                typeof(MapDragBehavior),
                typeof(MapControlBehaviors),
                new UIPropertyMetadata(MapDragBehavior.NONE, OnMouseDragBehaviorChanged));

        /// <summary>
        /// Result of an EXTENTS drag: X and Width cover longitude, Y and Height cover latitude.
        /// </summary>
        public static readonly DependencyProperty DefinedExtentsProperty
            = DependencyProperty.RegisterAttached(
                "DefinedExtents",
                typeof(Rect),
                typeof(MapControlBehaviors),
                new UIPropertyMetadata());

        static MapControlBehaviors()
        {
            // Both cursors are read from the application's resource files when the class is first
            // used.
            grabCursor = new Cursor(Application.GetResourceStream(new Uri("Cursors/grab.cur", UriKind.Relative)).Stream);
            grabbingCursor = new Cursor(Application.GetResourceStream(new Uri("Cursors/grabbing.cur", UriKind.Relative)).Stream);
        }

        public static MapDragBehavior GetMouseDragBehavior(MapBase map)
        {
            return (MapDragBehavior)map.GetValue(MouseDragBehaviorProperty);
        }

        public static void SetMouseDragBehavior(MapBase map, MapDragBehavior value)
        {
            map.SetValue(MouseDragBehaviorProperty, value);
        }

        public static Rect GetDefinedExtents(MapBase map)
        {
            return (Rect)map.GetValue(DefinedExtentsProperty);
        }

        public static void SetDefinedExtents(MapBase map, Rect value)
        {
            map.SetValue(DefinedExtentsProperty, value);
        }

        /// <summary>
        /// If the map already has an entry, any drag in progress is cancelled, and for NONE the
        /// handlers and the entry are removed. A map without an entry gets one, plus the handlers,
        /// only when the new value is not NONE. The cursor is set in every case.
        /// </summary>
        private static void OnMouseDragBehaviorChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            if (depObj is MapBase map && e.NewValue is MapDragBehavior)
            {
                MapDragBehavior v = (MapDragBehavior)e.NewValue;

                Point? cur;
                if (dragPositions.TryGetValue(map, out cur))
                {
                    if (cur.HasValue)
                    {
                        dragPositions[map] = null;
                        map.ReleaseMouseCapture();
                        // The cached press goes too, so the next event reloads the cleared entry,
                        // and an unfinished extents box leaves the map.
                        lastMap = null;
                        map.Children.Remove(extentsMarker);
                    }

                    if (v == MapDragBehavior.NONE)
                    {
                        map.MouseLeftButtonDown -= OnMouseLeftButtonDown;
                        map.MouseLeftButtonUp -= OnMouseLeftButtonUp;
                        map.MouseMove -= OnMouseMove;
                        dragPositions.Remove(map);
                    }
                }
                else if (v != MapDragBehavior.NONE)
                {
                    // The null entry must exist before the handlers run, because the move and up
                    // handlers read dragPositions[map] through the indexer.
                    dragPositions[map] = null;
                    map.MouseLeftButtonDown += OnMouseLeftButtonDown;
                    map.MouseLeftButtonUp += OnMouseLeftButtonUp;
                    map.MouseMove += OnMouseMove;
                }

                // PAN shows the open-hand cursor, EXTENTS a crosshair and NONE the arrow.
                switch (v)
                {
                    case MapDragBehavior.PAN:
                        map.Cursor = grabCursor;
                        break;
                    case MapDragBehavior.EXTENTS:
                        map.Cursor = Cursors.Cross;
                        break;
                    default:
                        map.Cursor = Cursors.Arrow;
                        break;
                }
            }
        }

        private static void OnMouseLeftButtonDown(object source, MouseButtonEventArgs e)
        {
            if (source is MapBase map)
            {
                MapDragBehavior v = GetMouseDragBehavior(map);
                // A drag starts only if capture succeeds, so moves and the release outside the map
                // still reach this map's handlers.
                if (map.CaptureMouse())
                {
                    lastMousePos = e.GetPosition(map);
                    lastMap = map;
                    // The press point seeds both the cache and the map's entry; the move handler
                    // measures the drag threshold and the first pan step from it.
                    dragPositions[map] = lastMousePos;

                    if (v == MapDragBehavior.EXTENTS)
                    {
                        // All four corners start at the press location, so the box has no size
                        // until the first real move reshapes it.
                        startExtentsLocation = map.ViewportPointToLocation(lastMousePos.Value);

                        extentsPoints.Clear();
                        for (int i = 0; i < 4; i++)
                        {
                            extentsPoints.Add(new Location(startExtentsLocation.Latitude, startExtentsLocation.Longitude));
                        }

                        dragging = false;
                    }
                    else if (v == MapDragBehavior.PAN)
                    {
                        // The closed-hand cursor shows for as long as the button is held.
                        map.Cursor = grabbingCursor;
                    }
                }
            }
        }

        private static void OnMouseLeftButtonUp(object source, MouseButtonEventArgs e)
        {
            // Ends a drag that this map started; a release with no recorded press (lastMousePos
            // null) does nothing.
            if (source is MapBase map)
            {
                MapDragBehavior v = GetMouseDragBehavior(map);

                // The cache may hold another map's press, so this map's own entry is reloaded
                // before deciding.
                if (lastMap != map)
                {
                    lastMap = map;
                    lastMousePos = dragPositions[map];
                }

                if (lastMousePos != null)
                {
                    map.ReleaseMouseCapture();
                    lastMousePos = null;
                    dragPositions[map] = null;

                    // An EXTENTS click that never passed the drag threshold leaves DefinedExtents
                    // unchanged.
                    if (v == MapDragBehavior.EXTENTS && dragging)
                    {
                        // The outline and its corners are removed before the result is computed,
                        // so the outline disappears whether or not a box is stored.
                        map.Children.Remove(extentsMarker);

                        extentsPoints.Clear();
                        Location endLocation = map.ViewportPointToLocation(e.GetPosition(map));
                        // Both coordinates must differ from the start, so a drag along a single
                        // line of latitude or longitude stores no box.
                        if (endLocation.Longitude != startExtentsLocation.Longitude && endLocation.Latitude != startExtentsLocation.Latitude)
                        {
                            try
                            {
                                // Min and max give the same rect whichever way the drag went: a
                                // drag from (lon 10, lat 50) to (lon 5, lat 52) gives X 5, Y 50,
                                // Width 5, Height 2.
                                Rect r = new Rect(
                                    new Point(
                                        Math.Min(endLocation.Longitude, startExtentsLocation.Longitude),
                                        Math.Min(endLocation.Latitude, startExtentsLocation.Latitude)),
                                    new Point(
                                        Math.Max(endLocation.Longitude, startExtentsLocation.Longitude),
                                        Math.Max(endLocation.Latitude, startExtentsLocation.Latitude)));
                                SetDefinedExtents(map, r);
                            }
                            catch (Exception exc)
                            {
                                // Errors from building or storing the rect are logged and the
                                // release still completes; capture and drag state were already
                                // cleared above.
                                GLog.LogError("Bounds dragging caused an exception that will be ignored:\n{0}", exc);
                            }
                        }

                    }
                    else if (v == MapDragBehavior.PAN)
                    {
                        map.Cursor = grabCursor;
                    }
                }
            }
        }

        private static void OnMouseMove(object source, MouseEventArgs e)
        {
            // Acts only between a captured press and its release; moves with no button held stop
            // at the lastMousePos null check.
            if (source is MapBase map)
            {
                MapDragBehavior v = GetMouseDragBehavior(map);

                if (lastMap != map)
                {
                    lastMap = map;
                    lastMousePos = dragPositions[map];
                }

                if (lastMousePos != null)
                {
                    Point curPos = e.GetPosition(map);

                    // Check that the mouse has moved by a tiny threshold so 
                    // that "draggin" really starts on the first move event
                    if (!dragging)
                    {
                        // Until dragging starts, lastMousePos is still the press point, so this
                        // measures total travel from the press. With a threshold of 4, a move of 3
                        // px right and 2 px down keeps waiting.
                        double dx = Math.Abs(curPos.X - lastMousePos.Value.X);
                        double dy = Math.Abs(curPos.Y - lastMousePos.Value.Y);

                        if (dx >= SystemParameters.MinimumHorizontalDragDistance || dy >= SystemParameters.MinimumVerticalDragDistance)
                            dragging = true;
                    }

                    if (!dragging)
                        return;

                    if (v == MapDragBehavior.PAN)
                    {
                        // Pans by the step since the last event, e.g. from (100,100) to (110,95)
                        // translates by (10,-5). The new point is then stored so the next step is
                        // measured from it.
                        Point v1 = (Point)(curPos - lastMousePos.Value);
                        map.TranslateMap(v1);

                        lastMousePos = curPos;
                        dragPositions[map] = curPos;
                    }
                    else if (v == MapDragBehavior.EXTENTS)
                    {
                        lastMousePos = curPos;
                        dragPositions[map] = curPos;

                        // The current point becomes the opposite corner; min and max give the box
                        // edges in any drag direction.
                        Location curLocation = map.ViewportPointToLocation(lastMousePos.Value);
                        double left = Math.Min(curLocation.Longitude, startExtentsLocation.Longitude);
                        double right = Math.Max(curLocation.Longitude, startExtentsLocation.Longitude);
                        double bottom = Math.Min(curLocation.Latitude, startExtentsLocation.Latitude);
                        double top = Math.Max(curLocation.Latitude, startExtentsLocation.Latitude);

                        // Corners run bottom-left, top-left, top-right, bottom-right, so the
                        // closed polyline draws a rectangle.
                        extentsPoints[0] = new Location(bottom, left);
                        extentsPoints[1] = new Location(top, left);
                        extentsPoints[2] = new Location(top, right);
                        extentsPoints[3] = new Location(bottom, right);

                        // Parent is null while the outline is on no map, so it is added once per
                        // drag.
                        if (extentsMarker.Parent == null)
                            map.Children.Add(extentsMarker);

                        // When the captured pointer goes past the map's edge, the map pans to
                        // bring that point back inside and the system pointer moves there. For
                        // curPos.X = -25, windowEdge.X becomes 10, the map pans by (35, 0) and the
                        // pointer lands 10 px inside the left edge, so holding the pointer past
                        // the edge keeps scrolling.
                        Point windowEdge = new Point(curPos.X, curPos.Y);
                        if (curPos.X < 0 || curPos.Y < 0)
                        {
                            if (curPos.X < 0)
                                windowEdge.X = 10;
                            if (curPos.Y < 0)
                                windowEdge.Y = 10;

                            map.TranslateMap((Point)(windowEdge - curPos));
                            Point windowEdgeScreen = map.PointToScreen(windowEdge);
                            // SetCursorPos takes whole screen pixels, so the screen point is
                            // truncated.
                            NativeMethods.SetCursorPos((int)windowEdgeScreen.X, (int)windowEdgeScreen.Y);
                        }
                        // The same handling applies at the right and bottom edges, placing the
                        // pointer 10 px inside ActualWidth or ActualHeight.
                        if (curPos.X > map.ActualWidth || curPos.Y > map.ActualHeight)
                        {
                            if (curPos.X > map.ActualWidth)
                                windowEdge.X = map.ActualWidth - 10;
                            if (curPos.Y > map.ActualHeight)
                                windowEdge.Y = map.ActualHeight - 10;

                            map.TranslateMap((Point)(windowEdge - curPos));
                            Point windowEdgeScreen = map.PointToScreen(windowEdge);
                            NativeMethods.SetCursorPos((int)windowEdgeScreen.X, (int)windowEdgeScreen.Y);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Win32 import that moves the system pointer during edge panning.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("User32.dll", EntryPoint = "SetCursorPos")]
            internal static extern bool SetCursorPos(int x, int y);
        }
        #endregion

        #region DownloadExtentsZoom behavior

        /// <summary>
        /// Empty by default; any non-empty value zooms the map to it, and setting the same value
        /// again raises no change.
        /// </summary>
        public static readonly DependencyProperty DownloadExtentsZoomProperty
            = DependencyProperty.RegisterAttached(
                "DownloadExtentsZoom",
                typeof(Rect),
                typeof(MapControlBehaviors),
                new UIPropertyMetadata(Rect.Empty, OnDownloadExtentsZoomChanged));

        public static Rect GetDownloadExtentsZoom(MapBase map)
        {
            return (Rect)map.GetValue(DownloadExtentsZoomProperty);
        }

        public static void SetDownloadExtentsZoom(MapBase map, Rect value)
        {
            map.SetValue(DownloadExtentsZoomProperty, value);
        }

        private static void OnDownloadExtentsZoomChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            if (depObj is MapBase map && e.NewValue is Rect)
            {
                Rect rect = (Rect)e.NewValue;

                // An empty rect leaves the view as it is.
                if (rect.IsEmpty)
                    return;

                // The rect is read the way DefinedExtents is written: Top and Left give the
                // minimum latitude and longitude, Bottom and Right the maximum, so the two
                // Locations are opposite corners of the box.
                Location top = new Location(rect.Top, rect.Left);
                Location bottom = new Location(rect.Bottom, rect.Right);

                map.ZoomToBounds(top, bottom);
            }
        }
            #endregion
        }
    }
