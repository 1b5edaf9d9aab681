using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace JalvoTec;

/// <summary>
/// Pont de messages entre la page de connexion du site et les comptes mémorisés sur cet appareil.
/// </summary>
internal sealed class CredentialBridge
{
    private readonly CoreWebView2 core;
    private readonly CredentialStore credentials;

    internal CredentialBridge(CoreWebView2 core, CredentialStore credentials)
    {
        this.core = core;
        this.credentials = credentials;
    }

    /// <summary>
    /// Only the main site's login page is answered. Nothing thrown here may reach WebView2, so
    /// malformed messages and the store's failures are dropped.
    /// </summary>
    internal void Receive(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!DesktopSecurity.IsLogin(args.Source)) return;
        try
        {
            using var message = JsonDocument.Parse(args.WebMessageAsJson);
            var root = message.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            switch (Text(root, "type"))
            {
                case "credentials-save":
                    var username = Text(root, "username");
                    var password = Text(root, "password");
                    if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        credentials.Remember(username!, password!);
                    break;
                case "credentials-list":
                    core.PostWebMessageAsJson(JsonSerializer.Serialize(new
                    {
                        type = "credentials-list",
                        accounts = credentials.Accounts
                    }));
                    break;
            }
        }
        catch (JsonException) { }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (CryptographicException) { }
    }

    private static string? Text(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
