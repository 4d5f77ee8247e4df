/*
 * Modal single-line input dialog: the caller sets the title, label and initial text, and Result is
 * only set when OK closes it with a true result.
 */
using System.Windows;

namespace WebProxy.Client
{
    public partial class PromptWindow : Window
    {
        public string Result { get; private set; }

        public PromptWindow(string title, string label, string value)
        {
            InitializeComponent();
            Title = title;
            LabelText.Text = label;
            ValueBox.Text = value ?? "";
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            Result = ValueBox.Text;
            DialogResult = true;
        }
    }
}
