/*
 * Converts an Icon to a 32×32 bitmap. If building that size throws, it falls back to the icon's
 * own size, and it returns null when even that conversion fails.
 */
using System;
using System.Drawing;
using WelraVex.Utils;

namespace WelraVex.Utils
{
    static class IconProvider
    {
        public static Image ToScaledImage(this Icon icon)
        {
            try
            {
                return new Icon(icon, new System.Drawing.Size(32, 32)).ToBitmap();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Warn(ex, "icon-resize-fail");
                try
                {
                    return icon.ToBitmap();
                }
                catch (Exception ex2)
                {
                    ExceptionHandler.Log(ex2, "icon-rasterize-fail");
                    return null;
                }
            }
        }
    }
}
