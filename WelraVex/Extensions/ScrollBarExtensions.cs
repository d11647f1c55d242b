/*
 * Reports whether a control's vertical or horizontal scroll bar is visible. Controls derived from
 * ScrollableControl answer from their scroll properties. Other controls are queried through the
 * Win32 GetScrollBarInfo call, which fills a SCROLLBARINFO laid out to match the native structure.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WelraVex.Extensions;

internal static class ScrollBarExtensions
{
    /// <summary>
    /// Object ids passed to GetScrollBarInfo to pick the horizontal or vertical bar; as signed
    /// values they are -6 and -5.
    /// </summary>
    public const uint OBJID_HSCROLL = 0xFFFFFFFA;
    public const uint OBJID_VSCROLL = 0xFFFFFFFB;

    public enum Position
    {
        Vertical,
        Horizontal
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SCROLLBARINFO
    {
        public int cbSize;
        public RECT rcScrollBar;
        public int dxyLineButton;
        public int xyThumbTop;
        public int xyThumbBottom;
        public int reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public int[] rgstate;
    }
    
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetScrollBarInfo(IntPtr hWnd, uint idObject, ref SCROLLBARINFO psbi);

    public static bool IsScrollbarVisible(this Control c, Position position)
    {
        switch (c)
        {
            case ScrollableControl scrollable:
            {
                return (position) switch
                {
                    Position.Vertical => scrollable.VerticalScroll.Visible,
                    Position.Horizontal => scrollable.HorizontalScroll.Visible,
                    _ => throw new ArgumentOutOfRangeException(nameof(position))
                };
            }
            default:
                return ReadScrollBarVisible(c, position);
        }

        bool ReadScrollBarVisible(Control control, Position pos)
        {
            var info = new SCROLLBARINFO();
            // The native call expects cbSize to hold the structure's marshaled size before it
            // fills the rest.
            info.cbSize = Marshal.SizeOf(info);

            var wParam = pos switch
            {
                Position.Vertical => OBJID_VSCROLL,
                Position.Horizontal => OBJID_HSCROLL,
                _ => throw new ArgumentOutOfRangeException(nameof(position))
            };
            // A zero return means the call failed; a warning is reported and the bar is treated as
            // hidden.
            if (GetScrollBarInfo(control.Handle, wParam, ref info) is 0)
            {
                ExceptionHandler.Warn(new Exception("Unable to retrieve ScrollBarInfo"), "ScrollBarInfoRead", "Horizontal", false);
                return false;
            }
            // The first rgstate entry describes the bar as a whole; zero means no state flags are
            // set, so any flag, such as invisible or unavailable, counts as not visible.
            return info.rgstate[0] == 0;
        }
    }
}
