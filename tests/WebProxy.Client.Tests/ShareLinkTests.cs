using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WebProxy.Client.Tests
{
    public class ShareLinkTests
    {
        [Fact]
        public void EncodeThenParseRoundTrips()
        {
            var s = new ServerItem { name = "我的 节点#1", host = "h.example", port = 8443, scheme = "http", username = "a b@c", password = "p:w@#中", allow_insecure = true };
            var b = UriCodec.Parse(UriCodec.Encode(s));
            Assert.Equal(new object[] { s.name, s.host, s.port, s.scheme, s.username, s.password, true },
                new object[] { b.name, b.host, b.port, b.scheme, b.username, b.password, b.allow_insecure });
        }

        [Fact]
        public void ParseDefaultsAndRejects()
        {
            var s = UriCodec.Parse("http://user@h.example");
            Assert.Equal(new object[] { "http", "h.example", 80, "user", "", false },
                new object[] { s.scheme, s.host, s.port, s.username, s.password, s.allow_insecure });
            Assert.Equal("", UriCodec.Parse("hello").host);
        }

        [Fact]
        public void ScanScreenFindsQrCode()
        {
            Assert.Null(QrHelper.ScanScreen());
            const string link = "https://u:p@h.example:443#n";
            var png = CoreHost.EncodeQr(link, Path.Combine(Path.GetTempPath(), "webproxy-test-scan.png"));
            using (var img = Image.FromFile(png))
            using (var form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), ClientSize = img.Size, BackgroundImage = img })
            {
                form.Show();
                for (var i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(50); }
                Assert.Equal(link, QrHelper.ScanScreen());
            }
        }
    }
}
