/*
 * Starts a DreamHost from the host.xml copied beside the tests, optionally rewritten by a caller's
 * edit, on a loopback port the OS reports as free, and sends raw HTTP requests to it. xUnit
 * creates one shared instance for the "host" collection through HostCollection. Tests that need
 * other settings build their own instance through the internal constructor and dispose it. Call
 * attaches the token and Slug headers, and the static helpers read a response body as text or XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using BackEnd.Stubs;
using Xunit;

namespace BackEnd.Tests {

    // Starts the host as its program does, from the settings that ship with it, on a free port.
    public class HostFixture : IDisposable {

        //--- Class Methods ---
        public static DreamHost StartHost(Func<XElement, XElement> editSettings) {
            // The settings are loaded fresh on each call, so one host's edits never reach another
            // host.
            var settings = XElement.Load(Path.Combine(AppContext.BaseDirectory, "host.xml"));
            // A new GUID in the name keeps hosts started side by side from overwriting each
            // other's settings file.
            string path = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid() + ".xml");
            editSettings(settings).Save(path);
            // Binding port 0 lets the OS pick a free port. The listener is stopped straight away
            // so the host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return DreamHost.Start(path, "http://localhost:" + port);
        }

        //--- Fields ---
        private static readonly HttpClient _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        public readonly DreamHost Host;

        //--- Constructors ---
        public HostFixture() : this(settings => settings) { }

        /// <summary>
        /// Used by tests that need changed settings, such as anonymous access turned off.
        /// </summary>
        internal HostFixture(Func<XElement, XElement> editSettings) {
            Host = StartHost(editSettings);
        }

        //--- Methods ---
        public HttpResponseMessage Call(HttpMethod verb, string path, string token = null, HttpContent content = null, string slug = null) {
            // The path goes out as written, dot segments included.
            var uri = new Uri(Host.BaseUri + path, new UriCreationOptions { DangerousDisablePathAndQueryCanonicalization = true });
            var request = new HttpRequestMessage(verb, uri) { Content = content };
            // The X-Authtoken header is how a request signs in as a user. Without it the request
            // is anonymous.
            if(token != null) {
                request.Headers.Add("X-Authtoken", token);
            }
            // The Slug header names the property that a POST creates.
            if(slug != null) {
                request.Headers.Add("Slug", slug);
            }
            // The shared client has redirects turned off, so a redirect status reaches the test
            // unchanged. Send blocks until the response arrives.
            return _http.Send(request);
        }

        public static string Text(HttpResponseMessage response) {
            // Blocks on the read, which keeps every test synchronous.
            return response.Content.ReadAsStringAsync().Result;
        }

        public static XElement Xml(HttpResponseMessage response) {
            return XElement.Parse(Text(response));
        }

        public static StringContent XmlContent(string xml) {
            return new StringContent(xml, Encoding.UTF8, "application/xml");
        }

        public void Dispose() {
            Host.Dispose();
        }
    }

    /// <summary>
    /// The name must match the [Collection("host")] attribute on test classes. That lets them share
    /// one HostFixture, which is disposed after the collection finishes.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
