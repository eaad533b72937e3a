// Stand-in for the wiki server's HTTP API: its users and pages, with their properties, revisions
// and files, held in memory and seeded from a data file.
// It refuses nothing by permission: it reports each user's operations and the services decide.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FenviVex.Deki;
using FenviVex.Dream;
using FenviVex.Tasking;
using FenviVex.Web;
using FenviVex.Xml;

namespace BackEnd.Stubs {
    public class DekiApiService : DreamService {

        //--- Types ---
        private class User {
            public uint Id;
            public string Name;
            public string Token;
            public string Operations;
            public List<Property> Properties = new List<Property>();
        }

        private class Page {
            public uint Id;
            public string Path;
            public string Title;
            public List<Revision> Revisions = new List<Revision>();
            public List<Property> Properties = new List<Property>();
            public Dictionary<string, List<Revision>> Files = new Dictionary<string, List<Revision>>();
        }

        private class Revision {
            public uint Author;
            public DateTime Date;
            public string Type;
            public byte[] Body;
        }

        private class Property {
            public string Name;
            public string Type;
            public string Text;
            public string Description;
            public DateTime Modified;
        }

        //--- Class Methods ---
        private static XDoc PropertyDoc(Property property) {
            return new XDoc("property").Attr("name", property.Name)
                .Start("contents").Attr("type", property.Type).Attr("size", Encoding.UTF8.GetByteCount(property.Text)).Value(property.Text).End()
                .Elem("date.modified", property.Modified)
                .Elem("change-description", property.Description);
        }

        private static XDoc PropertiesDoc(IEnumerable<Property> properties) {
            var list = properties.ToList();
            return new XDoc("properties").Attr("count", list.Count).AddAll(list.Select(PropertyDoc));
        }

        private static Property SetProperty(List<Property> properties, string name, string type, string text, string description) {
            var property = properties.FirstOrDefault(p => p.Name == name);
            if(property == null) {
                properties.Add(property = new Property { Name = name });
            }
            property.Type = type ?? "text/plain";
            property.Text = text;
            property.Description = description;
            property.Modified = DateTime.UtcNow;
            return property;
        }

        // names=a,b,c* keeps the properties named a or b, or whose names start with c.
        private static IEnumerable<Property> Filter(List<Property> properties, string names) {
            if(string.IsNullOrEmpty(names)) {
                return properties;
            }
            var patterns = names.Split(',');
            return properties.Where(p => patterns.Any(n => n.EndsWith("*") ? p.Name.StartsWithInvariant(n.TrimEnd('*')) : p.Name == n));
        }

        //--- Fields ---
        private readonly object _lock = new object();
        private readonly List<User> _users = new List<User>();
        private readonly List<Page> _pages = new List<Page>();
        private uint _lastPageId;
        private string _apikey;

