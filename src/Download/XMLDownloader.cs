using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Xml.Linq;

namespace QuaviNo.Download
{
    /// <summary>
    /// Reads the file lists of profiles and camera packs from the chosen download server. Each
    /// list is an XML of the form &lt;profile&gt;&lt;file&gt;relative/path&lt;/file&gt;...&lt;/profile&gt;.
    /// </summary>
    public class XMLDownloader
    {
        private static readonly HttpClient client = new HttpClient();

        public Action<List<URLGroup>> downloadSucceded;
        public Action<string> downloadFailed;

        public void GetProfileXMLs(List<int> ids)
        {
            GetXMLs("profiles", ids);
        }

        public void GetPackXMLs(List<int> ids)
        {
            GetXMLs("packs", ids);
        }

        // All lists go to downloadSucceded together; the first failure stops the run.
        private void GetXMLs(string folder, List<int> ids)
        {
            SharedData sd = SharedData.Instance;
            List<URLGroup> groups = new List<URLGroup>();
            foreach (int id in ids)
            {
                try
                {
                    string url = $"{sd.downloadServers[sd.serverID]}/{folder}/{id}.xml";
                    string xml = client.GetStringAsync(url).GetAwaiter().GetResult();
                    URLGroup group = new URLGroup();
                    foreach (XElement file in XDocument.Parse(xml).Root.Elements("file"))
                    {
                        group.urls.Add(file.Value.Trim());
                    }
                    groups.Add(group);
                }
                catch (Exception ex)
                {
                    Log.Logger.Error($"Failed to get the file list {folder}/{id}: {ex.Message}");
                    downloadFailed($"Failed to get the file list for {id} from the download server.");
                    return;
                }
            }
            downloadSucceded(groups);
        }
    }
}
