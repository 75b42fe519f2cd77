namespace TeamPing.Models
{
    /// <summary>
    /// NAT 種別
    /// </summary>
    public enum NatType
    {
        /// <summary>
        /// Unknown is the default value, so an untested NAT reads as Unknown rather than any cone
        /// type.
        /// </summary>
        Unknown,
        OpenInternet, // インターネット直結（Public IP）
        FullCone,     // 全て透過
        RestrictedCone, // IP制限のみ
        PortRestrictedCone, // IP+ポート制限
        /// <summary>
        /// Symmetric NAT changes ports per connection, so port opening cannot help here.
        /// </summary>
        Symmetric     // 通信ごとにポートが変わる（開放不可）
    }

    /// <summary>
    /// ICE 候補の種別
    /// </summary>
    public enum IceCandidateType
    {
        Host,            // ローカルIP
        ServerReflexive, // STUNで見つけた公開IP
        PeerReflexive,   // 通信相手から見えたIP
        Relay            // TURNサーバー経由
    }

    /// <summary>
    /// ポート疎通確認の結果ステータス
    /// </summary>
    public enum PortCheckStatus
    {
        /// <summary>
        /// NotTested is the default value, keeping unchecked ports apart from Open or Blocked
        /// results.
        /// </summary>
        NotTested,
        Open,
        Blocked,
        Filtered, // 回線側でフィルタ
        Error
    }
}
