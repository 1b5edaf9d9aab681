using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvoTec;

internal sealed record RememberedAccount(
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("password")] string Password);

/// <summary>
/// Comptes mémorisés pour la page de connexion, chiffrés pour l’utilisateur courant (DPAPI) ;
/// aucun mot de passe n’est jamais écrit en clair.
/// </summary>
internal sealed class CredentialStore
{
    private readonly string directory;
    private readonly string path;

    internal CredentialStore(DesktopSettings settings)
    {
        directory = settings.DataDirectory;
        path = Path.Combine(directory, "credentials.dat");
    }

    /// <summary>
    /// A missing, unreadable or undecryptable file holds no accounts.
    /// </summary>
    internal IReadOnlyList<RememberedAccount> Accounts
    {
        get
        {
            try
            {
                if (!File.Exists(path)) return [];
                var clear = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<List<RememberedAccount>>(clear) ?? [];
            }
            catch (IOException) { return []; }
            catch (UnauthorizedAccessException) { return []; }
            catch (CryptographicException) { return []; }
            catch (JsonException) { return []; }
        }
    }

    /// <summary>
    /// The same user name, ignoring case, keeps one entry whose password is replaced.
    /// </summary>
    internal void Remember(string username, string password)
    {
        var accounts = Accounts
            .Where(account => !string.Equals(account.Username, username, StringComparison.OrdinalIgnoreCase))
            .Append(new RememberedAccount(username, password))
            .ToList();
        var clear = JsonSerializer.SerializeToUtf8Bytes(accounts);
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(path, ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Forgetting with nothing remembered is no error; other failures reach MainWindow's message.
    /// </summary>
    internal void Forget()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
