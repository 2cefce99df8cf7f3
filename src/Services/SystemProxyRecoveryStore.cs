/*
 * Keeps a snapshot of system proxy settings as indented JSON in one fixed file under local
 * application data, so they can be put back later. Save creates the folder if needed and
 * overwrites the file. Load returns null when the file is absent, and treats any read or parse
 * failure as no data by deleting the file. The classes below define the stored shape: a proxy
 * configuration plus a registry snapshot keyed by value name.
 */
using Microsoft.Win32;
using System.Text.Json;

namespace selrodor.Services;

public sealed class SystemProxyRecoveryStore
{
    private static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
        WriteIndented = true,
    };

    private readonly string _recoveryFilePath;

    public SystemProxyRecoveryStore()
    {
        var recoveryDirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "selrodor");
        _recoveryFilePath = Path.Combine(recoveryDirectoryPath, "system-proxy-recovery.json");
    }

    public SystemProxyRecoveryData? Load()
    {
        try
        {
            if (!File.Exists(_recoveryFilePath))
            {
                return null;
            }

            var json = File.ReadAllText(_recoveryFilePath);
            // This can still return null when the file holds the JSON literal null.
            return JsonSerializer.Deserialize<SystemProxyRecoveryData>(json, JsonSerializerOptions);
        }
        catch
        {
            // An unreadable or malformed file is deleted so later loads do not keep failing on it.
            Clear();
            return null;
        }
    }

    public void Save(SystemProxyRecoveryData recoveryData)
    {
        var directoryPath = Path.GetDirectoryName(_recoveryFilePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        var json = JsonSerializer.Serialize(recoveryData, JsonSerializerOptions);
        File.WriteAllText(_recoveryFilePath, json);
    }

    public void Clear()
    {
        if (File.Exists(_recoveryFilePath))
        {
            File.Delete(_recoveryFilePath);
        }
    }
}

public sealed class SystemProxyRecoveryData
{
    public string? ZendeLioProxyAddress { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; }

    public StoredProxyConfiguration? ProxyConfiguration { get; set; }

    public StoredRegistryProxySnapshot? RegistrySnapshot { get; set; }
}

public sealed class StoredProxyConfiguration
{
    public int Flags { get; set; }

    public string? ProxyServer { get; set; }

    public string? ProxyBypass { get; set; }

    public string? AutoConfigUrl { get; set; }
}

public sealed class StoredRegistryProxySnapshot
{
    /// <summary>
    /// Starts empty, so a stored snapshot without this property still gives an empty dictionary
    /// rather than null.
    /// </summary>
    public Dictionary<string, StoredRegistryValue> Values { get; set; } = new();
}

public sealed class StoredRegistryValue
{
    /// <summary>
    /// Records whether the registry value was present at all, separately from any content it held.
    /// </summary>
    public bool Exists { get; set; }

    /// <summary>
    /// With no enum converter in the options, this is written as its numeric value.
    /// </summary>
    public RegistryValueKind Kind { get; set; }

    public string? StringValue { get; set; }

    public int? Int32Value { get; set; }

    public long? Int64Value { get; set; }

    public byte[]? BinaryValue { get; set; }

    public string[]? MultiStringValue { get; set; }
}
