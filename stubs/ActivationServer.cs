// Stand-in for the activation (licence) server that WebActivation posts to. It keeps the path
// and body of every request and refuses every one: it never answers SUCCESS.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace QuaviNo.Stubs
{
    public class ActivationServer : StubServer
    {
        public readonly List<(string path, string body)> requests = new List<(string path, string body)>();

        protected override void Answer(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            lock (requests)
            {
                requests.Add((context.Request.Url.AbsolutePath, body));
            }
            string eventName = body.Split('&')
                .Where(field => field.StartsWith("event_name="))
                .Select(field => field.Substring("event_name=".Length))
                .FirstOrDefault() ?? "(none)";
            Write(context, 200, $"<activate>FAILED</activate><msg>The activation server refused {eventName}.</msg>");
        }
    }
}
