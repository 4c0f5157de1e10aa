/*
 * Keeps a login session and a saved username/password on disk, each serialized to JSON and
 * encrypted with Windows DPAPI for the current user, plus a plain-text client GUID. All three
 * files sit under one root folder. Each load treats a file that cannot be decrypted or parsed as
 * corrupt and deletes it. An IOException instead returns null and leaves the file in place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Barrage.Desktop.Presentation;

public sealed class AuthSessionStore
{
    /// <summary>
    /// Sessions and credentials use different entropy, so a blob from one cannot be unprotected as
    /// the other. Changing either string makes existing files unreadable, and the next load deletes
    /// them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalnoVik.Auth.v1");
    private static readonly byte[] CredentialEntropy = Encoding.UTF8.GetBytes("RalnoVik.LoginCredentials.v1");
    private readonly string _root;
    private readonly string _sessionPath;
    private readonly string _clientIdPath;
    private readonly string _credentialsPath;
    public AuthSessionStore(string? root = null)
    {
        // Passing a root redirects all three files. The default is a per-user local application
        // data folder.
        _root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik");
        _sessionPath = Path.Combine(_root, "auth.dat");
        _clientIdPath = Path.Combine(_root, "client-id.txt");
        _credentialsPath = Path.Combine(_root, "login-credentials.dat");
    }
    public string GetOrCreateClientId()
    {
        Directory.CreateDirectory(_root);
        if (File.Exists(_clientIdPath))
        {
            var existing = File.ReadAllText(_clientIdPath).Trim();
            // A file whose trimmed text is not a valid GUID is ignored and overwritten below with
            // a new id.
            if (Guid.TryParse(existing, out _)) return existing;
        }
        var id = Guid.NewGuid().ToString("D");
        File.WriteAllText(_clientIdPath, id);
        return id;
    }
    public void Save(StoredAuthSession session)
    {
        Directory.CreateDirectory(_root);
        // CurrentUser scope means only the same Windows account can decrypt the file. It
        // overwrites any earlier session.
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_sessionPath, bytes);
    }
    public StoredAuthSession? Load()
    {
        if (!File.Exists(_sessionPath)) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_sessionPath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredAuthSession>(bytes);
        }
        catch (CryptographicException) { Clear(); return null; }
        catch (JsonException) { Clear(); return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { Clear(); return null; }
    }
    public void Clear()
    {
        try { if (File.Exists(_sessionPath)) File.Delete(_sessionPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void SaveCredentials(StoredLoginCredentials credentials)
    {
        // A whitespace-only username is rejected, but only an empty password is, so a password of
        // spaces is accepted.
        if (string.IsNullOrWhiteSpace(credentials.Username) || string.IsNullOrEmpty(credentials.Password))
            throw new ArgumentException("username and password are required", nameof(credentials));
        Directory.CreateDirectory(_root);
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(credentials), CredentialEntropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_credentialsPath, bytes);
    }

    public StoredLoginCredentials? LoadCredentials()
    {
        if (!File.Exists(_credentialsPath)) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_credentialsPath), CredentialEntropy, DataProtectionScope.CurrentUser);
            var credentials = JsonSerializer.Deserialize<StoredLoginCredentials>(bytes);
            // Load repeats the save-time checks. A file holding JSON null or a blank field counts
            // as corrupt and is deleted.
            if (credentials == null || string.IsNullOrWhiteSpace(credentials.Username) || string.IsNullOrEmpty(credentials.Password))
            {
                ClearCredentials();
                return null;
            }
            return credentials;
        }
        catch (CryptographicException) { ClearCredentials(); return null; }
        catch (JsonException) { ClearCredentials(); return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { ClearCredentials(); return null; }
    }

    public void ClearCredentials()
    {
        // Failures to delete are swallowed, so clearing never throws and the file may remain.
        try { if (File.Exists(_credentialsPath)) File.Delete(_credentialsPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
