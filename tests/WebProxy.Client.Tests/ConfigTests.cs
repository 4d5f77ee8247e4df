/*
 * xUnit tests for loading and saving ConfigStore, for ServerItem display text and cloning, and for
 * the Autostart registry entry. The ConfigTests constructor calls Sandbox before every test, so
 * each test starts with an empty config folder. Parallel runs are turned off for the assembly
 * because XDG_CONFIG_HOME is one setting shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebProxy.Client.Tests
{
    static class Sandbox
    {
        /// <summary>
        /// Points ApplicationData (XDG_CONFIG_HOME under Mono) at a new empty folder, so no real
        /// config is touched.
        /// </summary>
        public static void NewConfigHome()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets its own
            // folder; the folders are never deleted.
            var dir = Path.Combine(Path.GetTempPath(), "webproxy-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }
    }

    public class ConfigTests
    {
        /// <summary>
        /// xUnit builds a new instance for each Fact, so this runs before every test.
        /// </summary>
        public ConfigTests() => Sandbox.NewConfigHome();

        [Fact]
        public void FirstLoadWritesDefaults()
        {
            var cfg = ConfigStore.Load();
            Assert.True(File.Exists(ConfigStore.ConfigFile));
            Assert.Equal(1080, cfg.socks_port);
            Assert.Equal("blacklist", cfg.route_mode);
            Assert.Empty(cfg.servers);
        }

        [Fact]
        public void LoadRepairsPortsAndMissingServers()
        {
            Directory.CreateDirectory(ConfigStore.Dir);
            // A zero port, a negative port and a null list are written as raw JSON, and the
            // assertions expect Load to replace them with 1080, 1081 and an empty list.
            File.WriteAllText(ConfigStore.ConfigFile, "{\"socks_port\":0,\"http_port\":-1,\"servers\":null}");
            var cfg = ConfigStore.Load();
            Assert.Equal(1080, cfg.socks_port);
            Assert.Equal(1081, cfg.http_port);
            Assert.NotNull(cfg.servers);
        }

        [Fact]
        public void SaveThenLoadKeepsServers()
        {
            var cfg = new AppConfig();
            // The non-ASCII name and the ':' and '@' in the password check that these characters
            // come back unchanged after a save and load.
            var s = new ServerItem { name = "节点", host = "h.example", port = 8443, scheme = "http", username = "u", password = "p:@", allow_insecure = true };
            cfg.servers.Add(s);
            cfg.active_id = s.id;
            ConfigStore.Save(cfg);
            var back = ConfigStore.Load();
            var b = back.servers.Single();
            Assert.Equal(s.id, back.active_id);
            Assert.Equal(new object[] { s.id, "节点", "h.example", 8443, "http", "u", "p:@", true },
                new object[] { b.id, b.name, b.host, b.port, b.scheme, b.username, b.password, b.allow_insecure });
        }

        [Fact]
        public void DisplayAndClone()
        {
            var s = new ServerItem { host = "h", port = 443, username = "u", password = "p", allow_insecure = true };
            // With no name set, the host is shown in the name position; "○" marks an inactive
            // server and "●" an active one.
            Assert.Equal("○ h  h:443", s.Display);
            s.name = "n";
            s.IsActive = true;
            Assert.Equal("● n  h:443", s.Display);
            // The clone gets a new id, the name with " 副本" added, and IsActive false, while the
            // connection fields are copied.
            var c = s.Clone();
            Assert.NotEqual(s.id, c.id);
            Assert.Equal("n 副本", c.name);
            Assert.False(c.IsActive);
            Assert.Equal(new object[] { s.host, s.port, s.scheme, s.username, s.password, true },
                new object[] { c.host, c.port, c.scheme, c.username, c.password, c.allow_insecure });
        }

        [Fact]
        public void AutostartWritesAndRemovesRunEntry()
        {
            // This test uses the real current-user Run key, which the sandbox does not cover.
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Autostart.Set(true);
            using (var k = Registry.CurrentUser.OpenSubKey(run))
                Assert.Equal("\"" + System.Windows.Forms.Application.ExecutablePath + "\"", k.GetValue("WebProxy"));
            Autostart.Set(false);
            using (var k = Registry.CurrentUser.OpenSubKey(run))
                Assert.Null(k.GetValue("WebProxy"));
            // The value is already gone, so this passes only if Set(false) accepts a missing entry
            // without throwing.
            Autostart.Set(false);
        }
    }
}
