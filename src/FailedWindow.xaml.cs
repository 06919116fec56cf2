/*
 * Error dialog kept on top of other windows: a caller picks a heading with one of the three mode
 * methods, sets the message text, then shows it. Links in the message open through the shell, and
 * the window can be dragged with the left mouse button.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace QuaviNo
{
    public partial class FailedWindow : Window
    {
        public FailedWindow()
        {
            InitializeComponent();
            Topmost = true;
        }
        public void DeactivateMode()
        {
            HeadingText.Text = "Deactivation Failed";
        }
        public void ActivateMode()
        {
            HeadingText.Text = "Activation Failed";
        }
        public void DownloadMode()
        {
            HeadingText.Text = "Download Failed";
        }
        internal void setMessage(string pMessage)
        {
            messageTextBox.Text = pMessage;
        }

        private void OnNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link opens in its registered handler, and marking the event handled stops
            // further navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        public void DragWindow(object sender, MouseButtonEventArgs args)
        {
            if (args.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
