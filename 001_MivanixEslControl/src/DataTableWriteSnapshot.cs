/*
 * Takes a snapshot of a DataTable's pending changes so a write can run against a separate copy,
 * then folds the write's outcome back into the source table. Create locks the source table and
 * copies every row that is not Unchanged into a schema clone. For each such row it records the row
 * reference, its state, its values and a primary-key string, and it deep-copies the column change
 * flags. While the write runs, the source table's delete and clear events fill a set of deleted
 * rows. AcceptPersistedRows then takes the same lock and accepts rows whose state and values still
 * match the snapshot. It turns edited inserts into updates and keeps deletes made during the write
 * pending; Dispose detaches the handlers and disposes the clone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Mivanix.EslControl
{
    // Write operations commit against a schema-only clone and later reconcile
    // successful acknowledgements into the caller's table under its lock.
    internal sealed class DataTableWriteSnapshot : IDisposable
    {
        private readonly DataTable _sourceTable;
        private readonly List<SourceRowSnapshot> _sourceRows;
        private readonly bool _acceptChanges;
        /// <summary>
        /// Rows the caller deleted in the source table after the snapshot, filled by
        /// SourceRowDeleted and emptied when the table is cleared.
        /// </summary>
        private readonly HashSet<DataRow> _deletedRows = new HashSet<DataRow>();
        /// <summary>
        /// Once set, no staged row counts as deleted by the caller any more.
        /// </summary>
        private bool _sourceCleared;

        internal DataTable Table { get; }
        /// <summary>
        /// Copy of the caller's change flags, keyed by the string from BuildPrimaryKey, with one
        /// flag per column.
        /// </summary>
        internal Dictionary<string, bool[]> ChangeList { get; }

        private DataTableWriteSnapshot(
            DataTable sourceTable,
            DataTable table,
            Dictionary<string, bool[]> changeList,
            List<SourceRowSnapshot> sourceRows,
            bool acceptChanges)
        {
            _sourceTable = sourceTable;
            Table = table;
            ChangeList = changeList;
            _sourceRows = sourceRows;
            _acceptChanges = acceptChanges;

            // The events matter only to AcceptPersistedRows, which returns at once without
            // acceptChanges.
            if (acceptChanges)
            {
                _sourceTable.RowDeleted += SourceRowDeleted;
                _sourceTable.TableCleared += SourceTableCleared;
            }
        }

        internal static DataTableWriteSnapshot Create(
            DataTable dataTable,
            Dictionary<string, bool[]> changeList,
            bool acceptChanges)
        {
            lock (dataTable)
            {
                // Clone copies the schema without rows; ImportRow below keeps each row's state and
                // original values, so the clone carries the same Added, Modified and Deleted rows
                // into the write.
                var tx = dataTable.Clone();
                var sourceRows = new List<SourceRowSnapshot>();
                // Each flag array is copied, so the caller's later flag changes don't reach the
                // snapshot.
                var changeListSnapshot = changeList?.ToDictionary(
                    entry => entry.Key,
                    entry => entry.Value?.ToArray());

                var primaryKey = dataTable.PrimaryKey.Length == 0
                    ? null
                    : dataTable.PrimaryKey;
                foreach (var row in dataTable.Rows
                    .Cast<DataRow>()
                    .Where(row => row.RowState != DataRowState.Unchanged)
                    .ToList())
                {
                    tx.ImportRow(row);
                    // Without a primary key the key is null, so no change flags are cleared or set
                    // for these rows.
                    var key = primaryKey == null ? null : BuildPrimaryKey(row, primaryKey);
                    sourceRows.Add(new SourceRowSnapshot
                    {
                        Row = row,
                        State = row.RowState,
                        Values = GetRowValues(row),
                        ChangeListKey = key
                    });
                }

                return new DataTableWriteSnapshot(
                    dataTable,
                    tx,
                    changeListSnapshot,
                    sourceRows,
                    acceptChanges);
            }
        }

        // Staged rows may have been replaced while the write is in flight. Tombstone
        // targeted rows remain recoverable even if newly staged rows reused them.
        internal void AcceptPersistedRows(Dictionary<string, bool[]> sourceChangeList)
        {
            if (!_acceptChanges)
            {
                return;
            }

            lock (_sourceTable)
            {
                foreach (var staged in _sourceRows)
                {
                    // A staged row counts as deleted in flight only if the caller deleted it after
                    // the snapshot and it was not already staged as a delete. For example, a
                    // staged Added row deleted by the caller becomes Detached, yet its insert was
                    // persisted, so a delete must stay pending.
                    var deletedByCaller = !_sourceCleared
                        && _deletedRows.Contains(staged.Row)
                        && staged.State != DataRowState.Deleted;
                    if (deletedByCaller
                        && (staged.Row.RowState == DataRowState.Detached
                            || staged.Row.RowState == DataRowState.Deleted))
                    {
                        PreservePendingDelete(staged, sourceChangeList);
                        continue;
                    }

                    // Any other Detached row no longer belongs to the table and is left alone.
                    if (staged.Row.RowState == DataRowState.Detached)
                    {
                        continue;
                    }

                    var valuesMatch = ValuesMatchPersistedSnapshot(staged);
                    // The insert was persisted but the row was edited since. Accepting and then
                    // calling SetModified turns it into an update with its current values, so a
                    // row staged Added with Name "A" and now "B" moves from Added to Modified.
                    if (staged.State == DataRowState.Added
                        && staged.Row.RowState == DataRowState.Added
                        && !valuesMatch)
                    {
                        staged.Row.AcceptChanges();
                        staged.Row.SetModified();
                    }
                    else if (staged.Row.RowState == staged.State
                        && valuesMatch)
                    {
                        staged.Row.AcceptChanges();
                        if (sourceChangeList != null
                            && staged.ChangeListKey != null
                            && ChangeList != null
                            && ChangeList.TryGetValue(staged.ChangeListKey, out var stagedFlags)
                            && sourceChangeList.TryGetValue(staged.ChangeListKey, out var sourceFlags))
                        {
                            // Flags the write sent are cleared in the source, while flags the
                            // caller set afterwards stay. Only the columns both arrays have are
                            // visited.
                            for (var col = 0; col < Math.Min(sourceFlags.Length, stagedFlags.Length); col++)
                            {
                                if (stagedFlags[col])
                                {
                                    sourceFlags[col] = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void SourceRowDeleted(object sender, DataRowChangeEventArgs e)
        {
            // Records the row so AcceptPersistedRows can tell which staged rows the caller deleted
            // during the write.
            if (e.Action == DataRowAction.Delete)
            {
                _deletedRows.Add(e.Row);
            }
        }

        private void SourceTableCleared(object sender, DataTableClearEventArgs e)
        {
            _sourceCleared = true;
            _deletedRows.Clear();
        }

        // Return the persisted rows in their original pre-write state even when the
        // caller replaced or cleared the table while the write was still in flight.
        private void PreservePendingDelete(SourceRowSnapshot sourceRow, Dictionary<string, bool[]> sourceChangeList)
        {
            // Looks for a row in the current table with the deleted row's key, such as one the
            // caller added in its place.
            var primaryKey = _sourceTable.PrimaryKey;
            if (primaryKey.Length > 0)
            {
                var key = primaryKey
                    .Select(column => sourceRow.Values[column.Ordinal])
                    .ToArray();
                var sourceRowAfterWrite = _sourceTable.Rows.Find(key);
                if (sourceRowAfterWrite != null)
                {
                    // The key already exists in storage after the write, so the replacement is
                    // marked Modified and all its flags are set. The next write then sends every
                    // column as an update instead of a second insert.
                    if (sourceRowAfterWrite.RowState == DataRowState.Added)
                    {
                        sourceRowAfterWrite.AcceptChanges();
                        sourceRowAfterWrite.SetModified();
                        if (sourceChangeList != null
                            && sourceRow.ChangeListKey != null
                            && sourceChangeList.TryGetValue(sourceRow.ChangeListKey, out var flags)
                            && flags != null)
                        {
                            for (var col = 0; col < flags.Length; col++)
                            {
                                flags[col] = true;
                            }
                        }
                    }

                    // AcceptChanges on a Deleted row removes it from the table, leaving the
                    // replacement to stand for that key.
                    if (sourceRow.Row.RowState == DataRowState.Deleted)
                    {
                        sourceRow.Row.AcceptChanges();
                    }
                    return;
                }
            }

            // With no replacement, a row still in Deleted state already carries the pending
            // delete.
            if (sourceRow.Row.RowState == DataRowState.Deleted)
            {
                return;
            }

            // A Detached row has lost its values, so one is rebuilt from the snapshot. It is
            // accepted to give it an Original version, then deleted and imported, which leaves a
            // Deleted row in the source table for the next write.
            using var original = Table.Clone();
            var restored = original.Rows.Add(sourceRow.Values);
            restored.AcceptChanges();
            restored.Delete();
            _sourceTable.ImportRow(restored);
        }

        public void Dispose()
        {
            lock (_sourceTable)
            {
                _sourceTable.RowDeleted -= SourceRowDeleted;
                _sourceTable.TableCleared -= SourceTableCleared;
            }
            // Only the clone is disposed; the source table stays with the caller.
            Table.Dispose();
        }

        private static bool ValuesMatchPersistedSnapshot(SourceRowSnapshot sourceRow)
        {
            var current = GetRowValues(sourceRow.Row);
            if (current.Length != sourceRow.Values.Length)
                return false;

            for (var i = 0; i < current.Length; i++)
            {
                if (!ValuesEqual(current[i], sourceRow.Values[i]))
                    return false;
            }

            return true;
        }

        private static bool ValuesEqual(object left, object right)
        {
            // Byte arrays are compared by content, because GetRowValues copies them and Equals
            // would compare references.
            if (left is byte[] leftBytes && right is byte[] rightBytes)
                return leftBytes.SequenceEqual(rightBytes);

            return object.Equals(left, right);
        }

        private static object[] GetRowValues(DataRow row)
            => row.Table.Columns.Cast<DataColumn>()
                .Select(column => CloneMutableValue(GetSafeRowValue(row, column)))
                .ToArray();

        private static object CloneMutableValue(object value)
        {
            // Byte arrays are copied so later edits to the row's array can't alter the snapshot;
            // other values are kept as they are.
            return value is byte[] bytes ? bytes.ToArray() : value;
        }

        /// <summary>
        /// For example, key columns Id=3 and Code="A" give "3|A".
        /// </summary>
        private static string BuildPrimaryKey(DataRow row, DataColumn[] primaryKey)
            => string.Join("|", primaryKey.Select(column => GetSafeRowValue(row, column).ToString()));

        /// <summary>
        /// A Deleted row has no current version, so its Original values are read.
        /// </summary>
        private static object GetSafeRowValue(DataRow row, DataColumn column)
            => row.RowState == DataRowState.Deleted
                ? row[column, DataRowVersion.Original]
                : row[column];

        private sealed class SourceRowSnapshot
        {
            internal DataRow Row { get; set; }
            internal DataRowState State { get; set; }
            internal object[] Values { get; set; }
            internal string ChangeListKey { get; set; }
        }
    }
}
