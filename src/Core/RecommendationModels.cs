namespace TeamPing.Core
{
    /// <summary>
    /// 総合判定のグレード（S/A/B/C/D）。
    /// 親ディスカッション §4 の色分け表に従う。
    /// 値の数値順が「良い/悪い」の順序を表す（S が最良、D が最悪）。
    /// </summary>
    public enum ScoreGrade
    {
        /// <summary>10点，緑</summary>
        S = 0,
        /// <summary>7-9点，緑</summary>
        A = 1,
        /// <summary>4-6点，黄</summary>
        B = 2,
        /// <summary>1-3点，橙</summary>
        C = 3,
        /// <summary>0点/致命的不具合，赤</summary>
        D = 4,
    }

    /// <summary>
    /// 評価値の組み合わせパターン。
    /// 親ディスカッション §5 のパターンごとの推奨文面に対応。
    /// </summary>
    public enum RecommendationPattern
    {
        /// <summary>①全部優良（完全に安定）</summary>
        AllExcellent = 0,
        /// <summary>②全部良好</summary>
        AllGood,
        /// <summary>③PC負荷だけ悪い</summary>
        PcPoor,
        /// <summary>④アップロードだけ悪い/ジッター悪い</summary>
        NetPoor,
        /// <summary>⑤ping だけ不安定</summary>
        PingUnstable,
        /// <summary>⑥全滅（致命的）</summary>
        AllPoor,
        /// <summary>⑨混合/その他</summary>
        Mixed,
    }
}
