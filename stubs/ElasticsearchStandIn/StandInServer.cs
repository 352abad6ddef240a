// Elasticsearch stand-in: a small in-memory replacement for an Elasticsearch 7 server, written for
// running and testing ElleLix.Search.Client where no real server can be had. It answers only the
// calls that the library makes through NEST 7.17.5 (index management, documents, bulk, search,
// scroll and analyze); it is not Elasticsearch and keeps nothing on disk.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ElasticsearchStandIn
{
    /// <summary>
    /// The HTTP side: listens on one prefix, routes each request and answers in Elasticsearch's shape.
    /// </summary>
    public class StandInServer : IDisposable
    {
        public const string DefaultPrefix = "http://127.0.0.1:32570/";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, StoredIndex> indexes = new Dictionary<string, StoredIndex>();
        private readonly Dictionary<string, Queue<JArray>> scrolls = new Dictionary<string, Queue<JArray>>();
        private readonly object sync = new object();

        public StandInServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            using (var server = new StandInServer(prefix))
            {
                server.Start();
                Console.WriteLine($"Elasticsearch stand-in listening on {prefix} (Ctrl+C stops it).");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Serve(context);
                    }
                    catch (Exception)
                    {
                        // The client left, or the listener answered the request itself: nobody is
                        // left to answer, and the server goes on.
                    }
                });
            }
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string[] path = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            int status;
            JToken reply;
            try
            {
                lock (sync)
                {
                    reply = Route(request.HttpMethod, path, request.QueryString, body, out status);
                }
            }
            catch (StandInException ex)
            {
                status = ex.Status;
                reply = Error(ex.Status, ex.Type, ex.Message);
            }
            catch (JsonException ex)
            {
                status = 400;
                reply = Error(400, "parse_exception", ex.Message);
            }
            catch (Exception ex)
            {
                status = 500;
                reply = Error(500, "exception", ex.Message);
            }

            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.Headers["X-elastic-product"] = "Elasticsearch";
            if (reply != null && request.HttpMethod != "HEAD")
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                response.ContentType = "application/json; charset=UTF-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        private JToken Route(string method, string[] path, NameValueCollection query, string body, out int status)
        {
            status = 200;
            if (path.Length == 0)
            {
                // Every server answers the same fixed node and cluster details with version
                // 7.17.5, whereas a real Elasticsearch node reports its own node name, cluster
                // name, cluster UUID and build.
                return method == "HEAD" ? null : JObject.Parse("{\"name\":\"standin\",\"cluster_name\":\"standin\",\"version\":{\"number\":\"7.17.5\",\"build_flavor\":\"default\"},\"tagline\":\"You Know, for Search\"}");
            }
            if (path.Length == 1 && path[0] == "_bulk" && method == "POST")
            {
                return Bulk(body);
            }
            if (path.Length == 2 && path[0] == "_search" && path[1] == "scroll" && method == "POST")
            {
                return NextScrollPage(Parse(body));
            }
            string name = path[0];
            indexes.TryGetValue(name, out StoredIndex index);
            if (path.Length == 1)
            {
                switch (method)
                {
                    case "HEAD":
                        status = index == null ? 404 : 200;
                        return null;
                    case "PUT":
                        if (index != null)
                        {
                            throw new StandInException(400, "resource_already_exists_exception", $"index [{name}] already exists");
                        }
                        JObject definition = string.IsNullOrWhiteSpace(body) ? new JObject() : Parse(body);
                        indexes[name] = new StoredIndex(name, definition["mappings"] as JObject, definition["settings"] as JObject);
                        return new JObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = name };
                    case "DELETE":
                        indexes.Remove(Existing(name, index).Name);
                        return new JObject { ["acknowledged"] = true };
                    case "GET":
                        index = Existing(name, index);
                        // Aliases are always answered empty in this stub, while a real server
                        // lists the aliases the index has.
                        return new JObject { [name] = new JObject { ["aliases"] = new JObject(), ["mappings"] = index.Mappings, ["settings"] = index.Settings } };
                }
            }
            if (path.Length == 2 && path[1] == "_search")
            {
                if (index == null && query["ignore_unavailable"] != "true")
                {
                    Existing(name, index);
                }
                return Search(index, query, string.IsNullOrWhiteSpace(body) ? new JObject() : Parse(body));
            }
            if (path.Length == 2 && path[1] == "_analyze")
            {
                return Analyzer.Analyze(Existing(name, index).Settings, Parse(body));
            }
            if (path.Length == 3 && (path[1] == "_doc" || path[1] == "_create"))
            {
                return Document(method, name, index, path[1], path[2], body, out status);
            }
            throw new StandInException(400, "no_handler", $"no handler found for uri [/{string.Join("/", path)}] and method [{method}]");
        }

        private JToken Document(string method, string name, StoredIndex index, string endpoint, string id, string body, out int status)
        {
            if (method == "PUT" || method == "POST")
            {
                return Write(name, endpoint == "_create" ? "create" : "index", id, Parse(body), out status);
            }
            if (method == "HEAD")
            {
                status = index != null && index.Documents.ContainsKey(id) ? 200 : 404;
                return null;
            }
            index = Existing(name, index);
            if (method == "DELETE")
            {
                return Delete(name, index, id, out status);
            }
            index.Documents.TryGetValue(id, out StoredDocument document);
            status = document == null ? 404 : 200;
            JObject reply = Item(name, id);
            reply["found"] = document != null;
            if (document != null)
            {
                reply["_version"] = document.Version;
                reply["_seq_no"] = document.Sequence;
                reply["_primary_term"] = 1;
                reply["_source"] = document.Source;
            }
            return reply;
        }

        /// <summary>
        /// Writes one document as "index" (create or replace) or "create" (only when new); a missing
        /// index is created on the first write.
        /// </summary>
        private JObject Write(string name, string operation, string id, JObject source, out int status)
        {
            if (!indexes.TryGetValue(name, out StoredIndex index))
            {
                index = indexes[name] = new StoredIndex(name, null, null);
            }
            index.Documents.TryGetValue(id, out StoredDocument existing);
            JObject item = Item(name, id);
            if (existing != null && operation == "create")
            {
                status = 409;
                item["error"] = ErrorCause("version_conflict_engine_exception", $"[{id}]: version conflict, document already exists (current version [{existing.Version}])");
                return item;
            }
            var document = index.Put(id, source, existing);
            status = existing == null ? 201 : 200;
            item["_version"] = document.Version;
            item["result"] = existing == null ? "created" : "updated";
            item["_shards"] = new JObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 };
            item["_seq_no"] = document.Sequence;
            item["_primary_term"] = 1;
            return item;
        }

        /// <summary>
        /// Removes one document; a missing one (or a missing index) answers 404 and "not_found".
        /// </summary>
        private static JObject Delete(string name, StoredIndex index, string id, out int status)
        {
            StoredDocument existing = null;
            index?.Documents.TryGetValue(id, out existing);
            index?.Documents.Remove(id);
            status = existing == null ? 404 : 200;
            JObject item = Item(name, id);
            item["_version"] = existing?.Version + 1 ?? 1;
            item["result"] = existing == null ? "not_found" : "deleted";
            return item;
        }

        /// <summary>
        /// The head of every document reply and bulk item.
        /// </summary>
        private static JObject Item(string name, string id)
        {
            return new JObject { ["_index"] = name, ["_type"] = "_doc", ["_id"] = id };
        }

        private JObject Bulk(string body)
        {
            var items = new JArray();
            var lines = new Queue<string>(body.Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)));
            while (lines.Count > 0)
            {
                JProperty action = Parse(lines.Dequeue()).Properties().First();
                JObject meta = (JObject)action.Value;
                string name = (string)meta["_index"];
                string id = (string)meta["_id"];
                indexes.TryGetValue(name, out StoredIndex index);
                StoredDocument existing = null;
                index?.Documents.TryGetValue(id, out existing);
                int status;
                JObject item;
                switch (action.Name)
                {
                    case "index":
                    case "create":
                        item = Write(name, action.Name, id, Parse(lines.Dequeue()), out status);
                        break;
                    // Only the partial "doc" is merged, and a missing document always gets 404.
                    // Upsert and doc_as_upsert, which make real Elasticsearch create the document,
                    // are ignored in this stub.
                    case "update":
                        JObject update = Parse(lines.Dequeue());
                        if (existing == null)
                        {
                            status = 404;
                            item = Item(name, id);
                            item["error"] = ErrorCause("document_missing_exception", $"[_doc][{id}]: document missing");
                            break;
                        }
                        JObject merged = (JObject)existing.Source.DeepClone();
                        merged.Merge(update["doc"], new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                        item = Write(name, "index", id, merged, out status);
                        break;
                    case "delete":
                        item = Delete(name, index, id, out status);
                        break;
                    default:
                        throw new StandInException(400, "illegal_argument_exception", $"Malformed action/metadata line, expected one of [create, delete, index, update] but found [{action.Name}]");
                }
                item["status"] = status;
                items.Add(new JObject { [action.Name] = item });
            }
            // took is a fixed 1 in this stub, where a real server reports how many milliseconds
            // the request took.
            return new JObject { ["took"] = 1, ["errors"] = items.Any(i => i.First.First["error"] != null), ["items"] = items };
        }

        /// <summary>
        /// Finds every matching document, ranks it, and answers one page; with a scroll the later
        /// pages wait under a scroll id.
        /// </summary>
        private JObject Search(StoredIndex index, NameValueCollection query, JObject body)
        {
            var search = new Search(body);
            List<JObject> hits = index == null ? new List<JObject>() : search.Run(index);
            int from = (int?)body["from"] ?? 0;
            int size = (int?)body["size"] ?? 10;
            var pages = new Queue<JArray>();
            var rest = hits.Skip(from).ToList();
            do
            {
                pages.Enqueue(new JArray(rest.Take(size)));
                rest = rest.Skip(size).ToList();
            }
            while (rest.Count > 0 && size > 0);

            // The total is always exact with relation "eq" in this stub. A real Elasticsearch 7
            // server by default counts exactly only up to 10,000 hits and answers "gte" beyond
            // that.
            JObject reply = new JObject
            {
                ["took"] = 1,
                ["timed_out"] = false,
                ["_shards"] = new JObject { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 },
                ["hits"] = new JObject
                {
                    ["total"] = new JObject { ["value"] = hits.Count, ["relation"] = "eq" },
                    ["max_score"] = hits.Count == 0 ? null : hits[0]["_score"],
                    ["hits"] = pages.Dequeue()
                }
            };
            // The scroll keep-alive given in the query is ignored, and the queued pages stay until
            // the process ends, while a real server frees a scroll context once its keep-alive
            // runs out.
            if (query["scroll"] != null)
            {
                string scrollId = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                scrolls[scrollId] = pages;
                reply["_scroll_id"] = scrollId;
            }
            JObject aggregations = search.Aggregate(query["typed_keys"] == "true");
            if (aggregations != null)
            {
                reply["aggregations"] = aggregations;
            }
            return reply;
        }

        private JObject NextScrollPage(JObject body)
        {
            string scrollId = (string)body["scroll_id"];
            if (scrollId == null || !scrolls.TryGetValue(scrollId, out Queue<JArray> pages))
            {
                throw new StandInException(404, "search_context_missing_exception", $"No search context found for id [{scrollId}]");
            }
            JArray page = pages.Count > 0 ? pages.Dequeue() : new JArray();
            // Each scroll page reports its own hit count as the total here, while a real server
            // repeats the total of the whole search on every page.
            return new JObject
            {
                ["_scroll_id"] = scrollId,
                ["took"] = 1,
                ["timed_out"] = false,
                ["hits"] = new JObject { ["total"] = new JObject { ["value"] = page.Count, ["relation"] = "eq" }, ["hits"] = page }
            };
        }

        private static StoredIndex Existing(string name, StoredIndex index)
        {
            if (index == null)
            {
                throw new StandInException(404, "index_not_found_exception", $"no such index [{name}]");
            }
            return index;
        }

        /// <summary>
        /// Reads JSON with dates left as the strings they were sent as.
        /// </summary>
        internal static JObject Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        private static JObject ErrorCause(string type, string reason)
        {
            return new JObject { ["type"] = type, ["reason"] = reason };
        }

        private static JObject Error(int status, string type, string reason)
        {
            JObject cause = ErrorCause(type, reason);
            JObject error = (JObject)cause.DeepClone();
            error["root_cause"] = new JArray(cause);
            return new JObject { ["error"] = error, ["status"] = status };
        }
    }

    /// <summary>
    /// An error answered with its HTTP status and Elasticsearch's error type.
    /// </summary>
    public class StandInException : Exception
    {
        public StandInException(int status, string type, string reason) : base(reason)
        {
            Status = status;
            Type = type;
        }

        public int Status { get; }

        public string Type { get; }
    }
}
