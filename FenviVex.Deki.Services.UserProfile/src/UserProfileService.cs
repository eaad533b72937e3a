/*
 * Relays user-property requests to a backing API, but only for properties whose names start with a
 * fixed profile prefix and only for callers allowed to read or change the target user's data. Each
 * property feature first awaits AuthorizePropertiesRequest, which looks up the caller through
 * users/current. It then checks the property names, builds a plug carrying the caller's auth token
 * and the configured apikey, and relays the request. The search feature instead fetches the
 * results itself, drops non-profile properties, and fills in missing property lists user by user.
 * Start must run before any feature, because it sets the plug, the key and the anonymous-read flag
 * that every handler reads.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using FenviVex.Deki;
using FenviVex.Dream;
using FenviVex.Tasking;
using FenviVex.Web;
using FenviVex.Xml;

using log4net;

namespace FenviVex.Deki.Services {
    /// <summary>
    /// Registered as an extension service. The anonymous-access config key, which Start defaults to
    /// true, decides whether anonymous callers may read other users' profiles and search them.
    /// </summary>
    [DreamService("Example User Profile Service", "Copyright (c) 2006-2010 Example Corp.",
        Info = "http://developer.example/Deki/Extensions/UserProfileService",
        SID = new string[] { "sid://fenvivex.com/ent/2010/03/userprofile","sid://fenvivex.com/std/2010/03/userprofile" }
    )]
    [DreamServiceBlueprint("deki/service-type", "extension")]
    [DreamServiceConfig("anonymous-access", "bool?", "Whether or not anonymous may read profiles of others (dafault: true)")]
    [DekiExtLibrary(
    Label = "UserProfile",
    Namespace = "userprofile",
    Description = "Allows access to and management of personal user information"
    )]
    public class UserProfileService : DekiExtService, IDreamServiceLicense {

        //--- Constants ---
        internal const string AUTHTOKEN_URIPARAM = "authtoken";
        // When no auth token arrives in the header named below, the token is taken from this
        // cookie.
        internal const string AUTHTOKEN_COOKIENAME = "authtoken";
        internal const string AUTHTOKEN_HEADERNAME = "X-Authtoken";
        // Every property this service reads or writes must start with this prefix. Record and
        // MakePropertyObject strip exactly its length from returned names.
        internal const string PROFILE_PROPERTY_NAMESPACE = "fenvivex.userprofile#";
        // POST takes the new property's name from this header, URI-decoded, because the name is
        // not part of the route.
        internal const string SLUGHEADER = "Slug"; 

        //--- Class Fields ---
        private static readonly ILog _log = LogUtils.CreateLog();

        //--- Fields ---
        private Plug _dekiApi;
        // Added as the apikey query parameter on every forwarded call and read from deki-api-key
        // in Start.
        private string _apikey;
        // Set in Start from anonymous-access, true when that key is absent. It is consulted for
        // non-admin reads by an anonymous caller of another user's data, and for search.
        private bool _anonymousReadAccessAllowed;

        //--- Features ---
        [DreamFeature("GET:users/{userid}/properties", "Retrieve the properties associated with a user")]
        [DreamFeatureParam("{userid}", "string", "either an integer user ID, \"current\", or \"=\" followed by a double uri-encoded user name")]
        [DreamFeatureParam("contentcutoff", "int?", "Only show property content shorter than this number of bytes. Default: 2048")]
        [DreamFeatureParam("names", "string?", "Comma separated list of names of properties to return. The entire value should be URI encoded including the commas. Default: all properties")]
        [DreamFeatureParam("redirects", "int?", "If zero, do not follow page redirects.")]
        [DreamFeatureParam("authenticate", "bool?", "Force authentication for request (default: false)")]
        public IEnumerator<IYield> GetUserProperties(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            // Authorization must finish before anything is relayed; a refusal throws a 403 abort
            // that ends this coroutine. The userid segment is decoded once for the check, while
            // the relayed path below uses the raw segment.
            yield return Coroutine.Invoke(AuthorizePropertiesRequest, XUri.Decode(context.GetParam("userid")), request, true, new Result());

            // No caller query parameters are copied here. The names filter is fixed to every
            // property under the profile prefix.
            var p = BuildAuthenticatedApiPlugFromRequest(request)
                .At("users", context.GetParam("userid"), "properties")
                .With("names", PROFILE_PROPERTY_NAMESPACE+"*")
                .With("apikey", _apikey);

            LogRequest(p, "GET");
            // Relay forwards the original request message to the API and passes its reply, status
            // included, to the caller's response.
            yield return context.Relay(p, Verb.GET, request, response);
        }

        [DreamFeature("GET:users/{userid}/properties/{key}", "Retrieve the content of a user property")]
        [DreamFeatureParam("{userid}", "string", "either an integer user ID, \"current\", or \"=\" followed by a double uri-encoded user name")]
        [DreamFeatureParam("{key}",    "string", "A unique identifier for a property that is obtained through GET:users/{userid}/properties")]
        [DreamFeatureParam("redirects", "int?", "If zero, do not follow page redirects.")]
        [DreamFeatureParam("authenticate", "bool?", "Force authentication for request (default: false)")]
        public IEnumerator<IYield> GetUserPropertyContents(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            yield return Coroutine.Invoke(AuthorizePropertiesRequest, XUri.Decode(context.GetParam("userid")), request, true, new Result());
            // The key is checked after user authorization, so a caller refused at the user level
            // gets that 403 before any namespace error.
            AuthorizePropertyNamespaceWithError(XUri.Decode(context.GetParam("key")));

            // WithParamsFrom copies the caller's query parameters, such as redirects or
            // contentcutoff, and apikey is added after them.
            var p = BuildAuthenticatedApiPlugFromRequest(request)
                .At("users", context.GetParam("userid"), "properties", context.GetParam("key"))
                .WithParamsFrom(context.Uri)
                .With("apikey", _apikey);

            LogRequest(p, "GET");
            yield return context.Relay(p, Verb.GET, request, response);
        }

        [DreamFeature("GET:users/{userid}/properties/{key}/info", "Retrieve the metadata about a user property")]
        [DreamFeatureParam("{userid}",      "string", "either an integer user ID, \"current\", or \"=\" followed by a double uri-encoded user name")]
        [DreamFeatureParam("{key}",         "string", "A unique identifier for a property that is obtained through GET:users/{userid}/properties")]
        [DreamFeatureParam("contentcutoff", "int?",   "Only show property content shorter than this number of bytes. Default: 2048")]
        [DreamFeatureParam("redirects",     "int?",   "If zero, do not follow page redirects.")]
        [DreamFeatureParam("authenticate",  "bool?",  "Force authentication for request (default: false)")]
        public IEnumerator<IYield> GetUserPropertyInfo(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            yield return Coroutine.Invoke(AuthorizePropertiesRequest, XUri.Decode(context.GetParam("userid")), request, true, new Result());
            AuthorizePropertyNamespaceWithError(XUri.Decode(context.GetParam("key")));

            // Same path as the contents feature with an info segment appended, so the same user
            // and namespace checks apply.
            var p = BuildAuthenticatedApiPlugFromRequest(request)
                .At("users", context.GetParam("userid"), "properties", context.GetParam("key"), "info")
                .WithParamsFrom(context.Uri)
                .With("apikey", _apikey);

            LogRequest(p, "GET");
            yield return context.Relay(p, Verb.GET, request, response);
        }

        [DreamFeature("PUT:users/{userid}/properties", "Perform changes on multiple user properties")]
        [DreamFeatureParam("{userid}", "string", "either an integer user ID, \"current\", or \"=\" followed by a double uri-encoded user name")]
        [DreamFeatureParam("redirects", "int?", "If zero, do not follow page redirects.")]
        [DreamFeatureParam("authenticate", "bool?", "Force authentication for request (default: false)")]
        public IEnumerator<IYield> PutUserProperties(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            // Passing false for isReadOperation means anonymous callers are refused and non-admins
            // may only change their own profile.
            yield return Coroutine.Invoke(AuthorizePropertiesRequest, XUri.Decode(context.GetParam("userid")), request, false, new Result());

            //Check all the property names in request
            foreach(var propertyDoc in request.ToDocument()["property"]) {
                // Each property element in the XML body is checked by its name attribute. A single
                // name outside the prefix rejects the whole batch before anything is sent, and an
                // element without a name fails as null.
                AuthorizePropertyNamespaceWithError(propertyDoc["@name"].AsText);
            }

            var p = BuildAuthenticatedApiPlugFromRequest(request)
                .At("users", context.GetParam("userid"), "properties")
                .WithParamsFrom(context.Uri)
                .With("apikey", _apikey);

            LogRequest(p, "PUT");
            yield return context.Relay(p, Verb.PUT, request, response);
        }

        [DreamFeature("POST:users/{userid}/properties", "Create a user property")]
        [DreamFeatureParam("{userid}", "string", "either an integer user ID, \"current\", or \"=\" followed by a double uri-encoded user name")]
        [DreamFeatureParam("description", "string?", "Description of property")]
        [DreamFeatureParam("abort", "{never, modified, exists}?", "Specifies condition under which to prevent the creation; default is exists.")]
        [DreamFeatureParam("redirects", "int?", "If zero, do not follow page redirects.")]
        [DreamFeatureParam("authenticate", "bool?", "Force authentication for request (default: false)")]
        public IEnumerator<IYield> PostUserProperty(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            yield return Coroutine.Invoke(AuthorizePropertiesRequest, XUri.Decode(context.GetParam("userid")), request, false, new Result());

            // The property name exists only in the Slug header, so that header's decoded value is
            // what the namespace check sees.
            String propertyName = XUri.Decode( request.Headers[SLUGHEADER] );
            AuthorizePropertyNamespaceWithError(propertyName);

            var p = BuildAuthenticatedApiPlugFromRequest(request)
                .At("users", context.GetParam("userid"), "properties")
                .WithParamsFrom(context.Uri)
                .With("apikey", _apikey);

            LogRequest(p, "POST");
            yield return context.Relay(p, Verb.POST, request, response);
        }

        [DreamFeature("PUT:users/{userid}/properties/{key}", "Update an existing user property")]
        [DreamFeatureParam("{userid}", "string", "either an integer user ID, \"current\", or \"=\" followed by a double uri-encoded user name")]
        [DreamFeatureParam("{key}", "string", "A unique identifier for a property that is obtained through GET:users/{userid}/properties")]
        [DreamFeatureParam("description", "string?", "Description of property")]
        [DreamFeatureParam("abort", "{never, modified, exists}?", "Specifies condition under which to prevent the update; default is modified.")]
        [DreamFeatureParam("etag", "string?", "Etag of the current version of the property. Can alternatively be provided via etag header.")]
        [DreamFeatureParam("redirects", "int?", "If zero, do not follow page redirects.")]
        [DreamFeatureParam("authenticate", "bool?", "Force authentication for request (default: false)")]
        public IEnumerator<IYield> PutUserProperty(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            yield return Coroutine.Invoke(AuthorizePropertiesRequest, XUri.Decode(context.GetParam("userid")), request, false, new Result());
            // Updates need the owner or an admin, and the key must still carry the profile prefix.
            AuthorizePropertyNamespaceWithError(XUri.Decode(context.GetParam("key")));

            var p = BuildAuthenticatedApiPlugFromRequest(request)
                .At("users", context.GetParam("userid"), "properties", context.GetParam("key"))
                .WithParamsFrom(context.Uri)
                .With("apikey", _apikey);

            LogRequest(p, "PUT");            
            yield return context.Relay(p, Verb.PUT, request, response);
        }

        [DreamFeature("DELETE:users/{userid}/properties/{key}", "Remove a user property")]
        [DreamFeatureParam("{userid}", "string", "either an integer user ID, \"current\", or \"=\" followed by a double uri-encoded user name")]
        [DreamFeatureParam("{key}", "string", "A unique identifier for a property that is obtained through GET:users/{userid}/properties")]
        [DreamFeatureParam("redirects", "int?", "If zero, do not follow page redirects.")]
        [DreamFeatureParam("authenticate", "bool?", "Force authentication for request (default: false)")]
        public IEnumerator<IYield> DeleteUserProperty(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            // Deletes follow the write rules, so only the owner or an admin may remove a property.
            yield return Coroutine.Invoke(AuthorizePropertiesRequest, XUri.Decode(context.GetParam("userid")), request, false, new Result());
            AuthorizePropertyNamespaceWithError(XUri.Decode(context.GetParam("key")));

            var p = BuildAuthenticatedApiPlugFromRequest(request)
                .At("users", context.GetParam("userid"), "properties", context.GetParam("key"))
                .WithParamsFrom(context.Uri)
                .With("apikey", _apikey);

            LogRequest(p, "DELETE");            
            yield return context.Relay(p, Verb.DELETE, request, response);
        }
        
        [DreamFeature("GET:usersearch", "Search the site index for users")]
        [DreamFeatureStatus(DreamStatus.Ok, "The request completed successfully")]
        [DreamFeatureStatus(DreamStatus.BadRequest, "Invalid input parameter or request body")]
        [DreamFeatureParam("q", "string", "lucene search string")]
        [DreamFeatureParam("sortby", "{score, title, date, size, wordcount}?", "Sort field. Prefix value with '-' to sort descending. default: score")]
        [DreamFeatureParam("limit", "uint?", "max number of results to return (default: 100)")]
        [DreamFeatureParam("offset", "uint?", "offset")]
        [DreamFeatureParam("authenticate", "bool?", "Force authentication for request (default: false)")]
        public IEnumerator<IYield> GetUserSearch(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            // Search is gated only on whether the caller is anonymous, not on which users appear
            // in the results.
            yield return Coroutine.Invoke(AuthorizeSearchRequest, context, request, new Result());
            // The type:user constraint limits the site search to user records. The format is
            // forced to xml because the results are parsed below.
            var p = BuildAuthenticatedApiPlugFromRequest(request).At("site", "search")
                                                                  .With("constraint", "type:user")
                                                                  .With("format", "xml")
                                                                  .With("apikey", _apikey);
            // Every caller query parameter is copied, including q, sortby, limit and offset,
            // except dream.out.format, which is matched case-insensitively and skipped.
            foreach (var pair in context.Uri.Params) {
                if (StringUtil.EqualsInvariantIgnoreCase(pair.Key, "dream.out.format")) {
                    continue;
                }
                p = p.With(pair.Key, pair.Value);
            }
            var res = new Result<DreamMessage>();
            // The call is awaited so that the body can be inspected. On failure the API's own
            // message is returned unchanged.
            yield return p.Get(res);
            if (res.Value.IsSuccessful) {
                // Non-profile properties are removed first. A user with count 2, one profile
                // property and one other keeps count 1 and is not looked up again, while a user
                // left with no properties loses its count and is filled in by the next step.
                var doc = FilterUserSearchResultsProperties(res.Value.ToDocument());
                doc = AugmentSearchResultsWithProperties(request, doc);
                response.Return(DreamMessage.Ok(doc));
            } else {
                response.Return(res.Value);
            }
        }

        // Template function that returns a Hashtable keyed by record name without the prefix, with
        // each value holding that property's contents text.
        [DekiExtFunction(Description = "Get profile records of a user")]
        public Hashtable Record([DekiExtParam("Username whose properties to retrieve", true)] string username,
                         [DekiExtParam("Userid whose properties to retrieve", true)] uint? userid,
                         [DekiExtParam("List of record names to return. Suffix with '*' to perform wildcard match", true)] ArrayList names
            ) {
            // The target user is chosen in this order: a userid wins, then a username as "=" plus
            // its encoded segment, and otherwise CURRENT, which AuthorizePropertiesRequest matches
            // case-insensitively.
            string useridString;
            if(userid != null) {
                useridString = userid.ToString();
            } else if(!string.IsNullOrEmpty(username)) {
                useridString = "=" + XUri.EncodeSegment(username);
            } else {
                useridString = "CURRENT";
            }

            string namesString = string.Empty;
            // With no names, every profile property is requested. Otherwise each name is prefixed
            // and the results are joined with commas, so ["phone", "addr*"] becomes the prefix
            // plus "phone", a comma, and the prefix plus "addr*".
            if(names == null || names.Count == 0) {
                namesString =  PROFILE_PROPERTY_NAMESPACE+"*";
            } else {
                var nameArray = new List<string>();
                foreach(string name in names) {
                    // A comma would split one name into two in the joined list, so such names are
                    // refused with 400.
                    if(StringUtil.ContainsInvariant(name,",")) {
                        throw new DreamBadRequestException("Profile record may not contain a comma in the name");
                    }
                    // Names starting with '*' are refused with 400, so a wildcard can only follow
                    // at least one literal character.
                    if(name.StartsWithInvariant("*")) {
                        throw new DreamBadRequestException("Wildcards at the start of record names are unsupported");
                    }
                    nameArray.Add(PROFILE_PROPERTY_NAMESPACE + name);
                }
                namesString =  string.Join(",", nameArray.ToArray());
            }

            // This function is not a coroutine. It reads the ambient request for the caller's auth
            // token and blocks with Wait on both the authorization and the API call.
            var request = DreamContext.Current.Request;
            // Decoding turns "=" plus an encoded name back into the plain name for comparison,
            // while the encoded form stays in the API path.
            Coroutine.Invoke(AuthorizePropertiesRequest, XUri.Decode(useridString), request, true, new Result()).Wait();
            var response = BuildAuthenticatedApiPlugFromRequest(request).At("users", useridString, "properties")
                                                                        .With("names", namesString)
                                                                        .With("apikey", _apikey)
                                                                        .Get(new Result<DreamMessage>())
                                                                        .Wait();
            // A failed lookup is rethrown as an abort that carries the API's response.
            if(!response.IsSuccessful) {
                throw new DreamAbortException(response);
            }
            var ret = new Hashtable();
            foreach(var propertyDoc in response.ToDocument()["property"]) {
                // Returned names have the prefix stripped, e.g. "fenvivex.userprofile#phone"
                // becomes "phone".
                var name = propertyDoc["@name"].AsText.Substring(PROFILE_PROPERTY_NAMESPACE.Length);
                // If two properties share a stripped name, the later one's contents overwrite the
                // earlier entry.
                ret[name] = propertyDoc["contents"].AsText;
            }

            return ret;
        }

        #region Private Methods
        // Converts one property element into a Hashtable with the prefix stripped from its name.
        // The element must be named property and its name must carry the prefix, otherwise an
        // internal error is thrown; a missing name becomes empty and fails that check.
        private Hashtable MakePropertyObject(XDoc propertyDoc) {
            if(!StringUtil.EqualsInvariantIgnoreCase(propertyDoc.Name, "property")) {
                throw new DreamInternalErrorException("Invalid property xml");
            }
            Hashtable ret = new Hashtable();

            var name = propertyDoc["@name"].AsText ?? string.Empty;
            if(!StringUtil.StartsWithInvariant(name, PROFILE_PROPERTY_NAMESPACE)) {
                throw new DreamInternalErrorException("Unexpected property namespace: "+name);
            }
            ret.Add("name", name.Substring(PROFILE_PROPERTY_NAMESPACE.Length));
            // The namespace is reported without the trailing '#', giving "fenvivex.userprofile".
            ret.Add("namespace", PROFILE_PROPERTY_NAMESPACE.TrimEnd(new char[] { '#' }));
            // The remaining fields are copied as text, except the modification date, which is read
            // as a date.
            ret.Add("editsummary",  propertyDoc["change-description"].AsText);
            ret.Add("size",         propertyDoc["contents/@size"].AsText);
            ret.Add("date",         propertyDoc["date.modified"].AsDate);
            ret.Add("mime",         propertyDoc["contents/@type"].AsText);
            ret.Add("text",         propertyDoc["contents"].AsText);

            return ret;
        }

        // Looks up the caller through users/current with the forwarded token. A failed lookup is
        // an internal error, and an anonymous caller is refused with 403 when anonymous reads are
        // off; admin rights play no part here.
        private IEnumerator<IYield> AuthorizeSearchRequest(DreamContext context, DreamMessage request, Result result) {
            bool anonymous = false;
            DreamMessage currentUser = null;

            // Set stores the reply in currentUser when the Get completes, and the yield waits for
            // that before the status is read.
            yield return BuildAuthenticatedApiPlugFromRequest(request).At("users", "current").Get(new Result<DreamMessage>()).Set(x => currentUser = x);
            if (!currentUser.IsSuccessful) {
                throw new DreamInternalErrorException("API Error while looking up current user: " + currentUser.ToString());
            }

            var userDoc = currentUser.ToDocument();

            String username = userDoc["username"].AsText;
            // The caller counts as anonymous when the user name is "anonymous", compared
            // case-insensitively.
            anonymous = StringUtil.EqualsInvariantIgnoreCase(username, "anonymous");
            if (anonymous && !_anonymousReadAccessAllowed) {
                throw new DreamAbortException(DreamMessage.Forbidden("Anonymous user is not allowed to search profile data of others"));
            }
            result.Return();
        }

        // Returns normally when the caller is allowed and throws a 403 abort otherwise. Admins
        // pass everything, and reads are refused only for an anonymous caller reading another
        // user's data with anonymous access off. Writes are refused for anonymous callers and for
        // anyone who is not the target user.
        private IEnumerator<IYield> AuthorizePropertiesRequest(string requestedUserParam, DreamMessage request, bool isReadOperation, Result result) {
            DreamMessage currentUser = null;

            yield return BuildAuthenticatedApiPlugFromRequest(request).At("users", "current").Get(new Result<DreamMessage>()).Set(x => currentUser = x);
            if(!currentUser.IsSuccessful) {
                throw new DreamInternalErrorException("API Error while looking up current user: " + currentUser.ToString());
            }
            var userDoc = currentUser.ToDocument();

            String username = userDoc["username"].AsText;
            bool isRequestedUser = false;
            bool anonymous = StringUtil.EqualsInvariantIgnoreCase(username, "anonymous");
            // The operations text is split on commas with empty entries dropped, and a missing
            // element gives an empty list. For example, "LOGIN,ADMIN" yields two entries and the
            // caller counts as admin.
            var operations = new List<string>((userDoc["permissions.user/operations"].AsText ?? string.Empty).Split(new []{','}, StringSplitOptions.RemoveEmptyEntries));
            bool isAdmin   = operations.Contains("ADMIN");

            //See if this is a request for the current users properties
            if(StringUtil.EqualsInvariantIgnoreCase(requestedUserParam, "current")) {
                // Reached when the parameter is "current" in any case. The next two branches match
                // "=" plus the caller's name, so "=Alice" matches user alice, or the caller's id
                // attribute.
                isRequestedUser = true;
            } else if (requestedUserParam.StartsWith("=") &&
                StringUtil.EqualsInvariantIgnoreCase(username, requestedUserParam.Substring(1))) {
                isRequestedUser = true;
            } else if(StringUtil.EqualsInvariantIgnoreCase(requestedUserParam, userDoc["@id"].AsText)) {
                isRequestedUser = true;
            }

            if (isAdmin) {
                // no further restrictions
            } else if(isReadOperation) {
                // Because isRequestedUser is tested first, an anonymous caller reading its own
                // data passes even with anonymous access off.
                if(!isRequestedUser && anonymous && !_anonymousReadAccessAllowed) {
                    throw new DreamAbortException(DreamMessage.Forbidden("Anonymous user is not allowed to access profile data of others"));
                }
            } else {
                //Is a write or delete request
                if(anonymous) {
                    // Anonymous callers are refused before the ownership test, so they get this
                    // message even when they match the target.
                    throw new DreamAbortException(DreamMessage.Forbidden("Anonymous user may not make changes to profile data"));
                } else if(!isRequestedUser) {
                    throw new DreamAbortException(DreamMessage.Forbidden("You may only perform this operation on your own profile data"));
                }
            }

            result.Return();
        }

        // A null or empty name fails; otherwise the name must begin with the prefix. The request
        // checks turn false into a 403, while search filtering drops the property instead.
        private bool AuthorizePropertyNamespace(string propertyName) {
            if(string.IsNullOrEmpty(propertyName)) {
                return false;
            }
            return propertyName.StartsWithInvariant(PROFILE_PROPERTY_NAMESPACE);
        }

        private void AuthorizePropertyNamespaceWithError(string propertyName) {
            if(!AuthorizePropertyNamespace(propertyName)) {
                throw new DreamAbortException(DreamMessage.Forbidden(string.Format("This service only allows access to properties in the namespace '{0}'. Ensure that your properties are prefixed with '{0}'", PROFILE_PROPERTY_NAMESPACE)));
            }
        }

        // The header takes precedence, and the cookie is read only when the header is missing or
        // empty. Without either token the base plug is returned, carrying only the pre-handler
        // added in Start.
        private Plug BuildAuthenticatedApiPlugFromRequest(DreamMessage request) {
            string authToken = request.Headers[AUTHTOKEN_HEADERNAME];
            if(String.IsNullOrEmpty(authToken)) {
                DreamCookie tc = DreamCookie.GetCookie(request.Cookies, AUTHTOKEN_COOKIENAME);
                if(tc != null) {
                    authToken = tc.Value;
                }
            }

            if(!String.IsNullOrEmpty(authToken)) {
                return _dekiApi.WithHeader(AUTHTOKEN_HEADERNAME, authToken);
            } else {
                return _dekiApi;
            }
        }

        // Removes every property element anywhere in the results whose name lacks the prefix and
        // decrements its parent's count attribute, deleting the attribute once it would reach
        // zero. For example, count 3 with one foreign property becomes 2, and count 1 loses the
        // attribute.
        private XDoc FilterUserSearchResultsProperties(XDoc userResults) {
            foreach(var propertyDoc in userResults["//property"]) {
                if(!AuthorizePropertyNamespace(propertyDoc["@name"].AsText)) {
                    // A parent without a count is treated as 0, giving -1, so the attribute is
                    // removed.
                    var count = (propertyDoc.Parent["@count"].AsInt ?? 0) - 1;
                    if(count > 0) {
                        propertyDoc.Parent["@count"].ReplaceValue(count);
                    } else {
                        propertyDoc.Parent["@count"].Remove();
                    }

                    propertyDoc.Remove();
                }
            }

            return userResults;
        }

        // For each top-level user with neither property elements nor a count attribute, fetches
        // that user's profile properties with the caller's token. Each lookup blocks with Wait, so
        // users are handled one at a time, and any failed lookup aborts the whole search with that
        // response.
        private XDoc AugmentSearchResultsWithProperties(DreamMessage request, XDoc results) {
            //Augment search result user info with the user properties
            //Look up the user properties
            Plug userApi = BuildAuthenticatedApiPlugFromRequest(request);
            foreach(var user in results["user"]) {
                if(user["properties"].Elements.IsEmpty && user["properties/@count"].IsEmpty) {
                    // A missing or non-integer id becomes 0, and that case is logged as a warning.
                    int userid = user["@id"].AsInt ?? 0;
                    if(userid == 0) {
                        LogUtils.WarnMethodCall(_log, "AugmentSearchResultsWithProperties", "Could not determine user id");
                    }
                    var userPropertiesResponse = userApi.At("users", userid.ToString(), "properties")
                                                        .With("names", PROFILE_PROPERTY_NAMESPACE+"*")
                                                        .With("apikey", _apikey)
                                                        .Get(new Result<DreamMessage>()).Wait();
                    if(userPropertiesResponse.IsSuccessful) {
                        // The old properties element is removed before the reply document is
                        // appended, so each user ends up with a single properties element.
                        user["properties"].Remove();
                        user.Add(userPropertiesResponse.ToDocument());
                    } else {
                        _log.ErrorFormat("AugmentSearchResultsWithProperties: unable to lookup user properties for userid '{0}': {1}", userid, userPropertiesResponse.ToString());
                        throw new DreamAbortException(userPropertiesResponse);
                    }
                }
            }
            return results;
        }

        // Only the verb and the path are logged, so query parameters such as apikey do not appear
        // in the debug output.
        private void LogRequest(Plug requestPlug, string verb) {
            _log.DebugFormat("Calling API feature {0}:{1}", verb, requestPlug.Uri.Path);
        }
        #endregion

        // The base start runs first. Then the API key, the anonymous-access flag (true when
        // absent) and the API plug are read from config. Without deki-api-uri the plug targets
        // this service's own host path, and every call through it runs the service authentication
        // pre-handler.
        protected override IEnumerator<IYield> Start(XDoc config, Result result) {
            yield return Coroutine.Invoke(base.Start, config, new Result());

            _apikey = config["deki-api-key"].Contents;
            _anonymousReadAccessAllowed = config["anonymous-access"].AsBool ?? true;
            _dekiApi = Plug.New(config["deki-api-uri"].AsUri ?? DreamContext.Current.Self.Uri.At("host"))
                .WithPreHandler(DekiContext.Current.AuthenticateAsService);
            result.Return();
        }

        // Only delegates to the base stop and leaves the fields set by Start as they are.
        protected override IEnumerator<IYield> Stop(Result result) {
            yield return Coroutine.Invoke(base.Stop, new Result());
            result.Return();
        }

        #region IDreamServiceLicense Members

        // Explicit interface implementation that returns the base class's license text.
        string IDreamServiceLicense.ServiceLicense {
            get {
                return base.ServiceLicense;
            }
        }

        #endregion
    }
}
