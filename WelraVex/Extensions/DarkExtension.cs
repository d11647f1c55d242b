/*
 * Applies a dark color scheme to Windows Forms UI when the settings call for it. ShouldUseDarkMode
 * reads the theme setting. For the SSMS option, it asks the host shell for its current theme
 * through a service lookup and reflection. ApplyTheme on a form recolors the control tree
 * recursively with Darken. ApplyTheme on a Color maps a fixed set of colors to tones readable on
 * dark backgrounds. Errors while detecting the theme or recoloring are logged, not thrown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using SSMSAddin.Utilities;
using WelraVex.Forms;

namespace WelraVex.Extensions;

internal static class DarkExtension
{
    /// <summary>
    /// Default background and text for controls recolored by Darken; PANEL_TEXT is also the
    /// fallback color in ApplyTheme for colors.
    /// </summary>
    private static readonly Color PANEL_BG = Color.FromArgb(37, 37, 38);
    private static readonly Color PANEL_TEXT = Color.FromArgb(199, 199, 199);
    private static readonly Color PANEL_HIGHLIGHT = Color.FromArgb(128, 0, 128);

    /// <summary>
    /// Defaults for Darken's alternate colors, which are used only to paint ListView column
    /// headers.
    /// </summary>
    private static readonly Color MENU_BG = Color.FromArgb(27, 27, 28);
    private static readonly Color MENU_TEXT = Color.FromArgb(241, 241, 241);
    private static readonly Color MENU_HIGHLIGHT = Color.FromArgb(51, 51, 52);

    /// <summary>
    /// Only the SSMS setting needs a runtime check; Dark forces dark mode and any other value turns
    /// it off.
    /// </summary>
    private static bool ShouldUseDarkMode()
    {
        var theme = Settings.CurrentSettings.Theme;
        switch (theme)
        {
            case Settings.Theme_Type.SSMS: return CurrentSsmsThemeIsDark();
            case Settings.Theme_Type.Dark: return true;
            default: return false;
        }
    }
    
    private static bool CurrentSsmsThemeIsDark()
    {
        try
        {
            // Looks up a shell service by a fixed GUID; a null result skips the theme checks and
            // the method returns false.
            var iVsUIShellVariable = ServiceCache.ServiceProvider.GetService(new Guid("0D915B59-2ED7-472A-9DE8-9161737EA1C5"));
            if (iVsUIShellVariable is not null)
            {
                // The theme object is read from a non-public property and used dynamically; any
                // failure while reading it lands in the catch below and yields false.
                dynamic currentTheme = ReflectionPropertyHelper.GetPrivatePropertyValue<dynamic>(iVsUIShellVariable, "CurrentTheme");
                // A theme counts as dark if its id equals the fixed GUID, or else if its name
                // contains "Dark" with case-sensitive matching, so "Dark Blue" passes and "dark"
                // does not.
                if (currentTheme?.ThemeId is Guid g && g == Guid.Parse("e8fe5e5a-4775-4ce2-9930-23558dcab0df")) return true;
                switch (currentTheme?.Name as string)
                {
                    case { } name when name.Contains("Dark"):
                        return true;
                }
            }
        }
        catch (Exception ex)
        {
            ex.Log();
        }
        return false;
    }
    /// <summary>
    /// Null colors fall back to the panel and menu defaults. Child controls are called with only
    /// the depth passed on, so they always get the defaults, not the caller's colors.
    /// </summary>
    private static void Darken(this Control control,
        Color? bg = null, Color? text = null, Color? bgAlt = null, Color? textAlt = null, int depth = 0)
    {
        try
        {
            var bgColor = bg ?? PANEL_BG;
            var fgColor = text ?? PANEL_TEXT;
            var bgAltColor = bgAlt ?? MENU_BG;
            var textAltColor = textAlt ?? MENU_TEXT;
            var linkColor = Color.FromArgb(126, 126, 209);
            
            // Labels with a Transparent back color keep it so their parent shows through; every
            // other control gets the dark background.
            if (control is not Label || control.BackColor != Color.Transparent)
                control.BackColor = bgColor;

            control.ForeColor = fgColor;

            switch (control)
            {
                case Button b:
#pragma warning disable CA1416 // Validate platform compatibility
                    b.FlatStyle = FlatStyle.Flat;
#pragma warning restore CA1416 // Validate platform compatibility
                    break;
                case TextBox t:
#pragma warning disable CA1416 // Validate platform compatibility
                    t.BorderStyle = BorderStyle.FixedSingle;
#pragma warning restore CA1416 // Validate platform compatibility
                    break;
                case LinkLabel l:
#pragma warning disable CA1416 // Validate platform compatibility
                    l.LinkColor = linkColor;
#pragma warning restore CA1416 // Validate platform compatibility
                    break;
                case ComboBox cb:
#pragma warning disable CA1416 // Validate platform compatibility
                    cb.FlatStyle = FlatStyle.Flat;
#pragma warning restore CA1416 // Validate platform compatibility
                    break;
                case CheckBox cb and { Appearance: Appearance.Button }:
#pragma warning disable CA1416 // Validate platform compatibility
                    cb.FlatStyle = FlatStyle.Flat;
                    cb.FlatAppearance.BorderColor = fgColor;
                    cb.FlatAppearance.CheckedBackColor = bgColor;
#pragma warning restore CA1416 // Validate platform compatibility
                    break;
                case ListView lv:
#pragma warning disable CA1416 // Validate platform compatibility
                    lv.GridLines = false;
                    lv.OwnerDraw = true;
                    // Owner drawing is enabled so that headers can be painted; items and subitems
                    // still draw themselves by default.
                    lv.DrawItem += (sender, e) => { e.DrawDefault = true; };
                    lv.DrawSubItem += (sender, e) => { e.DrawDefault = true; };
                    lv.DrawColumnHeader += (sender, e) =>
                    {
                        // Fills the header with the alternate background and draws its text. For
                        // every column except the first, it draws a separator in the main
                        // background color along the left edge.
                        using var b = new SolidBrush(bgAltColor);
                        e.Graphics.FillRectangle(b, e.Bounds);
                        DrawHeaderText(e, textAltColor);
                        if (e.ColumnIndex > 0)
                            using (var p = new Pen(bgColor))
                                e.Graphics.DrawLine(p, new Point(e.Bounds.Left, e.Bounds.Top), new Point(e.Bounds.Left, e.Bounds.Top + e.Bounds.Height));
                    };
#pragma warning restore CA1416 // Validate platform compatibility
                    break;
                case TabControl:
                case RadioButton:
                    break;
                case DataGridView dv:
#pragma warning disable CA1416 // Validate platform compatibility
                    dv.BackgroundColor = bgColor;
                    dv.ForeColor = fgColor;
                    dv.DefaultCellStyle.BackColor = bgColor;
                    dv.DefaultCellStyle.ForeColor = fgColor;
#pragma warning restore CA1416 // Validate platform compatibility
                    break;
                case TransparentPanel p:
                {
#pragma warning disable CA1416 // Validate platform compatibility
                    // Keeps the panel's existing alpha and swaps only the RGB, so a panel with
                    // alpha 128 stays half transparent over the dark color.
                    var transparency = p.BackColor.A;
                    p.BackColor = Color.FromArgb(transparency, bgColor);
#pragma warning restore CA1416 // Validate platform compatibility
                    break;
                }
                case DiffPlex.WindowsForms.Controls.DiffViewer d:
                {
#pragma warning disable CA1416 // Validate platform compatibility
                    ((Control) d).ForeColor = fgColor;
#pragma warning restore CA1416 // Validate platform compatibility
                    break;
                }
            }
            // Recursion stops after depth 10 is passed: controls more than eleven levels below the
            // starting control keep their colors.
            if (depth > 10) return;
            foreach (Control contr in control.Controls) contr.Darken(depth: depth + 1);
        }
        catch (Exception ex)
        {
            // A failure ends work on this control and its children only; the parent's loop goes on
            // to the next sibling.
            ex.Log();
        }
    }
    /// <summary>
    /// Draws a column header's text in the given color, following the header's alignment and
    /// centered vertically.
    /// </summary>
    internal static void DrawHeaderText(DrawListViewColumnHeaderEventArgs e, Color c)
    {
#pragma warning disable CA1416 // Validate platform compatibility
        // A missing header counts as left-aligned; Right, the only other alignment, maps to
        // right-aligned text.
        var f = (e.Header?.TextAlign ?? HorizontalAlignment.Left) switch
        {
            HorizontalAlignment.Center => TextFormatFlags.HorizontalCenter,
            HorizontalAlignment.Left => TextFormatFlags.Left,
            _ => TextFormatFlags.Right,
        };
#pragma warning restore CA1416 // Validate platform compatibility

        f |= TextFormatFlags.VerticalCenter;
#pragma warning disable CA1416 // Validate platform compatibility
        // Pads the text by half a space width on each side; with a 4-pixel space, inflating by -2
        // narrows a 100-pixel header to 96.
        var w = TextRenderer.MeasureText(" ", e.Font).Width;

        var r = Rectangle.Inflate(e.Bounds, -w / 2, 0);

        TextRenderer.DrawText(e.Graphics, e.Header.Text, e.Font, r, c, f);
#pragma warning restore CA1416 // Validate platform compatibility
    }

    /// <summary>
    /// Returns the color unchanged when dark mode is off. Otherwise, Black becomes the panel text
    /// color, five named colors get lighter tones, Gray stays, and any other color becomes the
    /// panel text color. Color equality also compares the name, so an ARGB-built color with Black's
    /// values does not match Color.Black.
    /// </summary>
    public static Color ApplyTheme(this Color c)
    {
        if (!ShouldUseDarkMode()) return c;
#pragma warning disable CA1416 // Validate platform compatibility
        return c switch
        {
            { } t when t == Color.Black => PANEL_TEXT,
            { } t when t == Color.Blue => Color.FromArgb(70, 189, 223),
            { } t when t == Color.Red => Color.FromArgb(232, 79, 100),
            { } t when t == Color.Green => Color.FromArgb(82, 210, 115),
            { } t when t == Color.DarkGoldenrod => Color.FromArgb(229, 196, 83),
            { } t when t == Color.Purple => Color.FromArgb(170, 126, 225),
            { } t when t == Color.Gray => Color.Gray,
            _ => PANEL_TEXT
        };
#pragma warning restore CA1416 // Validate platform compatibility
    }

    /// <summary>
    /// Does nothing unless dark mode applies, so forms keep their designer colors in light mode.
    /// </summary>
    public static void ApplyTheme(this Form form)
    {
        if (!ShouldUseDarkMode()) return;
        form.Darken();
    }
}
