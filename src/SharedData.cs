using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace QuaviNo
{
    /// <summary>
    /// The values every window shares: the mode the app runs in, this machine's MAC addresses,
    /// the folders it reads and writes, and the download servers.
    /// </summary>
    public class SharedData
    {
        // This class is a singleton
        private static SharedData instance = null;
        private static readonly object padlock = new object();
        private static readonly HttpClient client = new HttpClient();

        public enum AppMode { MAC, PULSE, REGISTRATION, DEREGISTRATION, INFO }
        public AppMode appMode;

        public string pluginName;
        public string macAddresses;

        // the shared licence folder
        public string RegDir;
        // the program's own folder, the registration helper's working folder
        public string MonkeyDir;
        public string HelperPath;
        // where downloaded profiles and packs are installed
        public string ProfileDir;

        public int serverID;
        public string[] downloadServers;

        private SharedData()
        {
            Properties.Settings settings = Properties.Settings.Default;
            pluginName = settings.plugin_name;
            macAddresses = GetMacAddressesHex();
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            RegDir = Path.Combine(common, "QuaviNo", "Licenses");
            MonkeyDir = AppContext.BaseDirectory;
            HelperPath = Path.Combine(MonkeyDir, "RegHelper.exe");
            ProfileDir = Path.Combine(common, "QuaviNo", pluginName);
            serverID = settings.server_id;
            downloadServers = settings.download_servers.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public static SharedData Instance
        {
            get
            {
                // thread safe singleton
                lock (padlock)
                {
                    // lazy
                    if (instance == null)
                        instance = new SharedData();
                    return instance;
                }
            }
        }

        /// <summary>
        /// The hardware addresses of this machine's adapters, loopback left out, each as 12
        /// upper-case hex digits, joined by single spaces.
        /// </summary>
        public static string GetMacAddressesHex()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(adapter => adapter.GetPhysicalAddress().ToString())
                .Where(address => address.Length > 0);
            return string.Join(" ", addresses);
        }

        public void UpdateServerID(int id)
        {
            serverID = id;
            Properties.Settings.Default.server_id = id;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Fetches the plugin's camera list from the chosen download server into ProfileDir. A
        /// failure is only logged, so the pulse that follows still runs.
        /// </summary>
        public async Task UpdateCameraListXMLs()
        {
            try
            {
                string url = $"{downloadServers[serverID]}/cameras/{pluginName}.xml";
                string xml = await client.GetStringAsync(url);
                Directory.CreateDirectory(ProfileDir);
                await File.WriteAllTextAsync(Path.Combine(ProfileDir, "CameraList.xml"), xml);
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Failed to update the camera list: " + ex.Message);
            }
        }
    }
}
