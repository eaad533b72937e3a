// Stand-in for the web-service framework that the services were written for: URIs, MIME types and
// string helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FenviVex.Web {
    public enum UriPathFormat {
        Original
    }

    public class XUri {

        //--- Class Methods ---
        public static XUri TryParse(string text) {
            if(string.IsNullOrEmpty(text) || !Regex.IsMatch(text, "^[a-zA-Z][a-zA-Z0-9+.-]*://[^/?#\\s]+")) {
                return null;
            }
            int query = text.IndexOf('?');
            string path = query < 0 ? text : text.Substring(0, query);
            int start = path.IndexOf("://") + 3;
            int slash = path.IndexOf('/', start);
            var segments = slash < 0 ? new string[0] : path.Substring(slash + 1).Split('/').Where(s => s.Length > 0).ToArray();
            var pairs = new List<KeyValuePair<string, string>>();
            if(query >= 0) {
                foreach(var pair in text.Substring(query + 1).Split('&').Where(p => p.Length > 0)) {
                    int eq = pair.IndexOf('=');
                    pairs.Add(new KeyValuePair<string, string>(DecodeQuery(eq < 0 ? pair : pair.Substring(0, eq)), eq < 0 ? null : DecodeQuery(pair.Substring(eq + 1))));
                }
            }
            return new XUri(slash < 0 ? path : path.Substring(0, slash), segments, pairs.ToArray());
        }

        public static string Decode(string text) {
            return text == null ? null : Uri.UnescapeDataString(text);
        }

        public static string EncodeSegment(string text) {
            return Uri.EscapeDataString(text);
        }

        public static string DoubleEncodeSegment(string text) {
            return EncodeSegment(EncodeSegment(text));
        }

        internal static string DecodeQuery(string text) {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        //--- Fields ---
        private readonly string _base;
        private readonly string[] _segments;
        private readonly KeyValuePair<string, string>[] _params;

        //--- Constructors ---
        internal XUri(string baseUri, string[] segments, KeyValuePair<string, string>[] pairs) {
            _base = baseUri;
            _segments = segments;
            _params = pairs;
        }

        //--- Properties ---
        public string Path { get { return "/" + string.Join("/", _segments); } }
        public KeyValuePair<string, string>[] Params { get { return _params; } }
        internal string Scheme { get { return _base.Substring(0, _base.IndexOf(':')); } }
        internal string Host { get { return _base.Substring(_base.IndexOf("://") + 3); } }
        internal string[] Segments { get { return _segments; } }

        //--- Methods ---
        public XUri At(params string[] segments) {
            return new XUri(_base, _segments.Concat(segments).ToArray(), _params);
        }

        public XUri AsPublicUri() {
            return this;
        }

        internal XUri With(string key, string value) {
            return new XUri(_base, _segments, _params.Append(new KeyValuePair<string, string>(key, value)).ToArray());
        }

        internal string GetParam(string key) {
            return _params.FirstOrDefault(pair => StringUtil.EqualsInvariantIgnoreCase(pair.Key, key)).Value;
        }

        public override string ToString() {
            var text = new StringBuilder(_base);
            foreach(var segment in _segments) {
                text.Append('/').Append(segment);
            }
            for(int i = 0; i < _params.Length; i++) {
                text.Append(i == 0 ? '?' : '&').Append(Uri.EscapeDataString(_params[i].Key));
                if(_params[i].Value != null) {
                    text.Append('=').Append(Uri.EscapeDataString(_params[i].Value));
                }
            }
            return text.ToString();
        }
    }

    public class MimeType {

        //--- Class Fields ---
        public static readonly MimeType TEXT = new MimeType("text/plain");
        public static readonly MimeType TEXT_UTF8 = new MimeType("text/plain; charset=utf-8");
        public static readonly MimeType FORM_URLENCODED = new MimeType("application/x-www-form-urlencoded");
        internal static readonly MimeType XML = new MimeType("application/xml; charset=utf-8");
        internal static readonly MimeType BINARY = new MimeType("application/octet-stream");
        private static readonly Dictionary<string, string> _extensions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "js", "application/x-javascript" }, { "swf", "application/x-shockwave-flash" }, { "xml", "text/xml" },
            { "html", "text/html" }, { "css", "text/css" }, { "png", "image/png" }, { "gif", "image/gif" }, { "jpg", "image/jpeg" }
        };

        //--- Class Methods ---
        public static MimeType FromFileExtension(string filename) {
            int dot = filename.LastIndexOf('.');
            return dot >= 0 && _extensions.TryGetValue(filename.Substring(dot + 1), out var type) ? new MimeType(type) : BINARY;
        }

        //--- Fields ---
        private readonly string _fullType;

        //--- Constructors ---
        internal MimeType(string fullType) {
            _fullType = fullType;
        }

        //--- Properties ---
        public string FullType { get { return _fullType; } }
        private string MainType { get { return _fullType.Split(';')[0].Trim().ToLowerInvariant(); } }

        //--- Methods ---
        public bool Match(MimeType other) {
            return other != null && MainType == other.MainType;
        }

        public override string ToString() {
            return _fullType;
        }
    }

    public static class StringUtil {

        //--- Class Methods ---
        public static bool EqualsInvariant(this string left, string right) {
            return string.Equals(left, right, StringComparison.Ordinal);
        }

        public static bool EqualsInvariantIgnoreCase(this string left, string right) {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        public static bool StartsWithInvariant(this string text, string prefix) {
            return text.StartsWith(prefix, StringComparison.Ordinal);
        }

        public static bool ContainsInvariant(this string text, string part) {
            return text.Contains(part, StringComparison.Ordinal);
        }

        public static string EscapeString(string text) {
            var escaped = new StringBuilder();
            foreach(char c in text) {
                switch(c) {
                case '\\': escaped.Append("\\\\"); break;
                case '\'': escaped.Append("\\'"); break;
                case '"': escaped.Append("\\\""); break;
                case '\n': escaped.Append("\\n"); break;
                case '\r': escaped.Append("\\r"); break;
                case '\t': escaped.Append("\\t"); break;
                default:
                    if(c < ' ') {
                        escaped.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                    } else {
                        escaped.Append(c);
                    }
                    break;
                }
            }
            return escaped.ToString();
        }

        public static string ReplaceAll(string text, params string[] pairs) {
            for(int i = 0; i + 1 < pairs.Length; i += 2) {
                text = text.Replace(pairs[i], pairs[i + 1]);
            }
            return text;
        }

        public static string CreateAlphaNumericKey(int length) {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var key = new char[length];
            for(int i = 0; i < length; i++) {
                key[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }
            return new string(key);
        }
    }
}
