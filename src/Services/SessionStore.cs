/*
 * Keeps a UserSession between runs as JSON encrypted with Windows DPAPI in the current-user scope,
 * stored as session.dat in a selrodor folder under local application data. Save serializes,
 * encrypts and overwrites the file. Load reverses those steps and returns null when there is no
 * file. Clear deletes the file, and Load also calls it when the stored data cannot be read back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using selrodor.Models;

namespace selrodor.Services;

public sealed class SessionStore
{
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        WriteIndented = false,
    };

    private readonly string _sessionFilePath;

    public SessionStore()
    {
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "selrodor");

        _sessionFilePath = Path.Combine(appDataPath, "session.dat");
    }

    public UserSession? Load()
    {
        try
        {
            if (!File.Exists(_sessionFilePath))
            {
                return null;
            }

            var protectedPayload = File.ReadAllBytes(_sessionFilePath);
            // Decryption uses the current-user scope with no extra entropy, matching Save, so a
            // file written under another Windows account cannot be decrypted here.
            var payload = ProtectedData.Unprotect(protectedPayload, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(payload);
            return JsonSerializer.Deserialize<UserSession>(json, JsonSerializerOptions);
        }
        catch
        {
            // Any failure along the way (unreadable file, failed decryption, malformed JSON)
            // deletes the file, so the next start begins with no session instead of failing the
            // same way again.
            Clear();
            return null;
        }
    }

    public void Save(UserSession session)
    {
        var directoryPath = Path.GetDirectoryName(_sessionFilePath);
        // The folder is created only when the path has a directory part; CreateDirectory does
        // nothing if it already exists.
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        var json = JsonSerializer.Serialize(session, JsonSerializerOptions);
        var payload = Encoding.UTF8.GetBytes(json);
        var protectedPayload = ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser);
        // WriteAllBytes replaces any earlier session file in full.
        File.WriteAllBytes(_sessionFilePath, protectedPayload);
    }

    public void Clear()
    {
        if (File.Exists(_sessionFilePath))
        {
            File.Delete(_sessionFilePath);
        }
    }
}
