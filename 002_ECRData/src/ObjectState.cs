using System.Collections.ObjectModel;

namespace ECRData
{
    /// <summary>
    /// Tracked state of a data object. The entities use Detached/Unchanged/Added/Deleted/Modified/
    /// Undefined; the manager's grids use saved/updated/added/deleted/none and None/Read/BindingUpd.
    /// </summary>
    public enum ObjectState
    {
        Undefined,
        Detached,
        Unchanged,
        Added,
        Deleted,
        Modified,
        None,
        Read,
        BindingUpd,
        none,
        saved,
        updated,
        added,
        deleted
    }

    public interface IDataObjectState
    {
        ObjectState State { get; set; }
    }

    /// <summary>
    /// Collection of data objects, bound as ItemsSource. Add marks an item with no tracked state
    /// (Detached or Undefined) as Added; callers that must keep the state read it before Add and
    /// write it back after.
    /// </summary>
    public class ObjectCollection<T> : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            IDataObjectState o = item as IDataObjectState;
            if (o != null && (o.State == ObjectState.Detached || o.State == ObjectState.Undefined))
                o.State = ObjectState.Added;
            base.InsertItem(index, item);
        }
    }
}
