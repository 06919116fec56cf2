/*
 * Fetches every file of the given groups from the server at index serverID into a new random temp
 * folder, then copies them into ProfileDir and deletes that folder. The outcome is reported only
 * through the callbacks, each invoked directly: progress after each file, downloadComplete between
 * the phases, installComplete at the end, or one downloadFailed that ends the run.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace QuaviNo.Download
{
    /// <summary>
    /// Downloads the files of profiles or camera packs into a temp folder, then installs them
    /// into ProfileDir.
    /// </summary>
    public class Downloader
    {
        private static readonly HttpClient client = new HttpClient();

        public Action<double> progressUpdater;
        public Action downloadComplete;
        public Action installComplete;
        public Action<string> downloadFailed;

        public void StartProfileDownload(List<URLGroup> groups, int serverID)
        {
            SharedData sd = SharedData.Instance;
            List<string> files = groups.SelectMany(group => group.urls).ToList();
            string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                string server = sd.downloadServers[serverID];
                Directory.CreateDirectory(tempDir);
                progressUpdater(0);
                for (int i = 0; i < files.Count; i++)
                {
                    // Blocks the calling thread until the bytes arrive; an HTTP error status or
                    // network failure throws into the catch, and the remaining files are not
                    // fetched.
                    byte[] data = client.GetByteArrayAsync($"{server}/{files[i]}").GetAwaiter().GetResult();
                    // Only the file name is kept, so luts/a.cube is saved as a.cube, and two paths
                    // ending in the same name overwrite one another.
                    File.WriteAllBytes(Path.Combine(tempDir, Path.GetFileName(files[i])), data);
                    // With two files this reports 0.5, then 1.
                    progressUpdater((double)(i + 1) / files.Count);
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Download failed: " + ex.Message);
                downloadFailed("Failed to download the files from the download server.");
                return;
            }
            downloadComplete();

            try
            {
                Directory.CreateDirectory(sd.ProfileDir);
                foreach (string file in Directory.GetFiles(tempDir))
                {
                    File.Copy(file, Path.Combine(sd.ProfileDir, Path.GetFileName(file)), true);
                }
                Directory.Delete(tempDir, true);
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Install failed: " + ex.Message);
                downloadFailed("Failed to install the downloaded files.");
                return;
            }
            installComplete();
        }
    }
}
