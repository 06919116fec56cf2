/*
 * Runs a download of profiles named on the command line. The constructor parses numeric profile
 * IDs from the launch arguments and asks an XMLDownloader, on a background thread, for their XML;
 * on success XMLDownloadComplete hands the resulting URL groups to a Downloader on another
 * background thread. Both downloaders report back through callbacks that marshal onto the UI
 * thread with Dispatcher.Invoke to redraw the progress ring and set the Done/Cancel and Pack
 * buttons. The fields wheelMode, packMode and installComplete carry state between these callbacks
 * and the button handlers. After the first install, the Pack button starts a second round through
 * the same path.
 */
using QuaviNo.Download;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QuaviNo
{
    /// <summary>
    /// Interaction logic for DownloadWindow.xaml
    /// </summary>
    public partial class DownloadWindow : Window
    {
        private Download.Downloader downloader;
        private Download.XMLDownloader xmlDownloader;
        /// <summary>
        /// Its count decides whether any XML request is made and whether UpdateWheelState uses a
        /// plural label.
        /// </summary>
        private List<int> downloadProfileIDs = new List<int>();
        private string profileName = "failed to get name";
        /// <summary>
        /// Set only by InstallComplete and cleared when a pack round starts; Done_Click reads it to
        /// choose between exiting at once and the cancel sequence.
        /// </summary>
        private bool installComplete = false;
        /// <summary>
        /// Once Done_Click sets this, UpdateProgressCircle ignores further reports, so a late
        /// progress callback cannot redraw the ring over the failed state.
        /// </summary>
        private bool downloadCanceled = false;
        /// <summary>
        /// False during the first profile round; set when that round's install finishes or when
        /// Pack is clicked, after which labels read "Camera Pack" and a later install disables the
        /// Pack button.
        /// </summary>
        private bool packMode = false;
        /// <summary>
        /// Selects which of the three status labels around the ring UpdateWheelState shows.
        /// </summary>
        private enum WheelMode
        {
            Downloading,
            Complete,
            Failed
        }
        private WheelMode wheelMode = WheelMode.Downloading;

        public DownloadWindow()
        {
            InitializeComponent();
            Topmost = true;

            // These callbacks may be called from worker threads, which is why each handler goes
            // through Dispatcher before touching controls.
            downloader = new Downloader()
            {
                progressUpdater = this.UpdateProgressCircle,
                downloadComplete = this.DownloadComplete,
                installComplete = this.InstallComplete,
                downloadFailed = this.DownloadFailed
            };
            xmlDownloader = new XMLDownloader()
            {
                downloadSucceded = this.XMLDownloadComplete,
                downloadFailed = this.DownloadFailed
            };
            // Pack stays unavailable until InstallComplete runs for the first time.
            PackButton.IsEnabled = false;
            PackButton.Opacity = 0.5;
            DebugButton.Visibility = Visibility.Hidden;
            DebugText.Visibility = Visibility.Hidden;

            SharedData sd = SharedData.Instance;
            ServerDropdown.ItemsSource = sd.downloadServers;
            ServerDropdown.SelectedIndex = sd.serverID;

            // GetCommandLineArgs puts the executable path at index 0, so index 1 holds the mode
            // word and profile IDs start at index 2.
            string[] args = Environment.GetCommandLineArgs();
            foreach (var arg in args)
            {
                Log.Logger.Information("Args: " + arg);
            }
            // At least four elements are needed, e.g. "app DOWNLOAD 12 34" gives IDs [12, 34]; a
            // launch with a single ID has only three elements and takes the error branch.
            if (args.Length > 3)
            {
                List<int> profileIDs = new List<int>();
                // Parsing stops at the first token that is not an integer, which becomes the
                // header's profile name; any IDs after it are dropped, e.g. "12 34 Name 56" gives
                // [12, 34].
                for (int i = 2; i < args.Length; i++)
                {
                    int intArg;
                    if (Int32.TryParse(args[i], out intArg))
                    {
                        profileIDs.Add(intArg);
                    }
                    else
                    {
                        HeaderText.Text = "Download profile:\n" + args[i];
                        break;
                    }
                }
                downloadProfileIDs = profileIDs;

                var stringIDs = profileIDs.Select(id => id.ToString());
                var params_string = string.Join("+", stringIDs);
                Log.Logger.Information($"Setup for profiles: {params_string}");
                DebugText.Content = params_string;
            }
            else
            {
                Log.Logger.Information("Incorrect launch arguments given");
                HeaderText.Text = "Download profile:\nError";
                // The failure is reported from a background thread after 1.6 s, so it runs after
                // the constructor has returned; Dispatcher.Invoke brings the call back to the UI
                // thread.
                Thread failedThread = new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(1600);
                    Dispatcher.Invoke(() =>
                    {
                        DownloadFailed("Failed due to bad instructions from plugin");
                    });
                });
                failedThread.Start();
                // Returning here skips starting the XML download thread.
                return;
            }

            // The XML request runs off the UI thread; as a background thread it does not keep the
            // process alive at shutdown.
            Thread DownloadThread = new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                if (downloadProfileIDs.Count > 0)
                {
                    xmlDownloader.GetProfileXMLs(downloadProfileIDs);
                }
            });
            DownloadThread.Start();
        }

        /// <summary>
        /// Whenever another window takes focus, this one is put back on top and reactivated.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            Topmost = true;
            Activate();
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Before the install finishes the button acts as Cancel: a worker thread shows the failed
        /// state, waits 400 ms so it can be seen, then shuts down, with each UI step marshalled
        /// through Dispatcher. After the install it simply flushes the log and exits.
        /// </summary>
        private void Done_Click(object sender, RoutedEventArgs e)
        {
            if (!installComplete)
            {
                Thread clickDownThread = new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    Dispatcher.Invoke(() =>
                    {
                        downloadCanceled = true;
                        wheelMode = WheelMode.Failed;
                        UpdateWheelState();
                    });
                    Thread.Sleep(400);
                    Dispatcher.Invoke(() =>
                    {
                        Log.CloseAndFlush();
                        Application.Current.Shutdown();
                    });
                });
                clickDownThread.Start();
            }
            else
            {
                Thread.Sleep(200);
                Log.CloseAndFlush();
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Called once files are fetched but not yet installed; the button is disabled and labelled
        /// Cancel for the install phase.
        /// </summary>
        private void DownloadComplete()
        {
            Log.Logger.Information("Download complete, enabling 'Done' button");
            Dispatcher.Invoke(() =>
            {
                DoneButton.IsEnabled = false;
                DoneButton.Opacity = 0.5;
                DoneButton.Content = "Cancel";
                DoneButton.UpdateLayout();
                DoneButton.InvalidateVisual();
            });
        }

        private void InstallComplete()
        {
            Log.Logger.Information("Install complete, disabling 'Cancel' button");
            // The flag is set on the calling thread before the UI update is dispatched.
            installComplete = true;
            Dispatcher.Invoke(() =>
            {
                DoneButton.IsEnabled = true;
                DoneButton.Opacity = 1;
                DoneButton.Content = "Done";
                DoneButton.UpdateLayout();

                wheelMode = WheelMode.Complete;
                UpdateWheelState();

                // On the first completion Pack is offered and packMode set, so the next
                // completion, which is the pack's, disables Pack instead.
                if (!packMode)
                {
                    PackButton.IsEnabled = true;
                    PackButton.Opacity = 1;
                    PackButton.UpdateLayout();
                    packMode = true;
                }
                else
                {
                    PackButton.IsEnabled = false;
                    PackButton.Opacity = 0.5;
                    PackButton.UpdateLayout();
                }
            });
        }

        /// <summary>
        /// Shows the failed state and enables Done so the user can exit, then opens FailedWindow
        /// modally, a fifth of this window's height below its top and centred horizontally; because
        /// Dispatcher.Invoke is synchronous, the reporting thread waits until the dialog closes.
        /// </summary>
        private void DownloadFailed(string message)
        {
            Log.Logger.Information("Download failed, enabling 'Done' button");
            Dispatcher.Invoke(() =>
            {
                wheelMode = WheelMode.Failed;
                UpdateWheelState();

                // Enable the done button
                DoneButton.IsEnabled = true;
                DoneButton.Content = "Done";
                DoneButton.Opacity = 1;
                // Open the fail message
                FailedWindow failWindow = new FailedWindow();
                failWindow.Top = Top + Height / 5;
                failWindow.Left = Left + (Width / 2 - failWindow.Width / 2);
                failWindow.DownloadMode();
                failWindow.setMessage(message);
                failWindow.ShowDialog();
            });
        }

        /// <summary>
        /// value is the fraction done, scaled to degrees, e.g. 0.25 gives 90. Each call removes the
        /// old canvas and adds a new one holding either an arc or a full ellipse.
        /// </summary>
        private void UpdateProgressCircle(double value)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (downloadCanceled) return;
                    double circleValue = value * 360;

                    // Update the progress circle
                    int ringThickness = 5;
                    var bc = new BrushConverter();
                    var ringColor = (SolidColorBrush)bc.ConvertFrom("#D47146");
                    ProgressGrid.Children.Remove(ProgressCircle);
                    ProgressCircle = new Canvas();
                    // An ArcSegment whose end point equals its start point draws nothing, so from
                    // just above 359 degrees a whole ellipse is drawn instead.
                    if (circleValue <= 359)
                    {
                        // Inspired by this answer https://stackoverflow.com/a/4350687
                        //brings it so up starts at 3 O'clock to 12
                        double radius = 0.5 * ProgressGrid.ActualWidth - 0.5 * ringThickness + 0.5;
                        // The arc starts at the top point (centerX, centerY - radius) and its
                        // angle runs clockwise from there: 90 degrees gives ptX = radius and ptY =
                        // 0, the right-hand point.
                        double centerX = ProgressGrid.ActualWidth * 0.5;
                        double centerY = ProgressGrid.ActualHeight * 0.5;

                        //Determine the X value on the Arc
                        double ptX = radius * Math.Sin(circleValue * (Math.PI / 180));
                        //Determine the Y coordinate on the arc
                        double ptY = -(radius * Math.Cos(circleValue * (Math.PI / 180)));
                        //We are using radius to set all the points acurately apart from each other
                        //Without it you will still end up with a circle just without the border thickness

                        PathFigureCollection pathFigureCollection = new PathFigureCollection();
                        //Set to true if the point is greater than 180 degrees
                        bool isLargeArc = circleValue > 180.0;//If the progress exceeds 180 then we are drawing a large arc.

                        // For sweeps above 180 degrees the same two end points could be joined by
                        // either arc, so isLargeArc picks the longer one.
                        ArcSegment arcSegment = new ArcSegment(
                                            new System.Windows.Point(centerX + ptX, centerY + ptY),
                                            new System.Windows.Size(radius, radius),
                                            0,
                                            isLargeArc,
                                            SweepDirection.Clockwise,
                                            true);

                        //Define and add our new path figure
                        PathFigure pathFigure = new PathFigure(new System.Windows.Point(centerX, centerY - radius), new List<PathSegment>() { arcSegment }, false);
                        pathFigureCollection.Add(pathFigure);

                        //Combine the PathFigures into the PathGeometery
                        PathGeometry pathGeometry = new PathGeometry();
                        pathGeometry.Figures = pathFigureCollection;

                        //Create a path to hold the geometry
                        Path path = new Path();
                        path.Fill = Brushes.Transparent;
                        path.Stroke = ringColor;
                        path.StrokeThickness = ringThickness;
                        path.StrokeStartLineCap = PenLineCap.Round;
                        path.StrokeEndLineCap = PenLineCap.Round;
                        path.Data = pathGeometry;
                        //draw the geometry
                        ProgressCircle.Children.Add(path);
                    }
                    else
                    {
                        // We should not draw a full circle as this will break the app so draw an ellipse instead
                        var ellipse = new Ellipse
                        {
                            Width = ProgressGrid.ActualWidth + 1,
                            Height = ProgressGrid.ActualWidth + 1,
                            Stroke = ringColor,
                            StrokeThickness = ringThickness,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new System.Windows.Thickness(-0.5, -1.5, 0, 0)
                        };
                        ProgressCircle.Children.Add(ellipse);
                    }
                    ProgressGrid.Children.Add(ProgressCircle);
                    // Any value below 1 switches back to Downloading, so a new round after a
                    // completed one, such as the pack, relabels the ring.
                    if (value < 1)
                    {
                        wheelMode = WheelMode.Downloading;
                        UpdateWheelState();
                    }
                });
            }
            catch (Exception ex)
            {
                // An exception while redrawing is logged and that update is skipped.
                Log.Logger.Information(ex.ToString());
            }
        }

        /// <summary>
        /// All three labels are hidden first, then only the one for wheelMode is shown. The noun is
        /// "Profile" or "Camera Pack", with an "s" for more than one ID, e.g. two IDs in pack mode
        /// give "Camera Packs".
        /// </summary>
        private void UpdateWheelState()
        {
            ProfileDownloadingText.Visibility = Visibility.Hidden;
            ProfileCompletedText.Visibility = Visibility.Hidden;
            ProfileIncompleteText.Visibility = Visibility.Hidden;
            string profileString;
            if (!packMode) profileString = "Profile";
            else profileString = "Camera Pack";
            if (downloadProfileIDs.Count > 1) profileString += "s";

            switch (wheelMode)
            {
                case WheelMode.Downloading:
                    ProfileDownloadingText.Visibility = Visibility.Visible;
                    ProfileDownloadingText.Text = string.Format("Loading\n   {0}...", profileString);
                    break;
                case WheelMode.Complete:
                    ProfileCompletedText.Visibility = Visibility.Visible;
                    ProfileCompletedText_text.Text = string.Format("{0}\nready to use", profileString);
                    break;
                case WheelMode.Failed:
                    ProfileIncompleteText.Visibility = Visibility.Visible;
                    ProfileIncompleteText_text.Text = string.Format("{0}\nnot ready to use", profileString);
                    break;
            }

            ProfileDownloadingText.UpdateLayout();
            ProfileCompletedText.UpdateLayout();
            ProfileIncompleteText.UpdateLayout();
        }

        /// <summary>
        /// Starts the pack round with the same IDs; this request is made on the UI thread, and on
        /// success XMLDownloadComplete starts the file download as before. Clearing installComplete
        /// makes Done act as Cancel again.
        /// </summary>
        private void DownloadPack_Click(object sender, RoutedEventArgs e)
        {
            packMode = true;
            if (downloadProfileIDs.Count > 0)
            {
                xmlDownloader.GetPackXMLs(downloadProfileIDs);
            }
            PackButton.IsEnabled = false;
            PackButton.Opacity = 0.5;
            PackButton.UpdateLayout();
            DoneButton.IsEnabled = true;
            DoneButton.Opacity = 1;
            DoneButton.Content = "Cancel";
            DoneButton.UpdateLayout();
            installComplete = false;
        }

        /// <summary>
        /// Repeats the profile XML request on the UI thread.
        /// </summary>
        private void Debug_Click(object sender, RoutedEventArgs e)
        {
            if (downloadProfileIDs.Count > 0)
            {
                xmlDownloader.GetProfileXMLs(downloadProfileIDs);
            }
        }

        /// <summary>
        /// The server ID is read when the file download starts, so a dropdown change made while the
        /// XMLs were loading is used.
        /// </summary>
        private void XMLDownloadComplete(List<URLGroup> downloads)
        {
            Thread downloadThread = new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                SharedData sd = SharedData.Instance;
                downloader.StartProfileDownload(downloads, sd.serverID);
            });
            downloadThread.Start();
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://www.norbebex.com/download-manager-guide";
            ProcessStartInfo psInfo = new ProcessStartInfo(url) { UseShellExecute = true };
            Process.Start(psInfo);
        }

        /// <summary>
        /// Setting ItemsSource and SelectedIndex in the constructor raises SelectionChanged before
        /// the combo box has loaded; the IsLoaded check ignores those, so only user choices reach
        /// UpdateServerID.
        /// </summary>
        private void ServerChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            // Thing is odd but will mess up server IDs if not done
            if (!cb.IsLoaded) return;

            SharedData sd = SharedData.Instance;
            sd.UpdateServerID(cb.SelectedIndex);
        }
    }
}
