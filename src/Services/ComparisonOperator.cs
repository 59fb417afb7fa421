namespace PlcAnalyzer.Services
{
    /// <summary>
    /// 比較演算子
    /// </summary>
    public enum ComparisonOperator
    {
        /// <summary>
        /// Without explicit numbers, the values run 0 to 5 in declaration order, so adding members
        /// in the middle shifts them.
        /// </summary>
        Equals,              // 一致
        NotEquals,           // 不一致
        GreaterThan,         // より大きい
        GreaterThanOrEqual,  // 以上
        LessThan,            // より小さい
        LessThanOrEqual      // 以下
    }
}
