/*
 * Main window of the proxy client: it lists servers, imports, edits, clones, deletes, shares and
 * activates them, and starts or stops the core process. One AppConfig loaded at construction is
 * the shared state. Each change edits it, saves it through ConfigStore and, via
 * SaveRestartIfRunning, restarts the core only if it is already running, so the new process
 * launches against the saved file. A one-second timer appends new core log text and shows transfer
 * rates from the stats file. A tray icon keeps the app reachable while hidden, and Quit stops the
 * timer, the core and the tray before shutting the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace WebProxy.Client
{
    public partial class MainWindow : Window
    {
        readonly CoreHost _core = new CoreHost();
        readonly DispatcherTimer _timer = new DispatcherTimer();
        /// <summary>
        /// Shared settings instance; handlers edit it in place and save the whole object.
        /// </summary>
        AppConfig _cfg;
        Forms.NotifyIcon _tray;

        public MainWindow()
        {
            InitializeComponent();
            _cfg = ConfigStore.Load();
            // A null path is not an error here; it only fails later when Start throws
            // FileNotFoundException.
            _core.CorePath = CoreHost.FindCore();
            Bind();
            // DispatcherTimer ticks on the UI thread, so Timer_Tick may update controls directly.
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;
            _timer.Start();
            InitTray();
        }

        void Bind()
        {
            // Setting the combo boxes raises their SelectionChanged handlers; the flag must be set
            // before SelectTag and cleared after, or binding would save the config and restart the
            // core.
            _suppress = true;
            SelectTag(SysProxyBox, _cfg.sysproxy_mode);
            SelectTag(RouteBox, _cfg.route_mode);
            RefreshList();
            _suppress = false;
        }

        internal static void SelectTag(ComboBox box, string tag)
        {
            // Selects the item whose Tag equals the value; an unknown or null mode falls back to
            // the first item, and during Bind the suppressed handler leaves the stored mode
            // unchanged.
            foreach (ComboBoxItem it in box.Items)
            {
                if ((string)it.Tag == tag) { box.SelectedItem = it; return; }
            }
            if (box.Items.Count > 0) box.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns an empty string when nothing is selected or the tag is not a string.
        /// </summary>
        internal static string TagOf(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        void RefreshList()
        {
            // IsActive is recomputed from active_id on every refresh, marking each item whose id
            // matches.
            foreach (var s in _cfg.servers) s.IsActive = s.id == _cfg.active_id;
            // Clearing ItemsSource first forces the list to rebind; assigning the same List
            // instance again would not be treated as a change.
            ServerList.ItemsSource = null;
            ServerList.ItemsSource = _cfg.servers;
        }

        void SaveRestartIfRunning()
        {
            ConfigStore.Save(_cfg);
            // The Run key is re-applied on every save, so it follows start_on_boot.
            Autostart.Set(_cfg.start_on_boot);
            // A stopped core stays stopped; a running one is restarted because Start stops it
            // first and launches it against the file just saved.
            if (_core.IsRunning)
            {
                try { _core.Start(); StatusText.Text = "运行中"; }
                catch (Exception ex) { StatusText.Text = ex.Message; }
            }
        }

        // ---------------- 事件 ----------------

        void SysProxyBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            _cfg.sysproxy_mode = TagOf(SysProxyBox);
            SaveRestartIfRunning();
        }

        void RouteBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            _cfg.route_mode = TagOf(RouteBox);
            SaveRestartIfRunning();
        }

        void Start_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_cfg.servers.Count == 0) { MessageBox.Show("请先导入或添加服务器"); return; }
                // With no active server set, the first server becomes active.
                if (string.IsNullOrEmpty(_cfg.active_id)) _cfg.active_id = _cfg.servers[0].id;
                // Saved before Start because the core is launched with the config file path, not
                // with the in-memory settings.
                ConfigStore.Save(_cfg);
                // The core is located again on each start, so an executable placed there after
                // launch is found.
                _core.CorePath = CoreHost.FindCore();
                _core.Start();
                StatusText.Text = "运行中";
                if (_cfg.hide_after_start) Hide();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        void Stop_Click(object sender, RoutedEventArgs e)
        {
            _core.Stop();
            StatusText.Text = "已停止";
        }

        void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is given the shared config instance itself; only a true result saves it
            // and restarts a running core.
            var w = new SettingsWindow(_cfg) { Owner = this };
            if (w.ShowDialog() == true)
            {
                ConfigStore.Save(_cfg);
                Autostart.Set(_cfg.start_on_boot);
                SaveRestartIfRunning();
            }
        }

        // 上下文菜单
        void ServerList_DoubleClick(object sender, MouseButtonEventArgs e) => ActivateSelected();

        void CtxActivate_Click(object sender, RoutedEventArgs e) => ActivateSelected();

        void ActivateSelected()
        {
            // Double-click and the context menu share this path; nothing happens without a
            // selected server.
            if (!(ServerList.SelectedItem is ServerItem s)) return;
            _cfg.active_id = s.id;
            RefreshList();
            SaveRestartIfRunning();
        }

        void CtxEdit_Click(object sender, RoutedEventArgs e)
        {
            if (!(ServerList.SelectedItem is ServerItem s)) return;
            // The selected item itself is passed, not a copy, so RefreshList shows whatever the
            // dialog changed.
            var w = new ServerEditWindow(s) { Owner = this };
            if (w.ShowDialog() == true)
            {
                ConfigStore.Save(_cfg);
                RefreshList();
                SaveRestartIfRunning();
            }
        }

        void CtxClone_Click(object sender, RoutedEventArgs e)
        {
            if (!(ServerList.SelectedItem is ServerItem s)) return;
            // The clone is added without changing activation, so the running core is not
            // restarted.
            _cfg.servers.Add(s.Clone());
            ConfigStore.Save(_cfg);
            RefreshList();
        }

        void CtxDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!(ServerList.SelectedItem is ServerItem s)) return;
            if (MessageBox.Show("删除 " + s.Display + " ?", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            _cfg.servers.Remove(s);
            // Deleting the active server moves activation to the first remaining one, or to null
            // when the list becomes empty.
            if (_cfg.active_id == s.id) _cfg.active_id = _cfg.servers.FirstOrDefault()?.id;
            ConfigStore.Save(_cfg);
            RefreshList();
            SaveRestartIfRunning();
        }

        void CtxShare_Click(object sender, RoutedEventArgs e)
        {
            if (!(ServerList.SelectedItem is ServerItem s)) return;
            new ShareWindow(s) { Owner = this }.ShowDialog();
        }

        void Clip_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ImportText(Clipboard.GetText());
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        void Qr_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Minimizing and pausing 400 ms keeps this window out of the screen capture; the
                // sleep blocks the UI thread for that time.
                WindowState = WindowState.Minimized;
                System.Threading.Thread.Sleep(400);
                var text = QrHelper.ScanScreen();
                // With minimize to tray on, the minimize hid the window, so it is shown again too.
                Show(); WindowState = WindowState.Normal;
                if (string.IsNullOrEmpty(text)) { MessageBox.Show("屏幕上没有识别到二维码"); return; }
                ImportText(text);
            }
            catch (Exception ex)
            {
                // Restores the window on failure too, since it was minimized before the scan.
                Show(); WindowState = WindowState.Normal;
                MessageBox.Show(ex.Message);
            }
        }

        async void Sub_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PromptWindow("订阅导入", "订阅 URL（例如 https://sub.example/api/sub ）",
                _cfg.subscription_url ?? "") { Owner = this };
            if (dlg.ShowDialog() != true) return;
            var url = dlg.Result;
            if (string.IsNullOrWhiteSpace(url)) return;
            // The trimmed URL is persisted only when ImportText later saves the config; a failed
            // fetch leaves the file unchanged.
            _cfg.subscription_url = url.Trim();
            try
            {
                using (var http = new System.Net.Http.HttpClient())
                {
                    // 订阅接口要求 Basic 认证：使用当前选中节点的账号密码
                    var cur = _cfg.servers.FirstOrDefault(x => x.id == _cfg.active_id);
                    // Credentials are added only when the active server has a username and the URL
                    // parses as an absolute HTTPS address, so they are never sent over plain HTTP.
                    if (cur != null && !string.IsNullOrEmpty(cur.username)
                        && Uri.TryCreate(_cfg.subscription_url, UriKind.Absolute, out var subUri)
                        && subUri.Scheme == Uri.UriSchemeHttps)
                    {
                        // UTF-8 keeps non-ASCII characters in the username or password.
                        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(cur.username + ":" + cur.password));
                        http.DefaultRequestHeaders.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);
                    }
                    // GetStringAsync throws on a non-success status, which the catch shows as a
                    // message.
                    var text = await http.GetStringAsync(_cfg.subscription_url);
                    ImportText(text);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        void ImportText(string text)
        {
            // Clipboard, QR and subscription text all pass through here; empty input only shows a
            // message.
            if (string.IsNullOrWhiteSpace(text)) { MessageBox.Show("剪贴板为空"); return; }
            text = text.Trim();

            // 兼容两种订阅格式：
            //   1) 单条分享链接
            //   2) {"version":1,"servers":[…]} JSON
            if (text.StartsWith("{") && text.Contains("servers"))
            {
                var ser = new JavaScriptSerializer();
                // Malformed JSON throws here and reaches the caller's message box.
                var file = ser.Deserialize<SubFile>(text);
                if (file?.servers != null)
                {
                    foreach (var item in file.servers)
                    {
                        // Items without an id get a new one, but MergeServer may still fold them
                        // into an existing entry with the same host and username.
                        if (string.IsNullOrEmpty(item.id)) item.id = Guid.NewGuid().ToString("N");
                        MergeServer(item);
                    }
                    ConfigStore.Save(_cfg);
                    RefreshList();
                    return;
                }
            }

            var s = UriCodec.Parse(text);
            // A result without a host is rejected with an exception that the caller shows.
            if (string.IsNullOrEmpty(s.host)) throw new Exception("无法解析");
            // 密码为空时，导入出来可以直接编辑
            if (string.IsNullOrEmpty(s.password))
            {
                var edit = new ServerEditWindow(s) { Owner = this };
                // Cancelling the editor drops the import without saving.
                if (edit.ShowDialog() != true) return;
            }
            MergeServer(s);
            ConfigStore.Save(_cfg);
            RefreshList();
        }

        class SubFile { public List<ServerItem> servers { get; set; } }

        /// <summary>
        /// Entries are matched by host and username, so re-importing updates one in place: the name
        /// only when a new one is given, the password only when non-empty, and port, scheme and
        /// allow_insecure always. For example, an entry with password p1 imported again with an
        /// empty password keeps p1, and the incoming id is discarded.
        /// </summary>
        void MergeServer(ServerItem s)
        {
            var existing = _cfg.servers.FirstOrDefault(x => x.host == s.host && x.username == s.username);
            if (existing != null)
            {
                existing.name = string.IsNullOrEmpty(s.name) ? existing.name : s.name;
                existing.port = s.port;
                existing.scheme = s.scheme;
                if (!string.IsNullOrEmpty(s.password)) existing.password = s.password;
                existing.allow_insecure = s.allow_insecure;
            }
            else
            {
                if (string.IsNullOrEmpty(s.id)) s.id = Guid.NewGuid().ToString("N");
                _cfg.servers.Add(s);
            }
            // The first imported server becomes active when none is set; a merged one keeps the
            // id of the entry it updated.
            if (string.IsNullOrEmpty(_cfg.active_id)) _cfg.active_id = (existing ?? s).id;
        }

        // 日志
        void Timer_Tick(object sender, EventArgs e)
        {
            // The log is read only while AutoLog is checked; the read offset advances only when it
            // is read.
            if (AutoLog.IsChecked == true) RefreshLog();
            // The stats file is read whole on each tick; a missing key, a partial write or bad
            // JSON throws, is ignored, and leaves the last shown rates.
            if (_cfg.show_speed && File.Exists(ConfigStore.StatsFile))
            {
                try
                {
                    var txt = File.ReadAllText(ConfigStore.StatsFile);
                    var ser = new JavaScriptSerializer();
                    var d = ser.Deserialize<Dictionary<string, object>>(txt);
                    var up = Convert.ToInt64(d["rate_up"]);
                    var down = Convert.ToInt64(d["rate_down"]);
                    SpeedText.Text = "↑ " + FmtRate(up) + "  ↓ " + FmtRate(down);
                    if (_tray != null) _tray.Text = "Web Proxy  ↑" + FmtRate(up) + " ↓" + FmtRate(down);
                }
                catch { }
            }
        }

        /// <summary>
        /// Divides by 1024 up to MB/s and shows bytes without decimals, e.g. 1536 gives 1.5 KB/s
        /// and 1000 gives 1000 B/s; larger values stay in MB/s.
        /// </summary>
        static string FmtRate(long bps)
        {
            string[] u = { "B/s", "KB/s", "MB/s" };
            double v = bps; int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.0") + " " + u[i];
        }

        /// <summary>
        /// Byte offset in the log already shown, so each read appends only new text.
        /// </summary>
        long _logPos;

        void RefreshLog()
        {
            try
            {
                if (!File.Exists(ConfigStore.LogFile)) return;
                // ReadWrite sharing lets the log be read while another process holds it open for
                // writing.
                using (var fs = new FileStream(ConfigStore.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A file shorter than the saved offset has been truncated or replaced, so
                    // reading restarts from the beginning.
                    if (fs.Length < _logPos) _logPos = 0;
                    fs.Seek(_logPos, SeekOrigin.Begin);
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        var t = sr.ReadToEnd();
                        // After ReadToEnd the stream position is the end of the data read, which
                        // becomes the next starting offset.
                        _logPos = fs.Position;
                        if (!string.IsNullOrEmpty(t))
                        {
                            LogBox.AppendText(t);
                            LogBox.ScrollToEnd();
                        }
                    }
                }
            }
            catch { }
        }

        void ClearLog_Click(object sender, RoutedEventArgs e) => LogBox.Clear();

        // 托盘
        void InitTray()
        {
            _tray = new Forms.NotifyIcon
            {
                Visible = true,
                Text = "Web Proxy",
                Icon = System.Drawing.SystemIcons.Application,
            };
            _tray.DoubleClick += (s, e) => { Show(); WindowState = WindowState.Normal; Activate(); };
            var cm = new Forms.ContextMenu();
            cm.MenuItems.Add("显示", (s, e) => { Show(); WindowState = WindowState.Normal; });
            cm.MenuItems.Add("退出", (s, e) => Quit());
            _tray.ContextMenu = cm;
        }

        private bool _suppress;

        void Window_StateChanged(object sender, EventArgs e)
        {
            // Hiding on minimize leaves only the tray icon; its double-click or Show menu item
            // restores the window.
            if (_cfg.minimize_to_tray && WindowState == WindowState.Minimized) Hide();
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // With minimize to tray on, closing only hides the window, and the app keeps running
            // until the tray exit item calls Quit.
            if (_cfg.minimize_to_tray)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            Quit();
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The Run key is re-applied at every launch to match the saved setting.
            Autostart.Set(_cfg.start_on_boot);
            // hide_after_start also starts the core when at least one server exists; any failure
            // is swallowed, leaving the window shown and the core stopped.
            if (_cfg.hide_after_start && _cfg.servers.Count > 0)
            {
                try
                {
                    _core.CorePath = CoreHost.FindCore();
                    ConfigStore.Save(_cfg);
                    _core.Start();
                    StatusText.Text = "运行中";
                    Hide();
                }
                catch { }
            }
        }

        void Quit()
        {
            // The timer stops first so no tick reads files during shutdown, and disposing the tray
            // removes its icon before the application exits.
            _timer.Stop();
            _core.Stop();
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            System.Windows.Application.Current.Shutdown();
        }
    }
}
