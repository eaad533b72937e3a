// Stand-in for the web-service framework that the services were written for: plugs, messages,
// statuses, exceptions and the utilities the services call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using FenviVex.Tasking;
using FenviVex.Web;
using FenviVex.Xml;
using log4net;

namespace FenviVex.Dream {
    public enum DreamStatus {
        Ok = 200,
        Created = 201,
        Accepted = 202,
        BadRequest = 400,
        Forbidden = 403,
        NotFound = 404,
        Conflict = 409,
        InternalError = 500
    }

    public static class Verb {
        public const string GET = "GET";
        public const string POST = "POST";
        public const string PUT = "PUT";
        public const string DELETE = "DELETE";
    }

    public delegate DreamMessage PlugHandler(string verb, XUri uri, DreamMessage message);

    public class Plug {

        //--- Class Fields ---
        private static readonly HttpClient _http = new HttpClient(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly string[] _hopHeaders = { "Host", "Content-Length", "Content-Type", "Connection", "Transfer-Encoding", "Expect", "Keep-Alive", "Accept-Encoding" };

        //--- Class Methods ---
        public static Plug New(string uri) {
            return New(XUri.TryParse(uri));
        }

        public static Plug New(XUri uri) {
            return new Plug(uri, new KeyValuePair<string, string>[0], null, TimeSpan.FromSeconds(60));
        }

        public static explicit operator XUri(Plug plug) {
            return plug.Uri;
        }

        //--- Fields ---
        private readonly XUri _uri;
        private readonly KeyValuePair<string, string>[] _headers;
        private readonly PlugHandler _preHandler;
        private readonly TimeSpan _timeout;

        //--- Constructors ---
        private Plug(XUri uri, KeyValuePair<string, string>[] headers, PlugHandler preHandler, TimeSpan timeout) {
            _uri = uri;
            _headers = headers;
            _preHandler = preHandler;
            _timeout = timeout;
        }

        //--- Properties ---
        public XUri Uri { get { return _uri; } }

        //--- Methods ---
        public Plug At(params string[] segments) {
            return new Plug(_uri.At(segments), _headers, _preHandler, _timeout);
        }

        public Plug With(string key, object value) {
            string text = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            return new Plug(_uri.With(key, text), _headers, _preHandler, _timeout);
        }

        public Plug WithParamsFrom(XUri uri) {
            var plug = this;
            foreach(var pair in uri.Params) {
                plug = plug.With(pair.Key, pair.Value);
            }
            return plug;
        }

        public Plug WithHeader(string name, string value) {
            return new Plug(_uri, _headers.Append(new KeyValuePair<string, string>(name, value)).ToArray(), _preHandler, _timeout);
        }

        public Plug WithPreHandler(PlugHandler handler) {
            return new Plug(_uri, _headers, _preHandler + handler, _timeout);
        }

        public Plug WithTimeout(TimeSpan timeout) {
            return new Plug(_uri, _headers, _preHandler, timeout);
        }

        public Result<DreamMessage> Get(Result<DreamMessage> result) {
            return Invoke(Verb.GET, DreamMessage.Ok(), result);
        }

        public Result<DreamMessage> GetAsync() {
            return Get(new Result<DreamMessage>());
        }

        public Result<DreamMessage> PostAsync(XDoc doc) {
            return PostAsync(DreamMessage.Ok(doc));
        }

        public Result<DreamMessage> PostAsync(DreamMessage message) {
            return Invoke(Verb.POST, message, new Result<DreamMessage>());
        }

        public Result<DreamMessage> DeleteAsync() {
            return Invoke(Verb.DELETE, DreamMessage.Ok(), new Result<DreamMessage>());
        }

        internal Result<DreamMessage> Invoke(string verb, DreamMessage message, Result<DreamMessage> result) {
            try {
                var request = new DreamMessage(message.Status, message.Headers.Clone(), message.Body);
                foreach(var header in _headers) {
                    request.Headers[header.Key] = header.Value;
                }
                if(_preHandler != null) {
                    foreach(PlugHandler handler in _preHandler.GetInvocationList()) {
                        request = handler(verb, _uri, request);
                    }
                }
                result.Return(_uri.Scheme == "resource" ? GetResource() : Send(verb, request));
            } catch(Exception e) {
                result.Throw(e);
            }
            return result;
        }

        private DreamMessage GetResource() {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == _uri.Host) ?? Assembly.Load(_uri.Host);
            using(var stream = assembly.GetManifestResourceStream(string.Join("/", _uri.Segments))) {
                if(stream == null) {
                    return DreamMessage.NotFound("resource not found");
                }
                var body = new MemoryStream();
                stream.CopyTo(body);
                var headers = new DreamHeaders();
                headers["Content-Type"] = _uri.GetParam("dream.out.type") ?? MimeType.BINARY.FullType;
                return new DreamMessage(DreamStatus.Ok, headers, body.ToArray());
            }
        }

        private DreamMessage Send(string verb, DreamMessage message) {
            var request = new HttpRequestMessage(new HttpMethod(verb), _uri.ToString());
            if(message.Body.Length > 0 || verb == Verb.POST || verb == Verb.PUT) {
                request.Content = new ByteArrayContent(message.Body);
                if(message.ContentType != null) {
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", message.ContentType.FullType);
                }
            }
            foreach(var header in message.Headers.Pairs) {
                if(!_hopHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase)) {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            using(var cancel = new CancellationTokenSource(_timeout == TimeSpan.MaxValue ? Timeout.InfiniteTimeSpan : _timeout)) {
                using(var response = _http.Send(request, cancel.Token)) {
                    var headers = new DreamHeaders();
                    foreach(var header in response.Headers.Concat(response.Content.Headers)) {
                        headers[header.Key] = string.Join(", ", header.Value);
                    }
                    var body = new MemoryStream();
                    response.Content.ReadAsStream(cancel.Token).CopyTo(body);
                    return new DreamMessage((DreamStatus)(int)response.StatusCode, headers, body.ToArray());
                }
            }
        }
    }

