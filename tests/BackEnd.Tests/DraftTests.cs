/*
 * Tests the drafts service together with the wiki API under /deki through the shared host. Each
 * test builds its own page with NewPage, so no test depends on another's data. The tests cover
 * creating a draft (content and files copied under drafts/<source id>) and publishing it back
 * (content copied, authors credited, draft deleted). They also cover background operations polled
 * through their Location, lookups by draft or source id, and refusals with 400, 404 or 409.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace BackEnd.Tests {
    [Collection("host")]
    public class DraftTests {

        //--- Constants ---
        private const string ALICE = "alice-token";
        private const string BOB = "bob-token";
        private const string ADMIN = "admin-token";

        //--- Fields ---
        private readonly HostFixture _host;

        //--- Constructors ---
        public DraftTests(HostFixture host) {
            _host = host;
        }

        /// <summary>
        /// Prefixes the drafts service path. It sends a UTF-8 text/plain body only when text is
        /// given, and otherwise sends no body.
        /// </summary>
        private HttpResponseMessage Drafts(HttpMethod verb, string path, string token = ALICE, string text = null) {
            return _host.Call(verb, "/drafts/drafts" + path, token, text == null ? null : new StringContent(text, Encoding.UTF8, "text/plain"));
        }

        /// <summary>
        /// Same as Drafts but aimed at /deki, and it returns the reply already read through
        /// HostFixture.Xml. It suits only calls whose reply is XML, so file downloads go through
        /// _host.Call directly.
        /// </summary>
        private XElement Api(HttpMethod verb, string path, string token = ALICE, string text = null) {
            return HostFixture.Xml(_host.Call(verb, "/deki" + path, token, text == null ? null : new StringContent(text, Encoding.UTF8, "text/plain")));
        }

        // A page of its own for each test, with one file, made through the wiki API stand-in.
        private uint NewPage(string text = "Original text.") {
            // A GUID in "N" format, 32 hex digits with no dashes, makes each page path unique, so
            // pages from different tests never clash on the shared host.
            string path = "=Page_" + Guid.NewGuid().ToString("N");
            uint id = (uint)Api(HttpMethod.Post, "/pages/" + path + "/contents", ADMIN, text).Element("page").Attribute("id");
            // Attaches notes.txt with the body "notes". The tests below expect it copied to the
            // draft and counted among the files after publish.
            Api(HttpMethod.Put, "/pages/" + id + "/files/=notes.txt", ADMIN, "notes");
            return id;
        }

        /// <summary>
        /// Asserts 201 and returns the id of the new draft page, not of its source.
        /// </summary>
        private uint CreateDraft(uint page) {
            var response = Drafts(HttpMethod.Post, "/create?page=" + page);
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            return (uint)HostFixture.Xml(response).Element("draft.page").Attribute("id");
        }

        /// <summary>
        /// Expects 202, then polls the Location path as ALICE up to 100 times, 100 ms apart, which
        /// is about ten seconds. It returns the first reply that is not 202, whether a success or
        /// an error. AbsolutePath drops scheme, host and query, so only the path is sent.
        /// </summary>
        private HttpResponseMessage AwaitStatus(HttpResponseMessage accepted) {
            Assert.Equal(HttpStatusCode.Accepted, accepted.StatusCode);
            for(int i = 0; i < 100; i++) {
                var status = _host.Call(HttpMethod.Get, accepted.Headers.Location.AbsolutePath, ALICE);
                if(status.StatusCode != HttpStatusCode.Accepted) {
                    return status;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("the operation did not finish");
        }

        [Fact]
        public void Create_copies_the_page_under_the_draft_root() {
            uint page = NewPage();

            var response = Drafts(HttpMethod.Post, "/create?page=" + page);

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            var info = HostFixture.Xml(response);
            Assert.Equal("create", (string)info.Attribute("operation"));
            Assert.Equal("drafts/" + page, info.Element("draft.page").Element("path").Value);
            Assert.Equal(page, (uint)info.Element("draft.source").Attribute("id"));
            uint draft = (uint)info.Element("draft.page").Attribute("id");
            Assert.Equal("Original text.", Api(HttpMethod.Get, "/pages/" + draft + "/contents").Value);
            Assert.Equal("notes.txt", Api(HttpMethod.Get, "/pages/" + draft + "/files").Element("file").Element("filename").Value);
            // A second create for a page that already has a draft is refused with 409.
            Assert.Equal(HttpStatusCode.Conflict, Drafts(HttpMethod.Post, "/create?page=" + page).StatusCode);
        }

        [Fact]
        public void Create_in_the_background_answers_with_its_status() {
            uint page = NewPage();

            // With async=true the reply is 202 plus a Location. The final status reply carries the
            // 201 and the same draft info as a direct create.
            var done = AwaitStatus(Drafts(HttpMethod.Post, "/create?page=" + page + "&async=true"));

            Assert.Equal(HttpStatusCode.Created, done.StatusCode);
            Assert.Equal("drafts/" + page, HostFixture.Xml(done).Element("draft.page").Element("path").Value);
        }

        [Fact]
        public void Fresh_draft_publishes_to_its_publish_path() {
            string name = "Notes " + Guid.NewGuid().ToString("N");

            // No source page here: the draft gets a publish path and a title. The request body
            // becomes its first text.
            var created = Drafts(HttpMethod.Post, "/create?publishpath=Team/" + Uri.EscapeDataString(name) + "&title=" + Uri.EscapeDataString(name), ALICE, "First notes.");

            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            var info = HostFixture.Xml(created);
            // Spaces in the publish path become underscores, so "Team/Notes <guid>" is stored as
            // "Team/Notes_<guid>".
            Assert.Equal("Team/" + name.Replace(' ', '_'), (string)info.Attribute("path.publish"));
            uint draft = (uint)info.Element("draft.page").Attribute("id");
            // The publish path stored at create time is enough, so publish needs only the draft
            // id.
            Assert.Equal(HttpStatusCode.Created, Drafts(HttpMethod.Post, "/publish?page=" + draft).StatusCode);
            // The slash is sent as %252F, which decodes once to %2F, so the whole Team/Notes_...
            // path stays one "=" page segment instead of splitting at the slash.
            Assert.Equal("First notes.", Api(HttpMethod.Get, "/pages/=Team%252F" + name.Replace(' ', '_') + "/contents").Value);
        }

        [Fact]
        public void Publish_copies_the_draft_back_credits_its_authors_and_deletes_it() {
            uint page = NewPage();
            uint draft = CreateDraft(page);
            // BOB edits the draft and adds a file, and ADMIN then publishes, so the revisions on
            // the source page must show more than one author.
            Api(HttpMethod.Post, "/pages/" + draft + "/contents", BOB, "Edited text.");
            Api(HttpMethod.Put, "/pages/" + draft + "/files/=extra.txt", BOB, "extra");

            var published = Drafts(HttpMethod.Post, "/publish?page=" + draft, ADMIN);

            Assert.Equal(HttpStatusCode.Created, published.StatusCode);
            Assert.Equal("publish", (string)HostFixture.Xml(published).Attribute("operation"));
            Assert.Equal("Edited text.", Api(HttpMethod.Get, "/pages/" + page + "/contents").Value);
            Assert.Equal(2, Api(HttpMethod.Get, "/pages/" + page + "/files").Elements("file").Count());
            // notes.txt was not changed in the draft, and publish must leave it at a single
            // revision instead of uploading it again.
            Assert.Equal(1, (int)Api(HttpMethod.Get, "/pages/" + page + "/files/=notes.txt/revisions").Attribute("count"));
            Assert.Equal("extra", HostFixture.Text(_host.Call(HttpMethod.Get, "/deki/pages/" + page + "/files/=extra.txt")));
            var authors = Api(HttpMethod.Get, "/pages/" + page + "/revisions").Elements("page").Select(p => (string)p.Element("user.author").Attribute("id")).ToList();
            // Earlier entries include the revision made by NewPage, so only the last two author
            // ids are compared.
            Assert.Equal(new[] { "3", "2" }, authors.Skip(authors.Count - 2));
            // After publish the draft page itself no longer exists.
            Assert.Equal(HttpStatusCode.NotFound, _host.Call(HttpMethod.Get, "/deki/pages/" + draft).StatusCode);
        }

        [Fact]
        public void Publish_in_the_background_answers_with_its_status() {
            uint page = NewPage();
            uint draft = CreateDraft(page);
            Api(HttpMethod.Post, "/pages/" + draft + "/contents", ALICE, "Edited in the background.");

            var done = AwaitStatus(Drafts(HttpMethod.Post, "/publish?page=" + draft + "&async=true"));

            Assert.Equal(HttpStatusCode.Created, done.StatusCode);
            Assert.Equal("Edited in the background.", Api(HttpMethod.Get, "/pages/" + page + "/contents").Value);
        }

        [Fact]
        public void List_and_info_give_a_draft_by_its_id_or_its_source() {
            uint page = NewPage();
            uint draft = CreateDraft(page);

            // An empty path lists every draft. A numeric path accepts either a draft id or a
            // source page id, and callertype tells which was matched.
            var all = HostFixture.Xml(Drafts(HttpMethod.Get, ""));
            var byDraft = HostFixture.Xml(Drafts(HttpMethod.Get, "/" + draft));
            var bySource = HostFixture.Xml(Drafts(HttpMethod.Get, "/" + page));

            Assert.Contains(all.Elements("draft"), d => (uint)d.Element("draft.page").Attribute("id") == draft);
            Assert.Equal("draft", (string)byDraft.Attribute("callertype"));
            Assert.Equal("source", (string)bySource.Attribute("callertype"));
            Assert.Equal(draft, (uint)bySource.Element("draft.page").Attribute("id"));
        }

        [Fact]
        public void Publish_refuses_when_the_original_changed_unless_abort_is_never() {
            uint page = NewPage();
            uint draft = CreateDraft(page);
            // The source page changes after the draft was taken, so a plain publish is refused
            // with 409. abort=never publishes anyway.
            Api(HttpMethod.Post, "/pages/" + page + "/contents", BOB, "Changed meanwhile.");

            Assert.Equal(HttpStatusCode.Conflict, Drafts(HttpMethod.Post, "/publish?page=" + draft).StatusCode);
            Assert.Equal(HttpStatusCode.Created, Drafts(HttpMethod.Post, "/publish?page=" + draft + "&abort=never").StatusCode);
        }

        [Fact]
        public void Publish_refuses_a_publish_path_for_a_draft_of_an_existing_page() {
            uint draft = CreateDraft(NewPage());

            // A draft of an existing page may not be published to another path, so this is refused
            // with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Drafts(HttpMethod.Post, "/publish?page=" + draft + "&publishpath=Elsewhere").StatusCode);
        }

        [Fact]
        public void Publish_refuses_a_page_that_is_not_a_draft_at_once_and_in_the_background() {
            uint page = NewPage();

            Assert.Equal(HttpStatusCode.Conflict, Drafts(HttpMethod.Post, "/publish?page=" + page).StatusCode);
            // Even with async=true the refusal comes straight back as 409, so it is not passed
            // through AwaitStatus.
            Assert.Equal(HttpStatusCode.Conflict, Drafts(HttpMethod.Post, "/publish?page=" + page + "&async=true").StatusCode);
        }

        [Fact]
        public void Create_without_page_or_publish_path_and_an_unknown_status_are_refused() {
            // Create with neither page nor publishpath is refused with 400. A status id that was
            // never issued gives 404.
            Assert.Equal(HttpStatusCode.BadRequest, Drafts(HttpMethod.Post, "/create").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Drafts(HttpMethod.Get, "/status/unknown").StatusCode);
        }
    }
}
