// Stand-in for the web-service framework that the services were written for: services, their
// features and the request context.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using FenviVex.Tasking;
using FenviVex.Web;
using FenviVex.Xml;

namespace FenviVex.Dream {
    [AttributeUsage(AttributeTargets.Class)]
    public class DreamServiceAttribute : Attribute {
        public DreamServiceAttribute(string name, string copyright) { }
        public string Info { get; set; }
        public string[] SID { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DreamServiceBlueprintAttribute : Attribute {
        public DreamServiceBlueprintAttribute(string name, string value) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DreamServiceConfigAttribute : Attribute {
        public DreamServiceConfigAttribute(string name, string type, string description) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class DreamFeatureAttribute : Attribute {
        public DreamFeatureAttribute(string pattern, string description) {
            Pattern = pattern;
        }
        public string Pattern { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class DreamFeatureParamAttribute : Attribute {
        public DreamFeatureParamAttribute(string name, string type, string description) { }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class DreamFeatureStatusAttribute : Attribute {
        public DreamFeatureStatusAttribute(DreamStatus status, string description) { }
    }

    public interface IDreamServiceLicense {
        string ServiceLicense { get; }
    }

    public delegate IEnumerator<IYield> DreamFeatureHandler(DreamContext context, DreamMessage request, Result<DreamMessage> response);

    public class DreamContext {

        //--- Class Fields ---
        [ThreadStatic]
        private static DreamContext _current;

        //--- Class Properties ---
        public static DreamContext Current { get { return _current; } }

        //--- Fields ---
        private readonly DreamService _service;
        private readonly Dictionary<string, string> _pathParams;
        private readonly string[] _suffixes;

        //--- Constructors ---
        internal DreamContext(DreamService service, string verb, XUri uri, DreamMessage request, Dictionary<string, string> pathParams, string[] suffixes) {
            _service = service;
            Verb = verb;
            Uri = uri;
            Request = request;
            _pathParams = pathParams;
            _suffixes = suffixes;
        }

        //--- Properties ---
        public DreamMessage Request { get; private set; }
        public string Verb { get; private set; }
        public XUri Uri { get; private set; }
        public Plug Self { get { return _service.Self; } }

        //--- Methods ---
        public string GetParam(string name) {
            return GetParam(name, null) ?? throw new DreamBadRequestException(string.Format("missing parameter '{0}'", name));
        }

        public string GetParam(string name, string def) {
            return _pathParams.TryGetValue(name, out var value) ? value : (Uri.GetParam(name) ?? def);
        }

        public T GetParam<T>(string name) {
            return Convert<T>(name, GetParam(name));
        }

        public T GetParam<T>(string name, T def) {
            var value = GetParam(name, null);
            return value == null ? def : Convert<T>(name, value);
        }

        public string[] GetSuffixes(UriPathFormat format) {
            // This stub ignores the format and returns the suffixes just as Match split them off,
            // with no decoding. The framework's context returns them in the format asked for.
            return _suffixes;
        }

        public Result<DreamMessage> Relay(Plug plug, string verb, DreamMessage request, Result<DreamMessage> response) {
            return plug.Invoke(verb, request, response);
        }

        public XUri AsPublicUri(XUri uri) {
            return uri.AsPublicUri();
        }

        internal T Run<T>(Func<T> action) {
            var previous = _current;
            _current = this;
            try {
                return action();
            } finally {
                _current = previous;
            }
        }

        private static T Convert<T>(string name, string value) {
            return (T)Convert(name, value, typeof(T));
        }

        internal static object Convert(string name, string value, Type type) {
            try {
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            } catch(Exception e) when(e is FormatException || e is OverflowException) {
                throw new DreamBadRequestException(string.Format("invalid value for parameter '{0}'", name));
            }
        }
    }

    public abstract class DreamService {

        //--- Properties ---
        public XDoc Config { get; private set; }
        public Plug Self { get; private set; }
        public string ServiceLicense { get { return Config["service-license"].AsText; } }

        //--- Methods ---
        protected virtual IEnumerator<IYield> Start(XDoc config, Result result) {
            Config = config;
            Self = Plug.New(config["uri.self"].AsUri);
            result.Return();
            yield break;
        }

        protected virtual IEnumerator<IYield> Stop(Result result) {
            result.Return();
            yield break;
        }

        internal void StartService(XDoc config) {
            var context = new DreamContext(this, Verb.POST, config["uri.self"].AsUri, DreamMessage.Ok(config), new Dictionary<string, string>(), new string[0]);
            var result = context.Run(() => Coroutine.Invoke(Start, config, new Result()));
            result.Block();
            if(result.HasException) {
                ExceptionDispatchInfo.Throw(result.Exception);
            }
        }

        internal void StopService() {
            Coroutine.Invoke(Stop, new Result()).Block();
        }

        // Answers a request for the path below the service's own URI: the feature whose pattern
        // matches, with its exceptions turned into replies.
        internal DreamMessage Handle(string verb, XUri uri, string[] segments, DreamMessage request) {
            var pathParams = new Dictionary<string, string>();
            string[] suffixes = null;
            var feature = FindFeature(verb, segments, pathParams, ref suffixes);
            if(feature == null) {
                return DreamMessage.NotFound(string.Format("no feature for {0}:{1}", verb, string.Join("/", segments)));
            }
            var context = new DreamContext(this, verb, uri, request, pathParams, suffixes ?? new string[0]);
            var response = context.Run(() => Coroutine.Invoke((c, r, res) => feature(c, r, res), context, request, new Result<DreamMessage>()));
            response.Block();
            if(!response.HasException) {
                return response.Value;
            }
            return (response.Exception as DreamAbortException)?.Response ?? DreamMessage.InternalError(response.Exception.Message);
        }

        internal virtual DreamFeatureHandler FindFeature(string verb, string[] segments, Dictionary<string, string> pathParams, ref string[] suffixes) {
            var candidates = from method in GetType().GetMethods()
                             from feature in method.GetCustomAttributes<DreamFeatureAttribute>()
                             let split = feature.Pattern.Split(':', 2)
                             where split[0].EqualsInvariantIgnoreCase(verb)
                             let pattern = split[1].Split('/')
                             orderby pattern.Count(p => !p.StartsWith("{")) descending
                             select new { method, pattern };
            foreach(var candidate in candidates) {
                pathParams.Clear();
                if(Match(candidate.pattern, segments, pathParams, ref suffixes)) {
                    return (DreamFeatureHandler)candidate.method.CreateDelegate(typeof(DreamFeatureHandler), this);
                }
            }
            return null;
        }

        // A pattern is literal segments (any case), {name} for one segment, and '//*' for the rest.
        private static bool Match(string[] pattern, string[] segments, Dictionary<string, string> pathParams, ref string[] suffixes) {
            int wildcard = Array.IndexOf(pattern, "*");
            int fixedCount = wildcard < 0 ? pattern.Length : wildcard - 1;
            if(wildcard < 0 ? segments.Length != fixedCount : segments.Length < fixedCount) {
                return false;
            }
            for(int i = 0; i < fixedCount; i++) {
                if(pattern[i].StartsWith("{")) {
                    pathParams[pattern[i].Trim('{', '}')] = XUri.Decode(segments[i]);
                } else if(!pattern[i].EqualsInvariantIgnoreCase(segments[i])) {
                    return false;
                }
            }
            suffixes = segments.Skip(fixedCount).ToArray();
            return true;
        }
    }
}
