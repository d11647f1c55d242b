/*
 * Sets a bitmap as a list view's watermark background by sending LVM_SETBKIMAGE with an LVBKIMAGE
 * record.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelraVex.Extensions
{
    internal static class LV_BKGND
    {
        private const int LVM_FIRST = 0x1000;
        private const int LVM_SETBKIMAGE = LVM_FIRST + 68;
        private const int LVBKIF_TYPE_WATERMARK = 0x10000000;
        private const int LVBKIF_FLAG_ALPHABLEND = 0x20000000;

        /// <summary>
        /// Field order and types follow the native LVBKIMAGE structure, since the instance is
        /// marshaled sequentially as the message's lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class LVBKIMAGE
        {
            public int ulFlags;
            public IntPtr hbm;

            public string pszImage;

            public int cchImageMax;
            public int xOffsetPercent, yOffsetPercent;
        }

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hwnd, uint msg, uint wParam, LVBKIMAGE lParam);

        /// <summary>
        /// Does nothing for a null list, a null bitmap or a disposed list. The image is passed as a
        /// GDI bitmap handle from GetHbitmap, so the caller may dispose the Bitmap afterwards.
        /// </summary>
        public static void SetLVBackground(ListView lv, Bitmap bmp)
        {
            if (lv == null || bmp == null || lv.IsDisposed) return;

            SendMessage(lv.Handle,
                LVM_SETBKIMAGE,
                0,
                new LVBKIMAGE
                {
                    pszImage = "",
                    cchImageMax = 0,
                    hbm = bmp.GetHbitmap(),
                    ulFlags = LVBKIF_TYPE_WATERMARK,
                    xOffsetPercent = 100,
                    yOffsetPercent = 100
                });
        }
    }
}
