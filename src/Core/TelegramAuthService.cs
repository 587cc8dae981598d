/*
 * Logs a desktop user in through a Telegram bot. A bot token is checked with getMe and saved as
 * JSON config. A short random session token goes into a t.me start link, and a background loop
 * long-polls getUpdates until a permitted sender posts a "/start" message containing that token.
 * That sender becomes AuthenticatedUser, is written to an auth file with a 30-day expiry, gets a
 * confirmation reply, and OnAuthenticated fires. Config must be loaded or saved before
 * StartPolling, because PollLoop returns at once while _config is null.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace LandaLio.Core;

/// <summary>Authenticated Telegram user profile.</summary>
public class TelegramUser
{
    public long   Id          { get; set; }
    public string FirstName   { get; set; } = "";
    public string? LastName   { get; set; }
    public string? Username   { get; set; }

    /// <summary>
    /// Uses FirstName alone when LastName is null or empty; otherwise joins the two with one space.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrEmpty(LastName) ? FirstName : $"{FirstName} {LastName}";
}

/// <summary>Persistent config stored in %APPDATA%\SoldedexMethod\config.json</summary>
public class SoldedexConfig
{
    public string   BotToken       { get; set; } = "";
    public string   BotUsername    { get; set; } = "";
    /// <summary>
    /// Null means no whitelist, so every sender is accepted both in PollLoop and in
    /// TryLoadSavedAuth; an empty array rejects every sender.
    /// </summary>
    public long[]?  AllowedUserIds { get; set; }
}

/// <summary>
/// Telegram-based authentication via getUpdates long-polling.
///
/// Flow:
///   1. App generates a random session token.
///   2. Deep-link opens Telegram: t.me/{BotUsername}?start={token}
///   3. User presses Start → Telegram sends "/start {token}" to the bot.
///   4. App detects the token in getUpdates → gets sender's user_id → authenticates.
///   5. Auth is persisted to disk for 30 days.
/// </summary>
public class TelegramAuthService : IDisposable
{
    /// <summary>
    /// Only SaveConfigAsync and PersistAuth create this directory; the readers just check whether
    /// their file exists.
    /// </summary>
    private static readonly string AppDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "SoldedexMethod");

    private static readonly string AuthFile   = Path.Combine(AppDataDir, "auth.json");
    private static readonly string ConfigFile = Path.Combine(AppDataDir, "config.json");

    /// <summary>
    /// One client is shared by all instances. Its 45-second timeout is longer than the 25-second
    /// long-poll timeout sent to getUpdates, so an idle poll normally returns an empty result
    /// before the client gives up.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(45) };

    /// <summary>
    /// The Bot API's base address: TELEGRAM_API_BASE when set (a stand-in on this machine), else Telegram's own.
    /// </summary>
    private static string ApiBase =>
        Environment.GetEnvironmentVariable("TELEGRAM_API_BASE") ?? "https://api.telegram.org";

    private SoldedexConfig?          _config;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Highest update_id seen so far. Each request asks for offset = this + 1, which confirms every
    /// earlier update to Telegram so it is not delivered again. It starts at 0, so the first
    /// request uses offset 1, and it is kept across StartPolling calls on the same instance.
    /// </summary>
    private int                     _lastUpdateId;

    public TelegramUser? AuthenticatedUser { get; private set; }
    public bool          IsAuthenticated   => AuthenticatedUser != null;
    public bool          IsConfigured      => _config != null && !string.IsNullOrEmpty(_config.BotToken);
    public string?       SessionToken      { get; private set; }
    public SoldedexConfig? Config           => _config;

    public event Action<TelegramUser>? OnAuthenticated;
    public event Action<string>?       OnStatusUpdate;
    public event Action<string>?       OnError;

    // ── Config ────────────────────────────────────────────────────────────────

    public bool TryLoadConfig()
    {
        try
        {
            // Returns false and leaves any earlier _config in place.
            if (!File.Exists(ConfigFile)) return false;
            var json = File.ReadAllText(ConfigFile);
            // Case-insensitive matching accepts the PascalCase names SaveConfigAsync writes as
            // well as camelCase keys. A parse exception leaves _config unchanged; a file without
            // BotToken replaces _config but returns false, and IsConfigured is then false too.
            _config = JsonSerializer.Deserialize<SoldedexConfig>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return _config != null && !string.IsNullOrEmpty(_config.BotToken);
        }
        catch { return false; }
    }

    /// <summary>
    /// The token is checked before anything is kept. Only when getMe yields a username is _config
    /// replaced and written. Every failure is reported through OnError and returns false.
    /// </summary>
    public async Task<bool> SaveConfigAsync(string botToken, long[]? allowedIds)
    {
        try
        {
            Directory.CreateDirectory(AppDataDir);
            // Verify token & get bot username
            var username = await FetchBotUsernameAsync(botToken);
            if (string.IsNullOrEmpty(username))
            {
                OnError?.Invoke("Bot tokenが無効です。BotFatherで確認してください。");
                return false;
            }
            // _config is replaced before the file write, so if the write throws, memory holds the
            // new config while the file does not.
            _config = new SoldedexConfig
            {
                BotToken       = botToken,
                BotUsername    = username,
                AllowedUserIds = allowedIds
            };
            var json = JsonSerializer.Serialize(_config,
                new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(ConfigFile, json);
            return true;
        }
        catch (Exception ex) { OnError?.Invoke("設定の保存に失敗: " + ex.Message); return false; }
    }

    /// <summary>
    /// Returns an empty string on any failure, whether network, a response without ok true, or a
    /// missing username. SaveConfigAsync reads that as an invalid token.
    /// </summary>
    private async Task<string> FetchBotUsernameAsync(string token)
    {
        try
        {
            var getMeJson = await _http.GetStringAsync($"{ApiBase}/bot{token}/getMe");
            var node = JsonNode.Parse(getMeJson);
            if (node?["ok"]?.GetValue<bool>() == true)
                return node["result"]?["username"]?.GetValue<string>() ?? "";
        }
        catch { }
        return "";
    }

    // ── Persisted auth ────────────────────────────────────────────────────────

    public bool TryLoadSavedAuth()
    {
        try
        {
            if (!File.Exists(AuthFile)) return false;
            var doc  = JsonNode.Parse(File.ReadAllText(AuthFile));
            if (doc == null) return false;

            // A missing expires becomes 0, which the current time always exceeds, so such a file
            // is deleted.
            var expires = doc["expires"]?.GetValue<long>() ?? 0;
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expires)
            {
                File.Delete(AuthFile);
                return false;
            }

            // Re-validate that saved user is still in the allowed list
            var userId = doc["id"]?.GetValue<long>() ?? 0;
            // An id of 0 fails without deleting the file, unlike an expired one.
            if (userId == 0) return false;
            // The whitelist is checked against whatever config is loaded at this moment; if
            // TryLoadConfig has not run, _config is null and any saved user is accepted.
            if (_config?.AllowedUserIds != null &&
                !Array.Exists(_config.AllowedUserIds, id => id == userId))
                return false;

            AuthenticatedUser = new TelegramUser
            {
                Id        = userId,
                FirstName = doc["firstName"]?.GetValue<string>() ?? "",
                LastName  = doc["lastName"]?.GetValue<string>(),
                Username  = doc["username"]?.GetValue<string>()
            };
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Overwrites any earlier auth file. Null LastName or Username is stored as JSON null and read
    /// back as null by TryLoadSavedAuth.
    /// </summary>
    private void PersistAuth(TelegramUser user)
    {
        Directory.CreateDirectory(AppDataDir);
        var doc = new JsonObject
        {
            ["id"]        = user.Id,
            ["firstName"] = user.FirstName,
            ["lastName"]  = user.LastName,
            ["username"]  = user.Username,
            ["expires"]   = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds()
        };
        File.WriteAllText(AuthFile, doc.ToJsonString());
    }

    // ── Session & Deep-Link ───────────────────────────────────────────────────

    /// <summary>Generates a random 8-char token and returns it.</summary>
    public string GenerateSessionToken()
    {
        // A Guid's 16 bytes encode to 24 Base64 characters ending in "==". Replacing '+' and '/'
        // leaves only letters and digits, which suit a start parameter. Dropping the padding
        // leaves 22 characters, so the slice always yields exactly 8.
        SessionToken = Convert.ToBase64String(Guid.NewGuid().ToByteArray())
            .Replace("+", "A")
            .Replace("/", "B")
            .Replace("=", "")
            [..8];
        return SessionToken;
    }

    /// <summary>Returns the Telegram deep-link that opens the bot with the session token.</summary>
    public string GetDeepLink() =>
        _config == null || string.IsNullOrEmpty(_config.BotUsername)
            ? ""
            : $"https://t.me/{_config.BotUsername}?start={SessionToken}";

    // ── Polling ───────────────────────────────────────────────────────────────

    public void StartPolling()
    {
        // Cancels any earlier loop first so only one loop advances _lastUpdateId.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Fire-and-forget. Events are raised on a thread-pool thread, so UI handlers have to
        // marshal to their own thread.
        _ = Task.Run(() => PollLoop(token));
    }

    public void StopPolling() => _cts?.Cancel();

    private async Task PollLoop(CancellationToken ct)
    {
        // Returns without raising any status event.
        if (_config == null) return;
        var botUrl = $"{ApiBase}/bot{_config.BotToken}";

        OnStatusUpdate?.Invoke("Telegramとの接続を確立中...");

        // Re-checked before every request, so a user set elsewhere, such as by TryLoadSavedAuth,
        // also ends the loop.
        while (!ct.IsCancellationRequested && !IsAuthenticated)
        {
            try
            {
                var url     = $"{botUrl}/getUpdates" +
                              $"?offset={_lastUpdateId + 1}&timeout=25" +
                              $"&allowed_updates=[\"message\"]";
                // An HttpClient timeout surfaces as TaskCanceledException too; only cancellation
                // ends the loop, and a timeout is retried as any other error.
                var json    = await _http.GetStringAsync(url, ct);
                var doc     = JsonNode.Parse(json);
                if (doc == null) continue;
                // A null body or a response without ok true is retried at once, with no delay.
                if (doc["ok"]?.GetValue<bool>() != true) continue;

                var updates = doc["result"]?.AsArray();
                // An empty result is the normal outcome when the 25-second long poll ends with no
                // messages.
                if (updates == null || updates.Count == 0) continue;

                foreach (var update in updates)
                {
                    if (update == null) continue;

                    var updateId = update["update_id"]?.GetValue<int>() ?? 0;
                    // Advanced before any filtering, so ignored and denied updates are confirmed
                    // on the next request as well.
                    if (updateId > _lastUpdateId) _lastUpdateId = updateId;

                    var msgNode = update["message"];
                    if (msgNode == null) continue;

                    var text   = msgNode["text"]?.GetValue<string>() ?? "";
                    var from   = msgNode["from"];
                    if (from == null) continue;

                    var userId   = from["id"]?.GetValue<long>() ?? 0;
                    var firstName = from["first_name"]?.GetValue<string>() ?? "";
                    var lastName  = from["last_name"]?.GetValue<string>();
                    var username  = from["username"]?.GetValue<string>();

                    // ── Whitelist check ───────────────────────────────────
                    if (_config.AllowedUserIds != null &&
                        !Array.Exists(_config.AllowedUserIds, id => id == userId))
                    {
                        // Any message from a sender outside the whitelist gets this reply, whether
                        // or not it carries the token.
                        await SendTelegramMessage(userId,
                            "❌ このアプリへのアクセス権がありません。\nAccess denied.");
                        continue;
                    }

                    // ── Token matched: authenticate user ──────────────────
                    var hasToken = !string.IsNullOrEmpty(SessionToken) &&
                                   text.Contains(SessionToken);
                    var isStart  = text.StartsWith("/start", StringComparison.OrdinalIgnoreCase);

                    if (hasToken && isStart)
                    {
                        var user = new TelegramUser
                        {
                            Id        = userId,
                            FirstName = firstName,
                            LastName  = lastName,
                            Username  = username
                        };

                        // Set before the reply and event, so IsAuthenticated is already true when
                        // OnAuthenticated handlers run.
                        AuthenticatedUser = user;
                        PersistAuth(user);

                        // Reply on Telegram to confirm login
                        await SendTelegramMessage(userId,
                            $"✅ 認証完了！\n\n" +
                            $"LANDALIO へようこそ、{user.DisplayName} さん！\n\n" +
                            $"アプリに戻って操作を続けてください 🎬");

                        OnAuthenticated?.Invoke(user);
                        // Cancels this loop's own token; the return below exits regardless.
                        StopPolling();
                        return;
                    }
                }
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (HttpRequestException)
            {
                // Waits 5 seconds before retrying; cancellation during the wait throws and ends
                // the loop.
                OnStatusUpdate?.Invoke("接続エラー — 再試行中...");
                try { await Task.Delay(5000, ct); } catch { break; }
            }
            catch (Exception ex)
            {
                // Timeouts, JSON parse errors and other failures wait 3 seconds before retrying.
                OnStatusUpdate?.Invoke($"エラー: {ex.Message}");
                try { await Task.Delay(3000, ct); } catch { break; }
            }
        }
    }

    /// <summary>
    /// All errors are swallowed and the response status is not read, so a failed reply never
    /// disturbs polling. A user id works as chat_id for that user's private chat with the bot.
    /// </summary>
    private async Task SendTelegramMessage(long chatId, string text)
    {
        try
        {
            if (_config == null) return;
            var url  = $"{ApiBase}/bot{_config.BotToken}/sendMessage";
            var body = new { chat_id = chatId, text };
            var json = JsonSerializer.Serialize(body);
            await _http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
        }
        catch { }
    }

    // ── Logout ────────────────────────────────────────────────────────────────

    public void Logout()
    {
        // Clearing SessionToken means a link generated earlier no longer matches. The config and
        // its file are kept.
        StopPolling();
        AuthenticatedUser = null;
        SessionToken      = null;
        if (File.Exists(AuthFile)) File.Delete(AuthFile);
    }

    public void Dispose()
    {
        // Only the cancellation source is released; the static HttpClient stays alive for other
        // instances.
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
