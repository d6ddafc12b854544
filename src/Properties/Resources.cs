/*
 * Serves embedded PNGs by name and builds a new Bitmap on every property read, so each caller owns
 * its copy.
 */
using System.Drawing;

namespace MessageHelper.Properties
{
    /// <summary>
    /// 图片资源，从程序集的嵌入资源读取（空白占位图）
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap reload { get { return Load("reload"); } }
        internal static Bitmap edit_add { get { return Load("edit_add"); } }
        internal static Bitmap Loading { get { return Load("Loading"); } }
        internal static Bitmap File { get { return Load("File"); } }
        private static Bitmap Load(string name)
        {
            // For example, reload reads MessageHelper.Resources.reload.png; the stream stays open
            // because GDI+ needs it for the bitmap's life.
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("MessageHelper.Resources." + name + ".png"));
        }
    }
}
