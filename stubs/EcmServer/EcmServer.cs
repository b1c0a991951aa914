// Stand-in for the ECM document server, which can't be had here: an in-memory store, seeded from a JSON
// file, behind HttpListener on 127.0.0.1, with only the REST endpoints that src/ calls. What a call
// creates, moves or changes is what later calls read.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EcmStub
{
    /// <summary>
    /// Objects, links, content and catalogue values: the server's store, or what an open batch holds.
    /// </summary>
    internal class Store
    {
        public List<JObject> Objects = new List<JObject>();
        public List<JObject> Links = new List<JObject>();
        public Dictionary<string, byte[]> Content = new Dictionary<string, byte[]>();
        public Dictionary<string, JToken> Fields = new Dictionary<string, JToken>();

        /// <summary>
        /// Takes in everything that the other store holds.
        /// </summary>
        public void Add(Store other)
        {
            Objects.AddRange(other.Objects);
            Links.AddRange(other.Links);
            foreach (var pair in other.Content)
            {
                Content[pair.Key] = pair.Value;
            }
            foreach (var pair in other.Fields)
            {
                Fields[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// A failed request: its status, and the code and message of the JSON reply.
    /// </summary>
    internal class HttpFailure : Exception
    {
        public HttpFailure(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }

        public int Status { get; }

        public string Code { get; }
    }

    /// <summary>
    /// One part of a multipart/form-data body.
    /// </summary>
    internal class Part
    {
        public string FileName;
        public byte[] Data;
    }

    /// <summary>
    /// The stub ECM server. Start serves on http://127.0.0.1:PORT/ until Dispose.
    /// </summary>
    public class EcmServer : IDisposable
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            ["documents"] = "document", ["folders"] = "folder", ["files"] = "file", ["aliases"] = "alias",
            ["electronicobjects"] = "electronicobject", ["fields"] = "field", ["definitions"] = "definition",
            ["renditions"] = "rendition", ["linktypes"] = "linktype", ["documentversions"] = "documentversion"
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly Store _store = new Store();
        private readonly Dictionary<string, Store> _batches = new Dictionary<string, Store>();
        private readonly string _auth;
        private readonly string _user;
        private int _nextId;

        /// <param name="auth">none, basic, bearer or negotiate</param>
        /// <param name="user">NAME:PASSWORD, for basic</param>
        public EcmServer(int port, string seedPath, string auth = "none", string user = "")
        {
            if (!new[] { "none", "basic", "bearer", "negotiate" }.Contains(auth))
            {
                throw new ArgumentException($"Unknown sign-in mode '{auth}'");
            }
            _auth = auth;
            _user = user;
            JObject seed = JObject.Parse(File.ReadAllText(seedPath));
            _store.Objects.AddRange(seed["objects"].Children<JObject>());
            _store.Links.AddRange(seed["links"].Children<JObject>());
            foreach (JProperty content in seed["content"])
            {
                _store.Content[content.Name] = Encoding.UTF8.GetBytes((string)content.Value);
            }
            foreach (JProperty fields in seed["fields"])
            {
                _store.Fields[fields.Name] = fields.Value;
            }
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Write(context.Response, 200, Handle(context.Request, context.Response));
                }
                catch (HttpFailure failure)
                {
                    Write(context.Response, failure.Status, new JObject { ["code"] = failure.Code, ["message"] = failure.Message });
                }
                catch (JsonException exception)
                {
                    Write(context.Response, 400, new JObject { ["code"] = "badRequest", ["message"] = exception.Message });
                }
                catch (Exception exception)
                {
                    Write(context.Response, 500, new JObject { ["code"] = "serverError", ["message"] = exception.Message });
                }
            }
        }

        private static void Write(HttpListenerResponse response, int status, object result)
        {
            byte[] bytes = result as byte[] ?? Encoding.UTF8.GetBytes(((JToken)result).ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = result is byte[] ? "application/octet-stream" : "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private object Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] path = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (string.Join("/", path) == "auth/oidc/authorise" && request.HttpMethod == "GET")
            {
                return _auth == "bearer" ? new JObject() : throw new HttpFailure(404, "notFound", "No OAuth sign-in here");
            }

            string authorization = request.Headers["Authorization"] ?? "";
            // Negotiate sign-in passes any header that starts with "Negotiate ", with no handshake
            // and no check of the token that follows, unlike SPNEGO, where the server validates
            // that token and may send a token of its own back.
            bool signedIn = _auth == "none"
                || _auth == "basic" && authorization == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user))
                || _auth == "bearer" && authorization.StartsWith("Bearer ") && Unexpired(authorization.Substring(7))
                || _auth == "negotiate" && authorization.StartsWith("Negotiate ");
            if (!signedIn)
            {
                if (_auth != "bearer")
                {
                    response.AddHeader("WWW-Authenticate", _auth == "basic" ? "Basic realm=\"ECM\"" : "Negotiate");
                }
                throw new HttpFailure(401, "unauthorised", "Not signed in");
            }

            // After api/ or api/resources/: names at even places, ids at odd ones.
            string[] segments = path.Skip(path.Length > 1 && path[1] == "resources" ? 2 : 1).ToArray();
            if (path.FirstOrDefault() != "api" || segments.Length == 0)
            {
                throw new HttpFailure(404, "notFound", $"No endpoint {request.Url.AbsolutePath}");
            }
            string[] ids = segments.Where((segment, i) => i % 2 == 1).ToArray();
            string route = request.HttpMethod + " " + string.Join("/", segments.Select((segment, i) => i % 2 == 1 ? "*" : segment));
            byte[] body;
            using (var stream = new MemoryStream())
            {
                request.InputStream.CopyTo(stream);
                body = stream.ToArray();
            }

            object result = Route(route, segments[0], ids, request.ContentType, body);
            string range = request.Headers["Range"];
            // The stub answers a Range with the sliced list under status 200 and sends no
            // Content-Range header, whereas HTTP answers a partial request with 206 and
            // Content-Range; here the numbers in "bytes=" count list items, not bytes.
            return result is JArray list && range != null ? Slice(list, range) : result;
        }

        private object Route(string route, string kind, string[] ids, string contentType, byte[] body)
        {
            string text = Encoding.UTF8.GetString(body);
            switch (route)
            {
                case "GET currentuser":
                    return new JObject { ["name"] = _user.Split(':')[0] };

                case "GET definitions":
                case "GET linktypes":
                    return new JArray(_store.Objects.Where(o => (string)o["type"] == Types[kind]));

                case "GET folders/*/children":
                case "GET files/*/children":
                    Find(kind, ids[0]);
                    return new JArray(_store.Objects.Where(o => (string)o["parent"]?["id"] == ids[0]).Select(Ref));

                case "GET documents/*/versions":
                    Find(kind, ids[0]);
                    return new JArray(Versions(_store, ids[0]).OrderByDescending(v => (int)v["revision"]));

                case "GET documents/*/links":
                    Find(kind, ids[0]);
                    return new JArray(_store.Links
                        .Where(l => (string)l["source"]["id"] == ids[0] || (string)l["target"]["id"] == ids[0])
                        .Select(l => new JObject(l) { ["linkType"] = Find("linktypes", (string)l["linkType"]["id"]) }));

                case "GET documents/*/renditions":
                    Find(kind, ids[0]);
                    return new JArray(_store.Objects.Where(o => (string)o["type"] == "rendition" && (string)o["source"]["id"] == ids[0]));

                case "GET documents/*/fields":
                case "GET files/*/fields":
                case "GET electronicobjects/*/fields":
                    Find(kind, ids[0]);
                    return Fields(ids[0]);

                case "PUT electronicobjects/*/fields":
                    Find(kind, ids[0]);
                    UpdateFields(ids[0], JArray.Parse(text));
                    return Fields(ids[0]);

                case "GET documents/*/content":
                    return _store.Content[Id(CurrentVersion(Find(kind, ids[0])))];

                case "GET documentversions/*/content":
                case "GET renditions/*/content":
                    return _store.Content[Id(Find(kind, ids[0]))];

                case "POST folders":
                {
                    JObject data = JObject.Parse(text);
                    var folder = new JObject
                    {
                        ["id"] = NewId(), ["type"] = "folder", ["name"] = data["name"], ["objectType"] = data["objectType"],
                        ["parent"] = Ref(Find("folders", (string)data["parentId"]))
                    };
                    _store.Objects.Add(folder);
                    return Ref(folder);
                }

                case "POST documents":
                {
                    Dictionary<string, Part> form = ReadForm(contentType, body);
                    JObject parent = Parent(Value(form, "parentId")) ?? throw new HttpFailure(404, "notFound", "No such folder");
                    var (document, version) = NewDocument(_store, Value(form, "name"), form["content"].FileName, parent, Value(form, "definitionId"));
                    version["comment"] = Value(form, "comment");
                    if (Value(form, "catalogues") != null)
                    {
                        _store.Fields[Id(document)] = JToken.Parse(Value(form, "catalogues"));
                    }
                    Release(_store, version, form["content"]);
                    return document;
                }

                case "PUT documents/*/parent":
                {
                    JObject document = Find(kind, ids[0]);
                    string parentId = (string)JObject.Parse(text)["parentId"];
                    document["parent"] = Ref(Parent(parentId) ?? throw new HttpFailure(404, "notFound", $"No folder {parentId}"));
                    return document;
                }

                case "POST documentversions":
                {
                    JObject data = JObject.Parse(text);
                    JObject document = Find("documents", (string)data["documentId"]);
                    JObject current = CurrentVersion(document);
                    JObject version = NewVersion(document, Versions(_store, Id(document)).Max(v => (int)v["revision"]) + 1, current["extension"]);
                    version["reason"] = data["reason"];
                    _store.Objects.Add(version);
                    _store.Content[Id(version)] = _store.Content[Id(current)];
                    return Ref(version);
                }

                case "POST documentversions/*/content":
                {
                    JObject version = Find(kind, ids[0]);
                    Dictionary<string, Part> form = ReadForm(contentType, body);
                    version["versionComment"] = Value(form, "versionComment");
                    Release(_store, version, form["content"]);
                    return version;
                }

                case "PUT documents/*/revert":
                {
                    JObject document = Find(kind, ids[0]);
                    JObject draft = Versions(_store, ids[0]).Where(v => (string)v["state"] == "draft")
                        .OrderByDescending(v => (int)v["revision"]).FirstOrDefault()
                        ?? throw new HttpFailure(409, "noDraft", $"Document {ids[0]} has no draft version");
                    _store.Objects.Remove(draft);
                    _store.Content.Remove(Id(draft));
                    return document;
                }

                case "POST batches":
                {
                    string batchId = NewId();
                    _batches[batchId] = new Store();
                    return new JObject { ["id"] = batchId };
                }

                case "POST batches/*/documents":
                {
                    Store batch = Batch(ids[0]);
                    JObject data = JObject.Parse(text);
                    JObject parent = Parent((string)data["parentId"])
                        ?? throw new HttpFailure(403, "parentNotFound", $"Folder {data["parentId"]} does not exist");
                    var (document, version) = NewDocument(batch, (string)data["name"], (string)data["fileName"], parent, (string)data["definitionId"]);
                    version["comment"] = data["comment"];
                    document["classification"] = data["classification"];
                    document["caveats"] = data["caveats"];
                    if (data["catalogues"] != null)
                    {
                        batch.Fields[Id(document)] = data["catalogues"];
                    }
                    return new JObject { ["document"] = new JObject { ["id"] = Id(document), ["version"] = Ref(version) } };
                }

                case "POST batches/*/versions/*/upload":
                {
                    Store batch = Batch(ids[0]);
                    JObject version = batch.Objects.FirstOrDefault(o => Id(o) == ids[1])
                        ?? throw new HttpFailure(404, "notFound", $"No version {ids[1]} in batch {ids[0]}");
                    Release(batch, version, ReadForm(contentType, body)["content"]);
                    return version;
                }

                case "POST batches/*/links":
                {
                    Store batch = Batch(ids[0]);
                    foreach (JToken edge in JArray.Parse(text).Where(o => (string)o["op"] == "add").Select(o => o["edge"]))
                    {
                        batch.Links.Add(new JObject
                        {
                            ["id"] = NewId(), ["source"] = edge["source"]["object"], ["target"] = edge["target"]["object"],
                            ["linkType"] = new JObject { ["id"] = edge["behaviour"]["id"], ["type"] = "linktype" }, ["system"] = edge["system"]
                        });
                    }
                    return new JArray(batch.Links);
                }

                case "POST batches/*/complete":
                    _store.Add(Batch(ids[0]));
                    _batches.Remove(ids[0]);
                    return new JObject { ["id"] = ids[0] };

                case "POST batches/*/cancel":
                    Batch(ids[0]);
                    _batches.Remove(ids[0]);
                    return new JObject { ["id"] = ids[0] };

                default:
                    if (route.StartsWith("GET ") && ids.Length == 1 && route.EndsWith("/*") && Types.ContainsKey(kind))
                    {
                        return Find(kind, ids[0]);
                    }
                    throw new HttpFailure(404, "notFound", $"No endpoint {route}");
            }
        }

        private string NewId()
        {
            return $"N{++_nextId}";
        }

        /// <summary>
        /// Whether a JWT's "exp" claim, in seconds since 1970, is still ahead.
        /// </summary>
        private static bool Unexpired(string token)
        {
            string[] parts = token.Split('.');
            if (parts.Length < 2)
            {
                return false;
            }
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            // Only the payload's exp claim is read: the JWT's signature, issuer and audience are
            // never checked, unlike a server that validates JWTs, which rejects a token whose
            // signature does not verify.
            long? exp = (long?)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))["exp"];
            return exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string Id(JToken o)
        {
            return (string)o["id"];
        }

        private static JObject Ref(JToken o)
        {
            return new JObject { ["id"] = o["id"], ["type"] = o["type"] };
        }

        private JObject Find(string kind, string id)
        {
            return _store.Objects.FirstOrDefault(o => Id(o) == id && (string)o["type"] == Types[kind])
                ?? throw new HttpFailure(404, "notFound", $"No {Types[kind]} {id}");
        }

        /// <summary>
        /// The folder or file collection with that id, or null.
        /// </summary>
        private JObject Parent(string id)
        {
            return _store.Objects.FirstOrDefault(o => Id(o) == id && ((string)o["type"] == "folder" || (string)o["type"] == "file"));
        }

        private Store Batch(string id)
        {
            return _batches.TryGetValue(id, out Store batch) ? batch : throw new HttpFailure(404, "notFound", $"No batch {id}");
        }

        private static IEnumerable<JObject> Versions(Store store, string documentId)
        {
            return store.Objects.Where(o => (string)o["type"] == "documentversion" && (string)o["document"]["id"] == documentId);
        }

        private JObject CurrentVersion(JObject document)
        {
            return Versions(_store, Id(document)).First(v => (int)v["revision"] == (int)document["currentVersionNumber"]);
        }

        private JObject NewVersion(JObject document, int revision, JToken extension)
        {
            return new JObject
            {
                ["id"] = NewId(), ["type"] = "documentversion", ["document"] = Ref(document), ["revision"] = revision,
                ["state"] = "draft", ["extension"] = extension, ["docVersionName"] = $"{document["name"]} v{revision}"
            };
        }

        /// <summary>
        /// A new document in parent, with a first version that has no content yet, both put into the store.
        /// </summary>
        private (JObject, JObject) NewDocument(Store store, string name, string fileName, JObject parent, string definitionId)
        {
            var document = new JObject
            {
                ["id"] = NewId(), ["type"] = "document", ["name"] = name, ["extension"] = Path.GetExtension(fileName).TrimStart('.'),
                ["fileSize"] = 0, ["currentVersionNumber"] = 1, ["parent"] = Ref(parent)
            };
            if (!string.IsNullOrEmpty(definitionId))
            {
                document["definition"] = new JObject { ["id"] = definitionId, ["type"] = "definition" };
            }
            JObject version = NewVersion(document, 1, document["extension"]);
            store.Objects.Add(document);
            store.Objects.Add(version);
            return (document, version);
        }

        /// <summary>
        /// Gives the version its content and makes it its document's current version.
        /// </summary>
        private static void Release(Store store, JObject version, Part content)
        {
            JObject document = store.Objects.First(o => Id(o) == (string)version["document"]["id"]);
            string extension = Path.GetExtension(content.FileName).TrimStart('.');
            store.Content[Id(version)] = content.Data;
            version["state"] = "released";
            version["extension"] = extension;
            document["extension"] = extension;
            document["fileSize"] = content.Data.Length;
            document["currentVersionNumber"] = version["revision"];
        }

        private JToken Fields(string id)
        {
            return _store.Fields.TryGetValue(id, out JToken fields) ? fields : new JArray();
        }

        /// <summary>
        /// Sets the values of the fields named in [{id, fields [{id, values}]}], by catalogue and field id.
        /// </summary>
        private void UpdateFields(string id, JArray updates)
        {
            if (!_store.Fields.TryGetValue(id, out JToken catalogues))
            {
                _store.Fields[id] = catalogues = new JArray();
            }
            foreach (JToken update in updates)
            {
                JToken catalogue = catalogues.FirstOrDefault(c => (string)c["catalogue"]["id"] == Id(update));
                if (catalogue == null)
                {
                    catalogue = new JObject { ["catalogue"] = new JObject { ["id"] = update["id"], ["type"] = "catalogue" }, ["fieldValues"] = new JArray() };
                    ((JArray)catalogues).Add(catalogue);
                }
                foreach (JToken field in update["fields"])
                {
                    JToken entry = catalogue["fieldValues"].FirstOrDefault(f => (string)f["field"]["id"] == Id(field));
                    if (entry == null)
                    {
                        entry = new JObject { ["field"] = new JObject { ["id"] = field["id"], ["type"] = "field" } };
                        ((JArray)catalogue["fieldValues"]).Add(entry);
                    }
                    entry["values"] = field["values"];
                }
            }
        }

        /// <summary>
        /// The items of a "bytes=FROM-TO" range; 416 when FROM is at or past the end.
        /// </summary>
        private static JArray Slice(JArray list, string range)
        {
            Match match = Regex.Match(range, @"bytes=(\d*)-(\d*)");
            int from = match.Groups[1].Value == "" ? 0 : int.Parse(match.Groups[1].Value);
            int to = match.Groups[2].Value == "" ? list.Count - 1 : int.Parse(match.Groups[2].Value);
            if (from >= list.Count)
            {
                throw new HttpFailure(416, "rangeNotSatisfiable", $"The list has {list.Count} items");
            }
            return new JArray(list.Skip(from).Take(to - from + 1));
        }

        /// <summary>
        /// The parts of a multipart/form-data body, by name.
        /// </summary>
        private static Dictionary<string, Part> ReadForm(string contentType, byte[] body)
        {
            // ISO-8859-1 maps each byte to one char and back, so the content's bytes are kept as they are.
            Encoding bytes = Encoding.GetEncoding("ISO-8859-1");
            string boundary = "--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            var parts = new Dictionary<string, Part>();
            foreach (string section in bytes.GetString(body).Split(new[] { boundary }, StringSplitOptions.None).Skip(1))
            {
                int split = section.IndexOf("\r\n\r\n");
                if (split < 0)
                {
                    break; // the closing "--"
                }
                string headers = section.Substring(0, split);
                Match fileName = Regex.Match(headers, ";\\s*filename=\"?([^\";\r\n]*)");
                parts[Regex.Match(headers, ";\\s*name=\"?([^\";\r\n]*)").Groups[1].Value] = new Part
                {
                    FileName = fileName.Success ? fileName.Groups[1].Value : null,
                    Data = bytes.GetBytes(section.Substring(split + 4, section.Length - split - 6))
                };
            }
            return parts;
        }

        private static string Value(Dictionary<string, Part> form, string name)
        {
            return form.TryGetValue(name, out Part part) ? Encoding.UTF8.GetString(part.Data) : null;
        }
    }
}
