using System.Collections.Generic;

namespace QuaviNo.Download
{
    /// <summary>
    /// The files of one profile or camera pack, as paths relative to a download server.
    /// </summary>
    public class URLGroup
    {
        public List<string> urls = new List<string>();
    }
}
