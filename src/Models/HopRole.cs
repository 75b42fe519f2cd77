namespace TeamPing.Models
{
    /// <summary>
    /// ホップの役割（ヒューリスティック分類）
    /// </summary>
    public enum HopRole
    {
        /// <summary>分類不能</summary>
        Unknown,

        /// <summary>ローカルルーター（第1ホップ、192.168.x.x / 10.x.x.x / 172.16.x.x 等）</summary>
        LocalRouter,

        /// <summary>プロバイダ契約者側ゲートウェイ（第2ホップ、CGNAT 100.64.x.x 等）</summary>
        IspGateway,

        /// <summary>ISPの広域ネットワーク（地域PoP、同一ASN）</summary>
        RegionalPop,

        /// <summary>Riot Games自社ネットワーク（既知ASN一致）</summary>
        RiotPop,

        /// <summary>ゲームサーバー</summary>
        GameServer,

        /// <summary>
        /// Other covers hops that classify but fit no listed role, unlike Unknown.
        /// </summary>
        Other
    }
}
