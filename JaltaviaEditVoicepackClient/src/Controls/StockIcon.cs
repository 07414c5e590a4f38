/*
 * Asks the Windows shell for a stock icon by identifier and size and turns the returned icon
 * handle into a WPF image. The Bitmap getter makes the whole trip on each read: it fills the info
 * struct, checks the HRESULT, converts and freezes the image, then releases the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Jaltavia.EditVoicepack.Client.Controls
{
    /// <summary>
    /// A Windows shell stock icon (SHGetStockIconInfo), such as the UAC shield.
    /// </summary>
    public class StockIcon
    {
        /// <summary>
        /// These are flags for SHGetStockIconInfo: the first asks for an icon handle, and OR-ing in
        /// the second asks for the small size instead of the large one.
        /// </summary>
        private const uint SHGSI_ICON = 0x100;
        private const uint SHGSI_SMALLICON = 0x1;

        public StockIconIdentifier Identifier { get; set; }

        public bool Small { get; set; }

        /// <summary>
        /// A new frozen image of the icon each time it is read.
        /// </summary>
        public ImageSource Bitmap
        {
            get
            {
                // cbSize must hold the struct size before the call, because the shell reads it to
                // know the layout it is filling.
                var info = new StockIconInfo { cbSize = (uint)Marshal.SizeOf(typeof(StockIconInfo)) };
                Marshal.ThrowExceptionForHR(SHGetStockIconInfo(this.Identifier, SHGSI_ICON | (this.Small ? SHGSI_SMALLICON : 0), ref info));
                try
                {
                    var bitmap = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Freezing makes the image immutable and lets threads other than the creating
                    // one use it.
                    bitmap.Freeze();
                    return bitmap;
                }
                finally
                {
                    // The caller owns the handle the shell returns, so it is destroyed in finally,
                    // even when the conversion throws.
                    DestroyIcon(info.hIcon);
                }
            }
        }

        /// <summary>
        /// The layout must match the native SHSTOCKICONINFO; the Unicode charset makes szPath a
        /// 260-character wide buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StockIconInfo
        {
            public uint cbSize;
            public IntPtr hIcon;
            public int iSysImageIndex;
            public int iIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }

        [DllImport("shell32.dll")]
        private static extern int SHGetStockIconInfo(StockIconIdentifier siid, uint uFlags, ref StockIconInfo psii);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }
}
