/*
 * Tests the anygantt service through the shared host by posting chart requests and reading back
 * the XML page it returns. They check the head script link, the body div id and the tail script
 * text. They also check resources under res, with their content type, a 404 for a missing file and
 * a refusal of dot-dot paths.
 */
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using Xunit;

namespace BackEnd.Tests {
    /// <summary>
    /// xUnit does not run classes in the "host" collection in parallel with each other, and it
    /// gives this constructor the HostFixture instance.
    /// </summary>
    [Collection("host")]
    public class AnyGanttTests {

        //--- Fields ---
        private readonly HostFixture _host;

        //--- Constructors ---
        public AnyGanttTests(HostFixture host) {
            _host = host;
        }

        [Fact]
        public void Chart_from_inline_data_has_escaped_data_default_size_and_a_random_id() {
            // The inline source holds a CRLF and a bare LF, and the assertion further down expects
            // both removed and each single quote escaped. So <anygantt>\r\n<task
            // name='a'/>\n</anygantt> becomes <anygantt><task name=\'a\'/></anygantt> inside
            // setData.
            var response = _host.Call(HttpMethod.Post, "/anygantt/anygantt?source=" + WebUtility.UrlEncode("<anygantt>\r\n<task name='a'/>\n</anygantt>"));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var page = HostFixture.Xml(response);
            Assert.EndsWith("/anygantt/res/AnyChart.js", (string)page.Element("head").Element("script").Attribute("src"));
            string id = (string)page.Element("body").Element("div").Attribute("id");
            // With no id parameter, the div id must be exactly eight ASCII letters or digits.
            Assert.Matches("^[A-Za-z0-9]{8}$", id);
            string script = page.Element("tail").Element("script").Value;
            // Carriage returns are stripped so the check holds whether the script joins its lines
            // with CRLF or LF. The asserted default size is 450 by 300.
            Assert.Contains("chart.width = '450';\nchart.height = '300';", script.Replace("\r", ""));
            Assert.Contains("chart.setData('<anygantt><task name=\\'a\\'/></anygantt>');", script);
            Assert.Contains("chart.write('" + id + "');", script);
            // Without an explicit id the chart is not stored on window.
            Assert.DoesNotContain("window[", script);
        }

        [Fact]
        public void Chart_from_a_url_with_an_id_and_size_is_published_on_window() {
            // A height of 200.5 checks that a fractional size comes back in the script as the same
            // text.
            var response = _host.Call(HttpMethod.Post, "/anygantt/anygantt?source=" + WebUtility.UrlEncode("http://localhost/plan.xml") + "&id=plan&width=600&height=200.5");

            var page = HostFixture.Xml(response);
            Assert.Equal("plan", (string)page.Element("body").Element("div").Attribute("id"));
            string script = page.Element("tail").Element("script").Value;
            Assert.Contains("chart.width = '600';", script);
            Assert.Contains("chart.height = '200.5';", script);
            // An explicit id both stores the chart on window and publishes it under that name. A
            // URL source is loaded with setXMLFile instead of being inlined with setData.
            Assert.Contains("window['plan'] = chart;", script);
            Assert.Contains("Deki.publish('plan', d);", script);
            Assert.Contains("chart.setXMLFile('http://localhost/plan.xml');", script);
        }

        [Fact]
        public void Resource_is_served_with_its_content_type() {
            var response = _host.Call(HttpMethod.Get, "/anygantt/res/anygantt/AnyGantt.swf");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // A .swf file must come back as application/x-shockwave-flash.
            Assert.Equal("application/x-shockwave-flash", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(HttpStatusCode.NotFound, _host.Call(HttpMethod.Get, "/anygantt/res/missing.js").StatusCode);
        }

        [Fact]
        public void Resource_path_with_dot_dot_is_refused() {
            // This is refused with 400 even though the path would resolve to
            // /anygantt/res/AnyChart.js, the script the chart page links to.
            var response = _host.Call(HttpMethod.Get, "/anygantt/res/anygantt/../AnyChart.js");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }
}
