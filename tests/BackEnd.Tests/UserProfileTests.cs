/*
 * Exercises the /userprofile service over HTTP on the shared host, signing in with fixed tokens.
 * The tests cover listing, reading, creating, updating and deleting properties, keeping names
 * inside the "fenvivex.userprofile#" namespace, owner and admin rules for writes, the
 * anonymous-access setting, user search filtering and the record endpoint. Keys in a property path
 * are sent double encoded (%2523 for '#'), while the Slug header carries a single-encoded name.
 * All tests share one host, so each write uses its own property name.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace BackEnd.Tests {
    [Collection("host")]
    public class UserProfileTests {

        //--- Constants ---
        private const string ALICE = "alice-token";
        private const string ADMIN = "admin-token";
        private const string BOB = "bob-token";

        //--- Fields ---
        private readonly HostFixture _host;

        //--- Constructors ---
        public UserProfileTests(HostFixture host) {
            _host = host;
        }

        /// <summary>
        /// Prefixes the service path and sends any body as text/plain, which is how single property
        /// contents are written.
        /// </summary>
        private HttpResponseMessage Call(HttpMethod verb, string path, string token = null, string text = null, string slug = null) {
            return _host.Call(verb, "/userprofile" + path, token, text == null ? null : new StringContent(text, Encoding.UTF8, "text/plain"), slug);
        }

        private static string[] Names(XElement properties) {
            return properties.Elements("property").Select(p => (string)p.Attribute("name")).ToArray();
        }

        [Fact]
        public void List_gives_only_profile_properties() {
            // Reading the caller's own list must return only names inside the profile namespace,
            // even if the user holds other properties.
            var properties = HostFixture.Xml(Call(HttpMethod.Get, "/users/current/properties", ALICE));

            Assert.Contains("fenvivex.userprofile#phone", Names(properties));
            Assert.All(Names(properties), name => Assert.StartsWith("fenvivex.userprofile#", name));
        }

        [Fact]
        public void Read_gives_a_property_by_user_name_and_double_encoded_key() {
            // "=Alice" selects the user by name instead of id. %2523 decodes to %23 at the HTTP
            // layer and to '#' in the service. Bob may read Alice's property.
            var response = Call(HttpMethod.Get, "/users/=Alice/properties/fenvivex.userprofile%2523phone", BOB);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("555-0101", HostFixture.Text(response));
        }

        [Fact]
        public void Info_gives_the_property_element() {
            var info = HostFixture.Xml(Call(HttpMethod.Get, "/users/2/properties/fenvivex.userprofile%2523office/info", ALICE));

            Assert.Equal("Room 12", info.Element("contents").Value);
        }

        [Fact]
        public void Create_takes_the_name_from_slug_and_refuses_a_second_time() {
            // The name arrives single encoded in Slug. Posting the same name again gives 409, so
            // create never overwrites.
            var created = Call(HttpMethod.Post, "/users/current/properties", ALICE, "Engineer", "fenvivex.userprofile%23title");
            var again = Call(HttpMethod.Post, "/users/current/properties", ALICE, "Engineer", "fenvivex.userprofile%23title");

            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
            Assert.Equal("Engineer", HostFixture.Text(Call(HttpMethod.Get, "/users/current/properties/fenvivex.userprofile%2523title", ALICE)));
        }

        [Fact]
        public void Update_then_delete_a_property() {
            // PUT is expected to succeed for a name not created before. After DELETE the same GET
            // returns 404.
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Put, "/users/current/properties/fenvivex.userprofile%2523desk", ALICE, "7").StatusCode);
            Assert.Equal("7", HostFixture.Text(Call(HttpMethod.Get, "/users/current/properties/fenvivex.userprofile%2523desk", ALICE)));

            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Delete, "/users/current/properties/fenvivex.userprofile%2523desk", ALICE).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Call(HttpMethod.Get, "/users/current/properties/fenvivex.userprofile%2523desk", ALICE).StatusCode);
        }

        [Fact]
        public void Bulk_update_sets_each_property_and_refuses_a_foreign_name() {
            // Builds a properties document holding one property with the given name and contents
            // "b".
            string Body(string name) => "<properties><property name=\"" + name + "\"><contents type=\"text/plain\">b</contents></property></properties>";

            var done = _host.Call(HttpMethod.Put, "/userprofile/users/current/properties", ALICE, HostFixture.XmlContent(Body("fenvivex.userprofile#building")));
            // A body naming a property outside the profile namespace is answered with 403.
            var refused = _host.Call(HttpMethod.Put, "/userprofile/users/current/properties", ALICE, HostFixture.XmlContent(Body("urn:custom.example#building")));

            Assert.Equal(HttpStatusCode.OK, done.StatusCode);
            Assert.Equal("b", HostFixture.Text(Call(HttpMethod.Get, "/users/current/properties/fenvivex.userprofile%2523building", ALICE)));
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        }

        [Fact]
        public void Names_outside_the_profile_namespace_and_a_missing_slug_are_refused() {
            // Reading a foreign name, creating one through Slug, and creating with no Slug at all
            // are all 403, not 400.
            Assert.Equal(HttpStatusCode.Forbidden, Call(HttpMethod.Get, "/users/current/properties/urn:custom.example%2523theme", ALICE).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Call(HttpMethod.Post, "/users/current/properties", ALICE, "x", "urn:custom.example%23color").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Call(HttpMethod.Post, "/users/current/properties", ALICE, "x").StatusCode);
        }

        [Fact]
        public void Writes_need_a_signed_in_caller_on_their_own_profile_unless_admin() {
            // Anonymous callers and Bob are refused on Alice's profile. The admin may write Bob's
            // by name, with %2520 carrying the space. Bob then deletes that same property by id,
            // so the order of these lines matters.
            Assert.Equal(HttpStatusCode.Forbidden, Call(HttpMethod.Put, "/users/2/properties/fenvivex.userprofile%2523phone", null, "1").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Call(HttpMethod.Put, "/users/2/properties/fenvivex.userprofile%2523phone", BOB, "1").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Put, "/users/=Bob%2520Smith/properties/fenvivex.userprofile%2523nickname", ADMIN, "Bobby").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Delete, "/users/3/properties/fenvivex.userprofile%2523nickname", BOB).StatusCode);
        }

        [Fact]
        public void Anonymous_reads_of_others_follow_the_anonymous_access_setting() {
            // With the shipped settings, anonymous reads of another user's properties succeed.
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Get, "/users/2/properties").StatusCode);

            // Single requires host.xml to hold exactly one anonymous-access element. The edited
            // host lives only inside this block.
            using(var closed = new HostFixture(settings => {
                settings.Descendants("anonymous-access").Single().Value = "false";
                return settings;
            })) {
                // With anonymous access off, the property list, search and record endpoints are
                // all refused to anonymous callers. A signed-in caller can still read.
                Assert.Equal(HttpStatusCode.Forbidden, closed.Call(HttpMethod.Get, "/userprofile/users/2/properties").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, closed.Call(HttpMethod.Get, "/userprofile/usersearch?q=*").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, closed.Call(HttpMethod.Post, "/userprofile/record?userid=2&names=phone").StatusCode);
                Assert.Equal(HttpStatusCode.OK, closed.Call(HttpMethod.Get, "/userprofile/users/2/properties", ALICE).StatusCode);
            }
        }

        [Fact]
        public async Task Stopping_the_host_stops_the_service() {
            var host = new HostFixture();

            // Dispose runs on a worker thread with a 30-second limit, so a host that never stops
            // throws TimeoutException instead of stalling the run.
            await Task.Run(host.Dispose).WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void Search_keeps_only_profile_properties_and_fixes_or_drops_the_count() {
            // ToDictionary keys each search result by username and would throw if two users shared
            // a name.
            var users = HostFixture.Xml(Call(HttpMethod.Get, "/usersearch?q=*", ALICE)).Elements("user").ToDictionary(u => u.Element("username").Value, u => u.Element("properties"));

            Assert.All(users.Values.SelectMany(Names), name => Assert.StartsWith("fenvivex.userprofile#", name));
            // Alice's count attribute must equal the number of properties left after filtering.
            // Bob Smith is expected to keep none.
            Assert.Equal(users["Alice"].Elements("property").Count(), (int)users["Alice"].Attribute("count"));
            Assert.Empty(users["Bob Smith"].Elements("property"));
        }

        [Fact]
        public void Record_maps_names_to_contents_by_id_or_name() {
            // The trailing wildcard "ph*" matches phone, and entry keys drop the namespace prefix.
            // The exact name "office" yields a single entry.
            var byId = HostFixture.Xml(Call(HttpMethod.Post, "/record?userid=2&names=ph*", ALICE));
            var byName = HostFixture.Xml(Call(HttpMethod.Post, "/record?username=Alice&names=office", BOB));

            Assert.Equal("555-0101", byId.Elements("entry").Single(e => (string)e.Attribute("key") == "phone").Value);
            Assert.Equal("Room 12", byName.Elements("entry").Single().Value);
        }

        [Fact]
        public void Record_refuses_a_comma_or_a_leading_wildcard() {
            // A comma in names or a wildcard at its start is rejected with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Post, "/record?names=a,b", ALICE).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Post, "/record?names=*phone", ALICE).StatusCode);
        }
    }
}
