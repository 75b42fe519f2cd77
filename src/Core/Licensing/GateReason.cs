namespace TeamPing.Core.Licensing;

/// <summary>
/// ゲート判定結果。App 側はこの値に従ってモーダルを出すかどうかを決める。
/// </summary>
public enum GateReason
{
    /// <summary>問題なしまたはスキップ（続行可）。</summary>
    Ok,
    /// <summary>minVersion を下回っている（即時表示）。</summary>
    VersionTooOld,
    /// <summary>releases.json の expiryDate 超過。</summary>
    Expired,
    /// <summary>releases.json の enabled=false。</summary>
    Disabled,
    /// <summary>署名/取得失敗（警告のみ続行）。</summary>
    Unverified
}
