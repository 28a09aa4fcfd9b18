/*
 * Wraps a MapContainer model node as a tree node that tracks expansion, selection, licensing lock
 * state and communication status for binding. Each node listens to its model's child collection
 * and mirrors it as child view nodes only while expanded. When collapsed, or before loading, a
 * "Loading..." placeholder child keeps the expander visible. Commands and lifecycle steps such as
 * activation, child loading and selection are forwarded to an IViewMapService, which falls back to
 * a do-nothing service. Child views pass through a shared filter provider, and RemoveChild
 * detaches the handlers each child view was given.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

using GeodeWPF.Licensing;
using GeodeWPF.Utils;
using GeodeWPF.Model;

namespace GeodeWPF
{
  public class ViewMapContainer : DispatcherObject, INotifyPropertyChanged
  {
    /// <summary>
    /// Shared fallback used when no service is supplied, so viewMapService is never null and no
    /// call site needs a null check.
    /// </summary>
    private static readonly DefViewMapService defaultViewMapService = new DefViewMapService();

    public enum RemoteCommState
    {
      LOCAL,
      UNKNOWN,
      ONLINE,
      OFFLINE,
      COMMUNICATING,
      LOCKED,
    }

    /// <summary>
    /// Every member has an empty body, so commands and lifecycle calls on a node without a real
    /// service do nothing.
    /// </summary>
    private class DefViewMapService : IViewMapService
    {
      public void ActivateViewMapContainer(ViewMapContainer map)
      {
      }

      public void StartLoadChildren(ViewMapContainer map)
      {
      }

      public void CancelLoadChildren(ViewMapContainer map)
      {
      }

      public void AddSelectedMap(ViewMapContainer map)
      {
      }

      public void RemoveSelectedMap(ViewMapContainer map)
      {
      }

      public void AddSubCategory(ViewMapContainer map)
      {
      }

      public void AddMapSource(ViewMapContainer map)
      {
      }

      public void DeleteContainer(ViewMapContainer map)
      {
      }

      public void RenameContainer(ViewMapContainer map)
      {
      }

      public void EditContainer(ViewMapContainer map)
      {
      }

      public void ShowInfo(ViewMapContainer map)
      {
      }

      public void CopyInfoToClipboard(ViewMapContainer map)
      {
      }

      public void AddFavorite(ViewMapContainer map)
      {
      }

      public void RemoveFavorite(ViewMapContainer map)
      {
      }
    }

    /// <summary>
    /// Placeholder model node shown in place of children that are not yet populated. It cannot hold
    /// children, persists no parameters and ignores saved data.
    /// </summary>
    private class DelayLoadChild : MapContainer
    {
      public DelayLoadChild() : base("Loading...")
      {
      }

      public override bool CanModifyChildren
      {
        get
        {
          return false;
        }
      }

      public override MapContainerType ContainerType
      {
        get
        {
          return MapContainerType.MAP_LAYER;
        }
      }

      public override MapDataType DataType
      {
        get
        {
          return MapDataType.NONE;
        }
      }

      protected override ICollection<PersistentMapParam> GetPersistentParameters()
      {
        return new PersistentMapParam[0];
      }

      protected override void UpdateFromData(PersistentMapContainer pmc)
      {
      }

      protected override void ValidateChildForAdd(MapContainer child)
      {
      }
    }

    #region Properties

    /// <summary>
    /// True for the placeholder node itself, detected by the type of its container.
    /// </summary>
    public bool IsDelayLoadPlaceholder
    {
      get { return this.Container is DelayLoadChild; }
    }

    public MapContainer Container { get; private set; }

    private ViewMapContainer parent;
    /// <summary>
    /// View nodes for the model's children. They are filled only while expanded, and otherwise hold
    /// at most the placeholder.
    /// </summary>
    private ObservableCollectionEx<ViewMapContainer> children = new ObservableCollectionEx<ViewMapContainer>();
    /// <summary>
    /// Default collection view over children, using FilterChildren as its filter and exposed as
    /// ViewChildren.
    /// </summary>
    private ICollectionView viewChildren;
    private ViewMapContainerFilterProvider filterProvider;
    private IViewMapService viewMapService;

    private bool isExpanded;
    public bool IsExpanded
    {
      get
      {
        return isExpanded;
      }
      set
      {
        // The side effects below run only on a real change, because SetProperty returns false when
        // the value is unchanged.
        if (SetProperty(ref isExpanded, value))
        {
          if (value)
          {
            // Populate nodes
            if (this.Container != null && this.Container.Children.Count > 0)
            {
              // Populating replaces the placeholder with one view node per model child, appended
              // in model order.
              this.RemoveDelayLoadChild();
              foreach (var child in this.Container.Children)
              {
                this.AddChild(child);
              }
            }
            // Activation and the load request run on every expand, so a container that can load
            // children asks for them each time it is opened.
            this.viewMapService.ActivateViewMapContainer(this);
            if (this.Container != null && this.Container.CanLoadChildren)
            {
              this.viewMapService.StartLoadChildren(this);
            }
          }
          else
          {
            // Clear the nodes and save memory, detaching each child view first
            foreach (var child in this.Container.Children)
            {
              this.RemoveChild(child);
            }
            this.children.Clear();
            if (this.Container != null && this.Container.CanLoadChildren)
            {
              // A load still running for this node is cancelled when it collapses.
              this.viewMapService.CancelLoadChildren(this);
            }
            if (this.Container != null && (this.Container.CanLoadChildren || this.Container.Children.Count > 0))
            {
              // The placeholder is restored whenever children could reappear, so a collapsed node
              // with content still shows an expander.
              this.AddDelayLoadChild();
            }
          }
        }
      }
    }

    public bool IsLocked
    {
      get
      {
        return this.CommState == RemoteCommState.LOCKED;
      }
    }

    public bool IsUnsupported
    {
      get
      {
        return this.Container is UnsupportedMapContainer;
      }
    }

    public UnsupportedMapContainerReason? UnsupportedMapContainerReason
    {
      get
      {
        return (this.Container as UnsupportedMapContainer)?.Reason;
      }
    }

    private bool isSelected;
    public bool IsSelected
    {
      get
      {
        return isSelected;
      }
      set
      {
        if (SetProperty(ref isSelected, value))
        {
          if (value)
          {
            // Make sure parent nodes are expanded
            ViewMapContainer p = this.parent;
            while (p != null)
            {
              // Setting IsExpanded on each ancestor populates it, so view nodes exist along the
              // whole path down to this node.
              p.IsExpanded = true;
              p = p.parent;
            }

            // Add the selected map container to the view map service.
            this.viewMapService.AddSelectedMap(this);
          }
          else
          {
            if (this.Container != null)
            {
              // Remove the selected map container from the view map service.
              this.viewMapService.RemoveSelectedMap(this);
            }
          }
        }
      }
    }

    private bool isEditing;
    public bool IsEditing
    {
      get
      {
        return isEditing;
      }
      set
      {
        // Unlike the other properties, this raises PropertyChanged even when the value is
        // unchanged.
        isEditing = value;
        OnPropertyChanged("IsEditing");
      }
    }

    public ViewMapContainer Parent
    {
      get { return parent; }
    }

    public ICollectionView ViewChildren
    {
      get { return viewChildren; }
    }

    public IList<ViewMapContainer> Children
    {
      get { return children; }
    }

    /// <summary>
    /// Starts as UNKNOWN. CreateViewMapContainer sets LOCKED or LOCAL for licence-covered
    /// containers, and comm tasks move it through COMMUNICATING to ONLINE or OFFLINE.
    /// </summary>
    private RemoteCommState commState = RemoteCommState.UNKNOWN;
    public RemoteCommState CommState
    {
      get
      {
        return commState;
      }
      set
      {
        SetProperty(ref commState, value);
      }
    }

    private DateTime? lastComm;
    public DateTime? LastCommunication
    {
      get
      {
        return lastComm;
      }
      set
      {
        SetProperty(ref lastComm, value);
      }
    }

    private string lastCommError = string.Empty;
    public string LastCommunicationError
    {
      get
      {
        return lastCommError;
      }
      set
      {
        SetProperty(ref lastCommError, value);
      }
    }

    private string status = string.Empty;
    public string Status
    {
      get
      {
        return status;
      }
      protected set
      {
        SetProperty(ref status, value);
      }
    }

    private DropTargetPos dropTargetPos;
    public DropTargetPos DropTargetPosition
    {
      get
      {
        return dropTargetPos;
      }
      set
      {
        SetProperty(ref dropTargetPos, value);
      }
    }

    #endregion Properties

    #region Commands

    private ICommand addCategoryCommand;
    private ICommand addMapSourceCommand;
    private ICommand deleteContainerCommand;
    private ICommand renameContainerCommand;
    private ICommand editContainerCommand;
    private ICommand containerInfoCommand;
    private ICommand reloadChildrenCommand;
    private ICommand infoToClipboardCommand;
    private ICommand addFavoriteCommand;
    private ICommand removeFavoriteCommand;

    public ICommand AddCategoryCommand
    {
      get { return addCategoryCommand; }
    }

    public ICommand AddMapSourceCommand
    {
      get { return addMapSourceCommand; }
    }

    public ICommand DeleteContainerCommand
    {
      get { return deleteContainerCommand; }
    }

    public ICommand RenameContainerCommand
    {
      get { return renameContainerCommand; }
    }

    public ICommand EditContainerCommand
    {
      get { return editContainerCommand; }
    }

    public ICommand ContainerInfoCommand
    {
      get { return containerInfoCommand; }
    }

    public ICommand ReloadChildrenCommand
    {
      get { return reloadChildrenCommand; }
    }

    public ICommand InfoToClipboardCommand
    {
      get { return infoToClipboardCommand; }
    }

    public ICommand AddFavoriteCommand
    {
      get { return addFavoriteCommand; }
    }

    public ICommand RemoveFavoriteCommand
    {
      get { return removeFavoriteCommand; }
    }
    #endregion

    /// <summary>
    /// A null container throws, a null service falls back to the no-op service, and a null filter
    /// provider leaves every child visible.
    /// </summary>
    public ViewMapContainer(ViewMapContainer parent, IViewMapService vms, MapContainer c, ViewMapContainerFilterProvider fp)
    {
      if (c == null)
      {
        throw new ArgumentNullException("c");
      }

      this.parent = parent;
      this.viewMapService = vms ?? defaultViewMapService;
      this.Container = c;
      this.filterProvider = fp;

      ((INotifyCollectionChanged)c.Children).CollectionChanged += this.Children_CollectionChanged;
      c.Children.Clearing += this.Children_Clearing;
      c.Children.DispatchedEventPriority = DispatcherPriority.Background;

      if (fp != null)
      {
        fp.FilterChanged += this.FilterChanged;
      }

      if (!IsLocked)
      {
        // The condition reduces to: the container can load children, or it already has some.
        if ((c.CanLoadChildren && c.Children.Count == 0) || c.Children.Count > 0)
        {
          // We don't know if this node will ever have children until we interrogate the remote server.  Add a temporary child now so the expander shows.
          this.AddDelayLoadChild();
        }
      }

      this.viewChildren = CollectionViewSource.GetDefaultView(this.children);
      this.viewChildren.Filter = FilterChildren;

      // Each command ignores its parameter and passes this node to the matching service method.
      this.addCategoryCommand = new ActionCommand((o) => this.viewMapService.AddSubCategory(this));
      this.addMapSourceCommand = new ActionCommand((o) => this.viewMapService.AddMapSource(this));
      this.deleteContainerCommand = new ActionCommand((o) => this.viewMapService.DeleteContainer(this));
      this.renameContainerCommand = new ActionCommand((o) => this.viewMapService.RenameContainer(this));
      this.editContainerCommand = new ActionCommand((o) => this.viewMapService.EditContainer(this));
      this.containerInfoCommand = new ActionCommand((o) => this.viewMapService.ShowInfo(this));
      this.reloadChildrenCommand = new ActionCommand((o) => this.viewMapService.StartLoadChildren(this));
      this.infoToClipboardCommand = new ActionCommand((o) => this.viewMapService.CopyInfoToClipboard(this));
      this.addFavoriteCommand = new ActionCommand((o) => this.viewMapService.AddFavorite(this));
      this.removeFavoriteCommand = new ActionCommand((o) => this.viewMapService.RemoveFavorite(this));
    }

    /// <summary>
    /// Re-evaluates the lock when licensing changes. Any access other than Denied, including not
    /// covered, becomes LOCAL.
    /// </summary>
    private void Restrictions_LicensingInfoChanged(object sender, EventArgs<LicensingInfo> e)
    {
      this.CommState = Restrictions.GetMapContainerAccess(this.Container) == Restrictions.Access.Denied
        ? RemoteCommState.LOCKED
        : RemoteCommState.LOCAL;
    }

    private void FilterChanged(object sender, EventArgs<Predicate<ViewMapContainer>> e)
    {
      this.viewChildren.Refresh();
    }

    public void RefilterChildren()
    {
      this.viewChildren.Refresh();
    }

    /// <summary>
    /// The collection view calls this for each child view. A locked node hides all children,
    /// non-node items are hidden, and the placeholder is always shown regardless of the filter.
    /// </summary>
    private bool FilterChildren(object o)
    {
      if (this.IsLocked)
      {
        return false;
      }
      ViewMapContainer vs = o as ViewMapContainer;
      if (vs == null)
      {
        return false;
      }
      if (vs.IsDelayLoadPlaceholder)
      {
        return true;
      }
      // Without a filter provider every child is shown.
      return this.filterProvider?.Filter(o as ViewMapContainer) != false;
    }

    /// <summary>
    /// Detaches the view of each model child still listed when the Clearing event fires. The
    /// placeholder then stands in if the container can reload.
    /// </summary>
    private void Children_Clearing(object sender, EventArgs e)
    {
      // Clean up event subscriptions
      foreach (MapContainer child in this.Container.Children)
      {
        this.RemoveChild(child);
      }

      // We've just cleared the children.  Maybe we can reload them?
      if (this.Container.CanLoadChildren)
      {
        this.AddDelayLoadChild();
      }
    }

    /// <summary>
    /// While expanded, model changes are mirrored into child views. While collapsed, only the
    /// placeholder is kept in step with whether the model has children. Move and Reset fall to the
    /// default case and change no child views.
    /// </summary>
    private void Children_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      if (this.isExpanded)
      {
        // The Container.Children collection has been altered so update the displayed collection
        switch (e.Action)
        {
          case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
          case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
          case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
            if (e.NewItems != null)
            {
              // New views are inserted one after another from the model's starting index. A
              // Replace therefore inserts the new items first and then removes the old ones by
              // reference.
              int ix = e.NewStartingIndex;
              foreach (object o in e.NewItems)
              {
                MapContainer newChild = o as MapContainer;
                if (newChild != null)
                {
                  // Each added child takes the parent's favourite flag, or false when there is no
                  // container.
                  newChild.IsFavorite = this.Container?.IsFavorite ?? false;
                  this.InsertChild(ix++, newChild);
                }
              }
            }
            if (e.OldItems != null)
            {
              foreach (object o in e.OldItems)
              {
                MapContainer newChild = o as MapContainer;
                if (newChild != null)
                {
                  this.RemoveChild(newChild);
                }
              }
            }
            break;
          default:
            break;
        }

        // Exact count of child views is now unknown (in the case of delay load) so make sure we're using a delay load child to indicate this
        if (this.Container.CanLoadChildren)
        {
          // Example: a loadable container whose last child was removed gets the placeholder back,
          // and once it has any child the placeholder is removed.
          if (this.Container.Children.Count == 0)
          {
            this.AddDelayLoadChild();
          }
          else
          {
            this.RemoveDelayLoadChild();
          }
        }
      }
      else
      {
        // Children are not displayed so this CollectionChanged event is unimportant until display has been refreshed, delay loading if needed to support expanders
        if (this.Container.Children.Count > 0 && this.children.Count == 0)
        {
          this.AddDelayLoadChild();
        }
        else if (this.Container.Children.Count == 0 && this.children.Count > 0)
        {
          this.RemoveDelayLoadChild();
        }
      }
    }

    private void AddDelayLoadChild()
    {
      // One placeholder is enough; clearing the model reaches here from both of its events.
      if (this.children.Any(vs => vs.IsDelayLoadPlaceholder))
      {
        return;
      }
      // The placeholder node gets no filter provider and starts in COMMUNICATING state.
      ViewMapContainer delayLoad = new ViewMapContainer(this, this.viewMapService, new DelayLoadChild(), null);
      delayLoad.CommState = RemoteCommState.COMMUNICATING;
      // Placed at the front of children.
      this.children.Insert(0, delayLoad);
    }

    private void RemoveDelayLoadChild()
    {
      // Looks only at the last child view. Nothing is removed when the list is empty or the last
      // view is a real child.
      if (this.children.Count > 0)
      {
        int last = this.children.Count - 1;
        if (this.children[last].IsDelayLoadPlaceholder)
        {
          this.children.RemoveAt(last);
        }
      }
    }

    /// <summary>
    /// Every real child view is created here, so the refresh hook and licensing subscription that
    /// RemoveChild undoes are set up in one place.
    /// </summary>
    private ViewMapContainer CreateViewMapContainer(MapContainer child)
    {
      ViewMapContainer viewMapContainer = new ViewMapContainer(this, this.viewMapService, child, this.filterProvider);
      viewMapContainer.ViewChildren.CollectionChanged += ViewLayers_CollectionChanged;

      Restrictions.Access access = Restrictions.GetMapContainerAccess(child);
      if (access != Restrictions.Access.NotCovered)
      {
        // Writes the field directly, so no PropertyChanged is raised for the new node.
        viewMapContainer.commState = access == Restrictions.Access.Denied ? RemoteCommState.LOCKED : RemoteCommState.LOCAL;
        Restrictions.LicensingInfoChanged += viewMapContainer.Restrictions_LicensingInfoChanged;
      }

      return viewMapContainer;
    }

    /// <summary>
    /// Adds a child view to the end of children.
    /// </summary>
    private void AddChild(MapContainer child)
    {
      ViewMapContainer viewMapContainer = this.CreateViewMapContainer(child);
      this.children.Add(viewMapContainer);
    }

    /// <summary>
    /// Inserts a child view at specified index in the children collection.
    /// </summary>
    private void InsertChild(int index, MapContainer child)
    {
      ViewMapContainer viewMapContainer = this.CreateViewMapContainer(child);
      this.children.Insert(index, viewMapContainer);
    }

    /// <summary>
    /// Removes the specified child view from the children collection.
    /// </summary>
    private void RemoveChild(MapContainer child)
    {
      // Children are found by container reference, and an unknown child is ignored. Every handler
      // is detached, because the static licence event, the model's collection and the filter
      // would otherwise keep the view alive.
      var index = this.children.IndexOfFirst(vs => vs.Container == child);
      if (index < 0)
      {
        return;
      }

      var viewMapContainer = this.children[index];
      viewMapContainer.ViewChildren.CollectionChanged -= this.ViewLayers_CollectionChanged;
      Restrictions.LicensingInfoChanged -= viewMapContainer.Restrictions_LicensingInfoChanged;
      ((INotifyCollectionChanged)child.Children).CollectionChanged -= viewMapContainer.Children_CollectionChanged;
      child.Children.Clearing -= viewMapContainer.Children_Clearing;
      if (this.filterProvider != null)
      {
        this.filterProvider.FilterChanged -= viewMapContainer.FilterChanged;
      }
      this.children.RemoveAt(index);
    }

    /// <summary>
    /// Moves the specified child to the position of the specified target child.
    /// </summary>
    /// <param name="child"></param>
    /// <param name="target"></param>
    /// <param name="pos"></param>
    public void MoveChild(ViewMapContainer child, ViewMapContainer target, DropTargetPos pos)
    {
      // The model and children are moved with the same indices, so this relies on children
      // matching Container.Children position for position. Example: moving index 1 below the
      // target at 3 gives tx 4, then 3 after the shrink adjustment. Dropping index 1 above index 2
      // gives tx 1, so nothing moves.
      var ix = this.Container.Children.IndexOf(child.Container);
      var tx = this.Container.Children.IndexOf(target.Container);

      // If we're dropping below the target, bump tx to make insert below.
      if (pos == DropTargetPos.BELOW)
      {
        tx += 1;
      }

      // If we're moving down, the list will shrink by one when removed from source position.
      if (tx > ix)
      {
        tx -= 1;
      }

      // If this is truly a move (not dropping on self), perform the move.
      if (tx != ix)
      {
        this.Container.MoveChild(ix, tx);
        this.children.Move(ix, tx);
      }
    }

    /// <summary>
    /// Refilters this node whenever a child's own visible children change.
    /// </summary>
    private void ViewLayers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      this.viewChildren.Refresh();
    }

    /// <summary>
    /// Selects the View Container that corresponds to the specified Map Container.
    /// </summary>
    /// <param name="child"></param>
    public void SelectChild(MapContainer child)
    {
      // Expanding first populates the child views so the lookup below can find the model's child.
      // A child with no view is ignored.
      if (!this.IsExpanded)
      {
        this.IsExpanded = true;
      }
      ViewMapContainer viewContainer = this.children.FirstOrDefault(i => i.Container == child);
      if (viewContainer != null)
      {
        viewContainer.IsSelected = true;
      }
    }

    /// <summary>
    /// Outstanding communication tasks as name and status pairs in start order. The most recent
    /// one's status is displayed.
    /// </summary>
    IList<Tuple<string, string>> comtasks = new List<Tuple<string, string>>();

    /// <summary>
    /// Names are not checked for duplicates, so each start adds a new entry.
    /// </summary>
    public void StartCommTask(string taskname, string status)
    {
      this.comtasks.Add(Tuple.Create(taskname, status));
      this.Status = status;
      this.CommState = RemoteCommState.COMMUNICATING;
    }

    public void StopCommTask(string taskname)
    {
      // Removes the first entry with this name, and an unknown name changes nothing. Example:
      // start A, start B, stop B shows A's status again. Stopping A then sets ONLINE, or OFFLINE
      // if LastCommunicationError is set.
      var task = this.comtasks.FirstOrDefault(i => i.Item1 == taskname);
      if (task != null)
      {
        this.comtasks.Remove(task);
        if (this.comtasks.Count == 0)
        {
          // We've completed our last task, show either ONLINE or OFFLINE now.
          this.CommState = string.IsNullOrEmpty(this.LastCommunicationError) ? RemoteCommState.ONLINE : RemoteCommState.OFFLINE;
          this.Status = string.Empty;
        }
        else
        {
          // Restore the previous status to the most recently added task.
          this.Status = this.comtasks.Last().Item2;
        }
      }
    }

    /// <summary>
    /// Builds the slash-separated title path from the root container down to this one, e.g.
    /// "Category/Server/Layer".
    /// </summary>
    public override string ToString()
    {
      var result = new List<string>();
      result.Add(this.Container.Title);
      var container = this.Container.Parent;
      while (container != null)
      {
        result.Add(container.Title);
        container = container.Parent;
      }
      result.Reverse();
      return string.Join("/", result.ToArray());
    }

    [field: NonSerializedAttribute()]
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Compares with object.Equals, so nulls and boxed values compare by value. The return value
    /// tells IsExpanded and IsSelected whether to run their side effects.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propName = null)
    {
      if (object.Equals(storage, value))
      {
        return false;
      }

      storage = value;
      this.OnPropertyChanged(propName);
      return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string propName = null)
    {
      PropertyChangedEventHandler handler = this.PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propName));
      }
    }
  }
}
