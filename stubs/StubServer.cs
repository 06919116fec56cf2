// Shared base of the server stand-ins in stubs/ (ActivationServer, DownloadServer): an
// HttpListener on 127.0.0.1 at a free port that hands each request to the stand-in's Answer.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace QuaviNo.Stubs
{
    public abstract class StubServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        // the base URL, without a trailing slash
        public string Url { get; }

        protected StubServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(Serve);
        }

        protected abstract void Answer(HttpListenerContext context);

        protected static void Write(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        protected static void Write(HttpListenerContext context, int status, string body)
        {
            Write(context, status, Encoding.UTF8.GetBytes(body));
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                Answer(context);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
