/*
 * Converts an icon to a bitmap and prefers a 32×32 image taken from the icon. If resizing fails it
 * logs a warning and rasterizes the original icon. If that also fails it logs the error and
 * returns null.
 */
using System;
using System.Drawing;
using WelraVex.Database;
using WelraVex.Tools;
using Common = WelraVex.Tools.Common;

namespace WelraVex.Utils
{
    internal static class IconProvider
    {
        public static Image ToScaledImage(this Icon icon)
        {
            try
            {
                var resised = new Icon(icon, new Size(32, 32));

                return resised.ToBitmap();
            }
            catch (Exception e)
            {
                ExceptionHandler.Warn(e, "icon-resize-fail");

                try
                {
                    return icon.ToBitmap();
                }
                catch (Exception inner)
                {
                    ExceptionHandler.Log(inner, null, "icon-rasterize-fail", null, false, true, true);
                }
                return null;
            }
        }
    }
}
