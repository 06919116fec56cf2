/*
 * Runs a WPF window that registers or deregisters this machine, shows its MAC addresses or shows
 * account details, by switching pages of one TabControl named Tabs. The constructor reads the mode
 * from the SharedData singleton and picks the starting tab; in registration mode it also fills in
 * saved login fields. Each action button checks its input, disables its own controls and hands the
 * work to the WebActivation singleton. That singleton gets this window through PassWindow, and the
 * public Activation and Deactivation methods re-enable those controls and may switch tabs. A saved
 * password is stored as TripleDES ciphertext keyed from a SHA-256 hash of a constant.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Automation;
using QuaviNo.Properties;
using Serilog;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Net;
using System.Diagnostics;

namespace QuaviNo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// 
    public partial class MainWindow : Window
    {
        // public
        public string AppName { get; set; }
        public string AppTitle { get; set; } = "CMUtilities";

        // private
        private const string SecurityKey = "YOUR_SETTINGS_ENCRYPTION_KEY";
        /// <summary>
        /// Shared WebActivation singleton, read once in the constructor. Every request, and the
        /// values it needs (regEmail, legacyFkvPath, pulseFileName, mExitCode), goes through this
        /// object.
        /// </summary>
        private readonly WebActivation wa;

        public MainWindow()
        {
            SharedData data = SharedData.Instance;
            AppName = data.pluginName;
            // InitializeComponent must run before any named control is touched, so the fields and
            // tabs are only set after it.
            InitializeComponent();
            // The debug button starts hidden, and nothing in this file shows it again.
            this.DebugButton.Visibility = Visibility.Hidden;
            wa = WebActivation.Instance;
            // Hands this window to the singleton before any mode branch runs.
            wa.PassWindow(this);
            // Tab changes are posted through Dispatcher.BeginInvoke, so they run after the
            // constructor returns rather than during it. An appMode with no case here leaves Tabs
            // on its initial page.
            switch (data.appMode)
            {
                case SharedData.AppMode.REGISTRATION:
                    
                    if (Settings.Default.remember)
                    {
                        EmailTextField.Text = Settings.Default.email;
                        // A stored value that is not valid Base64 or does not decrypt throws here.
                        // The catch leaves the password box empty, and the rest of the prefill
                        // still goes ahead.
                        try
                        {
                            PasswordTextField.Password = DecryptCipherTextToPlainText(Settings.Default.password);
                        }
                        catch (System.Exception e)
                        {
                        }
                        var storedName = Settings.Default.device_name;
                        // Falls back to the DNS host name when no device name was saved with the
                        // other fields.
                        ComputerNameTextField.Text = (storedName != "") ? storedName : Dns.GetHostName();
                        RememberButton.IsChecked = true;
                    }
                    else
                    {
                        ComputerNameTextField.Text = Dns.GetHostName();
                        RememberButton.IsChecked = false;
                    }
                    Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 0);
                    break;
                case SharedData.AppMode.DEREGISTRATION:
                    Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 2);
                    break;
                case SharedData.AppMode.MAC:
                    Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 6);
                    MacTextField.Text = SharedData.GetMacAddressesHex();
                    break;
                case SharedData.AppMode.INFO:
                    Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 8);
                    // The info labels fill in at once, while the switch to tab 8 waits on the
                    // dispatcher.
                    UpdateInfoText();
                    break;

            }
            this.Topmost = true;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Whenever focus moves elsewhere, the window sets Topmost again and re-activates itself,
        /// so it stays in front.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            Topmost = true;
            Activate();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so presses of other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Swaps the masked PasswordBox and the plain TextBox, copying the text into whichever
        /// becomes visible so it holds the latest value.
        /// </summary>
        private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            if (PasswordTextField.Visibility == Visibility.Visible)
            {
                PasswordTextField.Visibility = Visibility.Hidden;
                PasswordRevealedTextField.Visibility = Visibility.Visible;
                PasswordRevealedTextField.Text = PasswordTextField.Password;
            }
            else
            {
                PasswordTextField.Visibility = Visibility.Visible;
                PasswordRevealedTextField.Visibility = Visibility.Hidden;
                PasswordTextField.Password = PasswordRevealedTextField.Text;
            }
        }
        private String GetPassword()
        {
            // Reads from the visible box, because the hidden one may be stale after the user
            // typed.
            if (PasswordTextField.Visibility == Visibility.Visible)
                return PasswordTextField.Password;
            else
                return PasswordRevealedTextField.Text;
        }
        /// <summary>
        /// Tab indices in this file: 0 login registration, 1 Fkv registration, 2 deregistration, 3
        /// debug, 4 and 7 success after login or Fkv registration, 5 deregistration success, 6 MAC,
        /// 8 info.
        /// </summary>
        private void UseFkvClick(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 1);
        }
        private void UseLoginClick(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 0);
        }
        private void Debug_Page(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 3);
        }
        private void LoginRegister_Page(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 0);
        }
        private void FkvRegister_Page(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 1);
        }
        private void Deregister_Page(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 2);
        }
        private void Info_Page(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 8);
            UpdateInfoText();
        }
        private void UpdateInfoText()
        {
            // Fills the labels only when GatherInfo returns true; otherwise they keep their
            // previous content. Addons go into a wrapping TextBlock so a long value wraps inside
            // the label.
            if (wa.GatherInfo())
            {
                InfoNameTextField.Content = wa.GetUserName();
                InfoCompanyTextField.Content = wa.GetUserCompany();
                InfoLicenseTypeTextField.Content = wa.GetUserLicenseType();
                InfoLicenseIdTextField.Content = wa.GetUserPaymentID();
                TextBlock t = new TextBlock();
                t.Text = wa.GetUserAddons();
                t.TextWrapping = TextWrapping.Wrap;
                t.TextAlignment = TextAlignment.Left;
                InfoAddonsTextField.Content = t;

            }
        }
        /// <summary>
        /// Undoes what LoginButton_Click or FkvButton_Click disabled, restoring full opacity, and
        /// stays on the current tab.
        /// </summary>
        public void ActivationFailed()
        {
            LoginRegisterButton.IsEnabled = true;
            LoginRegisterButton.Opacity = 1.0;
            FkvRegisterButton.IsEnabled = true;
            FkvRegisterButton.Opacity = 1.0;
            FkvPageButton.IsEnabled = true;
            LoginPageButton.IsEnabled = true;
        }
        public void DeactivationFailed()
        {
            DeregisterButton.IsEnabled = true;
            DeregisterButton.Opacity = 1.0;
        }
        /// <summary>
        /// Same re-enabling as ActivationFailed, then moves to the login success tab.
        /// </summary>
        public void ActivationSuccess()
        {
            LoginRegisterButton.IsEnabled = true;
            LoginRegisterButton.Opacity = 1.0;
            FkvRegisterButton.IsEnabled = true;
            FkvRegisterButton.Opacity = 1.0;
            FkvPageButton.IsEnabled = true;
            LoginPageButton.IsEnabled = true;
            Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 4);
        }

        /// <summary>
        /// Same re-enabling, then moves to the Fkv success tab, which is separate from the login
        /// one.
        /// </summary>
        public void FkvActivationSuccess()
        {
            LoginRegisterButton.IsEnabled = true;
            LoginRegisterButton.Opacity = 1.0;
            FkvRegisterButton.IsEnabled = true;
            FkvRegisterButton.Opacity = 1.0;
            FkvPageButton.IsEnabled = true;
            LoginPageButton.IsEnabled = true;
            Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 7);
        }

        /// <summary>
        /// Restores the button that DeregisterButton_Click disabled and moves to the deregistration
        /// success tab.
        /// </summary>
        public void DeactivationSuccess()
        {
            DeregisterButton.IsEnabled = true;
            DeregisterButton.Opacity = 1.0;
            Dispatcher.BeginInvoke(() => Tabs.SelectedIndex = 5);
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Missing input shows a modal FailedWindow and returns before anything is saved or
            // sent. Placement example: Top 100 and Height 500 put it at 200; Width 600 and a
            // dialog Width 300 put its Left 150 past this window's Left.
            if (EmailTextField.Text.Equals("") || GetPassword().Equals(""))
            {
                FailedWindow fw = new FailedWindow();
                fw.Top = this.Top + this.Height / 5;
                fw.Left = this.Left + (this.Width / 2 - fw.Width / 2);
                fw.ActivateMode();
                fw.setMessage("To activate enter your email and password.");
                fw.ShowDialog();
                return;
            }
            // When Remember is unchecked, any earlier saved login is wiped.
            if (RememberButton.IsChecked == true)
            {
                Settings.Default.email = EmailTextField.Text;
                Settings.Default.password = EncryptPlainTextToCipherText(GetPassword());
                Settings.Default.device_name = ComputerNameTextField.Text;
                Settings.Default.remember = true;
            }
            else
            {
                Settings.Default.email = "";
                Settings.Default.password = "";
                Settings.Default.device_name = "";
                Settings.Default.remember = false;
            }
            // Settings are saved before the request, so they persist whether or not activation
            // later succeeds.
            Settings.Default.Save();

            wa.regEmail = EmailTextField.Text;
            wa.regPassword = GetPassword();
            wa.regComputerName = ComputerNameTextField.Text;
            // The button and the switch to the Fkv page stay disabled until one of the Activation
            // callbacks re-enables them.
            this.LoginRegisterButton.IsEnabled = false;
            this.LoginRegisterButton.Opacity = 0.5;
            this.FkvPageButton.IsEnabled = false;
            wa.LoginRegister();
        }
        private void FkvButton_Click(object sender, RoutedEventArgs e)
        {

            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Multiselect = false;
            dialog.DefaultExt = ".fkv";
            dialog.Filter = "FKV files|*.fkv";
            dialog.Title = "Load Registration File";

            // Cancelling, or choosing a path that no longer exists, returns with every control
            // left as it was.
            if (dialog.ShowDialog() == false)
                return;
            if (!File.Exists(dialog.FileName))
                return;
            wa.legacyFkvPath = dialog.FileName;

            // Mirrors the login path: the controls stay disabled until a callback arrives.
            this.FkvRegisterButton.IsEnabled = false;
            this.FkvRegisterButton.Opacity = 0.5;
            this.LoginPageButton.IsEnabled = false;
            wa.FkvRegister();
        }
        private void DeregisterButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-enabled only by DeactivationSuccess or DeactivationFailed.
            this.DeregisterButton.IsEnabled = false;
            this.DeregisterButton.Opacity = 0.5;
            wa.Deregister();
        }
        private void MakeButton_Click(object sender, RoutedEventArgs e)
        {
            // Open the specified URL in the default web browser
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "https://www.accounts.example/Account/Register",
                UseShellExecute = true
            };
            Process.Start(startInfo);
        }
        private void debugPulseButton_Click(object sender, RoutedEventArgs e)
        {
            // A name shorter than two characters is replaced by a fixed one before Pulse runs.
            if (wa.pulseFileName.Length < 2)
            {
                wa.pulseFileName = "FC12345";
            }
            wa.Pulse();
        }
        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            // Serilog is flushed before shutdown so buffered entries get written; the process exit
            // code comes from WebActivation.
            Log.CloseAndFlush();
            App.Current.Shutdown(wa.mExitCode);
        }
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// The key is the first 24 of the 32 SHA-256 bytes of SecurityKey. The mode is ECB with
        /// PKCS7 padding and no IV, so decryption needs only that key. Example: a 10-byte UTF-8
        /// password pads to 16 bytes, two 8-byte blocks, which encode as 24 Base64 characters.
        /// </summary>
        public static String EncryptPlainTextToCipherText(String PlainText)
        {
            byte[] message = UTF8Encoding.UTF8.GetBytes(PlainText);
            //Generating Key for TripleDESCryptoServiceProvider
            SHA256 hashsha = SHA256.Create();
            byte[] key = new byte[24];
            Array.Copy(hashsha.ComputeHash(UTF8Encoding.UTF8.GetBytes(SecurityKey)), key, key.Length);
            hashsha.Clear();

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider()
            {
                Key = key,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] ResultArray = cTransform.TransformFinalBlock(message, 0, message.Length);
            tdes.Clear();
            return Convert.ToBase64String(ResultArray, 0, ResultArray.Length);
        }
        /// <summary>
        /// Must derive the key, mode and padding exactly as EncryptPlainTextToCipherText does.
        /// Input that is not Base64 throws FormatException, which the constructor's catch absorbs.
        /// </summary>
        public static String DecryptCipherTextToPlainText(String CipherText)
        {
            byte[] dataTobeDencrypt = Convert.FromBase64String(CipherText);
            SHA256 hashsha = SHA256.Create();

            byte[] key = new byte[24];
            Array.Copy(hashsha.ComputeHash(UTF8Encoding.UTF8.GetBytes(SecurityKey)), key, key.Length);

            hashsha.Clear();

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider()
            {
                Key = key,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform cTransform = tdes.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock
                    (dataTobeDencrypt, 0, dataTobeDencrypt.Length);
            tdes.Clear();
            return UTF8Encoding.UTF8.GetString(resultArray);
        }

        private void CopyMacAddress(object sender, RoutedEventArgs e)
        {
            // Copies whatever the MAC field shows, including any edits the user made.
            Clipboard.SetText(MacTextField.Text);
        }

        /// <summary>
        /// Marking Space handled at the preview stage stops it reaching the control, so no space
        /// can be typed into a field wired to this handler.
        /// </summary>
        private void catchSpacePreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }
    }
}
