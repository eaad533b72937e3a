// Stand-in for the wiki server's HTTP API: its users and their properties, held in memory and
// seeded from a data file.
// It refuses nothing by permission: it reports each user's operations and the services decide.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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
            if(context.GetParam("owner").EqualsInvariant("users")) {
                return FindUser(context, request, context.GetParam("id")).Properties;
            }
            throw new DreamNotFoundException("no such resource");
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
