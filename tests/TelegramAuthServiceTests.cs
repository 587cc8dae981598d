/*
 * Exercises TelegramAuthService end to end against an in-process BotApiStub. Once, before any
 * test, a module initializer redirects the application data folder to a temp folder of this
 * process. Each test's constructor then starts a stub on a free loopback port and sets
 * TELEGRAM_API_BASE to it. After each test, every service made through Service is disposed, then
 * the stub, and the SoldedexMethod folder is deleted so no saved config or sign-in carries into
 * the next test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using LandaLio.Core;
using TelegramBotApi;
using Xunit;

namespace LandaLio.Tests;

/// <summary>
/// The real TelegramAuthService against the Bot API stand-in, one stand-in a test. config.json and
/// auth.json go to a folder of the test run's own, not the user's.
/// </summary>
public class TelegramAuthServiceTests : IDisposable
{
    private const string Token = "123456:stand-in";
    /// <summary>
    /// The process id keeps parallel test runs from sharing one folder.
    /// </summary>
    private static readonly string AppData = Path.Combine(Path.GetTempPath(), "landalio-tests-" + Environment.ProcessId);
    private static readonly string AuthFile = Path.Combine(AppData, "SoldedexMethod", "auth.json");
    private static readonly string ConfigFile = Path.Combine(AppData, "SoldedexMethod", "config.json");
    private static readonly HttpClient Http = new();

    private readonly BotApiStub _stub;
    private readonly string _base;
    private readonly List<TelegramAuthService> _services = new();

    /// <summary>
    /// A module initializer runs once when the test assembly loads, before any test creates a
    /// service.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepConfigOutOfTheUsersFolder()
    {
        // The folder must exist: an application data folder that does not reads as "".
        Directory.CreateDirectory(AppData);
        // On Linux, .NET resolves the application data folder from XDG_CONFIG_HOME, which moves it
        // to where these tests look for their files.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }

    public TelegramAuthServiceTests()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped so the stub can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _stub = new BotApiStub(port, Token, "soldedex_test_bot");
        _base = $"http://127.0.0.1:{port}";
        // xUnit makes a new instance for each test, so each test points the variable at its own
        // stub.
        Environment.SetEnvironmentVariable("TELEGRAM_API_BASE", _base);
    }

    public void Dispose()
    {
        // Services are disposed before the stub they talk to is closed.
        _services.ForEach(s => s.Dispose());
        _stub.Dispose();
        // Only the SoldedexMethod subfolder is removed; the per-process folder stays for the next
        // test.
        if (Directory.Exists(Path.GetDirectoryName(AuthFile))) Directory.Delete(Path.GetDirectoryName(AuthFile)!, true);
    }

    [Fact]
    public async Task SetUp_SavesTheBotsUsernameOnlyForAWorkingToken()
    {
        var service = Service();
        var errors = new List<string>();
        service.OnError += errors.Add;

        // The stub answers a wrong token with 401. That must raise exactly one OnError and write
        // no config.
        Assert.False(await service.SaveConfigAsync("999:wrong", null));
        Assert.Single(errors);
        Assert.False(File.Exists(ConfigFile));

        // With the stub's token, the config is saved with 42 as the only allowed user id.
        Assert.True(await service.SaveConfigAsync(Token, new[] { 42L }));
        var saved = JsonNode.Parse(File.ReadAllText(ConfigFile))!;
        Assert.Equal("soldedex_test_bot", saved["BotUsername"]!.GetValue<string>());
        Assert.True(Service().TryLoadConfig());
    }

    [Fact]
    public async Task SignIn_StartWithTheSessionTokenSignsInUntilLogout()
    {
        var service = await Configured(new[] { 42L });
        var signedIn = new TaskCompletionSource<TelegramUser>();
        service.OnAuthenticated += u => signedIn.TrySetResult(u);
        var token = service.GenerateSessionToken();
        // The link uses the bot username saved from the stub's getMe.
        Assert.Equal($"https://t.me/soldedex_test_bot?start={token}", service.GetDeepLink());
        service.StartPolling();

        // The message goes through the stub's /user/send, so the service only sees it by polling
        // getUpdates.
        await UserSends(42, "Aiko", "/start " + token);
        var user = await signedIn.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(42, user.Id);
        Assert.True(service.IsAuthenticated);

        // A fresh service has to load both the config and the auth file saved by the first one.
        var next = Service();
        Assert.True(next.TryLoadConfig());
        Assert.True(next.TryLoadSavedAuth());
        Assert.Equal("Aiko", next.AuthenticatedUser!.DisplayName);

        next.Logout();
        Assert.False(File.Exists(AuthFile));
        Assert.False(Service().TryLoadSavedAuth());
    }

    [Fact]
    public async Task SignIn_RefusesUsersOffTheListAndMessagesWithoutStartAndToken()
    {
        var service = await Configured(new[] { 42L });
        var token = service.GenerateSessionToken();
        service.StartPolling();

        // A bare /start, the token without /start, and an unlisted user with a valid token must
        // each fail to sign in.
        await UserSends(42, "Aiko", "/start");
        await UserSends(42, "Aiko", "hello " + token);
        await UserSends(7, "Mallory", "/start " + token);

        // Updates are handled in order, so once the denial is sent the two before it were read too.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        JsonArray sent;
        // Polls what the bot has sent until something arrives or 10 seconds pass.
        while ((sent = (await Http.GetFromJsonAsync<JsonArray>(_base + "/user/sent"))!).Count == 0 && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        var reply = Assert.Single(sent)!;
        // Only the unlisted user (id 7) is sent a reply, which is addressed to that user's chat.
        Assert.Equal(7, reply["chat_id"]!.GetValue<long>());
        Assert.Contains("Access denied", reply["text"]!.GetValue<string>());
        Assert.False(service.IsAuthenticated);
        Assert.False(File.Exists(AuthFile));
    }

    [Fact]
    public void SavedAuth_IsRefusedAndDeletedOnceExpired()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AuthFile)!);
        // The expiry is written as Unix seconds one minute in the past.
        File.WriteAllText(AuthFile, $"{{\"id\":42,\"firstName\":\"Aiko\",\"expires\":{DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds()}}}");

        Assert.False(Service().TryLoadSavedAuth());
        Assert.False(File.Exists(AuthFile));
    }

    private TelegramAuthService Service()
    {
        var service = new TelegramAuthService();
        _services.Add(service);
        return service;
    }

    private async Task<TelegramAuthService> Configured(long[] allowedIds)
    {
        var service = Service();
        Assert.True(await service.SaveConfigAsync(Token, allowedIds));
        return service;
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws if the stub does not answer with a success status.
    /// </summary>
    private async Task UserSends(long id, string firstName, string text) =>
        (await Http.PostAsJsonAsync(_base + "/user/send", new { id, first_name = firstName, username = firstName.ToLowerInvariant(), text }))
            .EnsureSuccessStatusCode();
}
