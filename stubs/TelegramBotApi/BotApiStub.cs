// Stand-in for the Telegram Bot API, so that the app's sign-in runs on a machine that can't reach Telegram.
// It plays one bot, whose token and username it is started with, on 127.0.0.1:
//   /bot{token}/getMe, /bot{token}/getUpdates, /bot{token}/sendMessage   the bot's side, as the app calls it
//   POST /user/send {id, first_name, username, text}                      a user sends the bot a message
//   GET  /user/sent                                                       what the bot has sent, oldest first
// Start: dotnet run --project stubs/TelegramBotApi -- <port> <bot token> <bot username>
// and point the app at it with TELEGRAM_API_BASE=http://127.0.0.1:<port>
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace TelegramBotApi;

public sealed class BotApiStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _token;
    private readonly string _username;
    private readonly List<JsonObject> _updates = new();
    private readonly JsonArray _sent = new();

    public BotApiStub(int port, string token, string username)
    {
        _token = token;
        _username = username;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public static async Task Main(string[] args)
    {
        if (args.Length != 3 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: TelegramBotApi <port> <bot token> <bot username>");
            Environment.Exit(2);
            return;
        }
        using var stub = new BotApiStub(port, args[1], args[2]);
        Console.WriteLine($"Telegram Bot API stand-in for @{args[2]} on http://127.0.0.1:{port}");
        await Task.Delay(Timeout.Infinite);
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
        int status = 200;
        JsonNode reply;
        if (path == "/user/send")
        {
            var m = JsonNode.Parse(body)!;
            lock (_updates)
            {
                int id = _updates.Count + 1;
                _updates.Add(new JsonObject
                {
                    ["update_id"] = id,
                    ["message"] = new JsonObject
                    {
                        ["message_id"] = id,
                        ["from"] = new JsonObject
                        {
                            ["id"] = m["id"]?.DeepClone(),
                            ["is_bot"] = false,
                            ["first_name"] = m["first_name"]?.DeepClone(),
                            ["username"] = m["username"]?.DeepClone(),
                        },
                        ["chat"] = new JsonObject { ["id"] = m["id"]?.DeepClone(), ["type"] = "private" },
                        ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        ["text"] = m["text"]?.DeepClone(),
                    },
                });
            }
            reply = Ok(true);
        }
        else if (path == "/user/sent")
        {
            lock (_sent) reply = _sent.DeepClone();
        }
        else if (path.StartsWith($"/bot{_token}/", StringComparison.Ordinal))
        {
            switch (path[($"/bot{_token}/".Length)..])
            {
                case "getMe":
                    // The real getMe reports the bot id given by the number before the colon in
                    // the token, and the bot's display name as first_name. This stub always
                    // answers with id 1 and puts the username in both name fields.
                    reply = Ok(new JsonObject { ["id"] = 1, ["is_bot"] = true, ["first_name"] = _username, ["username"] = _username });
                    break;
                case "getUpdates":
                    reply = Ok(await WaitForUpdates(ctx.Request.QueryString));
                    break;
                case "sendMessage":
                    var msg = JsonNode.Parse(body)!;
                    lock (_sent) _sent.Add(msg.DeepClone());
                    // The real sendMessage returns the sent Message with its own message_id, date
                    // and chat. Here the request body is echoed back as the result, and no field
                    // in it is checked.
                    reply = Ok(msg);
                    break;
                default:
                    (status, reply) = (404, Error(404, "Not Found"));
                    break;
            }
        }
        else
        {
            (status, reply) = (401, Error(401, "Unauthorized"));
        }

        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>The queued updates from offset on, waiting up to timeout seconds while there are none.</summary>
    private async Task<JsonArray> WaitForUpdates(System.Collections.Specialized.NameValueCollection query)
    {
        // Only the query-string offset and timeout are read. The real API also takes them from a
        // JSON or form body, and honours a limit parameter that this stub ignores.
        int offset = int.TryParse(query["offset"], out var o) ? o : 0;
        int timeout = int.TryParse(query["timeout"], out var t) ? t : 0;
        var deadline = DateTime.UtcNow.AddSeconds(timeout);
        while (true)
        {
            lock (_updates)
            {
                var pending = _updates.Where(u => u["update_id"]!.GetValue<int>() >= offset).ToList();
                if (pending.Count > 0 || DateTime.UtcNow >= deadline)
                    return new JsonArray(pending.Select(u => u.DeepClone()).ToArray());
            }
            await Task.Delay(100);
        }
    }

    private static JsonObject Ok(JsonNode? result) => new() { ["ok"] = true, ["result"] = result };

    private static JsonObject Error(int code, string description) =>
        new() { ["ok"] = false, ["error_code"] = code, ["description"] = description };

    public void Dispose() => _listener.Close();
}
