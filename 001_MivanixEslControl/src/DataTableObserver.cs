using System;
using System.Collections.Generic;
using System.Data;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Observes a DataTable for row changes, deletes, and adds.
    /// Lets callers register custom callbacks, while also publishing
    /// an internal DataChangedEvent when rows are added, updated, or deleted.
    /// </summary>
    public class DataTableObserver
    {
        /// <summary>
        /// Raised whenever a row is added ("add"), updated ("upd"),
        /// or deleted ("del").
        /// For deletes, the event handler receives a *cloned row* containing
        /// the data as it was just before deletion.
        /// </summary>
        public event Action<DataRow, string> DataChangedEvent;

        private readonly DataTable _dataTable;
        private readonly Dictionary<DataRow, object[]> _deletedRows = new Dictionary<DataRow, object[]>();

        // Lists of user-subscribed callbacks:
        private readonly List<Action<object, DataRowChangeEventArgs>> _rowChangedCallbacks
            = new List<Action<object, DataRowChangeEventArgs>>();

        private readonly List<Action<object, DataRowChangeEventArgs>> _rowDeletingCallbacks
            = new List<Action<object, DataRowChangeEventArgs>>();

        /// <summary>
        /// Constructs a DataTableObserver to watch the specified DataTable.
        /// </summary>
        public DataTableObserver(DataTable dataTable)
        {
            if (dataTable == null)
            {
                throw new ArgumentNullException(nameof(dataTable));
            }
            _dataTable = dataTable;

            // Listen to the DataTable events:
            _dataTable.RowChanged += OnRowChanged;
            _dataTable.RowDeleting += OnRowDeleting;
            _dataTable.RowDeleted += OnRowDeleted;
        }

        /// <summary>
        /// Subscribe to in-depth row changes—if you need your own logic,
        /// in addition to the default "DataChangedEvent."
        /// </summary>
        public void SubscribeToRowChanged(Action<object, DataRowChangeEventArgs> callback)
            => _rowChangedCallbacks.Add(callback);

        /// <summary>
        /// Callbacks run in the order they were added and before the copy of the row is taken; an
        /// exception in a callback stops the delete notification.
        /// </summary>
        public void SubscribeToRowDeleting(Action<object, DataRowChangeEventArgs> callback)
            => _rowDeletingCallbacks.Add(callback);

        private void OnRowChanged(object sender, DataRowChangeEventArgs e)
        {
            // 1) Notify user-provided callbacks
            foreach (var handler in _rowChangedCallbacks)
                handler.Invoke(sender, e);

            // 2) Notify external "DataChangedEvent"
            //    Only "add" or "upd" for RowChanged (since RowState is 
            //    Added or Modified).
            string action = null;
            // Rows that are accepted or unchanged produce no event, so an AcceptChanges call is
            // not reported as an update.
            switch (e.Row.RowState)
            {
                case DataRowState.Added: action = "add"; break;
                case DataRowState.Modified: action = "upd"; break;
                    // We handle "del" separately (RowDeleting/RowDeleted).
            }

            if (action != null)
            {
                DataRow changedRow = CloneSafeRow(e.Row);
                if (changedRow != null)
                {
                    DataChangedEvent?.Invoke(changedRow, action);
                }
            }
        }

        private void OnRowDeleting(object sender, DataRowChangeEventArgs e)
        {
            // 1) Notify user-provided callbacks
            foreach (var handler in _rowDeletingCallbacks)
                handler.Invoke(sender, e);

            // 2) Store a copy of the row BEFORE deletion for later
            //    so we can notify "del" after the row is actually deleted.
            //    Older rows (or rows that are still in Original version) can be copied safely.
            if (e.Row.HasVersion(DataRowVersion.Original))
            {
                // The values are copied now, because a deleted row's current values can no longer
                // be read once RowDeleted fires.
                _deletedRows[e.Row] = (object[])e.Row.ItemArray.Clone();
            }
            // If row is newly added and never committed, it won't have an Original version, 
            // meaning it is effectively "cancelled" rather than "deleted" from the DB sense.
        }

        private void OnRowDeleted(object sender, DataRowChangeEventArgs e)
        {
            // Rows that had no Original version were never stored, so deleting a row that was
            // added and never accepted raises no "del".
            if (_deletedRows.TryGetValue(e.Row, out object[] oldValues))
            {
                // Create a detached clone row with old values
                var deletedClone = e.Row.Table.Clone().NewRow();
                deletedClone.ItemArray = oldValues;

                // 2) Notify external "DataChangedEvent" with "del" action
                //    We pass the *cloned deleted row*, so the caller still
                //    sees the row's contents from right before removal.
                DataChangedEvent?.Invoke(deletedClone, "del");

                // The entry is removed so the dictionary does not keep a reference to every
                // deleted row.
                _deletedRows.Remove(e.Row);
            }
        }

        private DataRow CloneSafeRow(DataRow row)
        {
            try
            {
                // A detached row has nothing current to report, so it raises no event.
                if (row.RowState == DataRowState.Detached)
                    return null;

                // A copy is sent out, so listeners cannot edit the watched table through the row
                // they receive.
                var clone = row.Table.Clone().NewRow();
                clone.ItemArray = row.ItemArray;
                return clone;
            }
            catch (RowNotInTableException)
            {
                return null;
            }
        }
    }
}
