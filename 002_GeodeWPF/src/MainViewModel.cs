/*
 * Builds and maintains the map-source tree, previews the selected source and prepares downloads of
 * an area of it. The constructor loads the tree into rootContainer and wraps it in a filtered
 * ViewMapContainer view (Root). The tree's nodes call back through the IViewMapService methods,
 * and each successful change is followed by SaveTree. Selecting a node replaces the preview
 * controller and re-evaluates DownloadCommand. Dialogs and confirmations go out through events
 * whose handlers fill in Result, which the calling method reads right after Invoke returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GeodeWPF.Common;
using GeodeWPF.Model;
using GeodeWPF.Utils;

namespace GeodeWPF
{
    /// <summary>
    /// The main screen: the tree of map sources, the preview of the selected map and the download
    /// of an area of it. It answers the tree's requests (IViewMapService) and asks the window for
    /// dialogs and messages through its events. Every change to the tree is saved.
    /// </summary>
    public class MainViewModel : BindableBase, IViewMapService
    {
        private readonly string machineIniPath;
        private readonly string userTreePath;
        private readonly IMapPreviewer previewer;
        private readonly ViewMapContainerFilterProvider sourceFilter = new ViewMapContainerFilterProvider();
        private readonly ViewMapContainerFilterProvider favoritesFilter;
        /// <summary>
        /// The model's root. It is never shown or saved itself; only its children are persisted,
        /// and Select stops climbing when it reaches it.
        /// </summary>
        private readonly LocalMapCategory rootContainer = new LocalMapCategory("Map Sources");
        /// <summary>
        /// At most one running load per node. Entries are added by StartLoadChildren and removed in
        /// its continuation, which runs on the same synchronization context, so the dictionary is
        /// only touched from that thread.
        /// </summary>
        private readonly Dictionary<ViewMapContainer, CancellationTokenSource> loads = new Dictionary<ViewMapContainer, CancellationTokenSource>();
        private readonly ActionCommand downloadCommand;
        /// <summary>
        /// The view over rootContainer; BuildView replaces it whenever the filter changes.
        /// </summary>
        private ViewMapContainer root;
        private bool showFavoritesOnly;
        private ViewMapContainer selected;
        private MapPreviewController previewController;
        private DownloadAreaType downloadAreaType = DownloadAreaType.EXTENTS;
        /// <summary>
        /// Empty means nothing has been drawn, so GetDownloadArea falls back to the map's own
        /// bounds.
        /// </summary>
        private Rect downloadExtents = Rect.Empty;
        private double radius = 10;
        private RadiusUnits radiusUnits = RadiusUnits.KILOMETERS;
        private double downloadWidth = 1024;
        private double downloadHeight = 1024;

        /// <param name="machineIniPath">the machine's map sources (Servers_REQUIRED.ini), which must exist</param>
        /// <param name="userIniPath">the user's own INI file, read only while no tree is saved</param>
        /// <param name="userTreePath">where the user's tree is saved</param>
        public MainViewModel(string machineIniPath, string userIniPath, string userTreePath, IMapPreviewer previewer)
        {
            this.machineIniPath = machineIniPath;
            this.userTreePath = userTreePath;
            this.previewer = previewer;
            favoritesFilter = new FavoritesViewMapContainerFilterProvider(sourceFilter);
            // Enabled only while the selection can be previewed. selected is a plain field, so
            // AddSelectedMap and RemoveSelectedMap raise OnCanExecuteChanged themselves.
            downloadCommand = new ActionCommand(o => StartDownload(), o => selected != null && CanPreview(selected));

            string defaultSource;
            // A saved tree takes precedence: in that case the machine file is only passed to
            // SyncPredefinedItems with the saved tree, which also yields DefaultSource. Otherwise
            // the tree is read from both INI files.
            IList<PersistentMapContainer> tree = IniPersistenceModel.LoadSavedTree(userTreePath);
            if (tree != null)
            {
                IniPersistenceModel.SyncPredefinedItems(machineIniPath, tree, out defaultSource);
            }
            else
            {
                tree = IniPersistenceModel.Load(machineIniPath, userIniPath, out defaultSource);
            }
            foreach (PersistentMapContainer pmc in tree)
            {
                rootContainer.AddChild(MapServiceProxy.CreateMapContainer(pmc));
            }
            DefaultSource = defaultSource;
            // Runs after every top-level container has been added, so the first view already holds
            // the whole tree.
            BuildView();
        }

        public event EventHandler<EditMapSourceEventArgs> EditMapSource;
        public event EventHandler<ConfirmActionEventArgs> ConfirmAction;
        public event EventHandler<ShowMapInfoEventArgs> ShowMapInfo;
        public event EventHandler<StartDownloadEventArgs> Download;
        public event EventHandler<MessageEventArgs> Message;

        /// <summary>The [Geode] DefaultSource of the machine file: a source's section name or title.</summary>
        public string DefaultSource { get; }

        /// <summary>The tree's root; its ViewChildren are the top categories.</summary>
        public ViewMapContainer Root
        {
            get { return root; }
            private set { SetProperty(ref root, value); }
        }

        /// <summary>Shows only favourites and the categories that hold them.</summary>
        public bool ShowFavoritesOnly
        {
            get { return showFavoritesOnly; }
            set
            {
                // SetProperty returns true only when the value changes, so setting the same value
                // does not rebuild the view.
                if (SetProperty(ref showFavoritesOnly, value))
                {
                    BuildView();
                }
            }
        }

        public MapPreviewController PreviewController
        {
            get { return previewController; }
            private set { SetProperty(ref previewController, value); }
        }

        /// <summary>True after a download was handed to the parent application.</summary>
        public bool DownloadedToParent { get; private set; }

        public ICommand DownloadCommand => downloadCommand;

        public DownloadAreaType DownloadAreaType
        {
            get { return downloadAreaType; }
            set { SetProperty(ref downloadAreaType, value); }
        }

        /// <summary>The area drawn on the map: X west longitude, Y south latitude.</summary>
        public Rect DownloadExtents
        {
            get { return downloadExtents; }
            set { SetProperty(ref downloadExtents, value); }
        }

        /// <summary>The centre of a POINTRADIUS area; the window keeps it at the map's centre.</summary>
        public Point RadiusCenter { get; set; }

        public double Radius
        {
            get { return radius; }
            set { SetProperty(ref radius, value); }
        }

        public RadiusUnits RadiusUnits
        {
            get { return radiusUnits; }
            set { SetProperty(ref radiusUnits, value); }
        }

        public double DownloadWidth
        {
            get { return downloadWidth; }
            set { SetProperty(ref downloadWidth, value); }
        }

        public double DownloadHeight
        {
            get { return downloadHeight; }
            set { SetProperty(ref downloadHeight, value); }
        }

        /// <summary>Selects the machine file's default source, wherever it is in the tree.</summary>
        public void SelectDefaultSource()
        {
            // Searches the whole model tree, not only the visible nodes, and takes the first node
            // whose PersistentUid or Title equals DefaultSource. When nothing matches, the
            // selection stays as it is.
            MapContainer source = rootContainer.Children.Flatten(c => c.Children)
                .FirstOrDefault(c => c.PersistentUid == DefaultSource || c.Title == DefaultSource);
            if (source != null)
            {
                Select(source);
            }
        }

        /// <summary>Saves the user's tree.</summary>
        public void SaveTree()
        {
            try
            {
                // Only IOException and UnauthorizedAccessException become an error message. Any
                // other exception propagates to the caller.
                IniPersistenceModel.SaveTree(userTreePath, rootContainer.Children.Select(IniPersistenceModel.ToPersistent).ToList());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                OnMessage("Save Map Sources", "The map sources could not be saved:\n" + ex.Message, MessageLevel.ERROR);
            }
        }

        /// <summary>Ends a rename begun by RenameContainer.</summary>
        public void CommitRename(ViewMapContainer map, string title)
        {
            // Editing ends before the title is set, so a rejected title still closes the box. An
            // ArgumentException from the Title setter becomes a warning, and the tree is not
            // saved.
            map.IsEditing = false;
            try
            {
                map.Container.Title = title;
                SaveTree();
            }
            catch (ArgumentException ex)
            {
                OnMessage("Rename", ex.Message, MessageLevel.WARNING);
            }
        }

        /// <summary>Moves a node beside another of the same parent (drag and drop in the tree).</summary>
        public void MoveContainer(ViewMapContainer child, ViewMapContainer target, DropTargetPos pos)
        {
            // Nodes move only beside a sibling, and only when their parent allows changes. This
            // matches MainWindow's DropTarget, which offers only same-parent targets.
            if (child.Parent != null && child.Parent == target.Parent && child.Parent.Container.CanModifyChildren)
            {
                child.Parent.MoveChild(child, target, pos);
                SaveTree();
            }
        }

        #region IViewMapService

        public void ActivateViewMapContainer(ViewMapContainer map)
        {
        }

        public void StartLoadChildren(ViewMapContainer map)
        {
            // Nothing happens when the node is already loading, can't load children, is locked, or
            // is a delay-load placeholder.
            if (loads.ContainsKey(map) || !map.Container.CanLoadChildren || map.IsLocked || map.IsDelayLoadPlaceholder)
            {
                return;
            }
            var cancel = new CancellationTokenSource();
            loads[map] = cancel;
            map.StartCommTask("load", "Loading...");
            // The token goes to both Task.Run and LoadChildren, so a cancel before the task starts
            // also ends it as canceled. The continuation runs on the caller's context. A fault
            // reports the error, success saves the tree, and a cancel does neither.
            Task.Run(() => map.Container.LoadChildren(cancel.Token), cancel.Token).ContinueWith(t =>
            {
                loads.Remove(map);
                map.LastCommunication = DateTime.Now;
                // Task.Exception wraps the failure in an AggregateException, so its inner
                // exception carries the real message.
                map.LastCommunicationError = t.IsFaulted ? t.Exception.InnerException.GetChainedMessage() : null;
                map.StopCommTask("load");
                if (t.IsFaulted)
                {
                    OnMessage(map.Container.Title, map.LastCommunicationError, MessageLevel.ERROR);
                }
                else if (!t.IsCanceled)
                {
                    SaveTree();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void CancelLoadChildren(ViewMapContainer map)
        {
            // When the node has no running load, this does nothing. The entry is removed only when
            // the load's continuation runs.
            if (loads.TryGetValue(map, out CancellationTokenSource cancel))
            {
                cancel.Cancel();
            }
        }

        public void AddSelectedMap(ViewMapContainer map)
        {
            selected = map;
            downloadCommand.OnCanExecuteChanged();
            // The old preview is always dropped first, so selecting a node that can't be previewed
            // leaves the preview empty.
            PreviewController?.Deactivate();
            PreviewController = null;
            if (!CanPreview(map))
            {
                return;
            }
            try
            {
                // When building or activating the controller throws, an error message is shown and
                // PreviewController stays null. Later failures arrive through PreviewError as
                // warnings.
                MapPreviewController controller = MapServiceProxy.GetPreviewController(CreateMapInfo(map.Container), previewer);
                controller.PreviewError += (s, e) => OnMessage(map.Container.Title, e.Item.GetChainedMessage(), MessageLevel.WARNING);
                controller.Activate();
                PreviewController = controller;
            }
            catch (Exception ex)
            {
                OnMessage(map.Container.Title, ex.GetChainedMessage(), MessageLevel.ERROR);
            }
        }

        public void RemoveSelectedMap(ViewMapContainer map)
        {
            // Only the current selection is cleared; removing any other node leaves the preview
            // alone.
            if (selected == map)
            {
                selected = null;
                downloadCommand.OnCanExecuteChanged();
                PreviewController?.Deactivate();
                PreviewController = null;
            }
        }

        public void AddSubCategory(ViewMapContainer map)
        {
            if (!map.Container.CanModifyChildren)
            {
                OnMessage("New Category", "Categories can't be added here.", MessageLevel.WARNING);
                return;
            }
            // The new category is added and saved, then selected. Its view child, found by its
            // Container, is put into editing so the user can type a name. When no view child wraps
            // it, no rename begins.
            var category = new LocalMapCategory("New Category");
            map.Container.AddChild(category);
            SaveTree();
            map.SelectChild(category);
            ViewMapContainer view = map.Children.FirstOrDefault(v => v.Container == category);
            if (view != null)
            {
                view.IsEditing = true;
            }
        }

        public void AddMapSource(ViewMapContainer map)
        {
            if (!map.Container.CanModifyChildren)
            {
                OnMessage("New Map Source", "Map sources can't be added here.", MessageLevel.WARNING);
                return;
            }
            // Without a Map, the args ask the dialog for a new source. The source is added only
            // when the dialog returns true and filled in Map.
            var args = new EditMapSourceEventArgs();
            EditMapSource?.Invoke(this, args);
            if (args.Result == true && args.Map != null)
            {
                MapContainer source = MapServiceProxy.CreateMapContainer(args.Map);
                map.Container.AddChild(source);
                SaveTree();
                map.SelectChild(source);
            }
        }

        public void DeleteContainer(ViewMapContainer map)
        {
            // The root has no parent and can never be deleted.
            if (map.Parent == null || !map.Parent.Container.CanModifyChildren)
            {
                OnMessage("Delete", "'" + map.Container.Title + "' can't be deleted.", MessageLevel.WARNING);
                return;
            }
            var args = new ConfirmActionEventArgs("Delete", "Delete '" + map.Container.Title + "' and everything in it?");
            ConfirmAction?.Invoke(this, args);
            if (args.Result == true)
            {
                map.Parent.Container.RemoveChild(map.Container);
                SaveTree();
            }
        }

        public void RenameContainer(ViewMapContainer map)
        {
            map.IsEditing = true;
        }

        public void EditContainer(ViewMapContainer map)
        {
            // Categories and other non-server nodes can only be renamed. A server opens the dialog
            // on a persistent copy, but a predefined source is not updated even when the dialog
            // returns true.
            if (map.Container.ContainerType != MapContainerType.SERVER)
            {
                RenameContainer(map);
                return;
            }
            var args = new EditMapSourceEventArgs(IniPersistenceModel.ToPersistent(map.Container));
            EditMapSource?.Invoke(this, args);
            if (args.Result == true && !map.Container.IsPredefined)
            {
                map.Container.Update(args.Map);
                SaveTree();
            }
        }

        public void ShowInfo(ViewMapContainer map)
        {
            ShowMapInfo?.Invoke(this, new ShowMapInfoEventArgs(map.Container));
        }

        public void CopyInfoToClipboard(ViewMapContainer map)
        {
            Clipboard.SetText(GetInfoText(map.Container));
        }

        public void AddFavorite(ViewMapContainer map)
        {
            SetFavorite(map, true);
        }

        public void RemoveFavorite(ViewMapContainer map)
        {
            SetFavorite(map, false);
        }

        #endregion IViewMapService

        /// <summary>The text of a source's information, as shown in its info box.</summary>
        public static string GetInfoText(MapContainer map)
        {
            var text = new StringBuilder();
            // For example, the first lines could read the node's path, then "Protocol: " followed
            // by the protocol name and version.
            text.AppendLine(map.PathName);
            text.AppendLine("Protocol: " + map.ProtocolName + " " + map.ProtocolVersion);
            if (map.RemoteServerInfo?.URI != null)
            {
                text.AppendLine("URL: " + map.RemoteServerInfo.URI);
            }
            // CRS and bounds are listed only for nodes that carry map data. Descriptive values
            // with an empty value are skipped.
            if (map.DataType != MapDataType.NONE)
            {
                text.AppendLine("CRS: " + map.CRS);
                text.AppendLine("Bounds: " + map.GeoBounds);
            }
            foreach (KeyValuePair<string, string> value in map.DescriptiveValues.Where(v => !string.IsNullOrEmpty(v.Value)))
            {
                text.AppendLine(value.Key + ": " + value.Value);
            }
            return text.ToString();
        }

        private void SetFavorite(ViewMapContainer map, bool favorite)
        {
            map.Container.IsFavorite = favorite;
            SaveTree();
            // the favourites filter does not watch IsFavorite: setting it again re-filters
            favoritesFilter.Filter = favoritesFilter.Filter;
        }

        private void BuildView()
        {
            // The view root has no parent and starts expanded. The filter chosen here decides
            // which nodes appear.
            Root = new ViewMapContainer(null, this, rootContainer, showFavoritesOnly ? favoritesFilter : sourceFilter) { IsExpanded = true };
        }

        private void Select(MapContainer source)
        {
            // Pushes the chain from source up to, but not including, rootContainer. For a source
            // inside B inside A, the pushes are source, B, A, so A pops first. Each level is then
            // selected from the top down, and the walk stops if a view child is missing.
            var path = new Stack<MapContainer>();
            for (MapContainer c = source; c != rootContainer; c = c.Parent)
            {
                path.Push(c);
            }
            ViewMapContainer view = root;
            while (path.Count > 0 && view != null)
            {
                MapContainer next = path.Pop();
                view.SelectChild(next);
                view = view.Children.FirstOrDefault(v => v.Container == next);
            }
        }

        private static bool CanPreview(ViewMapContainer map)
        {
            // A node can be previewed only when it has map data and is not unsupported, locked or
            // a delay-load placeholder.
            return map.Container.DataType != MapDataType.NONE && !map.IsUnsupported && !map.IsLocked && !map.IsDelayLoadPlaceholder;
        }

        private MapInfo CreateMapInfo(MapContainer map)
        {
            // Uses the first named style, the parameters that have a default value, and the
            // previewer's selection attribution when it has one, otherwise the map's applicable
            // provider.
            return new MapInfo(map, map.FirstNamedStyleOrDefault(null)?.Name,
                map.MapParameters.Where(p => p.DefaultValue != null).ToDictionary(p => p.Name, p => p.DefaultValue),
                previewer.SelectionAttributionProvider ?? map.GetApplicableAttributionProvider(),
                previewer.RemoteServerInfoProvider, previewer.DownloadTileGetter);
        }

        /// <summary>The area to download, by the chosen DownloadAreaType, within the map's bounds.</summary>
        private LatLonBounds GetDownloadArea(MapContainer map)
        {
            LatLonBounds area;
            switch (DownloadAreaType)
            {
                case DownloadAreaType.EXTENTS when !DownloadExtents.IsEmpty:
                    // In a WPF Rect, Top is the smaller Y. With Y as south latitude, Bottom is
                    // therefore north, which gives the west, east, north, south order used here.
                    area = new LatLonBounds(DownloadExtents.Left, DownloadExtents.Right, DownloadExtents.Bottom, DownloadExtents.Top);
                    break;
                case DownloadAreaType.POINTRADIUS:
                    // This converts miles to kilometres, then divides by about 111.32 km per
                    // degree of latitude. Example: 10 km at latitude 60 gives dLat ≈ 0.0898 and
                    // dLon ≈ 0.0898 / 0.5 ≈ 0.1797. Clamping the cosine to at least 0.01 keeps
                    // dLon at most 100 × dLat near the poles. The north and south edges are
                    // clamped to ±90.
                    double km = RadiusUnits == RadiusUnits.MILES ? Radius * 1.609344 : Radius;
                    double dLat = km / 111.32;
                    double dLon = dLat / Math.Max(Math.Cos(LatLonUtils.ToRadians(RadiusCenter.Y)), 0.01);
                    area = new LatLonBounds(RadiusCenter.X - dLon, RadiusCenter.X + dLon, Math.Min(90, RadiusCenter.Y + dLat), Math.Max(-90, RadiusCenter.Y - dLat));
                    break;
                default:
                    area = map.GeoBounds ?? LatLonBounds.All;
                    break;
            }
            // A map without bounds keeps the whole area. A null intersection is reported by
            // StartDownload as outside the map.
            return map.GeoBounds == null ? area : map.GeoBounds.Intersection(area);
        }

        private void StartDownload()
        {
            MapContainer map = selected.Container;
            LatLonBounds area = GetDownloadArea(map);
            if (area == null)
            {
                OnMessage("Download", "The area to download is outside the map.", MessageLevel.WARNING);
                return;
            }
            // A pixel size is sent only for tile-based, image and vector maps. Other data types
            // get null.
            System.Drawing.Size? size = map.IsTileBased || map.DataType == MapDataType.IMAGE || map.DataType == MapDataType.VECTOR
                ? new System.Drawing.Size((int)DownloadWidth, (int)DownloadHeight)
                : (System.Drawing.Size?)null;
            var args = new StartDownloadEventArgs(CreateMapInfo(map), area, size);
            Download?.Invoke(this, args);
            // This is set only when the handler accepted the download and a parent application is
            // present.
            if (args.Result == true && ParentApp.Default.HasParent)
            {
                DownloadedToParent = true;
            }
        }

        private void OnMessage(string title, string message, MessageLevel level)
        {
            Message?.Invoke(this, new MessageEventArgs(title, message, level));
        }
    }
}
