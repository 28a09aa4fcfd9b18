/*
 * Defines actions on a ViewMapContainer: activating it, starting or cancelling child loading,
 * selecting, adding subcategories or map sources, deleting, renaming, editing, showing or copying
 * info, and managing favorites. Each call takes the container it acts on.
 */
namespace GeodeWPF
{
    public interface IViewMapService
    {
        void ActivateViewMapContainer(ViewMapContainer map);
        void StartLoadChildren(ViewMapContainer map);
        void CancelLoadChildren(ViewMapContainer map);
        void AddSelectedMap(ViewMapContainer map);
        void RemoveSelectedMap(ViewMapContainer map);
        void AddSubCategory(ViewMapContainer map);
        void AddMapSource(ViewMapContainer map);
        void DeleteContainer(ViewMapContainer map);
        void RenameContainer(ViewMapContainer map);
        void EditContainer(ViewMapContainer map);
        void ShowInfo(ViewMapContainer map);
        void CopyInfoToClipboard(ViewMapContainer map);
        void AddFavorite(ViewMapContainer map);
        void RemoveFavorite(ViewMapContainer map);
    }
}
