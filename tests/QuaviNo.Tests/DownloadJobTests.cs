/*
 * Runs profile and pack downloads end to end against DownloadServer instances, with the XML
 * downloader's success callback starting the downloader, so each test covers the whole chain from
 * list fetch to installed files. Every callback appends to one events list, and the tests assert
 * its exact order. SharedData is a process-wide singleton, so the constructor points ProfileDir
 * into a fresh temp folder and each test replaces downloadServers. Settings are reset before and
 * after each test so that a saved server_id does not reach other tests.
 */
using QuaviNo.Download;
using QuaviNo.Properties;
using QuaviNo.Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace QuaviNo.Tests
{
    /// <summary>
    /// Download mode as DownloadWindow joins it: the XML downloader hands its groups to the
    /// downloader, with the server chosen in the dropdown.
    /// </summary>
    public class DownloadJobTests : IDisposable
    {
        private readonly string dir = LicenceRun.NewTempDir();
        private readonly SharedData sd = SharedData.Instance;
        private readonly List<string> events = new List<string>();
        private readonly XMLDownloader xmlDownloader;

        public DownloadJobTests()
        {
            Settings.Default.Reset();
            sd.ProfileDir = Path.Combine(dir, "profiles installed");
            sd.serverID = 0;
            Downloader downloader = new Downloader()
            {
                progressUpdater = value => events.Add("progress " + value),
                downloadComplete = () => events.Add("downloaded"),
                installComplete = () => events.Add("installed"),
                downloadFailed = message => events.Add("failed")
            };
            // sd.serverID is read when the lists arrive, not when this object is built, so an
            // UpdateServerID call made later still takes effect.
            xmlDownloader = new XMLDownloader()
            {
                downloadSucceded = groups => downloader.StartProfileDownload(groups, sd.serverID),
                downloadFailed = message => events.Add("xml failed")
            };
        }

        // a download server over a folder of its own, with the given files
        private DownloadServer Serve(string name, params (string path, string text)[] files)
        {
            string root = Path.Combine(dir, name);
            foreach (var (path, text) in files)
            {
                // Creates the subfolders that a nested path such as luts/a.cube needs.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path)));
                File.WriteAllText(Path.Combine(root, path), text);
            }
            return new DownloadServer(root);
        }

        private string Installed(string name) => File.ReadAllText(Path.Combine(sd.ProfileDir, name));

        [Fact]
        public void ProfileThenPackAreDownloadedAndInstalled()
        {
            using DownloadServer server = Serve("server",
                ("profiles/7.xml", "<profile><file>luts/a.cube</file><file>b.cube</file></profile>"),
                ("packs/7.xml", "<pack><file>packs/c.cube</file></pack>"),
                ("luts/a.cube", "A"), ("b.cube", "B"), ("packs/c.cube", "C"));
            sd.downloadServers = new[] { server.Url };

            xmlDownloader.GetProfileXMLs(new List<int> { 7 });
            // The two files in the profile list give progress steps of 0, 0.5 and 1, and both
            // install flat under ProfileDir by file name.
            Assert.Equal(new[] { "progress 0", "progress 0.5", "progress 1", "downloaded", "installed" }, events);
            Assert.Equal("A", Installed("a.cube"));
            Assert.Equal("B", Installed("b.cube"));

            events.Clear();
            xmlDownloader.GetPackXMLs(new List<int> { 7 });
            Assert.Equal(new[] { "progress 0", "progress 1", "downloaded", "installed" }, events);
            Assert.Equal("C", Installed("c.cube"));
        }

        [Fact]
        public void MissingListOrFileFailsTheDownload()
        {
            using DownloadServer server = Serve("server", ("profiles/7.xml", "<profile><file>gone.cube</file></profile>"));
            sd.downloadServers = new[] { server.Url };

            // List 8 is missing, so its 404 stops the run before any download starts, even though
            // list 7 was fetched.
            xmlDownloader.GetProfileXMLs(new List<int> { 7, 8 });
            Assert.Equal(new[] { "xml failed" }, events);

            events.Clear();
            xmlDownloader.GetProfileXMLs(new List<int> { 7 });
            // The list loads but gone.cube is missing, so the download fails after the first
            // progress report. ProfileDir is never created because the install step is not
            // reached.
            Assert.Equal(new[] { "progress 0", "failed" }, events);
            Assert.False(Directory.Exists(sd.ProfileDir));
        }

        [Fact]
        public void ChosenServerIsUsedAndSaved()
        {
            var list = ("profiles/7.xml", "<profile><file>a.cube</file></profile>");
            using DownloadServer first = Serve("first", list, ("a.cube", "first"));
            using DownloadServer second = Serve("second", list, ("a.cube", "second"));
            sd.downloadServers = new[] { first.Url, second.Url };

            // Both the list request and the file requests go to index 1.
            sd.UpdateServerID(1);
            xmlDownloader.GetProfileXMLs(new List<int> { 7 });

            Assert.Equal("second", Installed("a.cube"));
            // Reloading proves the id was saved, not just set in memory.
            Settings.Default.Reload();
            Assert.Equal(1, Settings.Default.server_id);
        }

        [Fact]
        public void CameraListIsUpdatedAndAFailureIsOnlyLogged()
        {
            using (DownloadServer server = Serve("server", ($"cameras/{sd.pluginName}.xml", "<cameras/>")))
            {
                sd.downloadServers = new[] { server.Url };
                sd.UpdateCameraListXMLs().GetAwaiter().GetResult();
                Assert.Equal("<cameras/>", Installed("CameraList.xml"));
            }
            File.Delete(Path.Combine(sd.ProfileDir, "CameraList.xml"));
            sd.UpdateCameraListXMLs().GetAwaiter().GetResult(); // the server is gone
            // The failed fetch is caught and logged inside UpdateCameraListXMLs, so no exception
            // reaches the test and no file is written.
            Assert.False(File.Exists(Path.Combine(sd.ProfileDir, "CameraList.xml")));
        }

        public void Dispose()
        {
            // UpdateServerID saved server_id, so the settings are reset again.
            Settings.Default.Reset();
            Directory.Delete(dir, true);
        }
    }
}
