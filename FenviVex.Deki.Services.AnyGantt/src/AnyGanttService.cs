/*
 * Provides a wiki extension function that turns XML chart data or a data URL into an HTML fragment
 * which loads the AnyChart script and draws a Gantt chart into a div. It also serves the script
 * and Flash files that fragment points to from resources embedded in this assembly. The fragment's
 * links go through the res feature, so AnyGantt and GetModules work as a pair: URIs built under
 * Self "res" are answered by GetModules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;
using FenviVex.Deki;
using FenviVex.Dream;
using FenviVex.Tasking;
using FenviVex.Web;
using FenviVex.Xml;

namespace FenviVex.Deki.Services {
    [DekiExtLibrary(
        Label = "AnyGantt",
        Namespace = "",
        Description = "This extension allows you to embed Gantt charts for tasks and resources."
    )]
    [DreamService("AnyChart Extension", "Copyright (c) 2009 Example Corp.", 
        Info = "http://developer.example/App_Catalog/Extensions/AnyChart",
        SID = new string[] { "sid://fenvivex.com/ext/2009/12/anygantt" }
    )]
    public class AnyGanttService : DekiExtService, IDreamServiceLicense {

        public const int CHART_TTL = 300;
        private static readonly string _assembly = typeof(AnyGanttService).Assembly.FullName.Split(new[] { ',' }, 2)[0];
        private static readonly string _prefix = "FenviVex.Deki.Services.Resources";

        private static bool KeyEquals(byte[] left, byte[] right) {
            if (left.Length != right.Length) {
                return false;
            }
            for (int n = 0; n < left.Length; n++) {
                if (left[n] != right[n]) {
                    return false;
                }
            }
            return true;
        }

        [DekiExtFunction(Description = "Insert an AnyGantt chart.")]
        public XDoc AnyGantt(
            [DekiExtParam("xml data source")] object source,
            [DekiExtParam("chart width (default: 450)", true)] float? width,
            [DekiExtParam("chart height (default: 300)", true)] float? height,
            [DekiExtParam("chart id (default: automatic)", true)] string id) {

            // Both Flash files are served through the GetModules feature below and are turned into
            // public URIs before they go into the script.
            XUri swfUri = (XUri)Self.At("res", "anygantt", "AnyGantt.swf");
            XUri preloaderUri = (XUri)Self.At("res", "anygantt", "Preloader.swf");

            string xmlData = null;
            XUri xmlUri = null;
            // An XDoc is serialized and embedded inline. A string that parses as a URI is loaded
            // by URL, and any other string is taken as raw XML. An XUri is loaded by URL, and any
            // other type throws.
            if (source is XDoc) {
                xmlData = ((XDoc)source).ToString();
            } else if (source is string) {
                xmlUri = XUri.TryParse((string)source);
                if (xmlUri == null) {
                    xmlData = (string)source;
                }
            } else if (source is XUri) {
                xmlUri = (XUri)source;
            } else {
                throw new ArgumentException("invalid data type", "source");
            }
            // Only a caller-supplied id exposes the chart on window and republishes its events.
            // Otherwise a random 8-character key only links the div to chart.write.
            bool static_id = (id != null);
            id = id ?? StringUtil.CreateAlphaNumericKey(8);
            string escapedId = StringUtil.EscapeString(id);

            StringBuilder builder = new StringBuilder();
            builder.AppendLine(StringUtil.ReplaceAll(
@"var chart = new AnyChart('{swf}', '{preloader}');
chart.width = '{width}';
chart.height = '{height}';", new[] {
                "{swf}", DreamContext.Current.AsPublicUri(swfUri).ToString(),
                "{preloader}", DreamContext.Current.AsPublicUri(preloaderUri).ToString(),
                "{width}", AsSize(width ?? 450f),
                "{height}", AsSize(height ?? 300f)
            }));
            if (static_id) {
                builder.AppendLine("window['{id}'] = chart;".Replace("{id}", escapedId));
                builder.AppendLine("chart.addEventListener(null, function(d) { Deki.publish('{id}', d); });".Replace("{id}", escapedId));
            }
            if (xmlData != null) {
                // Line breaks are stripped and the text escaped because the XML is placed inside a
                // single-quoted JavaScript string literal.
                builder.AppendLine("chart.setData('{source}');".Replace("{source}", StringUtil.EscapeString(StringUtil.ReplaceAll(xmlData, "\r", "", "\n", ""))));
            } else if (xmlUri != null) {
                builder.AppendLine("chart.setXMLFile('{source}');".Replace("{source}", StringUtil.EscapeString(xmlUri.ToString())));
            }
            // Renders into the div emitted in the body with the same unescaped id, so both must
            // stay in step.
            builder.AppendLine("chart.write('{id}');".Replace("{id}", escapedId));

            // The head loads AnyChart.js, the body holds the placeholder div, and the tail script
            // runs after them, when the AnyChart constructor and the target div both exist.
            return
            new XDoc("html")
                .Start("head")
                    .Start("script")
                        .Attr("src", DreamContext.Current.AsPublicUri((XUri)Self.At("res", "AnyChart.js")).ToString())
                        .Attr("type", "text/javascript")
                    .End()
                .End()
                .Start("body")
                    .Start("div")
                        .Attr("id", id)
                    .End()
                .End()
                .Start("tail")
                    .Start("script")
                        .Attr("type", "text/javascript")
                        .Value(builder.ToString())
                    .End()
                .End();
        }

        [DreamFeature("GET:res//*", "Retrieve AnyChart resource")]
        public IEnumerator<IYield> GetModules(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            string[] suffixes = context.GetSuffixes(UriPathFormat.Original);
            // Rejects any ".." segment before the segments are joined into an embedded resource
            // name.
            if (suffixes.Contains("..")) {
                throw new DreamBadRequestException("invalid path specified");
            }
            // Path segments become dotted resource names. For example, res/anygantt/AnyGantt.swf
            // gives "anygantt.AnyGantt.swf", which resolves to
            // FenviVex.Deki.Services.Resources.anygantt.AnyGantt.swf with a MIME type taken from
            // ".swf".
            string path = string.Join(".", suffixes);
            MimeType mime = MimeType.FromFileExtension(path);
            Plug module = Plug.New(string.Format("resource://{0}/{1}.{2}", _assembly, _prefix, path))
                .With("dream.out.type", mime.FullType);

            yield return context.Relay(module, context.Verb, request, response);
        }
    }
}
