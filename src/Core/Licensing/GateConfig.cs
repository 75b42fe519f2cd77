namespace TeamPing.Core.Licensing;

/// <summary>ビルド時に埋め込む配布ゲート設定。</summary>
public static class GateConfig
{
    /// <summary>
    /// ライセンス強制フラグ。
    /// </summary>
    public const bool EnforceLicense = true;

    /// <summary>デフォルトの配布 API URL。</summary>
    public const string DefaultGateUrl = "https://gate.example/api/gate";

    /// <summary>placeholder 判定用マーカー。</summary>
    public const string PlaceholderMarker = "YOUR_GH_USER";

    /// <summary>Expired/NeedsRedownload 時のメッセージに表示する既定の配布ページ URL。</summary>
    public const string DefaultDownloadPageUrl = "https://gate.example/download";
}
