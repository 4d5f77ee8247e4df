using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace WebProxy.Client
{
    public partial class ShareWindow : Window
    {
        public ShareWindow(ServerItem s)
        {
            InitializeComponent();
            var link = UriCodec.Encode(s);
            LinkBox.Text = link;
            var png = Path.Combine(Path.GetTempPath(), "webproxy-share.png");
            try
            {
                // The old image is deleted first, so an image shows only when the core wrote it.
                File.Delete(png);
                CoreHost.EncodeQr(link, png);
                if (!File.Exists(png)) return;
                // OnLoad reads the whole file now and keeps no lock on it; the cache is skipped
                // because the same path holds another server's code next time.
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.UriSource = new Uri(png);
                img.EndInit();
                QrImage.Source = img;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
}
