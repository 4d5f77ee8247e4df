using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;
using ZXing;

namespace WebProxy.Client.Tests
{
    public class CoreHostTests
    {
        public CoreHostTests() => Sandbox.NewConfigHome();

        static string WaitForLog(string text)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 15000)
            {
                if (File.Exists(ConfigStore.LogFile))
                {
                    var log = File.ReadAllText(ConfigStore.LogFile);
                    if (log.Contains(text)) return log;
                }
                Thread.Sleep(100);
            }
            return File.Exists(ConfigStore.LogFile) ? File.ReadAllText(ConfigStore.LogFile) : "";
        }

        [Fact]
        public void StartWithoutCoreThrows()
        {
            foreach (var path in new[] { "", Path.Combine(Path.GetTempPath(), "no-such-core.exe") })
            {
                var core = new CoreHost { CorePath = path };
                Assert.Throws<FileNotFoundException>(() => core.Start());
                Assert.False(core.IsRunning);
            }
        }

        [Fact]
        public void StartRunsCoreAndStopQuitsIt()
        {
            var cfg = ConfigStore.Load();
            var s = new ServerItem { name = "节点", host = "h.example", port = 8443 };
            cfg.servers.Add(s);
            cfg.active_id = s.id;
            ConfigStore.Save(cfg);
            using (var core = new CoreHost { CorePath = CoreHost.FindCore() })
            {
                core.Start();
                Assert.True(core.IsRunning);
                Assert.Contains("节点 h.example:8443", WaitForLog("h.example:8443"));
                core.Stop();
                Assert.False(core.IsRunning);
                Assert.Contains("quit", WaitForLog("quit"));
            }
        }

        [Fact]
        public void EncodeQrWritesDecodablePng()
        {
            var png = Path.Combine(Path.GetTempPath(), "webproxy-test-qr.png");
            File.Delete(png);
            const string link = "https://u:p@h.example:443#n";
            Assert.Equal(png, CoreHost.EncodeQr(link, png));
            using (var bmp = new Bitmap(png))
                Assert.Equal(link, new BarcodeReader().Decode(bmp)?.Text);
        }
    }
}
