/*
 * Downloads two rule-set lists, a geosite list and a geoip list, into a per-user rules folder
 * under local application data and swaps them in as a pair. UpdateAsync downloads each list into
 * its own uniquely named temp file. ReplaceRuleSetFiles then backs up the current live files and
 * copies the temp files over them, restoring from whatever backups exist if any step fails. The
 * finally block removes temp and backup files whether the update succeeds or not. Static path
 * helpers and HasUpdatedRuleSets let other code find the files and check that both exist without
 * an instance.
 */
using System.Net.Http;

namespace selrodor.Services;

public sealed class SrsRuleSetUpdateService
{
    private const string RulesBaseUrl = "https://raw.githubusercontent.com/MetaCubeX/meta-rules-dat/sing/geo";
    private const string RulesBaseUrlEnvironmentVariable = "SELRODOR_RULES_BASE_URL";
    /// <summary>
    /// One client is shared by every download, and its 30-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    public async Task<DateTimeOffset> UpdateAsync()
    {
        var rulesDirectory = GetRulesDirectory();
        Directory.CreateDirectory(rulesDirectory);

        var geositePath = GetGeositeRuleSetPath();
        var geoipPath = GetGeoipRuleSetPath();
        // The N-format GUID suffix, 32 hex digits with no hyphens, keeps temp and backup names
        // apart from the live files and from leftovers of earlier runs.
        var geositeTempPath = Path.Combine(rulesDirectory, $"{Path.GetFileName(geositePath)}.{Guid.NewGuid():N}.tmp");
        var geoipTempPath = Path.Combine(rulesDirectory, $"{Path.GetFileName(geoipPath)}.{Guid.NewGuid():N}.tmp");
        var geositeBackupPath = Path.Combine(rulesDirectory, $"{Path.GetFileName(geositePath)}.{Guid.NewGuid():N}.bak");
        var geoipBackupPath = Path.Combine(rulesDirectory, $"{Path.GetFileName(geoipPath)}.{Guid.NewGuid():N}.bak");

        try
        {
            // Both lists are fully downloaded before either live file is touched, so a network
            // failure leaves the current pair intact.
            // The environment setting replaces the common base of the two addresses.
            var rulesBaseUrl = Environment.GetEnvironmentVariable(RulesBaseUrlEnvironmentVariable)?.TrimEnd('/') ?? RulesBaseUrl;
            // Trailing slashes are trimmed from the override, so the joined address has exactly
            // one slash before geosite or geoip.
            await DownloadFileAsync($"{rulesBaseUrl}/geosite/cn.srs", geositeTempPath);
            await DownloadFileAsync($"{rulesBaseUrl}/geoip/cn.srs", geoipTempPath);

            ReplaceRuleSetFiles(
                geositeTempPath,
                geositePath,
                geositeBackupPath,
                geoipTempPath,
                geoipPath,
                geoipBackupPath);

            // The timestamp is taken in UTC after both live files have been replaced.
            return DateTimeOffset.UtcNow;
        }
        finally
        {
            // Cleanup runs on success and on failure, and TryDeleteFile swallows its own errors so
            // a failed delete cannot hide the exception from the update.
            TryDeleteFile(geositeTempPath);
            TryDeleteFile(geoipTempPath);
            TryDeleteFile(geositeBackupPath);
            TryDeleteFile(geoipBackupPath);
        }
    }

    public static bool HasUpdatedRuleSets()
    {
        return File.Exists(GetGeositeRuleSetPath()) && File.Exists(GetGeoipRuleSetPath());
    }

    public static string GetGeositeRuleSetPath()
    {
        return Path.Combine(GetRulesDirectory(), "geosite_cn.srs");
    }

    public static string GetGeoipRuleSetPath()
    {
        return Path.Combine(GetRulesDirectory(), "geoip_cn.srs");
    }

    private static string GetRulesDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "selrodor",
            "rules");
    }

    private static async Task DownloadFileAsync(string url, string destinationPath)
    {
        using var response = await HttpClient.GetAsync(url);
        // A non-success status throws here, before anything is written, so a bad response never
        // reaches a temp file.
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsByteArrayAsync();
        // An empty body is rejected so that a zero-byte file can never replace a working rule set.
        if (content.Length == 0)
        {
            throw new InvalidOperationException("规则文件内容为空。");
        }

        await File.WriteAllBytesAsync(destinationPath, content);
    }

    /// <summary>
    /// Rollback covers both files together, and the exception is rethrown so the caller still sees
    /// the failure.
    /// </summary>
    private static void ReplaceRuleSetFiles(
        string geositeTempPath,
        string geositePath,
        string geositeBackupPath,
        string geoipTempPath,
        string geoipPath,
        string geoipBackupPath)
    {
        try
        {
            BackupFile(geositePath, geositeBackupPath);
            BackupFile(geoipPath, geoipBackupPath);

            File.Copy(geositeTempPath, geositePath, overwrite: true);
            File.Copy(geoipTempPath, geoipPath, overwrite: true);
        }
        catch
        {
            RestoreFile(geositeBackupPath, geositePath);
            RestoreFile(geoipBackupPath, geoipPath);
            throw;
        }
    }

    /// <summary>
    /// With no existing live file no backup is made, so RestoreFile later has nothing to copy and
    /// that path keeps whatever was written to it.
    /// </summary>
    private static void BackupFile(string sourcePath, string backupPath)
    {
        if (File.Exists(sourcePath))
        {
            File.Copy(sourcePath, backupPath, overwrite: true);
        }
    }

    private static void RestoreFile(string backupPath, string destinationPath)
    {
        if (File.Exists(backupPath))
        {
            File.Copy(backupPath, destinationPath, overwrite: true);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
