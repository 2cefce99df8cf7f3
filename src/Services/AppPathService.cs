namespace selrodor.Services;

public static class AppPathService
{
    /// <summary>
    /// The bundled sing-box folder beside the executable: sing-box.exe, the config.json template and
    /// the two rule-set files.
    /// </summary>
    public static string SingboxDirectory => Path.Combine(AppContext.BaseDirectory, "sing-box");

    public static string SingboxExtractionHelpMessage
        => $"请完整解压安装包，并确认 {SingboxDirectory} 中包含 sing-box.exe、config.json、geosite-cn.srs 和 geoip-cn.srs。";
}
