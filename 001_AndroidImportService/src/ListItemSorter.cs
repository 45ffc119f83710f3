/*
 * Orders ListView rows by one named column for an IComparer-based sort. The column's declared type
 * in the owning eListView decides whether cell values are compared as dates, as decimals or as
 * text. The sign of the result is flipped for descending order.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace AndroidImportService
{
    [ComVisible(false)]
    public class ListItemSorter : IComparer
    {
        private eListView lvw;
        // Specifies the column to be sorted
        private string mcolname;

        private SortOrder mSortOrder;

        public ListItemSorter(eListView list, string ColumnName, SortOrder sortOrder)
            : base()
        {
            lvw = list;
            mcolname = ColumnName;
            mSortOrder = sortOrder;
        }

        public int Compare(object x, object y)
        {
            int retval = 0;
            ListViewItem ColumnX = (ListViewItem)x;
            ListViewItem ColumnY = (ListViewItem)y;
            // The type lookup uses the lowercased column name, while getColumnValue receives the
            // name exactly as given.
            if (lvw.ListViewColumns[mcolname.ToLower()].colType == ColumnType.colDateTime)
            {
                System.DateTime dtX = MainMod.drDateTime(lvw.getColumnValue(ColumnX.Index, mcolname, false));
                System.DateTime dtY = MainMod.drDateTime(lvw.getColumnValue(ColumnY.Index, mcolname, false));
                retval = DateTime.Compare(dtX, dtY);
            }
            else if (lvw.ListViewColumns[mcolname.ToLower()].colType == ColumnType.colValor)
            {
                decimal dcX = MainMod.drdecimal(lvw.getColumnValue(ColumnX.Index, mcolname, false));
                decimal dcY = MainMod.drdecimal(lvw.getColumnValue(ColumnY.Index, mcolname, false));
                retval = decimal.Compare(dcX, dcY);
            }
            else
            {
                var X = lvw.getColumnValue(ColumnX.Index, mcolname, true).ToString();
                var Y = lvw.getColumnValue(ColumnY.Index, mcolname, true).ToString();
                retval = string.Compare(X, Y);
            }
            // Negating the result reverses the order. For example, a date comparison of -1 becomes
            // 1, so later dates sort first.
            if (mSortOrder == SortOrder.Descending)
                retval *= -1;
            return retval;
        }

    }
}
