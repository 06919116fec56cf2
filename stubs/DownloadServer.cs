// Stand-in for the download servers that SharedData.downloadServers lists: it serves the files
// under the folder it is given (GET a path: the file's bytes; a missing file: 404).
using System;
using System.IO;
using System.Net;

namespace QuaviNo.Stubs
{
    public class DownloadServer : StubServer
    {
        private readonly string root;

        public DownloadServer(string root)
        {
            this.root = root;
        }

        protected override void Answer(HttpListenerContext context)
        {
            string path = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
            if (File.Exists(path))
            {
                Write(context, 200, File.ReadAllBytes(path));
            }
            else
            {
                Write(context, 404, "not found");
            }
        }
    }
}
