/*
 * Keeps the client's settings as one JSON file under the roaming application data folder, and
 * defines the paths of the log and stats files beside it. AppConfig holds every setting with its
 * default. Its property names are lower snake case because JavaScriptSerializer maps them to JSON
 * keys by name. Load creates the folder and, on first run, writes a default file. Save overwrites
 * the whole file, so callers change one shared AppConfig and save it after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace WebProxy.Client
{
    public class AppConfig
    {
        public int version { get; set; } = 1;
        public string active_id { get; set; }
        public string route_mode { get; set; } = "blacklist";
        public string sysproxy_mode { get; set; } = "unchanged";
        public int socks_port { get; set; } = 1080;
        public int http_port { get; set; } = 1081;
        public bool udp_enabled { get; set; }
        public bool lan_enabled { get; set; }
        public int lan_port { get; set; } = 1088;
        public string lan_username { get; set; } = "";
        public string lan_password { get; set; } = "";
        public int mux_pool { get; set; } = 4;
        public bool enable_stats { get; set; } = true;
        public bool show_speed { get; set; } = true;
        public bool minimize_to_tray { get; set; } = true;
        public bool start_on_boot { get; set; }
        public bool hide_after_start { get; set; }
        public bool allow_insecure { get; set; }
        public int control_port { get; set; } = 18790;
        public List<string> force_proxy { get; set; } = new List<string>();
        public List<string> force_direct { get; set; } = new List<string>();
        public string gfwlist_text { get; set; } = "";
        public string subscription_url { get; set; } = "";
        public List<ServerItem> servers { get; set; } = new List<ServerItem>();
    }

    public static class ConfigStore
    {
        public static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WebProxy");
        public static string ConfigFile => Path.Combine(Dir, "config.json");
        public static string LogFile => Path.Combine(Dir, "core.log");
        public static string StatsFile => Path.Combine(Dir, "stats.json");

        public static AppConfig Load()
        {
            Directory.CreateDirectory(Dir);
            if (!File.Exists(ConfigFile))
            {
                var cfg = new AppConfig();
                Save(cfg);
                return cfg;
            }
            var json = File.ReadAllText(ConfigFile);
            var ser = new JavaScriptSerializer();
            // A null result falls back to a default config; keys absent from the JSON keep their
            // initializer values, because the serializer only sets the properties it finds.
            var cfg2 = ser.Deserialize<AppConfig>(json) ?? new AppConfig();
            // An explicit null list in the file would otherwise fail callers that enumerate or add
            // to servers.
            if (cfg2.servers == null) cfg2.servers = new List<ServerItem>();
            if (cfg2.socks_port <= 0) cfg2.socks_port = 1080;
            // An invalid HTTP port is derived from the SOCKS port after that one is repaired, e.g.
            // socks_port 0 and http_port 0 become 1080 and 1081.
            if (cfg2.http_port <= 0) cfg2.http_port = cfg2.socks_port + 1;
            return cfg2;
        }

        public static void Save(AppConfig cfg)
        {
            Directory.CreateDirectory(Dir);
            var ser = new JavaScriptSerializer();
            File.WriteAllText(ConfigFile, ser.Serialize(cfg));
        }
    }
}
