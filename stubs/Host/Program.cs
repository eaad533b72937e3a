// Stand-in for the framework's host: starts the services that its settings name, in order, and
// serves them over HTTP on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using FenviVex.Dream;
using FenviVex.Web;
using FenviVex.Xml;
using log4net;
using log4net.Config;

namespace BackEnd.Stubs {
    public class DreamHost : IDisposable {

        //--- Class Fields ---
        private static readonly string[] _hopHeaders = { "Content-Length", "Content-Type", "Transfer-Encoding", "Connection", "Keep-Alive", "Date", "Server" };

        //--- Class Methods ---
        // Starts the host from a settings file; a base URI given here replaces the file's.
        public static DreamHost Start(string settingsPath, string baseUri) {
            var settings = XDoc.FromBytes(File.ReadAllBytes(settingsPath));
            var host = new DreamHost((baseUri ?? settings["@uri"].AsText).TrimEnd('/'));
            foreach(var service in settings["service"]) {
                string path = service["@path"].AsText;
                var config = XDoc.FromBytes(System.Text.Encoding.UTF8.GetBytes(service["config"].ToString().Replace("{uri}", host.BaseUri)));
                config.Elem("uri.self", host.BaseUri + "/" + path);
                var instance = (DreamService)Activator.CreateInstance(Type.GetType(service["@class"].AsText, true));
                instance.StartService(config);
                host._services.Add(new KeyValuePair<string, DreamService>(path, instance));
            }
            host._listener.Prefixes.Add(host.BaseUri + "/");
            host._listener.Start();
            new Thread(host.Listen) { IsBackground = true }.Start();
            return host;
        }

        //--- Fields ---
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<KeyValuePair<string, DreamService>> _services = new List<KeyValuePair<string, DreamService>>();

        //--- Constructors ---
        private DreamHost(string baseUri) {
            BaseUri = baseUri;
        }

        //--- Properties ---
        public string BaseUri { get; private set; }

        //--- Methods ---
        public void Dispose() {
            _listener.Close();
            foreach(var service in Enumerable.Reverse(_services)) {
                service.Value.StopService();
            }
        }

        private void Listen() {
            while(_listener.IsListening) {
                try {
                    var context = _listener.GetContext();
                    new Thread(() => Serve(context)) { IsBackground = true }.Start();
                } catch(Exception e) when(e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) {
                    return;
                }
            }
        }

        private void Serve(HttpListenerContext context) {
            var headers = new DreamHeaders();
            foreach(string name in context.Request.Headers) {
                headers[name] = context.Request.Headers[name];
            }
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            var uri = XUri.TryParse(BaseUri + context.Request.RawUrl);
            var service = _services.FirstOrDefault(s => uri.Segments.Length > 0 && s.Key.EqualsInvariantIgnoreCase(uri.Segments[0]));
            var reply = service.Value == null
                ? DreamMessage.NotFound("no service at " + uri.Path)
                : service.Value.Handle(context.Request.HttpMethod, uri, uri.Segments.Skip(1).ToArray(), new DreamMessage(DreamStatus.Ok, headers, body.ToArray()));
            try {
                context.Response.StatusCode = (int)reply.Status;
                foreach(var header in reply.Headers.Pairs.Where(h => !_hopHeaders.Contains(h.Key, StringComparer.OrdinalIgnoreCase))) {
                    context.Response.Headers[header.Key] = header.Value;
                }
                context.Response.ContentType = reply.ContentType?.FullType;
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body);
                context.Response.Close();
            } catch(Exception e) when(e is HttpListenerException || e is ObjectDisposedException || e is IOException) {
                // the client went away, or the listener already answered
            }
        }
    }

    public static class Program {

        //--- Class Methods ---
        // Usage: Host [settings file] [base URI]
        public static int Main(string[] args) {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly));
            string settings = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "host.xml");
            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => {
                e.Cancel = true;
                stopped.Set();
            };
            using(var host = DreamHost.Start(settings, args.Length > 1 ? args[1] : null)) {
                Console.WriteLine("Serving at {0}; Ctrl+C stops.", host.BaseUri);
                stopped.Wait();
            }
            return 0;
        }
    }
}
