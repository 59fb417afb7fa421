namespace PlcAnalyzer.Models
{
    /// <summary>
    /// アラート条件タイプ
    /// </summary>
    public enum ConditionType
    {
        /// <summary>
        /// These numeric values may be stored or compared outside this file, so renumbering them
        /// can change the meaning of saved data.
        /// </summary>
        ThresholdAbove = 0,           // 閾値超過（以上）
        ThresholdBelow = 1,           // 閾値以下
        Range = 2,                    // 範囲外（2値間の範囲外）
        Change = 3,                   // 変化率（N%以上/以下の変化）
        StatisticalAnomaly = 4,       // 統計的異常（平均±Nσ）
        Combined = 5                  // 複合条件（AND/OR）
    }

    /// <summary>
    /// アラート優先度
    /// </summary>
    public enum Priority
    {
        /// <summary>
        /// Higher numbers mean higher priority, from Low 0 up to Critical 3.
        /// </summary>
        Low = 0,
        Medium = 1,
        High = 2,
        Critical = 3
    }

    /// <summary>
    /// 複合条件演算子
    /// </summary>
    public enum CombineOperator
    {
        /// <summary>
        /// None means a single condition; And and Or are for Combined rules.
        /// </summary>
        None = 0,   // 単一条件
        And = 1,    // AND
        Or = 2      // OR
    }
}
