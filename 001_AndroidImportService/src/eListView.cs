using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace AndroidImportService
{
    /// <summary>
    /// ListView whose columns are known by name and type (used by ListItemSorter). ListViewColumns is keyed by
    /// the lower-case column name; each entry gives the column's position in the items and its ColumnType.
    /// A cell's value is the SubItem's Tag when one is set (the raw date or number), else its Text.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class eListView : System.Windows.Forms.ListView
    {
        public class eListViewColumn
        {
            public int Index;
            public ColumnType colType;
        }

        private Dictionary<string, eListViewColumn> mColumns = new Dictionary<string, eListViewColumn>();

        public Dictionary<string, eListViewColumn> ListViewColumns
        {
            get { return mColumns; }
        }

        public object getColumnValue(int itemIndex, string columnName, bool asText)
        {
            ListViewItem.ListViewSubItem sub = this.Items[itemIndex].SubItems[mColumns[columnName.ToLower()].Index];

            if (!asText && sub.Tag != null)
                return sub.Tag;

            return sub.Text;
        }
    }
}
