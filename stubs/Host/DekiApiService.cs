// Stand-in for the wiki server's HTTP API: its users, held in memory and seeded from a data file.
// It refuses nothing by permission: it reports each user's operations and the services decide.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        }

        //--- Fields ---
        private readonly object _lock = new object();
        private readonly List<User> _users = new List<User>();
        private string _apikey;

        //--- Features ---
        [DreamFeature("GET:users/{userid}", "Retrieve a user")]
        public IEnumerator<IYield> GetUser(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            return Answer(response, () => {
                var user = FindUser(context, request);
                return DreamMessage.Ok(new XDoc("user").Attr("id", user.Id).Elem("username", user.Name)
                    .Start("permissions.user").Elem("operations", user.Operations).End());
            });
        }

        //--- Methods ---
        protected override IEnumerator<IYield> Start(XDoc config, Result result) {
            yield return Coroutine.Invoke(base.Start, config, new Result());
            _apikey = config["apikey"].AsText;
            var seed = XDoc.FromBytes(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, config["seed"].AsText)));
            foreach(var user in seed["user"]) {
                _users.Add(new User { Id = user["@id"].AsUInt ?? 0, Name = user["@name"].AsText, Token = user["@token"].AsText, Operations = user["@operations"].AsText });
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

        // A user is named by id, "current", or "=" and its name (encoded once more than the path).
        private User FindUser(DreamContext context, DreamMessage request) {
            string id = context.GetParam("userid");
            User found = id.EqualsInvariantIgnoreCase("current") ? Caller(context, request)
                : id.StartsWith("=") ? _users.FirstOrDefault(user => user.Name.EqualsInvariantIgnoreCase(XUri.Decode(id.Substring(1))))
                : _users.FirstOrDefault(user => user.Id.ToString() == id);
            return found ?? throw new DreamNotFoundException("no such user");
        }
    }
}
