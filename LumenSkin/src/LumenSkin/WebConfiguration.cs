/*
 * Reads an optional JSON file beside the executable for a server base URL. A missing file or a
 * blank value yields null, and any other value must pass ValidateServerUri or an exception is
 * thrown.
 */
using System.IO;
using System.Text.Json;
using App.Resources;

namespace LumenSkin;

public sealed class WebConfiguration
{
    public string ServerBaseUrl { get; set; } = StringTable.StringAt37();

    public static Uri? LoadServerUri()
    {
        var path = Path.Combine(AppContext.BaseDirectory, StringTable.CachedString504());
        if (!File.Exists(path)) return null;
        var configuration = JsonSerializer.Deserialize<WebConfiguration>(File.ReadAllBytes(path));
        return string.IsNullOrWhiteSpace(configuration?.ServerBaseUrl) ? null : ValidateServerUri(configuration.ServerBaseUrl);
    }

    /// <summary>
    /// Trailing slashes are trimmed and a fixed path is appended, and the result must have exactly
    /// that path. So a bare origin passes with or without a final slash, but input carrying any
    /// other path fails.
    /// </summary>
    internal static Uri ValidateServerUri(string raw)
    {
        // The optional origin config may choose the unique registered HTTPS origin only.
        if (!Uri.TryCreate(raw.TrimEnd('/') + StringTable.StringAt369(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
            !uri.IdnHost.Equals(StringTable.CachedString505(), StringComparison.OrdinalIgnoreCase) || uri.Port != 443 ||
            uri.AbsolutePath != StringTable.StringAt369())
            throw new InvalidDataException(StringTable.CachedString506());
        return uri;
    }
}
