/*
 * Converts the system error icon into a WPF bitmap on first access and keeps it in a static field,
 * so later reads return the same image.
 */
using System.Windows;
using System.Windows.Interop;
using DrawingIcons = System.Drawing.SystemIcons;

namespace Jaltavia.EditVoicepack.Client
{
    static class SystemIcons
    {
        static System.Windows.Media.Imaging.BitmapSource error;

        public static System.Windows.Media.Imaging.BitmapSource Error
        {
            get
            {
                if (error == null)
                {
                    error = Imaging.CreateBitmapSourceFromHIcon(DrawingIcons.Error.Handle, Int32Rect.Empty, null);
                }

                return error;
            }
        }
    }
}
