// Stand-in for the web-service framework that the services were written for: the cache and the
// copy of a page, with its files and properties, through the wiki's API.
using System;
using System.Collections.Generic;
using System.Linq;
using FenviVex.Dream;
using FenviVex.Tasking;
using FenviVex.Web;
using FenviVex.Xml;
using Microsoft.Extensions.Caching.Memory;

namespace FenviVex.Deki.Caching {
    public class DreamCache {

        //--- Fields ---
        private readonly MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        //--- Methods ---
        public void Set(string key, object value, int seconds) {
            _cache.Set(key, value, TimeSpan.FromSeconds(seconds));
        }

        public T Get<T>(string key, T def) {
            return _cache.TryGetValue(key, out var value) && value is T found ? found : def;
        }
    }
}

namespace FenviVex.Deki.Import {
    public class Export {
        public class ExportItem {
            internal ExportItem(XDoc itemManifest) {
                ItemManifest = itemManifest;
            }
            public XDoc ItemManifest { get; private set; }
        }
    }

    // Copies a page's contents, each of its files and each of its properties onto a target page,
    // which is created at its path when it does not exist yet.
    public class BulkCopy {

        //--- Types ---
        public delegate IEnumerator<IYield> CopyInterceptDelegate(BulkCopy copier, Export.ExportItem item, Result<Export.ExportItem> result);

        //--- Class Methods ---
        public static Result<BulkCopy> CreateAsync(Plug api, XDoc exportRequest, int sourceId, string targetPath, Result<BulkCopy> result) {
            // This stub ignores exportRequest and copies only the one source page, with its files
            // and properties. The wiki's bulk copy builds its manifest from the export request.
            return Coroutine.Invoke(Create, api.At("pages", sourceId.ToString()), api.At("pages", "=" + XUri.DoubleEncodeSegment(targetPath)), result);
        }

        public static Result<BulkCopy> CreateAsync(Plug api, XDoc exportRequest, int sourceId, int targetId, Result<BulkCopy> result) {
            return Coroutine.Invoke(Create, api.At("pages", sourceId.ToString()), api.At("pages", targetId.ToString()), result);
        }

        private static IEnumerator<IYield> Create(Plug source, Plug target, Result<BulkCopy> result) {
            Result<DreamMessage> page, files, properties;
            yield return page = source.GetAsync();
            yield return files = source.At("files").GetAsync();
            yield return properties = source.At("properties").GetAsync();
            foreach(var reply in new[] { page, files, properties }) {
                if(!reply.Value.IsSuccessful) {
                    throw new DreamAbortException(reply.Value);
                }
            }
            var pageDoc = page.Value.ToDocument();
            var manifest = new XDoc("manifest").Start("page").Elem("title", pageDoc["title"].AsText).Elem("path", pageDoc["path"].AsText).End();
            foreach(var file in files.Value.ToDocument()["file"]) {
                manifest.Start("file").Elem("filename", file["filename"].AsText).End();
            }
            foreach(var property in properties.Value.ToDocument()["property"]) {
                manifest.Start("property").Elem("name", property["@name"].AsText).End();
            }
            result.Return(new BulkCopy(source, target, manifest));
        }

        private static DreamMessage Put(Plug plug, DreamMessage content) {
            var headers = new DreamHeaders();
            headers["Content-Type"] = content.ContentType?.FullType;
            return plug.Invoke(Verb.PUT, new DreamMessage(DreamStatus.Ok, headers, content.Body), new Result<DreamMessage>()).Wait();
        }

        //--- Fields ---
        private readonly Plug _source;
        private readonly Plug _target;
        private CopyInterceptDelegate _intercept;

        //--- Constructors ---
        private BulkCopy(Plug source, Plug target, XDoc manifest) {
            _source = source;
            _target = target;
            Manifest = manifest;
        }

        //--- Properties ---
        public XDoc Manifest { get; private set; }
        public int TotalItems { get; private set; }
        public int CompletedItems { get; private set; }

        //--- Methods ---
        public void RegisterCopyIntercept(CopyInterceptDelegate intercept) {
            _intercept = intercept;
        }

        public Result<BulkCopy> CopyAsync(Result<BulkCopy> result) {
            return Coroutine.Invoke(Copy, result);
        }

        private IEnumerator<IYield> Copy(Result<BulkCopy> result) {
            var items = Manifest.Elements.Select(element => new Export.ExportItem(element)).ToList();
            TotalItems = items.Count;
            foreach(var item in items) {
                var copy = item;
                if(_intercept != null) {
                    Result<Export.ExportItem> intercepted;
                    yield return intercepted = Coroutine.Invoke(new Func<BulkCopy, Export.ExportItem, Result<Export.ExportItem>, IEnumerator<IYield>>(_intercept), this, item, new Result<Export.ExportItem>());
                    copy = intercepted.Value;
                }
                if(copy != null) {
                    CopyItem(copy.ItemManifest);
                }
                CompletedItems++;
            }
            result.Return(this);
        }

        private void CopyItem(XDoc item) {
            DreamMessage content, reply;
            if(item.HasName("page")) {
                content = _source.At("contents").GetAsync().Wait();
                reply = content.IsSuccessful ? _target.At("contents").With("title", item["title"].AsText).PostAsync(content.ToDocument()).Wait() : content;
            } else {
                var segments = item.HasName("file") ? new[] { "files", "=" + XUri.DoubleEncodeSegment(item["filename"].AsText) } : new[] { "properties", XUri.DoubleEncodeSegment(item["name"].AsText) };
                content = _source.At(segments).GetAsync().Wait();
                reply = content.IsSuccessful ? Put(_target.At(segments), content) : content;
            }
            if(!reply.IsSuccessful) {
                throw new DreamAbortException(reply);
            }
        }
    }
}
