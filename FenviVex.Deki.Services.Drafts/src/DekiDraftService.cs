/*
 * Provides an HTTP extension service that copies wiki pages into a configured draft root, creates
 * fresh draft pages, publishes drafts back to their source page or a chosen path, reports on
 * background operations and lists existing drafts. Each feature builds an API plug carrying the
 * caller's auth token, reads page data from the remote API and hands the work to the nested
 * DraftOperation, which copies pages with BulkCopy and keeps a draft-details property on each
 * draft page. In async mode the work is forked, the operation is cached under a random token for
 * OPERATION_PERSIST_SECS, and the client polls Status through the returned URI. BuildDraftInfo
 * assembles the draft, source and permission document that most features return. Start must run
 * first, because it sets the API plug, the API key and the draft root that everything else reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using log4net;
using FenviVex.Deki.Caching;
using FenviVex.Deki.Import;
using FenviVex.Dream;
using FenviVex.Tasking;
using FenviVex.Web;
using FenviVex.Xml;

namespace FenviVex.Deki.Services {

    /// <summary>
    /// Registers the service with the host, declares the optional draftrootpath setting read in
    /// Start, and exposes the features as an extension library in the drafts namespace.
    /// </summary>
    [DreamService("Example Corp Draft Creation and Publishing Service", "Copyright © 2006-2009 Example Corp.", 
        Info = "http://docs.example/Specs_%28Implemented%29/Draft_pages_and_publishing",
        SID = new string[] { "sid://fenvivex.com/ent/2009/06/drafts" })]
    [DreamServiceConfig("draftrootpath", "string?", "Path to where draft pages reside. (dafault: 'drafts')")]
    [DekiExtLibrary(
        Label = "Drafts",
        Namespace = "drafts",
        Description = "This extension allows creation and publishing of draft pages")]
    [DreamServiceBlueprint("deki/service-type", "extension")]
    public class DekiDraftService : DekiExtService, IDreamServiceLicense {

        //--- Constants ---
        const int OPERATION_PERSIST_SECS = 300;

        // Constants from the api
        const string AUTHTOKEN_COOKIENAME = "authtoken";
        // The token is looked for first in this header and then in the cookie named above; when
        // found, it is forwarded on every API call under this same header name.
        const string AUTHTOKEN_HEADERNAME = "X-Authtoken";

        // Constants for permissions checking
        const int SECURITY_ASCEND_DEPTH = 3;  // number of ancestors to ascend to find a path with a determined permission

        //--- Class Fields ---
        private static readonly ILog _log = LogUtils.CreateLog(MethodBase.GetCurrentMethod().DeclaringType);

        //--- Fields ---
        Plug _dekiApi;
        // Page path that holds all drafts, set in Start with drafts as the default; a draft of an
        // existing page is named {root}/{source page id}.
        private string _draftRootPath;
        // API key from config; it is sent as a header on _dekiApi and passed to each
        // DraftOperation, which also adds it as a query argument on impersonated saves and some
        // deletes.
        private string _apikey;
        // Background operations keyed by the token from BuildAsyncResponseMsg; an entry expires
        // after OPERATION_PERSIST_SECS, and Status then answers 404 for that token.
        private readonly DreamCache _bgOperations = new DreamCache();

        // Runs in one of two modes: with page, it copies that existing page into the draft root,
        // synchronously or in a forked task; without page but with publishpath, it synchronously
        // creates a fresh draft named by title that will later publish to that path. Any other
        // combination is a 400.
        [DreamFeature("POST:drafts/create", "Creates a draft by copying the given page into {draftrootpath}/{page}")]
        [DreamFeatureParam("page", "uint?", "id of the page for which the draft is created")]
        [DreamFeatureParam("async", "bool?", "Perform the draft creation in the background and don't block on this method call. (default: false)")]
        [DreamFeatureParam("publishpath", "string?", "Path including the title where the draft will be published")]
        [DreamFeatureParam("title", "string?", "Title of the draft")]
        [DreamFeatureParam("abort", "{never, exists}?", "Specifies condition under which to prevent the creation. (default: exists)")]
        public IEnumerator<IYield> PostCreate(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            // Zero means no page argument was given, which selects the fresh-draft branch when a
            // publish path is present.
            uint sourcePageId = context.GetParam<uint>("page", 0U);
            bool async = context.GetParam<bool>("async", false);
            string draftTitle = context.GetParam("title", String.Empty);
            Title publishPath = null;
            string publishPathStr = context.GetParam("publishpath", null);
            if(!String.IsNullOrEmpty(publishPathStr)) {
                // A missing or empty publishpath leaves publishPath null, so the request must then
                // carry page.
                publishPath = Title.FromUIUri(null, publishPathStr, false);
            }
            // Create accepts only never and exists; the modified condition applies only to
            // publishing and is turned away here with a 400.
            DraftOperation.AbortEnum abort = SysUtil.ChangeType<DraftOperation.AbortEnum>(context.GetParam("abort", "exists"));
            if (abort != DraftOperation.AbortEnum.Never && abort != DraftOperation.AbortEnum.Exists)
                throw new DreamBadRequestException("Valid values of abort are 'exists' and 'never'");

            // The plug carries the caller's token next to the service's API key header, so the
            // calls below act for the calling user.
            Plug authedDekiApi = BuildAuthenticatedApiPlugFromRequest(request);
            if(sourcePageId != 0) {

                // retrieve information about from-page
                DreamMessage msg = null;
                // The fetched page document becomes the operation's _page, whose @id and title the
                // copy reads.
                yield return authedDekiApi.At("pages", sourcePageId.ToString()).GetAsync().Set(x => msg = x);
                // A failed lookup is passed back to the client with the API's own status and body.
                if (msg.Status != DreamStatus.Ok) {
                    
                    // failed to retrieve from-page
                    throw new DreamAbortException(msg);
                }
                var draftOperation = new DraftOperation(msg.ToDocument(), authedDekiApi, abort, _draftRootPath, _apikey);
                if (!async) {

                    // create the draft synchronously in the HTTP request context
                    Result<uint> result;
                    // The result holds the id of the new draft page, which then keys both the
                    // draft info and the Location URI.
                    yield return draftOperation.DraftCreate(result = new Result<uint>());
                    Result<XDoc> draftInfo;
                    // With create=true and the new draft's id, BuildDraftInfo finds the
                    // draft-details property that DraftCreateHelper just stored and reports the
                    // page as a draft.
                    yield return draftInfo = Coroutine.Invoke(BuildDraftInfo, authedDekiApi, true, result.Value, new Result<XDoc>()).Catch(response);
                    // callertype exists only to describe the page to BuildDraftInfo's callers and
                    // is stripped from responses; operation tells the client which action produced
                    // the document.
                    draftInfo.Value.RemoveAttr("callertype").Attr("operation", "create");
                    // Answers 201 with Location pointing to drafts/{draft id} under the service's
                    // public URI.
                    response.Return(DreamMessage.Created(Self.At("drafts", result.Value.ToString()).Uri.AsPublicUri(), draftInfo.Value));

                } else {

                    // run the draft creation in the background and hand off control
                    draftOperation.DraftCreateStart();
                    // Answers 202 before the copy finishes; the client polls the status URI given
                    // in the body and the Location header.
                    response.Return(BuildAsyncResponseMsg(draftOperation));
                }
            } else if(publishPath != null) {

                // no original page id was provided, but a publish path was
                if(async)
                    throw new DreamAbortException(DreamMessage.BadRequest("Async mode not supported when creating a fresh draft"));

                // contents
                string draftText = null;
                // Only plain text or form-encoded bodies become the draft text; any other content
                // type leaves it null, and DraftNewCreate then uses its default text.
                if(MimeType.TEXT.Match(request.ContentType) || MimeType.FORM_URLENCODED.Match(request.ContentType)) {
                    draftText = request.AsText();
                }
                // No source page document is needed, because the fresh draft is built from the
                // publish path and title alone.
                DraftOperation draftOperation = new DraftOperation(null, authedDekiApi, abort, _draftRootPath, _apikey);
                Result<uint> result = new Result<uint>();
                // If a page with this title already exists under the draft root, its id comes back
                // and nothing is written.
                yield return Coroutine.Invoke(draftOperation.DraftNewCreate, publishPath, draftTitle, draftText, result).Catch(response);
                Result<XDoc> draftInfo;
                yield return draftInfo = Coroutine.Invoke(BuildDraftInfo, authedDekiApi, true, result.Value, new Result<XDoc>()).Catch(response);
                draftInfo.Value.RemoveAttr("callertype").Attr("operation", "create");
                response.Return(DreamMessage.Created(Self.At("drafts", result.Value.ToString()).Uri.AsPublicUri(), draftInfo.Value));
            } else {

                // flag error if a page id was not specified
                throw new DreamBadRequestException("The original page id must be specified as 'page' or 'publishpath' and 'title' must be provided for staged drafts");
            }
        }

        // Publishes the draft page whose id is given in page, with abort defaulting to modified.
        // The sync path runs the checks and the copy inline; the async path runs the checks inline
        // and forks only the copy, so a failed precondition still reaches the caller directly.
        [DreamFeature("POST:drafts/publish", "Publishes a draft by copying the given page back to the original")]
        [DreamFeatureParam("page", "uint", "id of the draft page to publish")]
        [DreamFeatureParam("async", "bool?", "Perform the draft creation in the background and don't block on this method call. (default: false)")]
        [DreamFeatureParam("publishpath", "string?", "Path including the title where the draft will be published")]
        [DreamFeatureParam("abort", "{never, modified, exists}?", "Specifies condition under which to prevent the creation. (default: modified)")]
        public IEnumerator<IYield> PostPublish(DreamContext context, DreamMessage request, Result<DreamMessage> response) {

            // Read request parameters
            uint sourcePageId = context.GetParam<uint>("page");
            bool async = context.GetParam<bool>("async", false);
            Title publishPath = null;
            string publishPathStr = context.GetParam("publishpath", null);
            if(!String.IsNullOrEmpty(publishPathStr)) {
                publishPath = Title.FromUIUri(null, publishPathStr, false);
            }
            // Unlike create, all three abort values pass this point; the precondition step refuses
            // exists for drafts of existing pages.
            DraftOperation.AbortEnum abort = SysUtil.ChangeType<DraftOperation.AbortEnum>(context.GetParam("abort", "modified"));

            Plug authedDekiApi = BuildAuthenticatedApiPlugFromRequest(request);

            DreamMessage msg = null;
            // The draft page document fetched here is what DraftOperation reads the draft id from.
            yield return authedDekiApi.At("pages", sourcePageId.ToString()).GetAsync().Set(x => msg = x);
            // Any non-OK answer, including a permission refusal, is reported as 404.
            if(msg.Status != DreamStatus.Ok) {

                // failed to retrieve from-page
                throw new DreamNotFoundException("Could not locate source page");
            }
            var draftOperation = new DraftOperation(msg.ToDocument(), authedDekiApi, abort, _draftRootPath, _apikey);
            if (!async) {

                // Do the publish synchronously inside the http request context
                Result<uint> result;
                // The result is the id of the published target page, not of the draft, which has
                // been deleted by this point.
                yield return draftOperation.DraftPublish(publishPath, result = new Result<uint>());
                Result<XDoc> draftInfo;
                // The info is built for the published page; the copy interceptor skipped the
                // draft-details property, so BuildDraftInfo treats that page as a source.
                yield return draftInfo = Coroutine.Invoke(BuildDraftInfo, authedDekiApi, true, result.Value, new Result<XDoc>()).Catch(response);
                draftInfo.Value.RemoveAttr("callertype").Attr("operation", "publish");
                response.Return(DreamMessage.Created(Self.At("drafts", result.Value.ToString()).Uri.AsPublicUri(), draftInfo.Value));
            } else {

                // Create an async job to perform publish
                yield return draftOperation.DraftPublishStart(publishPath, new Result()).Catch(response);
                response.Return(BuildAsyncResponseMsg(draftOperation));
            }
        }


        [DreamFeature("GET:drafts/status/{id}", "Check status on an ongoing draft operation")]
        [DreamFeatureParam("{id}", "string", "id of the draft operation to check")]
        public IEnumerator<IYield> Status(DreamContext context, DreamMessage request, Result<DreamMessage> response) {
            string id = context.GetParam("id");
            // Null when the token is unknown or its cache entry has already expired.
            var op = _bgOperations.Get<DraftOperation>(id, null);
            if(op == null) {
                throw new DreamAbortException(DreamMessage.NotFound("Pending operation does not exist"));
            }
            DreamMessage msg;
            // op.Result is created before the background work is forked; once finished, its Value
            // is the draft id for a create or the published page id for a publish.
            if(op.Result.HasFinished) {
                Plug authedDekiApi = BuildAuthenticatedApiPlugFromRequest(request);
                Result<XDoc> draftInfo;
                yield return draftInfo = Coroutine.Invoke(BuildDraftInfo, authedDekiApi, true, op.Result.Value, new Result<XDoc>()).Catch(response);
                // IsDraftCreate was set by whichever helper ran, so it picks the operation label.
                draftInfo.Value.RemoveAttr("callertype").Attr("operation", op.IsDraftCreate ? "create" : "publish");
                msg = DreamMessage.Created(Self.At("drafts", op.Result.Value.ToString()).Uri.AsPublicUri(), draftInfo.Value);
            } else {
                // While the work is still running, the answer is 202 with progress counts and,
                // when present, exception text from StatusDoc.
                msg = new DreamMessage(DreamStatus.Accepted, null, op.StatusDoc());
            }
            response.Return(msg);
            yield break;
        }

        // Lists the subpages of the draft root, paged with offset and limit, and returns the draft
        // info of each subpage that is a draft.
        [DreamFeature("GET:drafts", "Get the currently existing drafts")]
        [DreamFeatureParam("offset", "int?", "Number of subpages to skip. Default: 0")]
        [DreamFeatureParam("limit", "int?", "Number of subpages to retrieve. (default: 100)")]
        public IEnumerator<IYield> GetAllDrafts(DreamContext context, DreamMessage request, Result<DreamMessage> response) {

            // build the authenticated plug
            Plug authedDekiApi = BuildAuthenticatedApiPlugFromRequest(request);
            Result<bool> createPermission;
            // Checks once whether the caller may create pages under the draft root; that flag
            // becomes the create attribute of every listed draft.
            yield return createPermission = Coroutine.Invoke(GetDraftCreatePermission, authedDekiApi, new Result<bool>())
                .Catch(response);
            int offset = context.GetParam<int>("offset", 0);
            int limit = context.GetParam<int>("limit", 100);

            // get info for the draft root
            DreamMessage msg = null;
            // The '=' prefix addresses a page by its path; double encoding keeps the slashes of
            // the root path inside one segment.
            yield return authedDekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(_draftRootPath), "subpages").With("limit", limit).With("offset", offset).GetAsync().Set(x => msg = x);
            XDoc drafts = new XDoc("drafts");
            // If the root's subpages cannot be read, an empty drafts element is still returned
            // with 200.
            if(msg.IsSuccessful) {
                foreach(XDoc id in msg.ToDocument()["page.subpage/@id"]) {
                    Result<XDoc> draft;
                    // A subpage id that cannot be parsed becomes 0.
                    yield return draft = Coroutine.Invoke(BuildDraftInfo, authedDekiApi, createPermission.Value, id.AsUInt ?? 0, new Result<XDoc>());
                    // Keeps fresh drafts, which have no source, and drafts of existing pages whose
                    // draft page was found; a subpage without the draft property is looked up as a
                    // source at {root}/{id}, finds no draft page there and is dropped.
                    if(draft.Value != null && (draft.Value["draft.source"].IsEmpty || !draft.Value["draft.page"].IsEmpty)) {
                        drafts.Add(draft.Value.RemoveAttr("callertype"));
                    }
                }
            }
            response.Return(DreamMessage.Ok(drafts));
        }

        // The id may name either a draft page or a source page; BuildDraftInfo tells them apart by
        // looking for the draft-details property.
        [DreamFeature("GET:drafts/{id}", "Get the draft information for the page")]
        [DreamFeatureParam("{id}", "string", "id of the draft source or draft destination")]
        public IEnumerator<IYield> GetDraftInfo(DreamContext context, DreamMessage request, Result<DreamMessage> response) {

            // build the authenticated plug
            Plug authedDekiApi = BuildAuthenticatedApiPlugFromRequest(request);
            uint id = context.GetParam<uint>("id", 0U);
            Result<bool> createPermission;
            yield return createPermission = Coroutine.Invoke(GetDraftCreatePermission, authedDekiApi, new Result<bool>())
                .Catch(response);
            Result<XDoc> draftInfo;
            yield return draftInfo = Coroutine.Invoke(BuildDraftInfo, authedDekiApi, createPermission.Value, id, new Result<XDoc>()).Catch(response);
            if(draftInfo.Value == null) {
                response.Return(DreamMessage.NotFound("No such source page"));
            } else {
                response.Return(DreamMessage.Ok(draftInfo.Value));
            }
        }

        // Reads the draft root page and returns whether the caller's effective operations on it
        // include CREATE; a missing root is reported as a 500, since every draft lives under it.
        private IEnumerator<IYield> GetDraftCreatePermission(Plug authedDekiApi, Result<bool> result) {
            
            // get info for the draft root
            Result<DreamMessage> securityResult;
            yield return securityResult = authedDekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(_draftRootPath)).GetAsync();
            if(securityResult.Value.Status == DreamStatus.NotFound) {
                throw new DreamAbortException(DreamMessage.InternalError("draft root has not been properly set up"));
            }
            // The effective operations arrive as one comma-separated string, which Can splits.
            string permissions = securityResult.Value.ToDocument()["security/permissions.effective/operations"].AsText;
            result.Return(Can(permissions, "CREATE"));
        }

        // Splits the list on commas and compares each entry, untrimmed, with EqualsInvariant; a
        // null or empty list grants nothing, so any unreadable permission data yields false.
        private bool Can(string permissions, string permission) {

            if(!String.IsNullOrEmpty(permissions)) {
                foreach(string currentPermission in permissions.Split(',')) {
                    if(permission.EqualsInvariant(currentPermission))
                        return true;
                }
            }
            return false;
        }

        // Builds a draft element for id. When id carries the draft-details property, the page is a
        // draft, and the property supplies the source page id and the publish path; otherwise id
        // is taken as a source, and its draft is looked for at {root}/{id}. The draft and source
        // page documents are attached when they can be read, and a publish attribute records
        // whether the caller could publish.
        private IEnumerator<IYield> BuildDraftInfo(Plug authedDekiApi, bool create, uint id, Result<XDoc> result) {
            Plug draftPage = null;
            Plug sourcePage = null;
            XDoc draftInfo = new XDoc("draft");
            Title publishTitle = null;
            // Stays null when no permission can be determined, and in that case no publish
            // attribute is written.
            bool? checkPermission = null;

            // Echoes the caller-supplied create flag; this method does no create check of its own.
            draftInfo.Attr("create", create);

            DreamMessage msg = null;
            // The property name is double-encoded so that the whole name stays inside one path
            // segment.
            yield return authedDekiApi.At("pages", id.ToString(), "properties", XUri.DoubleEncodeSegment(DraftOperation.DRAFTDETAILS_PROPERTY_NAME)).GetAsync().Set(x => msg = x);
            if(msg.IsSuccessful) {
                draftInfo.Attr("callertype", "draft");
                XDoc draftProperty = msg.ToDocument();
                // Zero when the manifest has no page id, which marks a fresh draft that has only a
                // publish path.
                uint sourcePageId = draftProperty["manifest/page/id"].AsUInt ?? 0;
                draftPage = authedDekiApi.At("pages", id.ToString());
                if(!draftProperty["publish-path"].IsEmpty)
                    publishTitle = Title.FromPrefixedDbPath(draftProperty["publish-path"].AsText, null);
                if(publishTitle != null) {
                    draftInfo.Attr("path.publish", publishTitle.AsUiUriPath());
                }
                if(sourcePageId != 0)
                    sourcePage = authedDekiApi.At("pages", sourcePageId.ToString());
            } else {
                draftInfo.Attr("callertype", "source");
                sourcePage = authedDekiApi.At("pages", id.ToString());
                // Drafts of existing pages are named after the source id, matching the {root}/{id}
                // target used by DraftCreateHelper.
                draftPage = authedDekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(_draftRootPath + "/" + id));
            }

            // get current draft page details
            yield return draftPage.GetAsync().Set(x => msg = x);
            if(msg.IsSuccessful) {
                XDoc returnedDraftInfo = msg.ToDocument();
                // A missing draft page adds nothing, so draft.page stays empty; GetAllDrafts
                // relies on this to filter its list.
                draftInfo.Add(returnedDraftInfo.Rename("draft.page"));
            }

            if(sourcePage != null) {

                // get info about source page
                yield return sourcePage.GetAsync().Set(x => msg = x);
                // The source response is read without a status check; its effective UPDATE
                // permission decides whether publishing is allowed.
                XDoc sourceDoc = msg.ToDocument();
                checkPermission = Can(sourceDoc["security/permissions.effective/operations"].AsText, "UPDATE");
                draftInfo.Add(sourceDoc.Rename("draft.source"));
            } else if(publishTitle != null) {

                // ascend the publish path until a page with a determined permission is found
                Title parent = publishTitle.GetParent();
                // The loop stops at the first readable ancestor, on any status other than 404, at
                // a null parent, or after the check at a depth above SECURITY_ASCEND_DEPTH, so at
                // most four ancestors are tried (depths 1 to 4).
                for(int depth = 1; parent != null; depth++) {
                    yield return authedDekiApi.At("pages", parent.AsApiParam()).GetAsync().Set(x => msg = x);
                    if(msg.IsSuccessful) {
                        checkPermission = Can(msg.ToDocument()["security/permissions.effective/operations"].AsText, "CREATE") && Can(msg.ToDocument()["security/permissions.effective/operations"].AsText, "UPDATE");
                    }
                    parent = parent.GetParent();
                    if(parent == null || depth > SECURITY_ASCEND_DEPTH || checkPermission.HasValue || msg.Status != DreamStatus.NotFound)
                        break;
                }
            } else {
                // With neither a source page nor a publish path there is nowhere to publish, so
                // publish is false.
                checkPermission = false;
            }

            if(checkPermission.HasValue) {
                draftInfo.Attr("publish", checkPermission.Value);                
            }
            result.Return(draftInfo);
        }

        // A header token wins over the cookie; with neither present, the plain service plug is
        // returned, which carries only the API key header.
        private Plug BuildAuthenticatedApiPlugFromRequest(DreamMessage request) {
            string authToken = request.Headers[AUTHTOKEN_HEADERNAME];
            if(String.IsNullOrEmpty(authToken)) {
                DreamCookie cookie = DreamCookie.GetCookie(request.Cookies, AUTHTOKEN_COOKIENAME);
                if(cookie != null) {
                    authToken = cookie.Value;
                }
            }
            if(!String.IsNullOrEmpty(authToken)) {
                return _dekiApi.WithHeader(AUTHTOKEN_HEADERNAME, authToken);
            }
            return _dekiApi;
        }

        // Caches the operation under a new token and builds a 202 answer whose Location and href
        // both point to drafts/status/{token}.
        private DreamMessage BuildAsyncResponseMsg(DraftOperation op) {
            byte[] keyBytes = new byte[16];
            new RNGCryptoServiceProvider().GetBytes(keyBytes);
            // The token is the current UTC tick count, a dot, and 32 lowercase hex digits made
            // from the 16 random bytes, with the dashes of BitConverter removed.
            string opKey = DateTime.UtcNow.Ticks + "." + BitConverter.ToString(keyBytes).Replace("-", String.Empty).ToLowerInvariant();
            // Status can look the operation up under this token for OPERATION_PERSIST_SECS
            // seconds.
            _bgOperations.Set(opKey, op, OPERATION_PERSIST_SECS);
            XUri opUri = Self.Uri.AsPublicUri().At("drafts", "status", opKey);
            DreamHeaders openHeaders = new DreamHeaders();
            openHeaders.Location = opUri;
            XDoc opDoc = new XDoc("draftoperation");
            opDoc.Attr("href", opUri);
            return new DreamMessage(DreamStatus.Accepted, openHeaders, opDoc);
        }

        // Runs the base start first so Config is populated, then builds the API plug at
        // {uri.deki}/deki with no timeout and the X-APIKey header; every per-request plug derives
        // from it.
        protected override IEnumerator<IYield> Start(XDoc config, Result result) {
            yield return Coroutine.Invoke(base.Start, config, new Result());
            Plug dekiApi = Plug.New(Config["uri.deki"].AsUri.At("deki"))
                .WithTimeout(TimeSpan.MaxValue);
            _apikey = config["apikey"].AsText;
            _dekiApi = dekiApi.WithHeader("X-APIKey", _apikey);
            // When the setting has no contents, the draft root defaults to drafts.
            _draftRootPath = config["draftrootpath"].Contents ?? "drafts";
            result.Return();
        }
        // Passes the base class's license text through for the license interface.
        string IDreamServiceLicense.ServiceLicense {
            get { return base.ServiceLicense; }
        }

        //--- Types ---
        class DraftOperation {

            #region Constants

            // This is publicly visible and should stay the same to interop with Deki
            public const string DRAFTDETAILS_PROPERTY_NAME = "urn:meta.deki.fenvivex.com#draftdetails";
            /// <summary>
            /// Query argument naming the user that a re-save is credited to; it is sent together
            /// with the API key in DraftPublishActionHelper.
            /// </summary>
            const string IMPERSONATE_USER_QUERYNAME = "impersonateuserid";
            /// <summary>
            /// The Slug header names the property created by a POST to a page's properties.
            /// </summary>
            const string SLUGHEADER = "Slug";
            /// <summary>
            /// Body used when a fresh draft is created without any text.
            /// </summary>
            const string NEWDRAFTDEFAULTCONTENTS = "Your draft page is created and may be published by a moderator";
            #endregion

            #region Class Fields
            private static readonly ILog _log = LogUtils.CreateLog(MethodBase.GetCurrentMethod().DeclaringType);
            #endregion

            #region Fields
            /// <summary>
            /// Draft root path handed in by the service, used to build draft titles.
            /// </summary>
            private readonly string _draftRootPage;
            /// <summary>
            /// Page document fetched by the service: the source page when creating, the draft page
            /// when publishing, and null for fresh drafts.
            /// </summary>
            private readonly XDoc _page;
            private readonly Plug _dekiApi;
            private readonly string _apikey;
            private readonly AbortEnum _abortCondition;
            /// <summary>
            /// Set once the copy is prepared; StatusDoc reads its item counts, so progress shows 0
            /// of 0 until then.
            /// </summary>
            private BulkCopy _copier;
            /// <summary>
            /// Draft-details property loaded by the publish precondition step; the action step and
            /// the copy interceptor read it afterwards.
            /// </summary>
            private XDoc _manifest;
            /// <summary>
            /// Target title: the draft path when creating, the source page's path when publishing a
            /// draft of an existing page.
            /// </summary>
            private string _targetTitle;
            /// <summary>
            /// Created only by the Start methods before they fork; the forked work completes it,
            /// and Status polls it.
            /// </summary>
            private Result<uint> _operationResult;
            /// <summary>
            /// Set to true by DraftCreateHelper and to false by the publish precondition step;
            /// Status uses it to label the operation.
            /// </summary>
            private bool _isDraftCreate;
            #endregion

            #region Constructors
            /// <summary>
            /// Only stores its arguments; no API call happens until a create or publish method
            /// runs.
            /// </summary>
            public DraftOperation(XDoc page, Plug dekiApi, AbortEnum abortCondition, string draftRootPage, string apikey) {
                _page = page;
                _dekiApi = dekiApi;
                _abortCondition = abortCondition;
                _draftRootPage = draftRootPage;
                _apikey = apikey;
            }
            #endregion

            #region Properties

            /// <summary>
            /// Contextual result for the operation
            /// </summary>
            public Result<uint> Result { get { return _operationResult; } }

            /// <summary>
            /// Indicates of the operation is create or publish
            /// </summary>
            public bool IsDraftCreate {
                get { return _isDraftCreate; }
            }
            #endregion

            #region Methods

            /// <summary>
            /// Create a Draft in a synchronous context, blocking on the current thread
            /// </summary>
            /// <param name="result">Will be returned with the uint id of the new draft</param>
            public Result<uint> DraftCreate(Result<uint> result) {
                // Runs DraftCreateHelper as a coroutine; the caller yields on the returned result
                // to get the draft id.
                return Coroutine.Invoke(DraftCreateHelper, result);
            }

            /// <summary>
            /// Create a Draft asynchronously
            /// </summary>
            public void DraftCreateStart() {
                // Created before forking so Status sees an unfinished result at once; the MaxValue
                // timeout keeps a long copy from timing it out.
                _operationResult = new Result<uint>(TimeSpan.MaxValue);
                Async.Fork(() => {
                    // The forked coroutine's outcome, value or exception, is forwarded into
                    // _operationResult when it completes.
                    DraftCreate(new Result<uint>()).WhenDone(inner => _operationResult.Return(inner));
                });
            }
            /// <summary>
            /// Copy a draft to the location requested by the draft, returning the id of the published page upon success 
            /// </summary>
            /// <param name="result">Will be returned with the uint id of the published page</param>
            public Result<uint> DraftPublish(Title publishPathOverride, Result<uint> result) {
                // The override, when given, replaces the stored publish path; drafts of existing
                // pages refuse it in the precondition step.
                return Coroutine.Invoke(DraftPublishHelper, publishPathOverride, result);
            }

            /// <summary>
            /// Performs all the precondition checks for publish synchronously and launches the rest of publishing work off in an async http request context
            /// </summary>
            public Result DraftPublishStart(Title publishPathOverride, Result result) {
                return Coroutine.Invoke(DraftPublishStartHelper, publishPathOverride, result);
            }

            /// <summary>
            /// This starts the DraftPublish workflow asynchronously. All the preconditions will still be validated synchronously before this call returns. 
            /// </summary>
            private IEnumerator<IYield> DraftPublishStartHelper(Title publishPathOverride, Result result) {
                Result<XDoc> preconditionResult;
                // Catch(result) routes a failed precondition into result, so the caller sees the
                // error and nothing is forked.
                yield return preconditionResult = Coroutine.Invoke(DraftPublishPreconditionHelper, publishPathOverride, new Result<XDoc>()).Catch(result);

                // launch the publish action in another http request context
                _operationResult = new Result<uint>(TimeSpan.MaxValue);
                Async.Fork(() => {
                    // The manifest returned by the precondition step is passed on as the draft
                    // info from which the publish path is chosen.
                    Coroutine.Invoke(DraftPublishActionHelper, preconditionResult.Value, publishPathOverride, new Result<uint>()).WhenDone(inner => _operationResult.Return(inner));
                });
                // Returns as soon as the fork is issued; completion is observed later through
                // Result.
                result.Return();
            }

            /// <summary>
            /// Copies the source page, without its children, to {root}/{source id}, stores a
            /// draft-details property holding the copy manifest plus the source id, re-saves the
            /// contents, and returns the new draft page id. A failure after the copy starts deletes
            /// the target page and throws the first error.
            /// </summary>
            private IEnumerator<IYield> DraftCreateHelper(Result<uint> result) {
                _isDraftCreate = true;

                uint sourcePageId = _page["@id"].AsUInt ?? 0;
                // For example, root drafts and source id 42 give the target drafts/42.
                _targetTitle = _draftRootPage + "/" + sourcePageId;
                _log.DebugFormat("Creating draft of page id '{0}' with destination '{1}'", sourcePageId, _targetTitle);

                // check if abort conditions have been met
                Result<DreamMessage> msgResult;
                // With abort=never, an existing page at the target is not checked for here.
                if(_abortCondition == AbortEnum.Exists) {
                    yield return msgResult = _dekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(_targetTitle)).GetAsync();
                    DreamMessage msg = msgResult.Value;
                    switch(msg.Status) {
                    case DreamStatus.NotFound:
                        // no page exists
                        break;
                    case DreamStatus.Ok:
                        // a page already exists at the requested draft destination
                        throw new DreamAbortException(DreamMessage.Conflict("Draft already exists at " + _targetTitle));
                    // Any other status, such as a permission refusal, is passed through unchanged.
                    default:
                        throw new DreamAbortException(msg);
                    }
                }

                // export the draft page
                XDoc exportRequest = new XDoc("export").Start("page").Attr("id", sourcePageId).Attr("recursive", false).End();
                Result<BulkCopy> bulkCopyResult;
                // CreateAsync prepares the export of the source page into the target title; its
                // Manifest lists the items that will be copied.
                yield return bulkCopyResult = BulkCopy.CreateAsync(_dekiApi, exportRequest, (int)sourcePageId, _targetTitle, new Result<BulkCopy>());
                _copier = bulkCopyResult.Value;
                // The clone is taken before copying and gets the source page id added under
                // page/id, which later readers find at manifest/page/id inside the stored
                // draftinfo.
                XDoc draftCreateManifest = _copier.Manifest.Clone();
                draftCreateManifest["page"].Elem("id", sourcePageId);

                // start copying
                Result<BulkCopy> copyResult;
                // Catch keeps this coroutine running on failure, so the cleanup at the end can
                // delete the partly created page.
                yield return _copier.CopyAsync(copyResult = new Result<BulkCopy>()).Catch();
                Exception copyException = null;

                // check result
                if(copyResult.HasException) {
                    copyException = copyResult.Exception;
                } else {

                    // store manifest and source page id
                    XDoc draftInfoProperty = new XDoc("draftinfo");
                    draftInfoProperty.Add(draftCreateManifest);
                    Plug blankPagePlug = _dekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(_targetTitle));
                    // The Slug header names the new property, so later reads find it at
                    // properties/{DRAFTDETAILS_PROPERTY_NAME}.
                    yield return msgResult = blankPagePlug.At("properties").WithHeader(SLUGHEADER, DRAFTDETAILS_PROPERTY_NAME).PostAsync(draftInfoProperty);
                    if(!msgResult.Value.IsSuccessful) {
                        copyException = new DreamAbortException(msgResult.Value);
                    } else {

                        // put a non-blank revision on the last so that the pages history shows the date of the original after draft creation.
                        Plug pagePlug = _dekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(_targetTitle));
                        // Reads the draft's contents in raw xhtml so they can be posted back
                        // unchanged.
                        yield return msgResult = pagePlug.At("contents").With("format", "xhtml").With("mode", "raw").GetAsync();
                        DreamMessage currentDraftContents = msgResult.Value;
                        if(!currentDraftContents.IsSuccessful) {
                            copyException = new DreamAbortException(msgResult.Value);
                        } else {
                            // abort=never lets the save through although the page exists; the
                            // title keeps the source page's display title.
                            var blankPlug = _dekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(_targetTitle)).At("contents")
                                .With("abort", "never")
                                .With("title", _page["title"].AsText);
                            // edittime is the current UTC time as 14 digits (yyyyMMddHHmmss), and
                            // overwrite=true replaces the existing contents with the same text,
                            // adding a revision.
                            yield return msgResult = blankPlug.With("edittime", DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture.DateTimeFormat))
                                .With("overwrite", true).With("comment", "Updated by draft service").PostAsync(currentDraftContents.ToDocument());
                            if(!msgResult.Value.IsSuccessful) {
                                copyException = new DreamAbortException(msgResult.Value);
                            } else {
                                Result<DreamMessage> draftPage;
                                yield return draftPage = _dekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(_targetTitle), "info").GetAsync();
                                // The draft id is 0 if the info lookup fails.
                                uint draftPageId = draftPage.Value.ToDocument()["@id"].AsUInt ?? 0;
                                result.Return(draftPageId);
                                yield break;
                            }
                        }
                    }
                }
                // Reached only on failure: removes whatever was created at the target before the
                // error is rethrown.
                yield return _dekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(_targetTitle)).DeleteAsync();
                result.Throw(copyException);
            }

            /// <summary>
            /// Creates a fresh draft page titled draftTitle under the draft root and stores only
            /// the publish path in its draft-details property. If a page with that title already
            /// exists under the root, its id is returned as it is, whatever the abort setting.
            /// </summary>
            public IEnumerator<IYield> DraftNewCreate(Title publishPath, string draftTitle, string draftText, Result<uint> result) {

                // check if page at draft path already exists
                uint draftId = 0;
                // The draft's path is the root plus a name derived from draftTitle.
                Title draftPath = Title.FromPrefixedDbPath(_draftRootPage, null).WithUserFriendlyName(draftTitle);
                Exception createException = null;
                Result<DreamMessage> msgResult;
                yield return msgResult = _dekiApi.At("pages", draftPath.AsApiParam()).GetAsync();
                if(msgResult.Value.Status == DreamStatus.Ok) {
                    // The existing page is returned without any check that it is a draft.
                    result.Return(msgResult.Value.ToDocument()["/page/@id"].AsUInt ?? 0U);
                } else {

                    // create draft page
                    if(String.IsNullOrEmpty(draftText)) {
                        draftText = NEWDRAFTDEFAULTCONTENTS;
                    }
                    // abort=never and the current UTC edittime let the create save go through; the
                    // text is sent as UTF-8 plain text.
                    yield return msgResult = _dekiApi.At("pages", draftPath.AsApiParam()).At("contents").With("title", draftTitle).With("abort", "never").With("edittime", DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture.DateTimeFormat))
                                .PostAsync(DreamMessage.Ok(MimeType.TEXT_UTF8, draftText));
                    if(!msgResult.Value.IsSuccessful) {
                        createException = new DreamAbortException(msgResult.Value);
                    } else {
                        // The new page's id is taken from the save response, with 0 if it is
                        // missing.
                        draftId = msgResult.Value.ToDocument()["page/@id"].AsUInt ?? 0;
                    }

                    // on success add properties
                    if(createException == null) {
                        XDoc draftInfo = new XDoc("draftinfo");
                        // The publish path is stored in prefixed DB form; BuildDraftInfo and
                        // DeterminePublishPath read it back from publish-path.
                        draftInfo.Elem("publish-path", publishPath.AsPrefixedDbPath());
                        yield return msgResult = _dekiApi.At("pages", draftPath.AsApiParam()).At("properties").WithHeader(SLUGHEADER, DRAFTDETAILS_PROPERTY_NAME).PostAsync(draftInfo);
                        if(!msgResult.Value.IsSuccessful) {
                            createException = new DreamAbortException(msgResult.Value);
                        }
                    }

                    // on error delete draft
                    if(createException == null) {
                        result.Return(draftId);
                    } else {
                        // On any failure, the newly created page is deleted before the error is
                        // thrown.
                        yield return _dekiApi.At("pages", draftPath.AsApiParam()).With("APIKEY", _apikey).DeleteAsync();
                        result.Throw(createException);
                    }
                }
            }

            /// <summary>
            /// Synchronous publish: the precondition checks, then the copy, with errors from either
            /// step routed into result by Catch.
            /// </summary>
            private IEnumerator<IYield> DraftPublishHelper(Title publishPathOverride, Result<uint> result) {
                Result<XDoc> preconditionResult;
                yield return preconditionResult = Coroutine.Invoke(DraftPublishPreconditionHelper, publishPathOverride, new Result<XDoc>()).Catch(result);
                Result<uint> ret;
                yield return ret = Coroutine.Invoke(DraftPublishActionHelper, preconditionResult.Value, publishPathOverride, new Result<uint>()).Catch(result);
                result.Return(ret);
            }

            /// <summary>
            /// Loads the draft-details property and validates the target. For drafts of existing
            /// pages: no publishpath override, the source must still exist, abort=modified compares
            /// the source's last edit with the draft's first revision, and abort=exists is refused.
            /// For fresh drafts with abort=exists, the publish fails if a page already exists at
            /// the publish path.
            /// </summary>
            private IEnumerator<IYield> DraftPublishPreconditionHelper(Title publishPathOverride, Result<XDoc> result) {
                _isDraftCreate = false;
                // get information about the draft
                uint draftPageId = _page["@id"].AsUInt ?? 0;

                Plug draftPage = _dekiApi.At("pages", draftPageId.ToString());
                DreamMessage msg = null;
                yield return draftPage.At("properties", XUri.DoubleEncodeSegment(DRAFTDETAILS_PROPERTY_NAME)).GetAsync().Set(x => msg = x);
                if(msg.Status != DreamStatus.Ok) {
                    // A page without the property is not a draft, so publishing is refused with a
                    // 409.
                    throw new DreamAbortException(DreamMessage.Conflict("Page is not a draft or does not contain a required property"));
                }
                _manifest = msg.ToDocument();
                // A non-zero id means the draft was made from an existing page, which is also the
                // publish target.
                uint targetPageId = _manifest["manifest/page/id"].AsUInt ?? 0;
                if (targetPageId != 0) {
                    if (publishPathOverride != null) {
                        // We will not allow the publish path to be overriden for now.
                        throw new DreamBadRequestException("The 'publishpath' override is not currently supported with drafts from existing pages");
                    }

                    // check to see if the draft's target destination (source page) still exists
                    yield return _dekiApi.At("pages", targetPageId.ToString()).GetAsync().Set(x => msg = x);
                    if(msg.Status != DreamStatus.Ok) {
                        throw new DreamAbortException(DreamMessage.Conflict("The original page for the draft has been deleted"));
                    }
                    // The source's path is recorded as the target title for the log line below.
                    _targetTitle = msg.ToDocument()["path"].AsText;
                    _log.DebugFormat("Publishing draft id '{0}' with destination '{1}'", draftPageId, _targetTitle);

                    if(_abortCondition == AbortEnum.Modified) {
                        // The draft's first revision dates from its creation. If the source was
                        // edited at 10:05 and the draft created at 10:00, publishing would
                        // overwrite that later edit, so the publish is refused.
                        DateTime? originalHeadTs = msg.ToDocument()["date.edited"].AsDate;
                        yield return _dekiApi.At("pages", draftPageId.ToString()).At("revisions").With("revision", 1).GetAsync().Set(x => msg = x);
                        if(msg.Status != DreamStatus.Ok) {
                            throw new DreamInternalErrorException("Could not retrieve first revision of draft. Id: " + draftPageId);
                        }
                        DateTime? draftTailTs = msg.ToDocument()["date.edited"].AsDate;
                        if(!draftTailTs.HasValue || !originalHeadTs.HasValue) {
                            throw new DreamInternalErrorException("Null timestamp for draft or original");
                        }
                        if(originalHeadTs.Value > draftTailTs.Value) {
                            throw new DreamAbortException(DreamMessage.Conflict("The original page was modified since the creation of the draft. Pass ?abort=never to ignore error."));
                        }
                    } else if(_abortCondition == AbortEnum.Exists) {
                        throw new DreamAbortException(DreamMessage.Conflict("abort=exists is not valid for drafts created from an existing page. You may use abort=modified or abort=never"));
                    }
                } else {

                    // check if destination already exists
                    string targetPagePath = DeterminePublishPath(_manifest, publishPathOverride);
                    // Only abort=exists checks the destination; with never, an existing page at
                    // the path is overwritten by the copy.
                    if(!String.IsNullOrEmpty(targetPagePath) && _abortCondition == AbortEnum.Exists) {
                        yield return _dekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(targetPagePath), "info").GetAsync().Set(x => msg = x);
                        if(msg.IsSuccessful) {
                            throw new DreamAbortException(DreamMessage.Conflict("Cannot publish because a page already exists at '" + targetPagePath + "'. Pass in a different path using 'publishpath'"));
                        }
                    }
                }
                result.Return(_manifest);
            }

            /// <summary>
            /// Copies the draft onto its target: by path when a publish path is found, otherwise
            /// onto the source page by id. It then deletes target files the draft no longer has,
            /// re-saves the target once per other contributing author so history credits them,
            /// deletes the draft page and returns the target page id.
            /// </summary>
            private IEnumerator<IYield> DraftPublishActionHelper(XDoc draftInfo, Title publishPathOverride, Result<uint> result) {
                uint draftPageId = _page["@id"].AsUInt ?? 0;
                uint targetPageId = _manifest["manifest/page/id"].AsUInt ?? 0;
                string targetPagePath = DeterminePublishPath(draftInfo, publishPathOverride);
                XDoc exportRequest = new XDoc("export").Start("page").Attr("id", draftPageId).Attr("recursive", false).End();

                Result<BulkCopy> bulkCopyResult = new Result<BulkCopy>();
                // A non-empty path wins; the source id is used only when no path is found.
                if (!String.IsNullOrEmpty(targetPagePath)) {
                    yield return bulkCopyResult = BulkCopy.CreateAsync(_dekiApi, exportRequest, (int)draftPageId, targetPagePath, bulkCopyResult);
                } else if(targetPageId != 0) {
                    yield return bulkCopyResult = BulkCopy.CreateAsync(_dekiApi, exportRequest, (int)draftPageId, (int)targetPageId, bulkCopyResult);
                } else {
                    throw new DreamAbortException(DreamMessage.Conflict("Neither the publish-path or original page id exist for the draft"));
                }
                
                _copier = bulkCopyResult.Value;
                // Every exported item passes through DraftPublishCopyInterceptor, which can drop
                // it.
                _copier.RegisterCopyIntercept(DraftPublishCopyInterceptor);
                yield return _copier.CopyAsync(new Result<BulkCopy>());

                // if page wasn't imported directly to the existing target, determine the id of the new page
                Result<DreamMessage> msgResult;
                // Copying onto an existing id keeps that id; otherwise the new page is looked up
                // by its path, and targetPageId stays 0 if that lookup fails.
                if (targetPageId == 0) {
                    yield return msgResult = _dekiApi.At("pages", "=" + XUri.DoubleEncodeSegment(targetPagePath), "info").GetAsync();
                    if (msgResult.Value.IsSuccessful) {
                        targetPageId = msgResult.Value.ToDocument()["@id"].AsUInt ?? 0;
                    }
                }

                // remove any files that weren't in the draft
                foreach(XDoc originalManifestFile in _manifest["manifest/file"]) {
                    bool fileExistsOnDraft = false;
                    string filenameFromOriginalManifest = originalManifestFile["filename"].AsText;
                    foreach(var file in _copier.Manifest["file"]) {
                        string currentFile = file["filename"].AsText;
                        if(filenameFromOriginalManifest.EqualsInvariant(currentFile)) {
                            fileExistsOnDraft = true;
                            break;
                        }
                    }
                    if(!fileExistsOnDraft) {
                        yield return msgResult = _dekiApi.At("pages", targetPageId.ToString()).At("files", "=" + XUri.DoubleEncodeSegment(filenameFromOriginalManifest)).DeleteAsync();
                    }
                }

                // determine authors that contributed to draft
                yield return msgResult = _dekiApi.At("pages", draftPageId.ToString(), "revisions").GetAsync();
                List<uint> authors = new List<uint>();
                foreach(var current in msgResult.Value.ToDocument()["/pages/page"]) {
                    uint author = current["user.author/@id"].AsUInt ?? 0;
                    // Collects each distinct author of a non-hidden revision, in the order the
                    // revisions are listed.
                    if(author != 0 && !authors.Contains(author) && !(current["@hidden"].AsBool ?? false)) {
                        authors.Add(author);
                    }
                }

                // remove the current user from the contributing authors
                authors.Reverse();
                yield return msgResult = _dekiApi.At("users", "current").GetAsync();
                uint currentUserId = msgResult.Value.ToDocument()["/user/@id"].AsUInt ?? 0;
                if(currentUserId != 0) {
                    authors.Remove(currentUserId);
                }

                // re-save destination page as contributing author to update history attribution
                yield return msgResult = _dekiApi.At("pages", targetPageId.ToString(), "contents").With("mode", "raw").With("format", "xhtml").GetAsync();
                XDoc pageContents = msgResult.Value.ToDocument();
                DreamMessage msg;                
                // Runs one overwrite save per remaining author, impersonated through the user-id
                // argument plus the API key; authors [5, 9, 12] with current user 9 become saves
                // as 12, then 5.
                foreach(uint author in authors) {
                    var plug = _dekiApi.At("pages", targetPageId.ToString());
                    plug = plug.At("contents").With("abort", "never").With("title", pageContents["@title"].AsText);
                    yield return msgResult = plug.With("edittime", DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture.DateTimeFormat)).With(IMPERSONATE_USER_QUERYNAME, author).With("apikey", _apikey).With("comment", "Contributed to draft")
                        .With("overwrite", true).PostAsync(pageContents);
                    msg = msgResult.Value;
                }

                // delete draft page
                yield return msgResult = _dekiApi.At("pages", draftPageId.ToString()).DeleteAsync();
                msg = msgResult.Value;
                if(msg.Status != DreamStatus.Ok) {
                    _log.WarnFormat("Unable to delete draft page '{0}' after publishing: {1}", draftPageId, msg);
                }
                result.Return(targetPageId);
            }

            /// <summary>
            /// Reports copy progress as total and completed items, plus the exception text if the
            /// operation failed; the exception element is always present and stays empty otherwise.
            /// </summary>
            public XDoc StatusDoc() {
                int totalItems = 0;
                int completedItems = 0;
                if(_copier != null) {
                    totalItems = _copier.TotalItems;
                    completedItems = _copier.CompletedItems;
                }

                XDoc ret = new XDoc("draftoperation");
                ret.Start("progress");
                ret.Attr("total", totalItems);
                ret.Attr("completed", completedItems);
                ret.End();
                ret.Start("exception");
                if(_operationResult.HasException) {
                    ret.Value(_operationResult.Exception.ToString());
                }
                ret.End();
                return ret;
            }

            #endregion
            /// <summary>
            /// Called for each export item during publish; returning null drops that item. A file
            /// already listed in the creation manifest is dropped when the draft holds only one
            /// revision of it, meaning the draft did not change it. The draft-details property is
            /// always dropped, so the published page does not look like a draft.
            /// </summary>
            private IEnumerator<IYield> DraftPublishCopyInterceptor(BulkCopy copier, Export.ExportItem item, Result<Export.ExportItem> result) {
                if(item.ItemManifest.HasName("file")) {

                    // draft file
                    string filename = item.ItemManifest["filename"].AsText;
                    // Filters the creation manifest by file name to see whether the file came from
                    // the source page.
                    if(!_manifest[string.Format("manifest/file[filename = '{0}']", filename)].IsEmpty) {

                        // check to see if the file is new on the draft or if it modified an old file
                        int sourcePageId = _page["@id"].AsInt ?? 0;

                        DreamMessage msg = null;
                        yield return _dekiApi.At("pages", sourcePageId.ToString()).At("files", "=" + XUri.DoubleEncodeSegment(filename))
                            .At("revisions").GetAsync().Set(x => msg = x);
                        if(msg.Status != DreamStatus.Ok) {
                            throw new DreamAbortException(msg);
                        }
                        // A revision count of 1, or a missing count, means the file was only
                        // copied in when the draft was created.
                        if((msg.ToDocument()["@count"].AsInt ?? 0) <= 1) {

                            // first revision means we can skip adding the file
                            result.Return((Export.ExportItem)null);
                            yield break;
                        }
                    }
                } else if(item.ItemManifest.HasName("property")) {

                    // skip deki-draft properties
                    if(item.ItemManifest["name"].AsText.EqualsInvariant(DRAFTDETAILS_PROPERTY_NAME)) {
                        result.Return((Export.ExportItem)null);
                        yield break;
                    }
                }
                result.Return(item);
            }

            /// <summary>
            /// Picks the publish path with this precedence: the override, the stored publish-path,
            /// then the title element; the result can be null or empty when none of them is
            /// present, and the caller then falls back to the source id.
            /// </summary>
            private string DeterminePublishPath(XDoc draftProperty, Title publishPathOverride) {
                string ret = String.Empty;
                if(publishPathOverride != null) {
                    ret = publishPathOverride.AsPrefixedDbPath();
                } else {
                    // the property includes the title
                    // format is: <path>/<title>
                    ret = draftProperty["publish-path"].AsText ?? String.Empty;

                    if(String.IsNullOrEmpty(ret)) {
                        // fall back is to use the title
                        ret = draftProperty["title"].AsText;
                    }
                }
                return ret;
            }
            #region Types
            /// <summary>
            /// Create accepts Never and Exists; publish accepts all three but refuses Exists for
            /// drafts of existing pages.
            /// </summary>
            public enum AbortEnum {
                Never,   // perform the operation in any case
                Exists,  // abort if the destination exists
                Modified // abort if the original page was modified
            }
            #endregion
        }
    }
}
