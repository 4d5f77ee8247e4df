using System.Windows;

namespace WebProxy.Client
{
    public partial class ServerEditWindow : Window
    {
        readonly ServerItem _s;

        public ServerEditWindow(ServerItem s)
        {
            InitializeComponent();
            _s = s;
            NameBox.Text = s.name;
            HostBox.Text = s.host;
            PortBox.Text = s.port.ToString();
            MainWindow.SelectTag(SchemeBox, s.scheme);
            UserBox.Text = s.username;
            PasswordBox.Text = s.password;
            InsecureBox.IsChecked = s.allow_insecure;
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is copied until the port parses, so a bad port leaves the server as it was.
            if (!int.TryParse(PortBox.Text.Trim(), out var port)) { MessageBox.Show("端口必须是整数"); return; }
            _s.name = NameBox.Text.Trim();
            _s.host = HostBox.Text.Trim();
            _s.port = port;
            _s.scheme = MainWindow.TagOf(SchemeBox);
            _s.username = UserBox.Text;
            _s.password = PasswordBox.Text;
            _s.allow_insecure = InsecureBox.IsChecked == true;
            DialogResult = true;
        }
    }
}
