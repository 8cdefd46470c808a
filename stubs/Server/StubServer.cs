// Stand-in for the servers the program talks to, on 127.0.0.1 only: the OneDrive API (a drive held
// in memory, seeded from a local folder, with a second folder as the items shared with me), the
// Live token endpoint and the upload/schedule server that SendUDP posts recordings to.
// Usage: StubServer.exe <port> <seed folder> <shared folder> <page size> <access token> <upload folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class StubServer
    {
        class Item
        {
            public string Id, Name;
            public Item Parent;
            public byte[] Content; // null for a folder
            public List<Item> Children = new List<Item>();
            public DateTime Created = DateTime.UtcNow, Modified = DateTime.UtcNow;
        }

        class Session
        {
            public Item Parent;
            public string Name;
            public MemoryStream Received = new MemoryStream();
            public DateTime? Modified;
        }

        const string DriveId = "5d1c3a7e9b0f2468";
        readonly object drive = new object();
        readonly HttpListener listener = new HttpListener();
        readonly Item root, shared;
        readonly int pageSize;
        readonly string uploadDir, baseUrl;
        readonly HashSet<string> accessTokens = new HashSet<string>(), refreshTokens = new HashSet<string>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        int lastId;

        public StubServer(int port, string seedDir, string sharedDir, int pageSize, string token, string uploadDir)
        {
            this.pageSize = pageSize;
            this.uploadDir = uploadDir;
            accessTokens.Add(token);
            refreshTokens.Add(token);
            Directory.CreateDirectory(uploadDir);
            baseUrl = "http://127.0.0.1:" + port;
            root = Seed(new Item { Id = NewId(), Name = "root" }, seedDir);
            shared = Seed(new Item { Id = NewId(), Name = "shared" }, sharedDir);
            listener.Prefixes.Add(baseUrl + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: StubServer.exe <port> <seed folder> <shared folder> <page size> <access token> <upload folder>");
                Environment.Exit(2);
            }
            var server = new StubServer(int.Parse(args[0]), args[1], args[2], int.Parse(args[3]), args[4], args[5]);
            server.Start();
            Console.WriteLine("listening on " + server.baseUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        string NewId()
        {
            return DriveId.ToUpperInvariant() + "!" + Interlocked.Increment(ref lastId);
        }

        Item Seed(Item folder, string dir)
        {
            foreach (var sub in Directory.GetDirectories(dir))
                folder.Children.Add(Seed(new Item { Id = NewId(), Name = Path.GetFileName(sub), Parent = folder, Created = Directory.GetCreationTimeUtc(sub), Modified = Directory.GetLastWriteTimeUtc(sub) }, sub));
            foreach (var file in Directory.GetFiles(dir))
                folder.Children.Add(new Item { Id = NewId(), Name = Path.GetFileName(file), Parent = folder, Content = File.ReadAllBytes(file), Created = File.GetCreationTimeUtc(file), Modified = File.GetLastWriteTimeUtc(file) });
            return folder;
        }

        void Handle(HttpListenerContext context)
        {
            var req = context.Request;
            int status = 500;
            object answer = null;
            try
            {
                var raw = req.RawUrl.Split(new[] { '?' }, 2);
                var path = Uri.UnescapeDataString(raw[0]);
                var query = raw.Length > 1 ? raw[1].Split('&').Select(x => x.Split(new[] { '=' }, 2)).ToDictionary(x => x[0], x => x.Length > 1 ? Uri.UnescapeDataString(x[1].Replace('+', ' ')) : "") : new Dictionary<string, string>();
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    req.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                lock (drive)
                    status = Route(req, path, query, body, context.Response, out answer);
            }
            catch (Exception e)
            {
                answer = Error("generalException", e.Message);
            }
            try
            {
                context.Response.StatusCode = status;
                var bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer == null ? "" : answer.ToString());
                if (!(answer is byte[]) && answer != null)
                    context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        static JObject Error(string code, string message)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        }

        int Route(HttpListenerRequest req, string path, Dictionary<string, string> query, byte[] body, HttpListenerResponse res, out object answer)
        {
            string method = req.HttpMethod;
            if (path == "/oauth20_token.srf" && method == "POST")
                return Token(Encoding.UTF8.GetString(body), out answer);
            if (path == "/upload" && method == "POST")
                return Upload(req, body, out answer);
            if (path == "/schedule" && method == "GET")
                return Schedule(query, out answer);
            if (path.StartsWith("/upload-session/") && method == "PUT")
                return PutSession(path.Substring("/upload-session/".Length), req.Headers["Content-Range"], body, out answer);

            string token;
            var auth = req.Headers["Authorization"] ?? "";
            if (!query.TryGetValue("access_token", out token))
                token = auth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7) : null;
            if (token == null || !accessTokens.Contains(token))
            {
                answer = Error("unauthenticated", "The access token is missing or not valid.");
                return 401;
            }
            if (!path.StartsWith("/v1.0/"))
            {
                answer = Error("invalidRequest", "Unknown address.");
                return 400;
            }
            path = System.Text.RegularExpressions.Regex.Replace(path.Substring(5), "^/drives/[^/]+/", "/drive/");

            if (path == "/drive/sharedWithMe" && method == "GET")
            {
                answer = new JObject { ["value"] = new JArray(shared.Children.Select(x => ItemJson(x))) };
                return 200;
            }

            // (base item, path below it, what follows): /drive/root:{path}:{suffix},
            // /drive/items/{id}:/{name}:{suffix} and /drive/items/{id}/children/{name}/content.
            Item start;
            string rel = "", suffix;
            if (path.StartsWith("/drive/root"))
            {
                start = root;
                suffix = path.Substring("/drive/root".Length);
            }
            else if (path.StartsWith("/drive/items/"))
            {
                var rest = path.Substring("/drive/items/".Length);
                int end = rest.IndexOfAny(new[] { '/', ':' });
                var id = end < 0 ? rest : rest.Substring(0, end);
                suffix = end < 0 ? "" : rest.Substring(end);
                start = Find(root, id) ?? Find(shared, id);
                var m = System.Text.RegularExpressions.Regex.Match(suffix, "^/children/([^/]+)(/content)$");
                if (m.Success)
                {
                    rel = m.Groups[1].Value;
                    suffix = m.Groups[2].Value;
                }
            }
            else
            {
                answer = Error("invalidRequest", "Unknown address.");
                return 400;
            }
            if (suffix.StartsWith(":"))
            {
                int end = suffix.IndexOf(':', 1);
                rel = end < 0 ? suffix.Substring(1) : suffix.Substring(1, end - 1);
                suffix = end < 0 ? "" : suffix.Substring(end + 1);
            }
            var names = rel.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Item parent = start == null ? null : Walk(start, names.Take(Math.Max(0, names.Length - 1)));
            Item item = parent == null ? null : names.Length == 0 ? start : Walk(parent, names.Skip(names.Length - 1));

            if (method == "PUT" && suffix == "/content" && parent != null && names.Length > 0)
            {
                answer = ItemJson(Store(parent, names.Last(), body, null));
                return 201;
            }
            if (method == "POST" && suffix == "/upload.createSession" && parent != null && names.Length > 0)
            {
                var session = new Session { Parent = parent, Name = names.Last() };
                var request = body.Length > 0 ? JObject.Parse(Encoding.UTF8.GetString(body)) : new JObject();
                var modified = request.SelectToken("item.fileSystemInfo.lastModifiedDateTime");
                if (modified != null)
                    session.Modified = DateTime.Parse(modified.ToString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                var key = Guid.NewGuid().ToString("N");
                sessions[key] = session;
                // Sessions are kept until their last fragment arrives and never expire, although
                // an expirationDateTime is reported; the service drops an upload session once its
                // expiration time has passed.
                answer = new JObject { ["uploadUrl"] = baseUrl + "/upload-session/" + key, ["expirationDateTime"] = Time(DateTime.UtcNow.AddDays(1)), ["nextExpectedRanges"] = new JArray("0-") };
                return 200;
            }
            if (item == null)
            {
                answer = Error("itemNotFound", "Item does not exist");
                return 404;
            }
            // The value of select is ignored and only the id comes back, whereas the OneDrive API
            // returns the properties the select names.
            if (method == "GET" && suffix == "" && query.ContainsKey("select"))
            {
                answer = new JObject { ["@odata.context"] = baseUrl + "/v1.0/$metadata#items/$entity", ["id"] = item.Id };
                return 200;
            }
            if (method == "GET" && suffix == "")
            {
                var json = ItemJson(item);
                // The value of expand is ignored: a folder always gets the first page of its
                // children as value.
                if (query.ContainsKey("expand") && item.Content == null)
                    Page(json, item.Children, query, "/drive/items/" + item.Id + "/children?", token);
                answer = json;
                return 200;
            }
            if (method == "GET" && suffix == "/children")
            {
                answer = Page(new JObject(), item.Children, query, "/drive/items/" + item.Id + "/children?", token);
                return 200;
            }
            if (method == "GET" && suffix == "/view.search" && query.ContainsKey("q"))
            {
                var q = query["q"].ToLowerInvariant();
                var found = All(item).Where(x => x.Name.ToLowerInvariant().Contains(q) || (x.Content != null && Encoding.UTF8.GetString(x.Content).ToLowerInvariant().Contains(q))).ToList();
                var json = new JObject { ["@search.approximateCount"] = found.Count };
                answer = Page(json, found, query, "/drive/root/view.search?q=" + Uri.EscapeDataString(query["q"]) + "&", token);
                return 200;
            }
            if (method == "GET" && suffix == "/content" && item.Content != null)
                return Content(item.Content, req.Headers["Range"], res, out answer);
            if (method == "POST" && suffix == "/children" && item.Content == null)
            {
                var name = (string)JObject.Parse(Encoding.UTF8.GetString(body))["name"];
                if (Walk(item, new[] { name }) != null)
                {
                    answer = Error("nameAlreadyExists", "An item with this name already exists.");
                    return 409;
                }
                var folder = new Item { Id = NewId(), Name = name, Parent = item };
                item.Children.Add(folder);
                answer = ItemJson(folder);
                return 201;
            }
            if (method == "PATCH" && suffix == "" && item != root)
            {
                // Only parentReference is read, so a name in the body does not rename the item, as
                // it would in the OneDrive API.
                var to = JObject.Parse(Encoding.UTF8.GetString(body))["parentReference"];
                Item target = to["id"] != null ? Find(root, (string)to["id"])
                    : Walk(root, ((string)to["path"]).Replace("/drive/root:", "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
                if (target == null || target.Content != null || All(item).Contains(target) || target == item)
                {
                    answer = Error("invalidRequest", "The new parent is not a folder that can hold the item.");
                    return 400;
                }
                item.Parent.Children.Remove(item);
                item.Parent = target;
                target.Children.Add(item);
                item.Modified = DateTime.UtcNow;
                answer = ItemJson(item);
                return 200;
            }
            if (method == "DELETE" && suffix == "" && item != root)
            {
                // The item and everything below it are dropped at once, whereas OneDrive moves a
                // deleted item to its recycle bin.
                item.Parent.Children.Remove(item);
                answer = null;
                return 204;
            }
            answer = Error("invalidRequest", "Unknown request.");
            return 400;
        }

        static Item Walk(Item from, IEnumerable<string> names)
        {
            foreach (var name in names)
            {
                from = from.Children.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (from == null)
                    return null;
            }
            return from;
        }

        static IEnumerable<Item> All(Item folder)
        {
            return folder.Children.SelectMany(x => new[] { x }.Concat(All(x)));
        }

        Item Find(Item folder, string id)
        {
            return folder.Id == id ? folder : All(folder).FirstOrDefault(x => x.Id == id);
        }

        Item Store(Item parent, string name, byte[] content, DateTime? modified)
        {
            var item = Walk(parent, new[] { name });
            if (item == null)
                parent.Children.Add(item = new Item { Id = NewId(), Name = name, Parent = parent });
            item.Content = content;
            item.Modified = modified ?? DateTime.UtcNow;
            return item;
        }

        /// <summary>Adds one page of items from "skip" as value, and an absolute nextLink where more follow.</summary>
        JObject Page(JObject json, List<Item> items, Dictionary<string, string> query, string next, string token)
        {
            string skipText;
            int skip = query.TryGetValue("skip", out skipText) ? int.Parse(skipText) : 0;
            var sorted = items.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
            json["value"] = new JArray(sorted.Skip(skip).Take(pageSize).Select(x => ItemJson(x)));
            if (skip + pageSize < sorted.Count)
                json["@odata.nextLink"] = baseUrl + "/v1.0" + next + "skip=" + (skip + pageSize) + "&access_token=" + Uri.EscapeDataString(token);
            return json;
        }

        static int Content(byte[] content, string range, HttpListenerResponse res, out object answer)
        {
            if (string.IsNullOrEmpty(range))
            {
                answer = content;
                return 200;
            }
            var m = System.Text.RegularExpressions.Regex.Match(range, @"bytes=(\d+)-(\d*)");
            long from = long.Parse(m.Groups[1].Value);
            long to = m.Groups[2].Value == "" ? content.Length - 1 : Math.Min(long.Parse(m.Groups[2].Value), content.Length - 1);
            if (!m.Success || from >= content.Length || to < from)
            {
                answer = Error("invalidRange", "The range cannot be satisfied.");
                return 416;
            }
            var part = new byte[to - from + 1];
            Array.Copy(content, from, part, 0, part.Length);
            res.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + content.Length;
            answer = part;
            return 206;
        }

        int PutSession(string key, string contentRange, byte[] body, out object answer)
        {
            Session session;
            if (!sessions.TryGetValue(key, out session))
            {
                answer = Error("itemNotFound", "The upload session does not exist.");
                return 404;
            }
            var m = System.Text.RegularExpressions.Regex.Match(contentRange ?? "", @"bytes (\d+)-(\d+)/(\d+)");
            if (!m.Success || long.Parse(m.Groups[1].Value) != session.Received.Length || long.Parse(m.Groups[2].Value) - long.Parse(m.Groups[1].Value) + 1 != body.Length)
            {
                answer = Error("invalidRange", "Expected the range from " + session.Received.Length);
                return 416;
            }
            session.Received.Write(body, 0, body.Length);
            if (session.Received.Length < long.Parse(m.Groups[3].Value))
            {
                answer = new JObject { ["expirationDateTime"] = Time(DateTime.UtcNow.AddDays(1)), ["nextExpectedRanges"] = new JArray(session.Received.Length + "-") };
                return 202;
            }
            sessions.Remove(key);
            answer = ItemJson(Store(session.Parent, session.Name, session.Received.ToArray(), session.Modified));
            return 201;
        }

        /// <summary>
        /// Only the refresh_token grant is served, and no client_id or secret is read, while the
        /// Live token endpoint also serves the authorization_code grant and requires the client id.
        /// </summary>
        int Token(string form, out object answer)
        {
            var fields = form.Split('&').Select(x => x.Split(new[] { '=' }, 2)).ToDictionary(x => x[0], x => x.Length > 1 ? Uri.UnescapeDataString(x[1].Replace('+', ' ')) : "");
            string refresh;
            if (!fields.TryGetValue("grant_type", out refresh) || refresh != "refresh_token" || !fields.TryGetValue("refresh_token", out refresh) || !refreshTokens.Contains(refresh))
            {
                answer = new JObject { ["error"] = "invalid_grant", ["error_description"] = "The refresh token is not valid." };
                return 400;
            }
            // Issued tokens are never removed, so they stay valid for the whole run despite the
            // reported expires_in of 3600; access tokens from the Live endpoint expire after that
            // time.
            var access = "at-" + Guid.NewGuid().ToString("N");
            refresh = "rt-" + Guid.NewGuid().ToString("N");
            accessTokens.Add(access);
            refreshTokens.Add(refresh);
            answer = new JObject { ["token_type"] = "bearer", ["expires_in"] = 3600, ["scope"] = "onedrive.readwrite offline_access", ["access_token"] = access, ["refresh_token"] = refresh, ["user_id"] = DriveId };
            return 200;
        }

        int Upload(HttpListenerRequest req, byte[] body, out object answer)
        {
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllBytes(Path.Combine(uploadDir, id + ".bin"), body);
            File.WriteAllText(Path.Combine(uploadDir, id + ".json"), new JObject { ["uparam1"] = req.Headers["uparam1"], ["uparam3"] = req.Headers["uparam3"], ["size"] = body.Length }.ToString());
            answer = new JObject { ["scheduleId"] = id };
            return 200;
        }

        int Schedule(Dictionary<string, string> query, out object answer)
        {
            string id, size;
            query.TryGetValue("scheduleid", out id);
            query.TryGetValue("filesize", out size);
            var held = Path.Combine(uploadDir, (id ?? "") + ".bin");
            if (id == null || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(held) || new FileInfo(held).Length.ToString() != size)
            {
                answer = new JObject { ["result"] = "no upload of that id and size" };
                return 400;
            }
            File.WriteAllText(Path.Combine(uploadDir, id + ".schedule"), string.Join("&", query.Select(x => x.Key + "=" + x.Value)));
            answer = new JObject { ["result"] = "scheduled", ["scheduleId"] = id };
            return 200;
        }

        static string Time(DateTime utc)
        {
            return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        static string PathOf(Item item)
        {
            var names = new List<string>();
            for (var x = item; x.Parent != null; x = x.Parent)
                names.Insert(0, x.Name);
            return "/" + string.Join("/", names);
        }

        JObject ItemJson(Item item)
        {
            var identity = new JObject
            {
                ["application"] = new JObject { ["displayName"] = "OneDrive stub server", ["id"] = "44048800" },
                ["user"] = new JObject { ["displayName"] = "Stub Server User", ["id"] = DriveId },
            };
            var json = new JObject
            {
                ["@odata.context"] = baseUrl + "/v1.0/$metadata#drives('" + DriveId + "')/items/$entity",
                ["createdBy"] = identity,
                ["createdDateTime"] = Time(item.Created),
                ["cTag"] = "adDo" + item.Id.Replace("!", "") + "NjM4" + item.Modified.Ticks,
                ["eTag"] = "aNUQxQzNBN0U5QjBGMjQ2OCE" + item.Id.Replace("!", "") + "." + item.Modified.Ticks,
                ["id"] = item.Id,
                ["lastModifiedBy"] = identity.DeepClone(),
                ["lastModifiedDateTime"] = Time(item.Modified),
                ["name"] = item.Name,
                ["size"] = item.Content != null ? item.Content.LongLength : All(item).Sum(x => x.Content == null ? 0 : x.Content.LongLength),
                ["webUrl"] = "https://onedrive.example/redir?resid=" + item.Id,
                ["fileSystemInfo"] = new JObject { ["createdDateTime"] = Time(item.Created), ["lastModifiedDateTime"] = Time(item.Modified) },
            };
            if (item.Parent != null)
                json["parentReference"] = new JObject { ["driveId"] = DriveId, ["driveType"] = "personal", ["id"] = item.Parent.Id, ["path"] = "/drive/root:" + (item.Parent.Parent == null ? "" : PathOf(item.Parent)) };
            else
                json["root"] = new JObject();
            if (item.Content == null)
            {
                json["folder"] = new JObject { ["childCount"] = item.Children.Count, ["view"] = new JObject { ["viewType"] = "thumbnails", ["sortBy"] = "name", ["sortOrder"] = "ascending" } };
                return json;
            }
            double duration = Duration(item.Content);
            using (var sha1 = SHA1.Create())
                json["file"] = new JObject
                {
                    ["mimeType"] = duration > 0 ? "video/mp2t" : "application/octet-stream",
                    ["hashes"] = new JObject { ["sha1Hash"] = BitConverter.ToString(sha1.ComputeHash(item.Content)).Replace("-", ""), ["crc32Hash"] = Crc32(item.Content).ToString("X8") },
                };
            if (duration > 0)
                json["duration"] = duration;
            return json;
        }

        static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        /// <summary>Seconds from the first TOT to the last of an MPEG-TS file, 0 for anything else.</summary>
        static double Duration(byte[] ts)
        {
            DateTime? first = null, last = null;
            for (int i = 0; i + 188 <= ts.Length && ts[i] == 0x47; i += 188)
            {
                if ((((ts[i + 1] & 0x1F) << 8) | ts[i + 2]) != 0x14 || ts[i + 5] != 0x73)
                    continue;
                Func<byte, int> bcd = b => (b >> 4) * 10 + (b & 0x0F);
                var time = new DateTime(1858, 11, 17).AddDays((ts[i + 8] << 8) | ts[i + 9]).Add(new TimeSpan(bcd(ts[i + 10]), bcd(ts[i + 11]), bcd(ts[i + 12])));
                first = first ?? time;
                last = time;
            }
            return first == null ? 0 : (last.Value - first.Value).TotalSeconds;
        }
    }
}
