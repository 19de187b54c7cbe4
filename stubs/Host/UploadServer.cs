// Stand-in for the upload server, which cannot be had here: a local HTTP listener on 127.0.0.1 that prints
// each body it receives and answers with StatusCode (200 unless a test sets another).
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Torritix.Client.Framework.Host
{
    public sealed class UploadServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly TextWriter output;

        public UploadServer(int port, TextWriter output = null)
        {
            this.output = output ?? Console.Out;
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
        }

        public string Url { get; }
        public int StatusCode { get; set; } = 200;

        public void Start()
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        string body = reader.ReadToEnd();
                        lock (output)
                        {
                            output.WriteLine($"SERVER {context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {StatusCode}: {body}");
                        }
                    }
                    context.Response.StatusCode = StatusCode;
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
