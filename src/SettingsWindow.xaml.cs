using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WebProxy.Client
{
    public partial class SettingsWindow : Window
    {
        readonly AppConfig _cfg;

        public SettingsWindow(AppConfig cfg)
        {
            InitializeComponent();
            _cfg = cfg;
            SocksPortBox.Text = cfg.socks_port.ToString();
            HttpPortBox.Text = cfg.http_port.ToString();
            LanPortBox.Text = cfg.lan_port.ToString();
            MuxPoolBox.Text = cfg.mux_pool.ToString();
            LanUserBox.Text = cfg.lan_username;
            LanPasswordBox.Text = cfg.lan_password;
            UdpBox.IsChecked = cfg.udp_enabled;
            LanBox.IsChecked = cfg.lan_enabled;
            StatsBox.IsChecked = cfg.enable_stats;
            ShowSpeedBox.IsChecked = cfg.show_speed;
            TrayBox.IsChecked = cfg.minimize_to_tray;
            BootBox.IsChecked = cfg.start_on_boot;
            HideBox.IsChecked = cfg.hide_after_start;
            InsecureBox.IsChecked = cfg.allow_insecure;
            ForceProxyBox.Text = string.Join(Environment.NewLine, cfg.force_proxy);
            ForceDirectBox.Text = string.Join(Environment.NewLine, cfg.force_direct);
            GfwListBox.Text = cfg.gfwlist_text;
        }

        static List<string> Lines(TextBox box) =>
            box.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is written until every number parses, so a bad entry leaves the config as it was.
            if (!int.TryParse(SocksPortBox.Text.Trim(), out var socks) || !int.TryParse(HttpPortBox.Text.Trim(), out var http)
                || !int.TryParse(LanPortBox.Text.Trim(), out var lan) || !int.TryParse(MuxPoolBox.Text.Trim(), out var mux))
            {
                MessageBox.Show("端口和连接池大小必须是整数");
                return;
            }
            _cfg.socks_port = socks;
            _cfg.http_port = http;
            _cfg.lan_port = lan;
            _cfg.mux_pool = mux;
            _cfg.lan_username = LanUserBox.Text;
            _cfg.lan_password = LanPasswordBox.Text;
            _cfg.udp_enabled = UdpBox.IsChecked == true;
            _cfg.lan_enabled = LanBox.IsChecked == true;
            _cfg.enable_stats = StatsBox.IsChecked == true;
            _cfg.show_speed = ShowSpeedBox.IsChecked == true;
            _cfg.minimize_to_tray = TrayBox.IsChecked == true;
            _cfg.start_on_boot = BootBox.IsChecked == true;
            _cfg.hide_after_start = HideBox.IsChecked == true;
            _cfg.allow_insecure = InsecureBox.IsChecked == true;
            _cfg.force_proxy = Lines(ForceProxyBox);
            _cfg.force_direct = Lines(ForceDirectBox);
            _cfg.gfwlist_text = GfwListBox.Text;
            DialogResult = true;
        }
    }
}
