using Serilog;
using System;
using System.IO.Packaging;
using System.Windows;

namespace QuaviNo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Runs once at startup and picks a mode from the launch arguments. Fewer than three
        /// arguments always opens the main window as MAC, so a mode word given alone is ignored.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            Log.Logger = new LoggerConfiguration().WriteTo.File(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CMUtilities.log")).CreateLogger();
            SharedData sharedData = SharedData.Instance;

            // Normal mode
            // Launch arguments will be null or too short
            if (e.Args.Length < 3)
            {
                sharedData.appMode = SharedData.AppMode.MAC;
                Log.Logger.Information("--Running as MAC--");
                
                Window mainWindow = new MainWindow();
                mainWindow.Show();
            }
            // Special modes
            // There were enough arguments from the plugin
            else
            {
                /*
                Arguments given must be in the order:
                0 Type of execution
                1 Primary platform tag
                2 Primary platform version tag
                3 Primary software tag
                4 Primary software version tag
                5 Bundle tag
                6 Bundle version tag
                7 Alt platform tag (optional)
                8 Alt software tag (optional)
                */

                string modeString = e.Args[0];
                // Only DOWNLOAD, PULSE, REGISTRATION, DEREGISTRATION and INFO are recognised,
                // compared case-sensitively; any other word ends the process with exit code -1.
                Log.Logger.Information($"--Running as {modeString}--");

                // Do download mode first
                if (modeString.Equals("DOWNLOAD", StringComparison.Ordinal))
                {
                    // Download mode sets no app mode and no activation fields here; the download
                    // window reads the raw command line itself.
                    Window downloadWindow = new DownloadWindow();
                    downloadWindow.Show();
                    return;
                }

                // Pulse reads four arguments and the other modes five; a shorter launch ends
                // with exit code -1, as an unknown mode word does.
                if (e.Args.Length < (modeString.Equals("PULSE", StringComparison.Ordinal) ? 4 : 5))
                {
                    Log.CloseAndFlush();
                    Current.Shutdown(-1);
                    return;
                }

                // Pulse or other registration modes
                WebActivation wa = WebActivation.Instance;
                if (modeString.Equals("PULSE", StringComparison.Ordinal))
                {
                    sharedData.appMode = SharedData.AppMode.PULSE;
                    // Pulse uses its own argument layout, shifted one left of the comment above:
                    // file name, software tag and version, then optional bundle tag and version,
                    // then an optional alt software tag.
                    wa.pulseFileName = e.Args[1];
                    wa.softwareTag = e.Args[2];
                    wa.softwareVersion = e.Args[3];
                    // A bundle tag given without its version gets version 1.0.
                    if (e.Args.Length > 4)
                    {
                        wa.bundleTag = e.Args[4];
                        wa.bundleVersion = e.Args.Length > 5 ? e.Args[5] : "1.0";
                    }
                    else
                    {
                        wa.bundleTag = "CM_BUNDLE";
                        wa.bundleVersion = "1.0";
                    }
                    // Without a seventh argument the alt software tag falls back to the primary
                    // one, so it is never left unset.
                    if (e.Args.Length > 6)
                    {
                        wa.altSoftwareTag = e.Args[6];
                    }
                    else
                    {
                        wa.altSoftwareTag = wa.softwareTag;
                    }
                }
                else
                {
                    if (modeString.Equals("REGISTRATION", StringComparison.Ordinal))
                    {
                        sharedData.appMode = SharedData.AppMode.REGISTRATION;
                    }
                    else if (modeString.Equals("DEREGISTRATION", StringComparison.Ordinal))
                    {
                        sharedData.appMode = SharedData.AppMode.DEREGISTRATION;
                    }
                    else if (modeString.Equals("INFO", StringComparison.Ordinal))
                    {
                        sharedData.appMode = SharedData.AppMode.INFO;
                    }
                    else
                    {
                        Log.CloseAndFlush();
                        Current.Shutdown(-1);
                        return;
                    }
                    // These modes have at least five arguments, checked above. A bundle tag given
                    // without its version gets version 1.0, and an alt platform tag given without
                    // an alt software tag keeps the primary software tag.
                    wa.platformTag = e.Args[1];
                    wa.platformVersion = e.Args[2];
                    wa.softwareTag = e.Args[3];
                    wa.softwareVersion = e.Args[4];
                    if (e.Args.Length > 5)
                    {
                        wa.bundleTag = e.Args[5];
                        wa.bundleVersion = e.Args.Length > 6 ? e.Args[6] : "1.0";
                    }
                    else
                    {
                        wa.bundleTag = "CM_BUNDLE";
                        wa.bundleVersion = "1.0";
                    }
                    if (e.Args.Length > 7)
                    {
                        wa.altPlatformTag = e.Args[7];
                        wa.altSoftwareTag = e.Args.Length > 8 ? e.Args[8] : wa.softwareTag;
                    }
                    else
                    {
                        wa.altPlatformTag = wa.platformTag;
                        wa.altSoftwareTag = wa.softwareTag;
                    }

                }
                // Must run after every branch has set softwareTag, because the ID is derived from
                // it.
                wa.softwareId = WebActivation.GetSoftwareId(wa.softwareTag);

                if (sharedData.appMode == SharedData.AppMode.PULSE)
                {
                    // The camera list update is awaited before the pulse so it finishes first;
                    // only the two plugin names shown trigger it.
                    if (sharedData.pluginName == "NorbeBex" || sharedData.pluginName == "CineMatch") await sharedData.UpdateCameraListXMLs();
                    wa.Pulse();
                    // A message of two characters or fewer counts as empty, and the process then
                    // exits with code 0 without showing any window.
                    if (wa.pulseMessage.Length > 2)
                    {
                        Window popupWindow = new PopupWindow();
                        popupWindow.Show();
                    }
                    else
                    {
                        Log.CloseAndFlush();
                        Current.Shutdown(0);
                    }
                }
                else
                {
                    Window mainWindow = new MainWindow();
                    mainWindow.Show();
                }
            }
        }
    }
}
