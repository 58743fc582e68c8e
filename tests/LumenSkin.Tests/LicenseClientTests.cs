using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LumenSkin;
using StringTable = App.Resources.StringTable;

namespace SkinTests;

/// <summary>The test's own licence server: answers each request by its path.</summary>
internal sealed class FakeServer(Func<string, JsonElement, HttpResponseMessage> answer) : HttpMessageHandler
{
    public readonly List<(string Path, string? Token)> Requests = [];

    public static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status) { Content = JsonContent.Create(body) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        Requests.Add((path, request.Headers.Authorization?.Parameter));
        var body = request.Content is null ? default : await request.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        var response = answer(path, body);
        response.RequestMessage = request;
        return response;
    }
}

public sealed class LicenseClientTests : IDisposable
{
    private readonly string sessionPath = Path.Combine(Path.GetTempPath(), "lumenskin-session-" + Guid.NewGuid().ToString("N"));

    private static LicenseClient Client(FakeServer server, string sessionPath) =>
        new(new Version(1, 2, 3), server, sessionPath, () => "device-1");

    private static HttpResponseMessage DeviceStart() => FakeServer.Json(HttpStatusCode.OK, new
    {
        device_code = "device-code", user_code = "ABCD-EFGH", verification_uri = "https://verify.example/device", interval = 0, expires_in = 60
    });

    public void Dispose() => File.Delete(sessionPath);

    [Fact]
    public async Task SignInPollsUntilApprovedAndTheServerThenLicensesTheSession()
    {
        var polls = 0;
        var server = new FakeServer((path, body) => path switch
        {
            "device/start" => DeviceStart(),
            "device/token" => FakeServer.Json(HttpStatusCode.OK, ++polls < 3 ? new { status = "pending", session_token = (string?)null } : new { status = "approved", session_token = (string?)"session-1" }),
            "session/check" => FakeServer.Json(HttpStatusCode.OK, new { licensed = body.GetProperty("device_id").GetString() == "device-1" }),
            _ => FakeServer.Json(HttpStatusCode.NotFound, new { code = "not_found" })
        });
        using var client = Client(server, sessionPath);
        (string Code, Uri Uri)? shown = null;

        await client.LoginWithBrowserAsync(true, (code, uri) => shown = (code, uri), CancellationToken.None);
        await client.RequireAuthorizedAsync();

        Assert.Equal(("ABCD-EFGH", new Uri("https://verify.example/device")), shown);
        Assert.True(client.IsAuthenticated);
        Assert.Equal(3, polls);
        Assert.Equal(("session/check", "session-1"), server.Requests[^1]);
        // Windows data protection is not here: the session is not stored, and the user is told.
        Assert.NotNull(client.LoginPersistenceWarning);
        Assert.False(File.Exists(sessionPath));
    }

    [Fact]
    public async Task RefusalsCarryTheServersCodeWhenItIsAKnownOne()
    {
        var refusal = StringTable.StringAt265();
        var server = new FakeServer((path, _) => path switch
        {
            "device/start" => DeviceStart(),
            "device/token" => FakeServer.Json(HttpStatusCode.Forbidden, new { code = refusal }),
            _ => FakeServer.Json(HttpStatusCode.OK, new { licensed = false, code = "made-up" })
        });
        using var client = Client(server, sessionPath);

        var denied = await Assert.ThrowsAsync<LicenseException>(() => client.LoginWithBrowserAsync(false, (_, _) => { }, CancellationToken.None));
        Assert.Equal((refusal, StringTable.StringAt290()), (denied.Code, denied.Message));
        Assert.False(client.IsAuthenticated);

        // Not signed in: refused here, without asking the server.
        var requests = server.Requests.Count;
        await Assert.ThrowsAsync<LicenseException>(client.RequireAuthorizedAsync);
        Assert.Equal(requests, server.Requests.Count);

        refusal = "made-up";
        var unknown = await Assert.ThrowsAsync<LicenseException>(() => client.LoginWithBrowserAsync(false, (_, _) => { }, CancellationToken.None));
        Assert.Equal((LicenseException.UnknownCode, StringTable.StringAt312()), (unknown.Code, unknown.Message));
    }

    [Fact]
    public async Task ALicenceTheServerDoesNotConfirmIsRefused()
    {
        var server = new FakeServer((path, _) => path switch
        {
            "device/start" => DeviceStart(),
            "device/token" => FakeServer.Json(HttpStatusCode.OK, new { status = "approved", session_token = "session-1" }),
            _ => FakeServer.Json(HttpStatusCode.OK, new { licensed = false, code = StringTable.StringAt267() })
        });
        using var client = Client(server, sessionPath);
        await client.LoginWithBrowserAsync(false, (_, _) => { }, CancellationToken.None);

        var refused = await Assert.ThrowsAsync<LicenseException>(client.RequireAuthorizedAsync);
        Assert.Equal(StringTable.StringAt267(), refused.Code);
    }

    [Fact]
    public async Task CancelStopsTheSignInWhilePolling()
    {
        using var cancel = new CancellationTokenSource();
        var server = new FakeServer((path, _) =>
        {
            cancel.Cancel();
            return path == "device/start" ? DeviceStart() : FakeServer.Json(HttpStatusCode.OK, new { status = "pending" });
        });
        using var client = Client(server, sessionPath);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.LoginWithBrowserAsync(false, (_, _) => { }, cancel.Token));
        Assert.False(client.IsAuthenticated);
    }

    [Fact]
    public async Task RestoreForgetsASessionItCannotReadAndLogoutEndsTheSession()
    {
        var server = new FakeServer((path, _) => path switch
        {
            "device/start" => DeviceStart(),
            _ => FakeServer.Json(HttpStatusCode.OK, new { status = "approved", session_token = "session-1" })
        });
        using var client = Client(server, sessionPath);
        Assert.False(await client.TryRestoreSessionAsync());
        File.WriteAllBytes(sessionPath, [1, 2, 3]);

        Assert.False(await client.TryRestoreSessionAsync());
        Assert.False(File.Exists(sessionPath));

        await client.LoginWithBrowserAsync(false, (_, _) => { }, CancellationToken.None);
        await client.LogoutAsync("Login cancelled.");
        Assert.False(client.IsAuthenticated);
        Assert.Equal(("session/logout", "session-1"), server.Requests[^1]);
    }
}
