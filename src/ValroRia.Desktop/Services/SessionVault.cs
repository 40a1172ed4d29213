/*
 * Stores the session encrypted with Windows DPAPI for the current user in session.dat under the
 * app data folder; saving null deletes the file, and loading when the file is missing returns
 * null.
 */
using System.IO;
using ValroRia.Core.Models;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValroRia.Desktop.Services;

public sealed class SessionVault
{
    private readonly string path = Path.Combine(App.DataDirectory, "session.dat");

    public async Task SaveAsync(SessionResponse? session)
    {
        if (session is null) { File.Delete(path); return; }
        var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(session);
        try
        {
            var protectedBytes = ProtectedData.Protect(jsonBytes, null, DataProtectionScope.CurrentUser);
            // Writing a temporary file and then moving it over the target leaves the old file
            // whole if the write fails.
            await File.WriteAllBytesAsync(path + ".tmp", protectedBytes);
            File.Move(path + ".tmp", path, true);
        }
        finally { CryptographicOperations.ZeroMemory(jsonBytes); }
    }

    public async Task<SessionResponse?> LoadAsync()
    {
        if (!File.Exists(path)) return null;
        var protectedBytes = await File.ReadAllBytesAsync(path);
        var jsonBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        // The plaintext JSON bytes are zeroed after use.
        try { return JsonSerializer.Deserialize<SessionResponse>(jsonBytes); }
        finally { CryptographicOperations.ZeroMemory(jsonBytes); }
    }
}
