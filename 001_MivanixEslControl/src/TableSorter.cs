using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Sorted view kept over a DataTable. The view follows row changes of the table by itself.
    /// Without sort columns the table's primary key columns are used. It is disposed and rebuilt
    /// whenever the table instance is replaced.
    /// </summary>
    public class TableSorter : IDisposable
    {
        public DataView View { get; private set; }

        public TableSorter(DataTable table) : this(table, table?.PrimaryKey.Select(c => c.Ordinal).ToList())
        {
        }

        public TableSorter(DataTable table, List<int> sortColumns)
        {
            if (table is null)
                return;

            View = new DataView(table);
            if (sortColumns != null && sortColumns.Count > 0)
            {
                View.Sort = string.Join(", ", sortColumns.Select(i => "[" + table.Columns[i].ColumnName.Replace("]", "\\]") + "] ASC"));
            }
        }

        public void Dispose()
        {
            View?.Dispose();
            View = null;
        }
    }
}
