using QuaviNo.Properties;
using QuaviNo.Stubs;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

// WebActivation, SharedData and Settings.Default are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaviNo.Tests
{
    /// <summary>
    /// Stands in for the WPF dispatcher: it records each worker completion that is posted to it and
    /// runs nothing, because the completion handler opens windows.
    /// </summary>
    internal class CompletionRecorder : SynchronizationContext
    {
        private readonly BlockingCollection<RunWorkerCompletedEventArgs> posts = new BlockingCollection<RunWorkerCompletedEventArgs>();

        public override void Post(SendOrPostCallback d, object state)
        {
            posts.Add((RunWorkerCompletedEventArgs)state);
        }

        public RunWorkerCompletedEventArgs Wait()
        {
            Assert.True(posts.TryTake(out RunWorkerCompletedEventArgs e, TimeSpan.FromSeconds(60)), "the worker never completed");
            return e;
        }
    }

    /// <summary>
    /// One start of the program as a plugin makes it: a fresh WebActivation with the tags that App
    /// sets from the plugin's arguments, the licence folder in a fresh temp folder, the helper at
    /// stubs/reghelper, the settings reset and the activation server at the stand-in.
    /// </summary>
    internal class LicenceRun : IDisposable
    {
        public const string Licence = "<name>Ada Lovelace</name>\n<company>Analytical Engines</company>\n" +
            "<platform_id>WIN</platform_id>\n<platform_version>10</platform_version>\n" +
            "<software_id>CM_BUNDLE</software_id>\n<software_version>1.0</software_version>\n" +
            "<notification>4711</notification>\n<mac_address>02FC00000001</mac_address>\n" +
            "<key>ABCD-1234</key>\n<addons>Grain|Halation</addons>\n<addon_key>AK-1</addon_key>";

        public readonly ActivationServer server = new ActivationServer();
        public readonly CompletionRecorder completions = new CompletionRecorder();
        public readonly string dir = NewTempDir();
        public readonly WebActivation wa;
        private readonly SynchronizationContext previous = SynchronizationContext.Current;

        public LicenceRun()
        {
            typeof(WebActivation).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            SharedData sd = SharedData.Instance;
            sd.RegDir = Path.Combine(dir, "Licenses");
            sd.MonkeyDir = dir;
            sd.HelperPath = Path.Combine(RepoRoot(), "stubs", "reghelper");
            Settings.Default.Reset();
            Settings.Default.activation_server = server.Url;
            SynchronizationContext.SetSynchronizationContext(completions);

            wa = WebActivation.Instance;
            wa.platformTag = wa.altPlatformTag = "WIN";
            wa.platformVersion = "10";
            wa.softwareTag = wa.altSoftwareTag = "CINEMATCH_PP";
            wa.softwareVersion = "1.0";
            wa.bundleTag = "CM_BUNDLE";
            wa.bundleVersion = "1.0";
            wa.softwareId = WebActivation.GetSoftwareId(wa.softwareTag);
            wa.pulseFileName = "QuaviNoPulse_" + Guid.NewGuid().ToString("N") + ".xml";
        }

        // packs the licence text into a .fkv file with the helper, as the activation would
        public string Pack(string fkvPath, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fkvPath));
            string textPath = Path.Combine(dir, "licence.txt");
            File.WriteAllText(textPath, text);
            Assert.Equal(0, wa.ExecRegCmd($"--zip \"{fkvPath}\" \"{textPath}\"", out _));
            return fkvPath;
        }

        public string BundleLicencePath => Path.Combine(SharedData.Instance.RegDir, "CM_BUNDLE.fkv");

        public static string NewTempDir()
        {
            string path = Path.Combine(Path.GetTempPath(), "QuaviNoTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string RepoRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "reghelper")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(previous);
            server.Dispose();
            Directory.Delete(dir, true);
            File.Delete(Path.Combine(Path.GetTempPath(), wa.pulseFileName));
        }
    }
}
