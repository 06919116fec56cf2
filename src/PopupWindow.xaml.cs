using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.IO;
using Serilog;

namespace QuaviNo
{

    // this if for the popup window code behind
    public partial class PopupWindow : Window
    {
        // the default popup heading
        public String PopupHeading { get; set; }= "CineMatch Notification";

        // setup the title for notifications
        public PopupWindow()
        {

            SharedData shared = SharedData.Instance;

            PopupHeading = shared.pluginName + " Notification";

            InitializeComponent();

            Topmost = true; // Ensure the window stays on top
            // Constructors cannot await, so the WebView2 setup runs on after construction and the
            // page is loaded later by the completion handler. A setup that throws is shown like a
            // failed initialization.
            InitializeWebViewAsync().ContinueWith(t => { if (t.IsFaulted) MessageBox.Show($"Failed to initialize WebView2: {t.Exception.InnerException}"); },
                TaskScheduler.FromCurrentSynchronizationContext()); // set the webView method
        }


        // setup the web window and render the HTML codes inside.
        private async Task InitializeWebViewAsync()
        {
            string tempPath = Path.GetTempPath();
            // A fixed folder under the temp path means every run reuses the same WebView2 user
            // data.
            string userDataFolder = Path.Combine(tempPath, "WebView2UserData");

            var options = new CoreWebView2EnvironmentOptions();
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);

            // Subscribe before EnsureCoreWebView2Async so the completion event cannot fire before
            // a handler is attached.
            webView.CoreWebView2InitializationCompleted += WebView_CoreWebView2InitializationCompleted;
            await webView.EnsureCoreWebView2Async(environment);
        }

        // display the HTML from the pulse file out to the window.
        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                WebActivation web = WebActivation.Instance;

                // Braces are doubled because this is an interpolated string, and pulseMessage is
                // inserted as raw HTML into the body. The script blocks Ctrl+wheel and pinch zoom,
                // and the listeners are registered with passive false because preventDefault is
                // ignored in passive listeners.
                string html = $@"<!DOCTYPE html>
                            <html>
                            <head>
                                <meta charset=""UTF-8"">
                                <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
                                <title>Notifications</title>
                                <script>
                                    (function() {{
                                      document.addEventListener(""wheel"", function(event) {{
                                        if (event.ctrlKey) {{
                                          event.preventDefault();
                                        }}
                                      }}, {{ passive: false }});

                                      document.addEventListener(""touchmove"", function(event) {{
                                        if (event.scale !== 1) {{
                                          event.preventDefault();
                                        }}
                                      }}, {{ passive: false }});
                                    }})();
                                </script>
                                <style>
                                    body {{ font-family: 'Helvetica Neue', Helvetica, Arial; 
                                           font-size: 14px;
                                           line-height: 1.1;
                                           color: #9C9C9C; 
                                           background-color: #1D1D1D; }}
                                    a {{ color: rgb(87,156,248); text-decoration: underline; }}
                                    ::-webkit-scrollbar {{
                                        width: 25px;
                                    }}

                                    ::-webkit-scrollbar-track {{
                                        box-shadow: inset 0 0 14px 14px rgb(12,12,12);
                                        border: solid 4px transparent;
                                        border-radius: 12px;
                                    }}

                                    ::-webkit-scrollbar-thumb {{
                                        box-shadow: inset 0 0 14px 14px #2B2B2B;
                                        border: solid 4px transparent;
                                        border-radius: 12px;
                                    }}

                                    ::-webkit-scrollbar-thumb:hover {{
                                        box-shadow: inset 0 0 14px 14px #9C9C9C;
                                        border: solid 4px transparent;
                                    }}
                                </style>
                            </head>
                            <body>{web.pulseMessage}</body>
                            </html>";

                // This load raises NavigationStarting itself, which is why the navigation handler
                // lets the first ids through.
                webView.NavigateToString(html);
            }
            else
            {
                MessageBox.Show($"Failed to initialize WebView2: {e.InitializationException}");
            }
        }

        // Override window management events to keep it on top
        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Losing focus puts the window back on top and takes focus again, so it keeps pulling
            // focus back until it is closed.
            Topmost = true;
            Activate();
        }

        // we want the window to drag from the border of the window and so to do this
        // we handle MouseDown for the left mouse button only.
        private void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove works only while the left mouse button is held, but MouseDown fires for any
            // button, so the other buttons are ignored.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove(); // This allows the window to be dragged around the screen
        }

        // Click to Close the Popup Notification window
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Flush the log before shutting down, because closing this popup ends the whole
            // application and not just the window.
            Log.CloseAndFlush();
            Application.Current.Shutdown();
        }

        // open any additional links the user opened on browser window
        private void WebView_Navigating(object sender, CoreWebView2NavigationStartingEventArgs e)
        {


            // index 0 is blank = done but no url
            // index 1 is download URL = a load link
            // index 2 is browser to host = document set up (done but no link)
            if (e.NavigationId > 2)
            {

                // Every later navigation is cancelled so the message page stays in place. Only
                // absolute http and https links are passed to the browser, and any other scheme is
                // silently dropped.
                e.Cancel = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri target) &&
                    (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                {
                    // UseShellExecute must be true on .NET 7 for a URL to open in the default
                    // browser rather than being run as a file.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = target.AbsoluteUri,
                        UseShellExecute = true
                    });
                }
            }
        }
    }
}
