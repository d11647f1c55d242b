/*
 * Extension helpers for WinForms list views: header sort arrows set through Win32 header messages,
 * a column-click handler that toggles sorting through ListViewColumnSorter, column scaling, double
 * buffering by reflection and a status watermark image. ColumnClick updates the sorter, sorts,
 * then calls SetSortIcon so the header arrow matches. SetBackgroundImage prepares a scaled bitmap
 * and hands it to LV_BKGND.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WelraVex.Properties;

namespace WelraVex.Extensions
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal static class ListViewExtensions
    {
        /// <summary>
        /// Picks the watermark resource in SetBackgroundImage; None and any unlisted value use the
        /// blank image.
        /// </summary>
        public enum BackgroundImageType
        {
            Success,
            Warning,
            Error,
            Info,
            None,
        }

        public const int LVM_FIRST = 0x1000;
        public const int LVM_GETHEADER = LVM_FIRST + 31;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public const int HDM_FIRST = 0x1200;
        public const int HDM_GETITEM = HDM_FIRST + 11;
        public const int HDM_SETITEM = HDM_FIRST + 12;

        /// <summary>
        /// The sequential layout mirrors the native header item structure passed by reference to
        /// HDM_GETITEM and HDM_SETITEM, so the fields must keep this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 8)]
        public struct HDITEM
        {
            [Flags]
            public enum Mask
            {
                Format = 0x4 // HDI_Format
            };

            [Flags]
            public enum Format
            {
                SortDown = 0x200, // HDF_SORTDOWN
                SortUp = 0x400 // HDF_SORTUP
            };

            public Mask mask;
            public int cxy;
            [MarshalAs(UnmanagedType.LPTStr)] public string pszText;
            public IntPtr hbm;
            public int cchTextMax;
            public Format fmt;
            public IntPtr lParam;
            // _WIN32_IE >= 0x0300 
            public int iImage;
            public int iOrder;
            // _WIN32_IE >= 0x0500
            public uint type;
            public IntPtr pvFilter;
            // _WIN32_WINNT >= 0x0600
            public uint state;
        };

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, ref HDITEM lParam);

        /// <summary>
        /// Walks every column, reading its format flags, clearing both sort arrows and setting only
        /// the one for columnIndex and order; SortOrder.None or an index outside the columns clears
        /// all arrows.
        /// </summary>
        public static void SetSortIcon(this ListView listViewControl, int columnIndex, SortOrder order)
        {
            // The header control is a separate window, so its handle is fetched from the list view
            // before item messages can be sent.
            var columnHeader = SendMessage(listViewControl.Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);

            for (var columnNumber = 0; columnNumber <= listViewControl.Columns.Count - 1; columnNumber++)
            {
                var columnPtr = new IntPtr(columnNumber);
                // With the mask set to Format, only the fmt field is read and written, which
                // leaves text, width and image untouched.
                var item = new HDITEM
                {
                    mask = HDITEM.Mask.Format
                };

                // A zero return from either message throws Win32Exception and stops the loop, with
                // earlier columns already updated.
                if (SendMessage(columnHeader, HDM_GETITEM, columnPtr, ref item) == IntPtr.Zero)
                    throw new Win32Exception();

                if (order != SortOrder.None && columnNumber == columnIndex)
                    switch (order)
                    {
                        case SortOrder.Ascending:
                            item.fmt &= ~HDITEM.Format.SortDown;
                            item.fmt |= HDITEM.Format.SortUp;
                            break;
                        case SortOrder.Descending:
                            item.fmt &= ~HDITEM.Format.SortUp;
                            item.fmt |= HDITEM.Format.SortDown;
                            break;
                    }
                else
                    item.fmt &= ~(HDITEM.Format.SortDown | HDITEM.Format.SortUp);

                if (SendMessage(columnHeader, HDM_SETITEM, columnPtr, ref item) == IntPtr.Zero)
                    throw new Win32Exception();
            }
        }

        /// <summary>
        /// Assumes the list's ListViewItemSorter is empty or a ListViewColumnSorter; any other
        /// comparer makes the cast throw.
        /// </summary>
        public static void ColumnClick(object sender, ColumnClickEventArgs e) {
            var listView = (ListView)sender;
            // Determine if clicked column is already the column that is being sorted.
            ListViewColumnSorter lvwColumnSorter;
            if (listView.ListViewItemSorter == null)
            {
                lvwColumnSorter = new ListViewColumnSorter();
                listView.ListViewItemSorter = lvwColumnSorter;
            }
            else
            {
                lvwColumnSorter = (ListViewColumnSorter) listView.ListViewItemSorter;
            }

            // A new sorter starts at column 0 with no order, so a first click on column 0 gives
            // Ascending. Clicking column 2 switches to it in ascending order, and a second click
            // there makes it Descending.
            if (e.Column == lvwColumnSorter.SortColumn) {
                // Reverse the current sort direction for this column.
                if (lvwColumnSorter.Order == SortOrder.Ascending) {
                    lvwColumnSorter.Order = SortOrder.Descending;
                } else {
                    lvwColumnSorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                lvwColumnSorter.SortColumn = e.Column;
                lvwColumnSorter.Order = SortOrder.Ascending;
            }

            // Perform the sort with these new sort options.
            listView.Sort();
            listView.SetSortIcon(lvwColumnSorter.SortColumn, lvwColumnSorter.Order);
        }

        /// <summary>
        /// Scale a ListView, like a TableLayoutPanel, DataGridViewColumn, Form, VbPanel, etc.
        /// </summary>
        public static void ScaleColumns(this ListView listview, SizeF factor)
        {
            foreach (ColumnHeader column in listview.Columns)
            {
                // Only the width factor is used; a 120-pixel column with factor 1.25 becomes 150.
                column.Width = (int)Math.Round((column.Width * factor.Width));
            }
        }

        /// <summary>
        /// DoubleBuffered is a protected Control property, so it is set by reflection; any
        /// exception is ignored and the control keeps its setting.
        /// </summary>
        public static void DoubleBuffered(this Control control, bool enable)
        {
            try
            {
                var propInfo = control.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                propInfo.SetValue(control, enable, null);
            } catch (Exception e)
            {
            }
        }

        [SuppressMessage("Usage", "CC0022:Should dispose object", Justification = "This is being done in the NEXT call")]
        public static void SetBackgroundImage(this ListView listView, BackgroundImageType imageType)
        {
            // Scales the image to fit maxWidth by maxHeight while keeping its aspect ratio, then
            // draws it at the top-left of a bitmap padded on the right and bottom with the
            // background colour.
            Bitmap PrepImage(Image image, int maxWidth, int maxHeight, Color bgColor,
                int rightOffset, int bottomOffset)
            {
                // For a 400 by 300 client area, maxHeight is 150. A 100 by 100 image gives ratio
                // min(4, 1.5) = 1.5, so it is drawn at 150 by 150 on a 160 by 165 bitmap.
                var ratio = Math.Min((double)maxWidth / image.Width, (double)maxHeight / image.Height);

                var newWidth = (int)(image.Width * ratio);
                var newHeight = (int)(image.Height * ratio);

                var newImage = new Bitmap(newWidth + rightOffset, newHeight + bottomOffset);
                using (var graphic = Graphics.FromImage(newImage))
                using (var brush = new SolidBrush(bgColor))
                {
                    graphic.Clear(bgColor);
                    graphic.DrawImage(image, 0, 0, newWidth, newHeight);

                    return newImage;
                }
            }

            var imageSource = imageType switch
            {
                BackgroundImageType.Success => Resources.dialog_watermark_success_50,
                BackgroundImageType.Warning => Resources.dialog_watermark_warn_50,
                BackgroundImageType.Error   => Resources.dialog_watermark_error_50,
                BackgroundImageType.Info    => Resources.dialog_watermark_info_50,
                _ => Resources.dialog_watermark_blank_50
            };

            // The prepared bitmap is disposed after LV_BKGND turns it into a GDI handle.
            using (var image = PrepImage(imageSource, listView.ClientRectangle.Width,
                listView.ClientRectangle.Height / 2, listView.BackColor, 10, 15))
                LV_BKGND.SetLVBackground(listView, image);
        }

    }
}
