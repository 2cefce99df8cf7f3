/*
 * Checks that settings saved by one AppSettingsStore are read back by a new instance from
 * settings.json in the local app data folder, and that an unreadable file gives default values.
 * The stores in each test are separate objects, so only the file carries state from Save to Load.
 * Dispose deletes that file so the next test starts without it.
 */
using selrodor.Models;
using selrodor.Services;
using Xunit;

namespace selrodor.Tests;

public class AppSettingsStoreTests : IDisposable
{
    /// <summary>
    /// The tests write and delete this path themselves, so they expect the store to read and write
    /// this same file.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(TestSupport.LocalAppDataDirectory, "settings.json");

    public void Dispose() => File.Delete(_settingsPath);

    [Fact]
    public void SavedSettingsComeBackAfterARestart()
    {
        new AppSettingsStore().Save(new AppSettings
        {
            SelectedNodeId = 12,
            VpnConnectionMode = "tun",
            ProxyPort = 40123,
            RouteMode = "rule",
            DirectDomainSuffixes = ["qq.com"],
            LanBypassCidrs = ["10.0.0.0/8"],
            RouteRulesInitialized = true,
        });

        // A fresh store proves the values come from the file and not from the saving instance.
        var loaded = new AppSettingsStore().Load();

        Assert.Equal(12, loaded.SelectedNodeId);
        Assert.Equal("tun", loaded.VpnConnectionMode);
        Assert.Equal(40123, loaded.ProxyPort);
        Assert.Equal("rule", loaded.RouteMode);
        Assert.Equal(["qq.com"], loaded.DirectDomainSuffixes);
        Assert.Equal(["10.0.0.0/8"], loaded.LanBypassCidrs);
        Assert.True(loaded.RouteRulesInitialized);
    }

    [Fact]
    public void ADamagedFileGivesTheDefaults()
    {
        Directory.CreateDirectory(TestSupport.LocalAppDataDirectory);
        // The JSON stops after its first property, so it cannot parse; Load must then return
        // defaults, not throw and not keep the 40123 it holds.
        File.WriteAllText(_settingsPath, "{ \"ProxyPort\": 40123, ");

        var loaded = new AppSettingsStore().Load();

        Assert.Equal(32081, loaded.ProxyPort);
        Assert.Null(loaded.SelectedNodeId);
        Assert.Empty(loaded.LanBypassCidrs);
    }
}
