using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Resources;
using Updates;

namespace LumenSkin;

/// <summary>
/// Signs this device in with the licence server through the browser (a device verification), keeps
/// the session, and asks the server whether the session and device are licensed.
/// </summary>
/// <remarks>
/// The server speaks JSON over HTTPS, relative to its address: <c>device/start</c> gives a
/// verification code and page, <c>device/token</c> answers <c>pending</c> until the user approves
/// it and then gives the session token, <c>session/check</c> answers whether the session is
/// licensed, <c>session/logout</c> ends it. A refusal carries the canonical code as <c>code</c>.
/// </remarks>
public sealed class LicenseClient : IDisposable
{
    private readonly HttpClient http;
    private readonly Uri serverUri;
    private readonly string version;
    private readonly Lazy<string> deviceId;
    private readonly string sessionPath;
    private string? sessionToken;

    public LicenseClient(Version version, HttpMessageHandler? handler = null, string? sessionPath = null, Func<string>? deviceId = null)
    {
        this.version = version.ToString();
        serverUri = ServerUri;
        http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        http.Timeout = TimeSpan.FromSeconds(30);
        this.sessionPath = sessionPath ?? Path.Combine(SkinStorage.DefaultRoot, "session.bin");
        this.deviceId = new Lazy<string>(deviceId ?? PythonCompatibleDeviceId.Create);
        RememberSessionPreference = File.Exists(this.sessionPath);
    }

    /// <summary>The configured server, or the registered origin when nothing is configured.</summary>
    private static Uri ServerUri => WebConfiguration.LoadServerUri() ?? WebConfiguration.ValidateServerUri(Uri.UriSchemeHttps + "://" + StringTable.CachedString505());

    public static Uri RegistrationUri => new(ServerUri, "register");

    public bool IsAuthenticated => sessionToken is not null;

    /// <summary>The server's address and the session token, which the update check also uses.</summary>
    internal Uri ServerAddress => serverUri;
    internal string? SessionToken => sessionToken;

    public bool RememberSessionPreference { get; private set; }

    /// <summary>Set after a sign-in that asked to be remembered when the session could not be stored.</summary>
    public string? LoginPersistenceWarning { get; private set; }

    public async Task LoginWithBrowserAsync(bool remember, Action<string, Uri> onCode, CancellationToken cancellationToken)
    {
        LoginPersistenceWarning = null;
        var device = deviceId.Value;
        var start = await PostAsync<DeviceStart>("device/start", new { device_id = device, version }, null, cancellationToken);
        if (string.IsNullOrWhiteSpace(start.DeviceCode) || string.IsNullOrWhiteSpace(start.UserCode) ||
            !Uri.TryCreate(start.VerificationUri, UriKind.Absolute, out var verificationUri) || verificationUri.Scheme != Uri.UriSchemeHttps)
            throw new LicenseException("invalid_response");
        onCode(start.UserCode, verificationUri);

        var deadline = DateTime.UtcNow.AddSeconds(start.ExpiresIn);
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, start.Interval)), cancellationToken);
            if (DateTime.UtcNow > deadline)
                throw new LicenseException("expired_token");
            var answer = await PostAsync<DeviceToken>("device/token", new { device_code = start.DeviceCode, device_id = device }, null, cancellationToken);
            if (answer.Status == "pending")
                continue;
            if (answer.Status != "approved" || string.IsNullOrWhiteSpace(answer.SessionToken))
                throw new LicenseException("invalid_response");
            sessionToken = answer.SessionToken;
            break;
        }

        RememberSessionPreference = remember;
        if (!remember)
        {
            File.Delete(sessionPath);
            return;
        }

        var stored = Protect(JsonSerializer.SerializeToUtf8Bytes(new StoredSession(sessionToken, device)));
        if (stored is null)
        {
            LoginPersistenceWarning = "This session could not be protected for your Windows account, so it is not remembered; you will sign in again next time.";
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
        File.WriteAllBytes(sessionPath, stored);
    }

    /// <summary>
    /// Takes up the remembered session when the server still accepts it. A session the server
    /// refuses, or that cannot be read, is forgotten; an unreachable server leaves it stored.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync()
    {
        if (!File.Exists(sessionPath))
            return false;
        StoredSession? stored;
        try
        {
            stored = JsonSerializer.Deserialize<StoredSession>(Unprotect(File.ReadAllBytes(sessionPath)));
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or PlatformNotSupportedException)
        {
            stored = null;
        }

        if (stored is null || stored.DeviceId != deviceId.Value)
        {
            File.Delete(sessionPath);
            return false;
        }

        sessionToken = stored.Token;
        try
        {
            await RequireAuthorizedAsync();
            return true;
        }
        catch (LicenseException)
        {
            sessionToken = null;
            File.Delete(sessionPath);
            return false;
        }
        catch (HttpRequestException)
        {
            sessionToken = null;
            return false;
        }
    }

    /// <summary>Throws a LicenseException unless the server says this session and device are licensed.</summary>
    public async Task RequireAuthorizedAsync()
    {
        var token = sessionToken ?? throw new LicenseException("not_signed_in");
        var answer = await PostAsync<SessionCheck>("session/check", new { device_id = deviceId.Value, version }, token, CancellationToken.None);
        if (answer.Licensed != true)
            throw new LicenseException(answer.Code ?? "not_licensed");
    }

    /// <summary>Ends the session here and, when there is one, on the server.</summary>
    public async Task LogoutAsync(string reason, CancellationToken cancellationToken = default)
    {
        var token = sessionToken;
        sessionToken = null;
        File.Delete(sessionPath);
        if (token is not null)
            await PostAsync<SessionCheck>("session/logout", new { reason }, token, cancellationToken);
    }

    public void Dispose() => http.Dispose();

    private async Task<T> PostAsync<T>(string path, object body, string? token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(serverUri, path)) { Content = JsonContent.Create(body) };
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using (var response = await http.SendAsync(request, cancellationToken))
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            ServerAnswer? answer;
            try
            {
                answer = JsonSerializer.Deserialize<ServerAnswer>(bytes);
            }
            catch (JsonException)
            {
                answer = null;
            }

            if (!response.IsSuccessStatusCode)
                throw new LicenseException(answer?.Code ?? "invalid_response");
            try
            {
                return JsonSerializer.Deserialize<T>(bytes) ?? throw new LicenseException("invalid_response");
            }
            catch (JsonException)
            {
                throw new LicenseException("invalid_response");
            }
        }
    }

    private static byte[] Entropy => Encoding.UTF8.GetBytes(StringTable.StringAt174());

    /// <summary>Protects the data for this Windows user; null where that cannot be done.</summary>
    private static byte[]? Protect(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static byte[] Unprotect(byte[] data) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser)
            : throw new PlatformNotSupportedException();

    private sealed record StoredSession(string Token, string DeviceId);

    private sealed record ServerAnswer([property: JsonPropertyName("code")] string? Code);

    private sealed record DeviceStart(
        [property: JsonPropertyName("device_code")] string DeviceCode,
        [property: JsonPropertyName("user_code")] string UserCode,
        [property: JsonPropertyName("verification_uri")] string VerificationUri,
        [property: JsonPropertyName("interval")] int Interval,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    private sealed record DeviceToken(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("session_token")] string? SessionToken);

    private sealed record SessionCheck(
        [property: JsonPropertyName("licensed")] bool? Licensed,
        [property: JsonPropertyName("code")] string? Code);
}
