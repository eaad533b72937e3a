// Stand-in for the web-service framework that the services were written for: extension services,
// the wiki's context and page titles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using FenviVex.Dream;
using FenviVex.Tasking;
using FenviVex.Web;
using FenviVex.Xml;

namespace FenviVex.Deki {
    [AttributeUsage(AttributeTargets.Class)]
    public class DekiExtLibraryAttribute : Attribute {
        public string Label { get; set; }
        public string Namespace { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class DekiExtFunctionAttribute : Attribute {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class DekiExtParamAttribute : Attribute {
        public DekiExtParamAttribute(string description) : this(description, false) { }
        public DekiExtParamAttribute(string description, bool optional) {
            Optional = optional;
        }
        public bool Optional { get; private set; }
    }

    // Answers each [DekiExtFunction] method at POST:{method name in lower case}.
    public abstract class DekiExtService : DreamService {

        //--- Class Methods ---
        protected static string AsSize(float size) {
            return size.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static object Bind(ParameterInfo parameter, DreamContext context, DreamMessage request) {
            var values = context.Uri.Params.Where(pair => pair.Key.EqualsInvariantIgnoreCase(parameter.Name)).Select(pair => pair.Value ?? string.Empty).ToArray();
            var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
            if(values.Length == 0) {
                var body = request.ToDocument();
                if(type == typeof(object) && !body.IsEmpty) {
                    return body;
                }
                if(!(parameter.GetCustomAttribute<DekiExtParamAttribute>()?.Optional ?? false)) {
                    throw new DreamBadRequestException(string.Format("missing parameter '{0}'", parameter.Name));
                }
                return null;
            }
            if(type == typeof(ArrayList)) {
                return new ArrayList(values);
            }
            if(type == typeof(object) || type == typeof(string)) {
                return values[0];
            }
            return DreamContext.Convert(parameter.Name, values[0], type);
        }

        private static XDoc AsDocument(object value) {
            if(value is Hashtable map) {
                var doc = new XDoc("map");
                foreach(DictionaryEntry entry in map) {
                    doc.Start("entry").Attr("key", entry.Key).Value(entry.Value).End();
                }
                return doc;
            }
            return (XDoc)value;
        }

        //--- Methods ---
        internal override DreamFeatureHandler FindFeature(string verb, string[] segments, Dictionary<string, string> pathParams, ref string[] suffixes) {
            var feature = base.FindFeature(verb, segments, pathParams, ref suffixes);
            if(feature != null || verb != Verb.POST || segments.Length != 1) {
                return feature;
            }
            var function = GetType().GetMethods().FirstOrDefault(method => method.GetCustomAttribute<DekiExtFunctionAttribute>() != null && method.Name.ToLowerInvariant() == segments[0]);
            return function == null ? null : (context, request, response) => CallFunction(function, context, request, response);
        }

        private IEnumerator<IYield> CallFunction(MethodInfo function, DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            var args = function.GetParameters().Select(parameter => Bind(parameter, context, request)).ToArray();
            try {
                response.Return(DreamMessage.Ok(AsDocument(function.Invoke(this, args))));
            } catch(TargetInvocationException e) {
                ExceptionDispatchInfo.Throw(e.InnerException);
            }
            yield break;
        }
    }

    public class DekiContext {

        //--- Class Properties ---
        public static DekiContext Current { get; } = new DekiContext();

        //--- Methods ---
        // The wiki's sign-in as a service is not rebuilt: the message goes on unchanged.
        public DreamMessage AuthenticateAsService(string verb, XUri uri, DreamMessage message) {
            return message;
        }
    }

    // A page path: segments joined by '/', spaces as '_', the root as the empty path.
    public class Title {

        //--- Class Methods ---
        public static Title FromUIUri(object context, string path, bool decode) {
            return FromPrefixedDbPath(path, null);
        }

        public static Title FromPrefixedDbPath(string path, string displayName) {
            return new Title((path ?? string.Empty).Replace(' ', '_').Trim('/'));
        }

        //--- Fields ---
        private readonly string _path;

        //--- Constructors ---
        private Title(string path) {
            _path = path;
        }

        //--- Methods ---
        public string AsPrefixedDbPath() {
            return _path;
        }

        public string AsUiUriPath() {
            return _path;
        }

        public Title GetParent() {
            if(_path.Length == 0) {
                return null;
            }
            int slash = _path.LastIndexOf('/');
            return new Title(slash < 0 ? string.Empty : _path.Substring(0, slash));
        }

        public string AsApiParam() {
            return _path.Length == 0 ? "home" : "=" + XUri.DoubleEncodeSegment(_path);
        }

        public Title WithUserFriendlyName(string name) {
            return FromPrefixedDbPath(_path + "/" + name, name);
        }
    }
}