    public class DreamHeaders {

        //--- Fields ---
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        //--- Properties ---
        public string this[string name] {
            get { return _headers.TryGetValue(name, out var value) ? value : null; }
            set { _headers[name] = value; }
        }
        public XUri Location {
            get { return XUri.TryParse(this["Location"]); }
            set { this["Location"] = value.ToString(); }
        }
        internal IEnumerable<KeyValuePair<string, string>> Pairs { get { return _headers; } }

        //--- Methods ---
        internal DreamHeaders Clone() {
            var clone = new DreamHeaders();
            foreach(var pair in _headers) {
                clone[pair.Key] = pair.Value;
            }
            return clone;
        }
    }

    public class DreamCookie {

        //--- Class Methods ---
        public static DreamCookie GetCookie(List<DreamCookie> cookies, string name) {
            return cookies.FirstOrDefault(cookie => cookie.Name == name);
        }

        //--- Properties ---
        public string Name { get; internal set; }
        public string Value { get; internal set; }
    }

    public class DreamMessage {

        //--- Class Methods ---
        internal static DreamMessage Ok() {
            return new DreamMessage(DreamStatus.Ok, null, new byte[0]);
        }

        public static DreamMessage Ok(XDoc doc) {
            return new DreamMessage(DreamStatus.Ok, null, doc);
        }

        public static DreamMessage Ok(MimeType type, string text) {
            var headers = new DreamHeaders();
            headers["Content-Type"] = type.FullType;
            return new DreamMessage(DreamStatus.Ok, headers, Encoding.UTF8.GetBytes(text));
        }

        public static DreamMessage Created(XUri location, XDoc doc) {
            var headers = new DreamHeaders();
            headers.Location = location;
            return new DreamMessage(DreamStatus.Created, headers, doc);
        }

        public static DreamMessage NotFound(string text) {
            return Error(DreamStatus.NotFound, text);
        }

        public static DreamMessage BadRequest(string text) {
            return Error(DreamStatus.BadRequest, text);
        }

        public static DreamMessage Forbidden(string text) {
            return Error(DreamStatus.Forbidden, text);
        }

        public static DreamMessage Conflict(string text) {
            return Error(DreamStatus.Conflict, text);
        }

        public static DreamMessage InternalError(string text) {
            return Error(DreamStatus.InternalError, text);
        }

        private static DreamMessage Error(DreamStatus status, string text) {
            return new DreamMessage(status, null, new XDoc("error").Elem("status", (int)status).Elem("message", text));
        }

        //--- Fields ---
        private readonly DreamStatus _status;
        private readonly DreamHeaders _headers;
        private readonly byte[] _body;

        //--- Constructors ---
        public DreamMessage(DreamStatus status, DreamHeaders headers, XDoc doc) : this(status, headers, Encoding.UTF8.GetBytes(doc.ToString())) {
            _headers["Content-Type"] = MimeType.XML.FullType;
        }

        internal DreamMessage(DreamStatus status, DreamHeaders headers, byte[] body) {
            _status = status;
            _headers = headers ?? new DreamHeaders();
            _body = body;
        }

        //--- Properties ---
        public DreamStatus Status { get { return _status; } }
        public bool IsSuccessful { get { return (int)_status >= 200 && (int)_status < 300; } }
        public DreamHeaders Headers { get { return _headers; } }
        public MimeType ContentType { get { return _headers["Content-Type"] == null ? null : new MimeType(_headers["Content-Type"]); } }
        internal byte[] Body { get { return _body; } }
        public List<DreamCookie> Cookies {
            get {
                return (_headers["Cookie"] ?? string.Empty).Split(';').Select(pair => pair.Split('=', 2)).Where(pair => pair.Length == 2)
                    .Select(pair => new DreamCookie { Name = pair[0].Trim(), Value = pair[1].Trim() }).ToList();
            }
        }

        //--- Methods ---
        public XDoc ToDocument() {
            return XDoc.FromBytes(_body);
        }

        public string AsText() {
            return Encoding.UTF8.GetString(_body);
        }

        public override string ToString() {
            return string.Format("{0} {1}: {2}", (int)_status, _status, AsText());
        }
    }

    public class DreamAbortException : Exception {

        //--- Constructors ---
        public DreamAbortException(DreamMessage response) : base(response.ToString()) {
            Response = response;
        }

        //--- Properties ---
        public DreamMessage Response { get; private set; }
    }

    public class DreamBadRequestException : DreamAbortException {
        public DreamBadRequestException(string message) : base(DreamMessage.BadRequest(message)) { }
    }

    public class DreamNotFoundException : DreamAbortException {
        public DreamNotFoundException(string message) : base(DreamMessage.NotFound(message)) { }
    }

    public class DreamInternalErrorException : DreamAbortException {
        public DreamInternalErrorException(string message) : base(DreamMessage.InternalError(message)) { }
    }

    public static class SysUtil {

        //--- Class Methods ---
        public static T ChangeType<T>(string value) {
            if(typeof(T).IsEnum) {
                return (T)Enum.Parse(typeof(T), value, true);
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public static class LogUtils {

        //--- Class Methods ---
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILog CreateLog() {
            return CreateLog(new StackFrame(1).GetMethod().DeclaringType);
        }

        public static ILog CreateLog(Type type) {
            return LogManager.GetLogger(type);
        }

        public static void WarnMethodCall(ILog log, string method, params object[] args) {
            log.WarnFormat("{0}: {1}", method, string.Join(", ", args));
        }
    }
}
