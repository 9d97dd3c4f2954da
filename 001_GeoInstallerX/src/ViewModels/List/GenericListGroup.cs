using System.Collections.ObjectModel;

namespace GeoInstallerX.ViewModels.List
{
    /// <summary>
    /// One titled group of a grouped list. The group is itself the list of its items, so items
    /// are added to it directly; Title is shown by the group header.
    /// </summary>
    public class GenericListGroup<T> : ObservableCollection<T>
    {
        public string Title { get; }

        public GenericListGroup(string title)
        {
            Title = title;
        }
    }
}
