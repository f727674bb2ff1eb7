// Stand-in for the Finch backend server, written for this project's tests and example; the protocol is ours
// (README.md, "The Finch server stand-in"). JSON documents are kept as files in a data folder.
using System.Collections.Specialized;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FinchServer
{
    public static class Program
    {
        static string root;
        static string baseUrl;
        static readonly object fileLock = new object();
        static readonly List<WebSocket> sockets = new List<WebSocket>();

        public static void Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[1], out int port))
            {
                Console.Error.WriteLine("usage: FinchServer <data folder> <port>");
                Environment.Exit(2);
                return;
            }
            root = Path.GetFullPath(args[0]);
            baseUrl = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("Finch server stand-in listening on " + baseUrl);
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        static async Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
            if (path == "ws" && request.IsWebSocketRequest)
            {
                await ServeSocket(context);
                return;
            }
            (int status, string body) answer;
            try
            {
                answer = Answer(request, path);
            }
            catch (JsonException e)
            {
                answer = (400, Error("bad JSON body: " + e.Message));
            }
            catch (Exception e)
            {
                answer = (500, Error(e.Message));
            }
            var bytes = Encoding.UTF8.GetBytes(answer.body);
            var response = context.Response;
            response.StatusCode = answer.status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
            response.Close();
        }

        static (int, string) Answer(HttpListenerRequest request, string path)
        {
            if (path.EndsWith(".json"))
            {
                path = path[..^5];
            }
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(p => p == ".." || p == "." || p.Contains('\\')))
            {
                return (400, Error("bad path"));
            }
            path = string.Join("/", parts);
            string file = Path.Combine(root, path + ".json");
            string folder = Path.Combine(root, path);
            // variant id for /variants/<vid>/..., null elsewhere
            string vid = parts.Length > 2 && parts[0] == "variants" ? parts[1] : null;
            string body = request.HasEntityBody ? new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd() : "";
            lock (fileLock)
            {
                if (parts.Length > 0 && parts[0] == "generate_plan_jobs" && GeneratePlan.Answer(root, request.HttpMethod, parts, request.QueryString, body) is (int, string) plan)
                {
                    return plan;
                }
                switch (request.HttpMethod)
                {
                    case "GET":
                        if (vid != null && parts.Length == 3 && parts[2] == "manifest")
                        {
                            return (200, Manifest(vid));
                        }
                        if (File.Exists(file))
                        {
                            return (200, File.ReadAllText(file));
                        }
                        if (Directory.Exists(folder))
                        {
                            return (200, List(folder, request.QueryString));
                        }
                        // a collection of an existing document that holds nothing yet
                        if (parts.Length > 1 && File.Exists(Path.Combine(root, string.Join("/", parts[..^1]) + ".json")))
                        {
                            return (200, "[]");
                        }
                        return NotFound(path);
                    case "PUT":
                        JsonDocument.Parse(body).Dispose();
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.WriteAllText(file, body);
                        DataChanged(vid, parts);
                        return (200, Id(Guid.NewGuid().ToString()));
                    case "DELETE":
                        if (!File.Exists(file))
                        {
                            return NotFound(path);
                        }
                        File.Delete(file);
                        DataChanged(vid, parts);
                        return (200, Id(Guid.NewGuid().ToString()));
                    case "POST":
                        var document = JsonNode.Parse(body) as JsonObject;
                        if (document == null)
                        {
                            return (400, Error("the body must be a JSON object"));
                        }
                        string id = document["id"]?.ToString();
                        if (id == null)
                        {
                            // write the new id into the body as sent, as its first property
                            id = Guid.NewGuid().ToString();
                            int brace = body.IndexOf('{') + 1;
                            body = body[..brace] + Id(id)[1..^1] + (document.Count > 0 ? "," : "") + body[brace..];
                        }
                        if (id == "" || id == "." || id == ".." || id.Contains('/') || id.Contains('\\'))
                        {
                            return (400, Error("bad id"));
                        }
                        Directory.CreateDirectory(folder);
                        File.WriteAllText(Path.Combine(folder, id + ".json"), body);
                        if (vid != null && parts.Length == 3 && parts[2] == "actions")
                        {
                            Push(vid, "actions/" + id);
                        }
                        return (200, body);
                    default:
                        return (405, Error("method not allowed"));
                }
            }
        }

        // Documents directly in the folder, sorted by file name, filtered on top-level properties by the query
        static string List(string folder, NameValueCollection query)
        {
            var documents = new List<string>();
            foreach (string file in Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal))
            {
                string text = File.ReadAllText(file);
                using var document = JsonDocument.Parse(text);
                if (query.AllKeys.All(key => key == null || Matches(document.RootElement, key, query.GetValues(key))))
                {
                    documents.Add(text);
                }
            }
            return "[" + string.Join(",", documents) + "]";
        }

        // A string property must equal each value; an array property must contain each value
        static bool Matches(JsonElement element, string key, string[] values)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            var value = element.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)).Value;
            if (value.ValueKind == JsonValueKind.Undefined)
            {
                return false;
            }
            var items = value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Select(Text).ToList() : new List<string> { Text(value) };
            return values.All(items.Contains);
        }

        static string Text(JsonElement element)
        {
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }

        static string Manifest(string vid)
        {
            string data = Path.Combine(root, "variants", vid, "data");
            var entries = new JsonArray();
            if (Directory.Exists(data))
            {
                foreach (string file in Directory.GetFiles(data, "*.json", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    string relative = Path.GetRelativePath(data, file)[..^5].Replace('\\', '/');
                    entries.Add(new JsonObject { ["path"] = relative, ["url"] = baseUrl + "variants/" + vid + "/data/" + relative + ".json" });
                }
            }
            return entries.ToJsonString();
        }

        static void DataChanged(string vid, string[] parts)
        {
            if (vid != null && parts.Length > 3 && parts[2] == "data")
            {
                Push(vid, string.Join("/", parts.Skip(3)));
            }
        }

        // Sends the change event to every open socket; drops the ones that fail
        static void Push(string vid, string path)
        {
            var message = new JsonObject { ["type"] = "variantDataUpdated", ["variantId"] = vid, ["paths"] = new JsonArray(path) };
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToJsonString()));
            lock (sockets)
            {
                foreach (var socket in sockets.ToList())
                {
                    try
                    {
                        if (!socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000))
                        {
                            throw new TimeoutException();
                        }
                    }
                    catch (Exception)
                    {
                        sockets.Remove(socket);
                        socket.Abort();
                    }
                }
            }
        }

        // The push channel: the server only sends; what it receives is ignored until the client closes
        static async Task ServeSocket(HttpListenerContext context)
        {
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            lock (sockets)
            {
                sockets.Add(socket);
            }
            var buffer = new byte[4096];
            try
            {
                while ((await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)).MessageType != WebSocketMessageType.Close)
                {
                }
                lock (sockets)
                {
                    sockets.Remove(socket);
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception)
            {
            }
            lock (sockets)
            {
                sockets.Remove(socket);
            }
            socket.Dispose();
        }

        static (int, string) NotFound(string path)
        {
            return (404, Error("no document /" + path));
        }

        static string Error(string message)
        {
            return new JsonObject { ["error"] = message }.ToJsonString();
        }

        static string Id(string id)
        {
            return new JsonObject { ["id"] = id }.ToJsonString();
        }
    }
}
