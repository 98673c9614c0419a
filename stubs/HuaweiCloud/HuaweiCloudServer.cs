// Stand-in for Huawei's sign-in service and Huawei Cloud Drive's REST service: one HTTP server on
// loopback with its state in memory, for runs and tests of the plug-in. Not the real services: the
// sign-in page signs its one user in at once, and the drive serves only the calls the plug-in makes
// (and PATCH, for making remote changes as another client of the drive would).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace HuaweiCloud
{
    public class HuaweiCloudServer
    {
        private const string FolderType = "application/vnd.huawei-apps.folder";
        private const string Files = "/drive/v1/files";
        private const string Uploads = "/upload/drive/v1/files";

        private readonly HttpListener m_listener = new HttpListener();
        private readonly object m_lock = new object();
        private readonly Dictionary<string, string> m_codes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_refreshTokens = new Dictionary<string, string>();
        private readonly HashSet<string> m_accessTokens = new HashSet<string>();
        private readonly Dictionary<string, Item> m_items = new Dictionary<string, Item>();
        private readonly List<JsonObject> m_changes = new List<JsonObject>();
        private readonly Dictionary<string, Upload> m_uploads = new Dictionary<string, Upload>();
        private int m_lastId;

        /// <summary>Serves on 127.0.0.1 at port, or at a free port for 0.</summary>
        public HuaweiCloudServer(int port)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Address = "http://127.0.0.1:" + port;
            UserName = "Drive User";
            Capacity = 1L << 40;
            PageSize = 100;
            m_items["root"] = new Item { Id = "root", FileName = string.Empty, MimeType = FolderType, Edited = DateTime.UtcNow };
            m_listener.Prefixes.Add(Address + "/");
            m_listener.Start();
            Task.Run(Serve);
        }

        public string Address { get; private set; }
        /// <summary>The signed-in user's display name.</summary>
        public string UserName { get; set; }
        /// <summary>The scope every sign-in gets; null grants the scope asked for.</summary>
        public string GrantedScope { get; set; }
        /// <summary>The drive's size in bytes.</summary>
        public long Capacity { get; set; }
        /// <summary>How many entries a page of files or changes holds.</summary>
        public int PageSize { get; set; }
        /// <summary>How many of the next folder listings answer 503, as a drive briefly out of service.</summary>
        public int FailListings { get; set; }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                lock (m_lock)
                {
                    reply = Route(context.Request, body.ToArray());
                }
            }
            catch (Exception e)
            {
                reply = Error(500, e.Message);
            }
            HttpListenerResponse response = context.Response;
            response.StatusCode = reply.Status;
            foreach (KeyValuePair<string, string> header in reply.Headers)
            {
                response.Headers[header.Key] = header.Value;
            }
            if (reply.ContentType != null)
            {
                response.ContentType = reply.ContentType;
            }
            response.ContentLength64 = reply.Body.Length;
            response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            response.Close();
        }

        private Reply Route(HttpListenerRequest request, byte[] body)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            NameValueCollection query = request.QueryString;
            if (path == "/oauth2/v3/authorize" && request.HttpMethod == "GET")
            {
                return Authorize(query);
            }
            if (path == "/oauth2/v3/token" && request.HttpMethod == "POST")
            {
                return Token(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
            }
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            // Access tokens are only ever added to this set, so each stays valid while the server
            // runs despite the 3600 in expires_in; Huawei's service stops accepting an access
            // token once it has expired.
            if (!authorization.StartsWith("Bearer ") || !m_accessTokens.Contains(authorization.Substring(7)))
            {
                return Error(401, "invalid_token");
            }
            Item item = null;
            foreach (string prefix in new[] { Files, Uploads })
            {
                if (path.StartsWith(prefix + "/"))
                {
                    m_items.TryGetValue(path.Substring(prefix.Length + 1), out item);
                    if (item == null)
                    {
                        return Error(404, "not_found");
                    }
                    path = prefix + "/{id}";
                }
            }
            Func<JsonObject> json = () => (JsonObject)JsonNode.Parse(body);
            switch (request.HttpMethod + " " + path)
            {
                case "GET /drive/v1/about":
                    return Reply.Json(200, new JsonObject
                    {
                        ["user"] = new JsonObject { ["displayName"] = UserName },
                        ["storageQuota"] = new JsonObject { ["userCapacity"] = Capacity, ["usedSpace"] = m_items.Values.Sum(i => i.Size) },
                    });
                case "GET " + Files:
                    return List(query);
                case "POST " + Files:
                    return CreateFolder(json());
                case "GET " + Files + "/{id}":
                    if (query["form"] == "content")
                    {
                        return new Reply(200) { ContentType = "application/octet-stream", Body = item.Content ?? new byte[0] };
                    }
                    return Reply.Json(200, item.Entry());
                case "DELETE " + Files + "/{id}":
                    Delete(item);
                    return new Reply(204);
                case "PATCH " + Files + "/{id}":
                    return Patch(item, json());
                case "GET /drive/v1/changes/getStartCursor":
                    return Reply.Json(200, new JsonObject { ["startCursor"] = m_changes.Count.ToString() });
                case "GET /drive/v1/changes":
                    return Changes(query);
                case "POST " + Uploads:
                    // Every POST opens a resumable session whatever uploadType is given; Huawei
                    // Drive also takes uploadType=content and multipart, which store the file from
                    // that one request.
                    JsonObject upload = json();
                    return OpenUpload(new Upload
                    {
                        FileName = (string)upload["fileName"],
                        ParentId = (string)upload["parentFolder"][0],
                        MimeType = (string)upload["mimeType"] ?? "application/octet-stream",
                        AutoRename = query["autoRename"] == "true",
                    });
                case "PUT " + Uploads + "/{id}":
                    return OpenUpload(new Upload { Target = item });
                case "PUT " + Uploads:
                    Upload session;
                    if (!m_uploads.TryGetValue(query["uploadId"] ?? string.Empty, out session))
                    {
                        return Error(404, "no_upload_session");
                    }
                    return Receive(query["uploadId"], session, request.Headers["Content-Range"], body);
            }
            return Error(404, "not_found");
        }

        /// <summary>The sign-in page: signs the user in at once and redirects with a new code.</summary>
        private Reply Authorize(NameValueCollection query)
        {
            // Only redirect_uri and response_type are checked: client_id is not, and a state
            // parameter is not passed back on the redirect, whereas Huawei's OAuth service rejects
            // an unknown client_id and, as OAuth 2.0 requires, returns state.
            string redirect = query["redirect_uri"];
            if (string.IsNullOrEmpty(redirect) || query["response_type"] != "code")
            {
                return Error(400, "invalid_request");
            }
            string code = NewToken();
            m_codes[code] = query["scope"] ?? string.Empty;
            Reply reply = new Reply(302);
            reply.Headers["Location"] = redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code;
            return reply;
        }

        /// <summary>Trades a code (once) or a refresh token for a new access token.</summary>
        private Reply Token(NameValueCollection form)
        {
            string scope;
            string refreshToken = form["refresh_token"];
            string code = form["code"];
            // The exchange asks for no client_id or client_secret and does not compare
            // redirect_uri with the one used at sign-in, while Huawei's token endpoint requires
            // the app's client credentials.
            if (form["grant_type"] == "authorization_code" && code != null && m_codes.Remove(code, out scope))
            {
                scope = GrantedScope ?? scope;
                refreshToken = NewToken();
                m_refreshTokens[refreshToken] = scope;
            }
            else if (form["grant_type"] != "refresh_token" || refreshToken == null || !m_refreshTokens.TryGetValue(refreshToken, out scope))
            {
                return Error(400, "invalid_grant");
            }
            string accessToken = NewToken();
            m_accessTokens.Add(accessToken);
            return Reply.Json(200, new JsonObject
            {
                ["access_token"] = accessToken,
                ["refresh_token"] = refreshToken,
                ["expires_in"] = 3600,
                ["scope"] = scope,
                ["token_type"] = "Bearer",
            });
        }

        /// <summary>The children of the folder named in "'id'in parentFolder", less the recycled.</summary>
        private Reply List(NameValueCollection query)
        {
            // Only the one form "'id' in parentFolder" is accepted, and a pageSize parameter is
            // ignored in favour of PageSize, whereas Huawei Drive's file list takes other query
            // conditions and a page size from the caller.
            Match match = Regex.Match(query["queryParam"] ?? string.Empty, @"^'([^']*)'\s*in\s+parentFolder$");
            if (!match.Success)
            {
                return Error(400, "invalid_query");
            }
            if (FailListings > 0)
            {
                FailListings--;
                return Error(503, "unavailable");
            }
            List<JsonNode> children = m_items.Values.Where(i => i.ParentId == match.Groups[1].Value && !i.Recycled)
                .Select(i => (JsonNode)i.Entry()).ToList();
            return Page("files", children, query["cursor"], null);
        }

        private Reply Changes(NameValueCollection query)
        {
            return Page("changes", m_changes.Select(c => c.DeepClone()).ToList(), query["cursor"], m_changes.Count.ToString());
        }

        /// <summary>
        /// One page from the offset in cursor, with nextCursor while more follow, else the
        /// newStartCursor where one is given.
        /// </summary>
        private Reply Page(string name, List<JsonNode> all, string cursor, string newStartCursor)
        {
            int start;
            int.TryParse(cursor, out start);
            JsonObject page = new JsonObject { [name] = new JsonArray(all.Skip(start).Take(PageSize).ToArray()) };
            if (start + PageSize < all.Count)
            {
                page["nextCursor"] = (start + PageSize).ToString();
            }
            else if (newStartCursor != null)
            {
                page["newStartCursor"] = newStartCursor;
            }
            return Reply.Json(200, page);
        }

        private Reply CreateFolder(JsonObject json)
        {
            string parentId = (string)json["parentFolder"][0];
            if (!m_items.ContainsKey(parentId))
            {
                return Error(404, "parent_not_found");
            }
            Item folder = Add(new Item { FileName = (string)json["fileName"], MimeType = FolderType, ParentId = parentId });
            return Reply.Json(200, folder.Entry());
        }

        private Reply Patch(Item item, JsonObject json)
        {
            if (json["fileName"] != null)
            {
                item.FileName = (string)json["fileName"];
            }
            if (json["parentFolder"] != null)
            {
                item.ParentId = (string)json["parentFolder"][0];
            }
            if (json["recycled"] != null)
            {
                item.Recycled = (bool)json["recycled"];
            }
            item.Edited = DateTime.UtcNow;
            Record(false, item);
            return Reply.Json(200, item.Entry());
        }

        private void Delete(Item item)
        {
            foreach (Item child in m_items.Values.Where(i => i.ParentId == item.Id).ToList())
            {
                Delete(child);
            }
            m_items.Remove(item.Id);
            Record(true, item);
        }

        private Reply OpenUpload(Upload upload)
        {
            string uploadId = NewToken();
            m_uploads[uploadId] = upload;
            Reply reply = Reply.Json(200, new JsonObject());
            reply.Headers["Location"] = Address + Uploads + "?uploadType=resume&uploadId=" + uploadId;
            return reply;
        }

        /// <summary>
        /// Takes the bytes of "Content-Range: bytes a-b/total"; 308 with the range held while bytes
        /// are missing, else the file is stored and its entry answered.
        /// </summary>
        private Reply Receive(string uploadId, Upload upload, string contentRange, byte[] body)
        {
            Match match = Regex.Match(contentRange ?? string.Empty, @"^bytes (\d+)-(\d+)/(\d+)$");
            if (!match.Success)
            {
                return Error(400, "invalid_range");
            }
            long first = long.Parse(match.Groups[1].Value);
            long total = long.Parse(match.Groups[3].Value);
            if (upload.Content == null || upload.Content.Length != total)
            {
                upload.Content = new byte[total];
                upload.Held = 0;
            }
            Array.Copy(body, 0, upload.Content, first, Math.Min(body.Length, total - first));
            if (first <= upload.Held)
            {
                upload.Held = Math.Max(upload.Held, first + body.Length);
            }
            if (upload.Held < total)
            {
                Reply more = new Reply(308);
                more.Headers["Range"] = "bytes=0-" + (upload.Held - 1);
                return more;
            }
            m_uploads.Remove(uploadId);
            Item file = upload.Target;
            if (file == null)
            {
                string name = upload.FileName;
                for (int n = 1; upload.AutoRename && m_items.Values.Any(i => i.ParentId == upload.ParentId && i.FileName == name && !i.Recycled); n++)
                {
                    name = upload.FileName + "(" + n + ")";
                }
                file = Add(new Item { FileName = name, MimeType = upload.MimeType, ParentId = upload.ParentId });
            }
            file.Content = upload.Content;
            file.Edited = DateTime.UtcNow;
            Record(false, file);
            return Reply.Json(200, file.Entry());
        }

        private Item Add(Item item)
        {
            item.Id = "F" + (++m_lastId);
            item.Edited = DateTime.UtcNow;
            m_items[item.Id] = item;
            if (item.MimeType == FolderType)
            {
                Record(false, item);
            }
            return item;
        }

        private void Record(bool deleted, Item item)
        {
            m_changes.Add(new JsonObject { ["deleted"] = deleted, ["file"] = item.Entry() });
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static Reply Error(int status, string error)
        {
            return Reply.Json(status, new JsonObject { ["error"] = error });
        }

        private class Item
        {
            public string Id;
            public string FileName;
            public string MimeType;
            public string ParentId;
            public DateTime Edited;
            public byte[] Content;
            public bool Recycled;

            public long Size
            {
                get { return Content == null ? 0 : Content.Length; }
            }

            public JsonObject Entry()
            {
                JsonObject entry = new JsonObject
                {
                    ["id"] = Id,
                    ["fileName"] = FileName,
                    ["mimeType"] = MimeType,
                    ["parentFolder"] = ParentId == null ? new JsonArray() : new JsonArray((JsonNode)ParentId),
                    ["editedTime"] = Edited.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["recycled"] = Recycled,
                };
                if (MimeType != FolderType)
                {
                    entry["size"] = Size;
                }
                return entry;
            }
        }

        private class Upload
        {
            public Item Target;
            public string FileName;
            public string ParentId;
            public string MimeType;
            public bool AutoRename;
            public byte[] Content;
            public long Held;
        }

        private class Reply
        {
            public Reply(int status)
            {
                Status = status;
                Headers = new Dictionary<string, string>();
                Body = new byte[0];
            }

            public int Status;
            public string ContentType;
            public byte[] Body;
            public Dictionary<string, string> Headers;

            public static Reply Json(int status, JsonNode json)
            {
                return new Reply(status) { ContentType = "application/json", Body = Encoding.UTF8.GetBytes(json.ToJsonString()) };
            }
        }
    }
}
