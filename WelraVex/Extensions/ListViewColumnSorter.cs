namespace WelraVex.Extensions
{
    using System.Windows.Forms;
    using System.Collections;
    using System.Globalization;

    /// <summary>
    /// This class was copied from https://msdn.microsoft.com/en-us/library/ms996467.aspx
    /// </summary>
    internal class ListViewColumnSorter :IComparer {
        /// <summary>
        /// Specifies the column to be sorted
        /// </summary>
        private int sortColumn;
        /// <summary>
        /// Specifies the order in which to sort (i.e. 'Ascending').
        /// </summary>
        private SortOrder sortOrder;
        /// <summary>
        /// Case insensitive comparer object
        /// </summary>
        private Comparer listViewItemComparer;

        /// <summary>
        /// Gets or sets the number of the column to which to apply the sorting operation (Defaults to '0').
        /// </summary>
        public int SortColumn
        {
            // The setter does not check the range; an index beyond an item's subitems makes
            // Compare fall into its catch and return 0.
            set
            {
                this.sortColumn = value;
            }
            get
            {
                return this.sortColumn;
            }
        }

        /// <summary>
        /// Gets or sets the order of sorting to apply (for example, 'Ascending' or 'Descending').
        /// </summary>
        public SortOrder Order
        {
            set
            {
                this.sortOrder = value;
            }
            get
            {
                return this.sortOrder;
            }
        }

        /// <summary>
        /// Initializes a new instance of the ListViewColumnSorter class.
        /// </summary>
        public ListViewColumnSorter()
        {
            this.sortColumn = 0;
            this.sortOrder = SortOrder.None;
            // The Comparer uses the current UI culture for string comparison.
            this.listViewItemComparer = new Comparer(CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// When both subitems carry a Tag, the Tags are compared, which allows typed sorting such
        /// as numbers or dates; otherwise the display text is compared.
        /// </summary>
        public int Compare(object x, object y)
        {
            try
            {
                var listViewItemX = (ListViewItem)x;
                var listViewItemY = (ListViewItem)y;

                int compareResult = 0;
                if (listViewItemX.SubItems[this.sortColumn].Tag != null && listViewItemY.SubItems[this.sortColumn].Tag != null)
                {
                    compareResult = this.listViewItemComparer.Compare(listViewItemX.SubItems[this.sortColumn].Tag,
                        listViewItemY.SubItems[this.sortColumn].Tag);
                }
                else
                {
                    compareResult = this.listViewItemComparer.Compare(listViewItemX.SubItems[this.sortColumn].Text,
                        listViewItemY.SubItems[this.sortColumn].Text);
                }

                // SortOrder.None makes every pair equal, so the existing order is left in whatever
                // order the sort algorithm produces.
                if (this.sortOrder == SortOrder.Ascending)
                    return compareResult;
                
                if (this.sortOrder == SortOrder.Descending)
                    return (-compareResult);
                
                return 0;

            }
            catch
            {
                // Any failure counts as equal, for example a non-ListViewItem argument, a missing
                // subitem, or Tags that cannot be compared with each other.
                return 0;
            }
        }
    }
}
