using System.Drawing;
using System.Windows.Forms;
using ZXing;

namespace WebProxy.Client
{
    public static class QrHelper
    {
        /// <summary>
        /// Captures every monitor at once and returns the text of a QR code found on it, or null
        /// when there is none.
        /// </summary>
        public static string ScanScreen()
        {
            var r = SystemInformation.VirtualScreen;
            using (var bmp = new Bitmap(r.Width, r.Height))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(r.Left, r.Top, 0, 0, bmp.Size);
                return new BarcodeReader().Decode(bmp)?.Text;
            }
        }
    }
}
