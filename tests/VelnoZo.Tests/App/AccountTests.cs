/*
 * Exercises AccountClient, AccountSession, SafetyClient, BlockListStore and BotCommand against
 * LoopbackService, a local HTTP server built from a handler that returns a status and body. It
 * records each request as method, path and body. Saved sessions and block entries share one
 * process-wide profile folder, so the last test removes the entry it adds. The xUnit collection
 * keeps these tests from running in parallel with other tests of the same collection.
 */
using VelnoZo.Data;
using VelnoZo.Services;

namespace VelnoZo.Tests.App;

// Account jobs through the client files, with the profile folder moved into a temp folder.
[Collection("profile folder")]
public sealed class AccountTests
{
    /// <summary>
    /// The static constructor runs once, before any test in this class, and sets the variable for
    /// the whole process.
    /// </summary>
    static AccountTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("velnozo-profile-").FullName);

    [Fact]
    public async Task SignInSavesTheSessionAndAWrongPasswordIsRefused()
    {
        // Only a body containing the exact right-password JSON pair gets 200 and a session;
        // anything else gets 401 with a message.
        using var service = new LoopbackService((request, body) => body.Contains("\"password\":\"right-password\"")
            ? (200, "{\"token\":\"t-1\",\"account\":\"me@example.com\",\"accountId\":\"0123456789abcdef0123456789abcdef\",\"nickname\":\"小明\",\"expiresUtc\":\"2099-01-01T00:00:00Z\"}")
            : (401, "{\"message\":\"账号或密码不对\"}"));

        var wrong = await AccountClient.LoginAsync("me@example.com", "wrong-password", service.Root);
        Assert.False(wrong.Ok);
        // The server's message field is what LoginAsync reports on refusal.
        Assert.Equal("账号或密码不对", wrong.Message);

        var call = await AccountClient.LoginAsync("me@example.com", "right-password", service.Root, deviceId: "pc-1");
        Assert.True(call.Ok, call.Message);
        // deviceId travels in the JSON body of the login request.
        Assert.Contains("\"deviceId\":\"pc-1\"", service.Requests.Last());
        new AccountSession { Token = call.Token, Account = call.Account, AccountId = call.AccountId, Nickname = call.Nickname }.Save();
        var saved = AccountSession.TryLoad();
        Assert.Equal(("t-1", "小明"), (saved!.Token, saved.Nickname));
    }

    [Fact]
    public async Task SignOutClearsTheSessionEvenWhenTheServerIsGone()
    {
        new AccountSession { Token = "t-2", Account = "me@example.com" }.Save();
        // FreePort gives a port with nothing listening, so the call fails; LogoutAsync still
        // clears the saved session and returns a warning.
        var warning = await AccountClient.LogoutAsync(AccountSession.TryLoad()!, "http://127.0.0.1:" + LoopbackService.FreePort());
        Assert.NotNull(warning);
        Assert.Null(AccountSession.TryLoad());
    }

    [Fact]
    public async Task DevicesListKeepsNamedRowsAndSaysSignInOn401()
    {
        // Only the token good gets the list; any other gets 401 with an empty body.
        using var service = new LoopbackService((request, _) => request.Headers["Authorization"] == "Bearer good"
            ? (200, "{\"devices\":[{\"name\":\"客厅电脑\",\"platform\":\"windows\",\"online\":true,\"addresses\":[\"192.168.1.5\",\"8.8.8.8\"],\"port\":47651},{\"name\":\"\",\"platform\":\"ios\",\"port\":null}]}")
            : (401, ""));

        var list = await AccountClient.DevicesAsync("good", service.Root);
        var row = Assert.Single(list.Rows);
        Assert.Equal(("客厅电脑", true, 47651), (row.Name, row.Online, row.Port));
        Assert.Equal(["192.168.1.5"], row.Addresses);
        Assert.Equal("请先登录", (await AccountClient.DevicesAsync("bad", service.Root)).Message);
    }

    [Fact]
    public void BotCommandsWithTextWhereANumberBelongsAreRefusedWithTheirError()
    {
        string Refusal(string json)
        {
            using var body = System.Text.Json.JsonDocument.Parse(json);
            Assert.False(VelnoZo.Core.BotCommand.TryNormalize(body.RootElement, out _, out _, out var error));
            return error;
        }
        // Each value has the wrong JSON kind, a string or a boolean where a number belongs, and
        // each action reports its own error.
        Assert.Equal("缺少音量", Refusal("{\"action\":\"volume\",\"level\":\"50\"}"));
        Assert.Equal("列表里没有这一条", Refusal("{\"action\":\"play\",\"playlistIndex\":\"2\"}"));
        Assert.Equal("缺少时间", Refusal("{\"action\":\"seek\",\"seconds\":true}"));
    }

    [Fact]
    public async Task BlockingAndUnblockingKeepTheLocalListInStep()
    {
        // POST gets 201 and every other method 204, both with empty bodies.
        using var service = new LoopbackService((request, _) => (request.HttpMethod == "POST" ? 201 : 204, ""));

        var blocked = await SafetyClient.BlockAsync("t", service.Root, "friend-1");
        Assert.True(blocked.Ok);
        Assert.True(BlockListStore.Contains("friend-1"));

        var unblocked = await SafetyClient.UnblockAsync("t", service.Root, "friend-1");
        Assert.True(unblocked.Ok);
        Assert.False(BlockListStore.Contains("friend-1"));
        // A DELETE has no body, hence the trailing space after its path.
        Assert.Equal(["POST /api/blocks {\"userId\":\"friend-1\"}", "DELETE /api/blocks/friend-1 "], service.Requests);
    }

    [Fact]
    public async Task ARefusedCallCarriesItsStatusAndOfflineTheLocalBlockListServes()
    {
        using var service = new LoopbackService((_, _) => (400, "{\"message\":\"说明太长\"}"));
        var refused = await SafetyClient.ReportAsync("t", service.Root, "user", "friend-2", "骚扰", "很长的说明");
        Assert.Equal((false, 400), (refused.Ok, refused.Status));
        // EndsWith rather than Equal, because the reported message may carry text before the
        // server's own.
        Assert.EndsWith("说明太长", refused.Message);

        BlockListStore.Add("friend-3");
        var offline = "http://127.0.0.1:" + LoopbackService.FreePort();
        var unblock = await SafetyClient.UnblockAsync("t", offline, "friend-3");
        // An unreachable server gives Status 0 and Missing false, and BlocksAsync still returns
        // rows from the local block list.
        Assert.Equal((false, false, 0), (unblock.Ok, unblock.Missing, unblock.Status));
        Assert.Contains(await SafetyClient.BlocksAsync("t", offline), row => row.UserId == "friend-3");
        // Removing friend-3 keeps it out of the other tests that share the profile folder.
        BlockListStore.Remove("friend-3");
    }
}