        //--- Features ---
        [DreamFeature("GET:users/{userid}", "Retrieve a user")]
        public IEnumerator<IYield> GetUser(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var user = FindUser(context, request, context.GetParam("userid"));
                return DreamMessage.Ok(new XDoc("user").Attr("id", user.Id).Elem("username", user.Name)
                    .Start("permissions.user").Elem("operations", user.Operations).End());
            });
        }

        [DreamFeature("GET:site/search", "Search the users whose names match q ('*' for all)")]
        public IEnumerator<IYield> GetSearch(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                string q = context.GetParam("q", "*");
                var found = new XDoc("search");
                foreach(var user in _users.Where(u => q == "*" || u.Name.Contains(q, StringComparison.OrdinalIgnoreCase))) {
                    found.Start("user").Attr("id", user.Id).Elem("username", user.Name).Add(PropertiesDoc(user.Properties)).End();
                }
                return DreamMessage.Ok(found);
            });
        }

        [DreamFeature("GET:{owner}/{id}/properties", "List the properties")]
        public IEnumerator<IYield> GetProperties(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => DreamMessage.Ok(PropertiesDoc(Filter(FindProperties(context, request), context.GetParam("names", null)))));
        }

        [DreamFeature("POST:{owner}/{id}/properties", "Create a property named by the Slug header")]
        public IEnumerator<IYield> PostProperty(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var properties = FindProperties(context, request);
                string name = XUri.Decode(request.Headers["Slug"]);
                if(string.IsNullOrEmpty(name)) {
                    throw new DreamBadRequestException("missing Slug header");
                }
                if(properties.Any(p => p.Name == name) && context.GetParam("abort", "exists").EqualsInvariantIgnoreCase("exists")) {
                    return DreamMessage.Conflict("property already exists");
                }
                return DreamMessage.Ok(PropertyDoc(SetProperty(properties, name, request.ContentType?.FullType, request.AsText(), context.GetParam("description", null))));
            });
        }

        [DreamFeature("PUT:{owner}/{id}/properties", "Set several properties at once")]
        public IEnumerator<IYield> PutProperties(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var properties = FindProperties(context, request);
                var changed = new List<Property>();
                foreach(var property in request.ToDocument()["property"]) {
                    changed.Add(SetProperty(properties, property["@name"].AsText, property["contents/@type"].AsText, property["contents"].AsText ?? string.Empty, property["change-description"].AsText));
                }
                return DreamMessage.Ok(PropertiesDoc(changed));
            });
        }

        [DreamFeature("GET:{owner}/{id}/properties/{key}", "Retrieve a property's contents")]
        public IEnumerator<IYield> GetProperty(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var property = FindProperty(context, request);
                return DreamMessage.Ok(new MimeType(property.Type), property.Text);
            });
        }

        [DreamFeature("GET:{owner}/{id}/properties/{key}/info", "Retrieve a property's description")]
        public IEnumerator<IYield> GetPropertyInfo(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => DreamMessage.Ok(PropertyDoc(FindProperty(context, request))));
        }

        [DreamFeature("PUT:{owner}/{id}/properties/{key}", "Create or replace a property")]
        public IEnumerator<IYield> PutProperty(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => DreamMessage.Ok(PropertyDoc(SetProperty(FindProperties(context, request), XUri.Decode(context.GetParam("key")), request.ContentType?.FullType, request.AsText(), context.GetParam("description", null)))));
        }

        [DreamFeature("DELETE:{owner}/{id}/properties/{key}", "Remove a property")]
        public IEnumerator<IYield> DeleteProperty(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                FindProperties(context, request).Remove(FindProperty(context, request));
                return DreamMessage.Ok(new XDoc("property"));
            });
        }

        [DreamFeature("GET:pages/{pageid}", "Retrieve a page")]
        public IEnumerator<IYield> GetPage(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => DreamMessage.Ok(PageDoc(FindPage(context), Caller(context, request))));
        }

        [DreamFeature("GET:pages/{pageid}/info", "Retrieve a page's description")]
        public IEnumerator<IYield> GetPageInfo(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return GetPage(context, request, response);
        }

        [DreamFeature("DELETE:pages/{pageid}", "Delete a page")]
        public IEnumerator<IYield> DeletePage(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                _pages.Remove(FindPage(context));
                return DreamMessage.Ok(new XDoc("deleted"));
            });
        }

        [DreamFeature("GET:pages/{pageid}/contents", "Retrieve a page's contents")]
        public IEnumerator<IYield> GetContents(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var page = FindPage(context);
                return DreamMessage.Ok(new XDoc("content").Attr("title", page.Title).Value(Encoding.UTF8.GetString(page.Revisions.Last().Body)));
            });
        }

        // Creates the page at its path when it is new, else adds a revision, by the caller or the
        // user it impersonates. A <content> document gives its text; any other body is the text.
        [DreamFeature("POST:pages/{pageid}/contents", "Create or edit a page")]
        public IEnumerator<IYield> PostContents(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var page = TryFindPage(context);
                if(page == null) {
                    string id = context.GetParam("pageid");
                    if(!id.StartsWith("=")) {
                        throw new DreamNotFoundException("no such page");
                    }
                    page = AddPage(PagePath(id), null);
                }
                page.Title = context.GetParam("title", null) ?? page.Title ?? page.Path.Split('/').Last().Replace('_', ' ');
                var content = request.ToDocument();
                string text = content.HasName("content") ? content.AsText : request.AsText();
                page.Revisions.Add(new Revision { Author = Caller(context, request).Id, Date = DateTime.UtcNow, Body = Encoding.UTF8.GetBytes(text) });
                return DreamMessage.Ok(new XDoc("edit").Attr("status", "success").Start("page").Attr("id", page.Id).Elem("title", page.Title).Elem("path", page.Path).End());
            });
        }

        [DreamFeature("GET:pages/{pageid}/subpages", "List a page's children")]
        public IEnumerator<IYield> GetSubpages(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var page = FindPage(context);
                var children = _pages.Where(child => child != page && Title.FromPrefixedDbPath(child.Path, null).GetParent()?.AsPrefixedDbPath() == page.Path)
                    .Skip(context.GetParam<int>("offset", 0)).Take(context.GetParam<int>("limit", 100)).ToList();
                var doc = new XDoc("subpages").Attr("count", children.Count);
                foreach(var child in children) {
                    doc.Start("page.subpage").Attr("id", child.Id).Elem("title", child.Title).Elem("path", child.Path).End();
                }
                return DreamMessage.Ok(doc);
            });
        }

        [DreamFeature("GET:pages/{pageid}/revisions", "List a page's revisions, or give one by ?revision=N")]
        public IEnumerator<IYield> GetRevisions(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var page = FindPage(context);
                var revisions = page.Revisions.Select((revision, index) => new XDoc("page").Attr("id", page.Id).Attr("revision", index + 1)
                    .Start("user.author").Attr("id", revision.Author).End().Elem("date.edited", revision.Date)).ToList();
                int number = context.GetParam<int>("revision", 0);
                if(number == 0) {
                    return DreamMessage.Ok(new XDoc("pages").Attr("count", revisions.Count).AddAll(revisions));
                }
                return number <= revisions.Count && number > 0 ? DreamMessage.Ok(revisions[number - 1]) : DreamMessage.NotFound("no such revision");
            });
        }

        [DreamFeature("GET:pages/{pageid}/files", "List a page's files")]
        public IEnumerator<IYield> GetFiles(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var page = FindPage(context);
                var doc = new XDoc("files").Attr("count", page.Files.Count);
                foreach(var file in page.Files) {
                    var last = file.Value.Last();
                    doc.Start("file").Attr("revision", file.Value.Count).Elem("filename", file.Key)
                        .Start("contents").Attr("type", last.Type).Attr("size", last.Body.Length).End().End();
                }
                return DreamMessage.Ok(doc);
            });
        }

        [DreamFeature("GET:pages/{pageid}/files/{filename}", "Retrieve a file")]
        public IEnumerator<IYield> GetFile(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var last = FindFile(context).Last();
                var headers = new DreamHeaders();
                headers["Content-Type"] = last.Type;
                return new DreamMessage(DreamStatus.Ok, headers, last.Body);
            });
        }

        [DreamFeature("PUT:pages/{pageid}/files/{filename}", "Add a file, or a revision of it")]
        public IEnumerator<IYield> PutFile(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var files = FindPage(context).Files;
                string name = FileName(context);
                if(!files.ContainsKey(name)) {
                    files[name] = new List<Revision>();
                }
                files[name].Add(new Revision { Author = Caller(context, request).Id, Date = DateTime.UtcNow, Type = request.ContentType?.FullType ?? "application/octet-stream", Body = request.Body });
                return DreamMessage.Ok(new XDoc("file").Attr("revision", files[name].Count).Elem("filename", name));
            });
        }

        [DreamFeature("DELETE:pages/{pageid}/files/{filename}", "Delete a file")]
        public IEnumerator<IYield> DeleteFile(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                FindFile(context);
                FindPage(context).Files.Remove(FileName(context));
                return DreamMessage.Ok(new XDoc("deleted"));
            });
        }

        [DreamFeature("GET:pages/{pageid}/files/{filename}/revisions", "Count a file's revisions")]
        public IEnumerator<IYield> GetFileRevisions(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => DreamMessage.Ok(new XDoc("files").Attr("count", FindFile(context).Count)));
        }

        //--- Methods ---
        protected override IEnumerator<IYield> Start(XDoc config, Result result) {
            yield return Coroutine.Invoke(base.Start, config, new Result());
            _apikey = config["apikey"].AsText;
            var seed = XDoc.FromBytes(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, config["seed"].AsText)));
            foreach(var user in seed["user"]) {
                var added = new User { Id = user["@id"].AsUInt ?? 0, Name = user["@name"].AsText, Token = user["@token"].AsText, Operations = user["@operations"].AsText };
                foreach(var property in user["property"]) {
                    SetProperty(added.Properties, property["@name"].AsText, null, property.AsText, null);
                }
                _users.Add(added);
            }
            foreach(var page in seed["page"]) {
                var added = AddPage(page["@path"].AsText, page["@id"].AsUInt);
                added.Title = page["@title"].AsText;
                added.Revisions.Add(new Revision { Author = 1, Date = DateTime.UtcNow.AddDays(-1), Body = Encoding.UTF8.GetBytes(page["contents"].AsText ?? string.Empty) });
                foreach(var file in page["file"]) {
                    added.Files[file["@name"].AsText] = new List<Revision> { new Revision { Author = 1, Date = DateTime.UtcNow.AddDays(-1), Type = file["@type"].AsText, Body = Encoding.UTF8.GetBytes(file.AsText) } };
                }
                foreach(var property in page["property"]) {
                    SetProperty(added.Properties, property["@name"].AsText, null, property.AsText, null);
                }
            }
            result.Return();
        }

        // Answers under the lock that guards the data, since each request runs on its own thread.
        private IEnumerator<IYield> Answer(Result<DreamMessage> response, Func<DreamMessage> answer) {
            lock(_lock) {
                response.Return(answer());
            }
            yield break;
        }

        // The caller is the user of its X-Authtoken header or authtoken cookie, else Anonymous; with
        // this API's key, a call may name impersonateuserid.
        private User Caller(DreamContext context, DreamMessage request) {
            string impersonate = context.GetParam("impersonateuserid", null);
            if(impersonate != null && _apikey.EqualsInvariant(context.GetParam("apikey", null) ?? request.Headers["X-APIKey"])) {
                return _users.FirstOrDefault(user => user.Id.ToString() == impersonate) ?? throw new DreamNotFoundException("no such user");
            }
            string token = request.Headers["X-Authtoken"] ?? DreamCookie.GetCookie(request.Cookies, "authtoken")?.Value;
            return _users.FirstOrDefault(user => token != null && user.Token == token) ?? _users.First(user => user.Name == "Anonymous");
        }

        private List<Property> FindProperties(DreamContext context, DreamMessage request) {
            switch(context.GetParam("owner")) {
            case "users":
                return FindUser(context, request, context.GetParam("id")).Properties;
            case "pages":
                return FindPage(context, context.GetParam("id")).Properties;
            default:
                throw new DreamNotFoundException("no such resource");
            }
        }

        private Page AddPage(string path, uint? id) {
            var page = new Page { Id = id ?? _lastPageId + 1, Path = path };
            _lastPageId = Math.Max(_lastPageId, page.Id);
            _pages.Add(page);
            return page;
        }

        // "=" and a path, decoded again, with no '/' at either end.
        private static string PagePath(string id) {
            return XUri.Decode(id.Substring(1)).Trim('/');
        }

        // A page is named by id, "home", or "=" and its path (encoded once more than the path).
        private Page TryFindPage(DreamContext context, string id = null) {
            id = id ?? context.GetParam("pageid");
            return id.EqualsInvariantIgnoreCase("home") ? _pages.FirstOrDefault(p => p.Path.Length == 0)
                : id.StartsWith("=") ? _pages.FirstOrDefault(p => p.Path.EqualsInvariantIgnoreCase(PagePath(id)))
                : _pages.FirstOrDefault(p => p.Id.ToString() == id);
        }

        private Page FindPage(DreamContext context, string id = null) {
            return TryFindPage(context, id) ?? throw new DreamNotFoundException("no such page");
        }

        private XDoc PageDoc(Page page, User caller) {
            return new XDoc("page").Attr("id", page.Id).Elem("title", page.Title).Elem("path", page.Path)
                .Elem("date.edited", page.Revisions.Last().Date)
                .Start("security").Start("permissions.effective").Elem("operations", caller.Operations).End().End();
        }

        // A file is named by "=" and its name, encoded once more than the path.
        private static string FileName(DreamContext context) {
            return XUri.Decode(context.GetParam("filename")).TrimStart('=');
        }

        private List<Revision> FindFile(DreamContext context) {
            return FindPage(context).Files.TryGetValue(FileName(context), out var revisions) ? revisions : throw new DreamNotFoundException("no such file");
        }

        // A property key is encoded once more than the path.
        private Property FindProperty(DreamContext context, DreamMessage request) {
            string key = XUri.Decode(context.GetParam("key"));
            return FindProperties(context, request).FirstOrDefault(p => p.Name == key) ?? throw new DreamNotFoundException("no such property");
        }

        // A user is named by id, "current", or "=" and its name (encoded once more than the path).
        private User FindUser(DreamContext context, DreamMessage request, string id) {
            User found = id.EqualsInvariantIgnoreCase("current") ? Caller(context, request)
                : id.StartsWith("=") ? _users.FirstOrDefault(user => user.Name.EqualsInvariantIgnoreCase(XUri.Decode(id.Substring(1))))
                : _users.FirstOrDefault(user => user.Id.ToString() == id);
            return found ?? throw new DreamNotFoundException("no such user");
        }
    }
}
