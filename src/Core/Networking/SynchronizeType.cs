namespace TeamPing.Core.Networking
{
    /// <summary>
    /// 同期の種類（チーム最適化 or ソロ最適化）
    /// </summary>
    public enum SynchronizeType
    {
        /// <summary>
        /// TeamOptimize is the default value when no sync type is set.
        /// </summary>
        TeamOptimize,
        SoloOptimize
    }
}
