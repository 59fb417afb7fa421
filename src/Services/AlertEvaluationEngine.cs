/*
 * Evaluates alert rules against the latest device values and logs the alerts that fire.
 * EvaluateRules skips disabled rules and runs EvaluateRule on each of the others. EvaluateRule
 * fetches the device value, picks a check from the rule's ConditionType and then applies a
 * per-rule cooldown. Combined rules read a JSON list of sub conditions and join their results with
 * AND or OR. Only triggered results that are not suppressed go through RecordAlert to
 * AlertLogService. RecordAlert also stamps the per-rule time that later cooldown checks read.
 */
using System;
using System.Collections.Generic;
using PlcAnalyzer.Models;

namespace PlcAnalyzer.Services
{
    /// <summary>
    /// アラート条件の評価エンジン
    /// </summary>
    public class AlertEvaluationEngine
    {
        /// <summary>
        /// Every condition reads its data through this provider: latest values, change rates and
        /// statistical anomaly checks.
        /// </summary>
        private readonly IDeviceDataProvider _deviceDataProvider;
        private readonly AlertLogService _alertLogService;
        /// <summary>
        /// Keyed by RuleId. Holds the time of the last alert that was actually logged. Only
        /// RecordAlert writes it, and only ShouldSuppressAlert reads it. It lives in memory only,
        /// so each new engine starts with no cooldowns.
        /// </summary>
        private readonly Dictionary<int, DateTime> _lastAlertTime = new Dictionary<int, DateTime>();
        /// <summary>
        /// Five minutes unless SetCooldown changes it. A repeat trigger within this span after a
        /// recorded alert is marked Suppressed rather than logged again.
        /// </summary>
        private TimeSpan _alertCooldown = TimeSpan.FromMinutes(5); // デフォルト5分

        public AlertEvaluationEngine(IDeviceDataProvider deviceDataProvider, AlertLogService alertLogService)
        {
            _deviceDataProvider = deviceDataProvider;
            _alertLogService = alertLogService;
        }

        /// <summary>
        /// アラートルールを評価し、トリガー条件を満たすかどうかを判定
        /// </summary>
        /// <param name="rule">評価するアラートルール</param>
        /// <returns>評価結果</returns>
        public AlertEvaluationResult EvaluateRule(AlertRule rule)
        {
            // If the device data is missing, this object is returned as is with only Message set,
            // so Evaluated stays false.
            var result = new AlertEvaluationResult
            {
                Rule = rule,
                Evaluated = false,
                Triggered = false
            };

            try
            {
                // 最新のデバイスデータを取得
                var latestData = _deviceDataProvider.GetLatestDeviceData(rule.DeviceType, rule.DeviceAddress);

                if (latestData == null)
                {
                    result.Message = $"デバイスデータが見つかりません ({rule.DeviceType}{rule.DeviceAddress})";
                    return result;
                }

                // Evaluated turns true here even when a later branch cannot compute its data
                // (Change or StatisticalAnomaly). Such a result is evaluated but not triggered,
                // and its message explains why.
                result.CurrentValue = latestData.Value;
                result.Evaluated = true;

                // 条件タイプに応じた評価
                switch (rule.ConditionType)
                {
                    // A ConditionType with no case below leaves Triggered false and Message empty.
                    case ConditionType.ThresholdAbove:
                        result.Triggered = EvaluateThresholdAbove(latestData.Value, rule.ThresholdValue);
                        result.Message = result.Triggered
                            ? $"値 {latestData.Value} が閾値 {rule.ThresholdValue} を超えました。"
                            : $"正常";
                        break;

                    case ConditionType.ThresholdBelow:
                        result.Triggered = EvaluateThresholdBelow(latestData.Value, rule.ThresholdValue);
                        result.Message = result.Triggered
                            ? $"値 {latestData.Value} が閾値 {rule.ThresholdValue} を下回りました。"
                            : $"正常";
                        break;

                    // ThresholdValue is the upper bound and ThresholdValue2 the lower bound. For
                    // example, with bounds 20 and 100, a value of 15 or 120 triggers and 50 does
                    // not.
                    case ConditionType.Range:
                        result.Triggered = EvaluateRange(
                            latestData.Value,
                            rule.ThresholdValue,
                            rule.ThresholdValue2);
                        result.Message = result.Triggered
                            ? $"値 {latestData.Value} が範囲外です（{rule.ThresholdValue2} ～ {rule.ThresholdValue}）。"
                            : $"正常";
                        break;

                    // The change window is a fixed five minutes and does not follow the cooldown
                    // setting. A null rate means the provider could not compute one.
                    case ConditionType.Change:
                        var changeRate = _deviceDataProvider.GetDeviceChangeRate(
                            rule.DeviceType,
                            rule.DeviceAddress,
                            TimeSpan.FromMinutes(5)); // 過去5分間

                        if (changeRate.HasValue)
                        {
                            result.Triggered = EvaluateChangeRate(changeRate.Value, rule.ChangeRate);
                            result.Message = result.Triggered
                                ? $"変化率 {changeRate.Value:F2}% が閾値 {rule.ChangeRate}% を超えました。"
                                : $"正常";
                        }
                        else
                        {
                            result.Message = "変化率を計算できません（データ不足）。";
                        }
                        break;

                    // The provider decides whether the value is an anomaly. This branch only
                    // relays isAnomaly and adds the z-score, mean and deviation to the message.
                    case ConditionType.StatisticalAnomaly:
                        var anomalyResult = _deviceDataProvider.CheckStatisticalAnomaly(
                            rule.DeviceType,
                            rule.DeviceAddress,
                            rule.StatisticsPeriodHours,
                            rule.SigmaMultiplier);
                        if (anomalyResult.HasValue)
                        {
                            var (isAnomaly, zScore, mean, stdDev) = anomalyResult.Value;
                            result.Triggered = isAnomaly;
                            result.Message = result.Triggered
                                ? $"統計的異常検出: 値 {latestData.Value} (Zスコア: {zScore:F2}σ) が ±{rule.SigmaMultiplier}σ を超えました。平均: {mean:F2}, 標準偏差: {stdDev:F2}"
                                : $"正常 (Zスコア: {zScore:F2}σ)";
                        }
                        else
                        {
                            result.Message = "統計情報を計算できません（データ不足）。";
                        }
                        break;

                    // Any failure inside the combined check is caught there and comes back as a
                    // non-triggered result with an error message.
                    case ConditionType.Combined:
                        var combinedResult = EvaluateCombinedCondition(rule);
                        result.Triggered = combinedResult.triggered;
                        result.Message = combinedResult.message;
                        break;
                }

                // クールダウン期間中かチェック
                if (result.Triggered && ShouldSuppressAlert(rule.RuleId))
                {
                    // This branch only marks and annotates the result; it records no time. So
                    // EvaluateRule called on its own never starts a cooldown, and only
                    // EvaluateRules does, through RecordAlert.
                    result.Suppressed = true;
                    result.Message += " （クールダウン中のため通知抑制）";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the provider end up here. Evaluated keeps whatever value it had
                // reached, so it may be true while Triggered stays false.
                result.Message = $"評価エラー: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// 複数のアラートルールを評価
        /// </summary>
        public List<AlertEvaluationResult> EvaluateRules(List<AlertRule> rules)
        {
            var results = new List<AlertEvaluationResult>();

            foreach (var rule in rules)
            {
                // Disabled rules produce no entry, so the returned list can be shorter than the
                // input and does not line up with it index by index.
                if (!rule.IsEnabled)
                    continue;

                var result = EvaluateRule(rule);
                results.Add(result);

                // トリガーされた場合、アラートログに記録
                if (result.Triggered && !result.Suppressed)
                {
                    // Suppressed triggers are not logged and do not refresh the cooldown clock.
                    // The window therefore runs from the last logged alert. With a 5 minute
                    // cooldown and a logged alert at 10:00, triggers at 10:03 are suppressed, and
                    // one at 10:06 is logged and restarts the window.
                    RecordAlert(rule, result);
                }
            }

            return results;
        }

        /// <summary>
        /// 閾値超過判定
        /// </summary>
        private bool EvaluateThresholdAbove(int value, double? threshold)
        {
            if (!threshold.HasValue)
                return false;

            // An int is compared with a double. For example, 100 > 99.5 is true. A missing
            // threshold never triggers.
            return value > threshold.Value;
        }

        /// <summary>
        /// 閾値下回り判定
        /// </summary>
        private bool EvaluateThresholdBelow(int value, double? threshold)
        {
            if (!threshold.HasValue)
                return false;

            return value < threshold.Value;
        }

        /// <summary>
        /// 範囲外判定
        /// </summary>
        private bool EvaluateRange(int value, double? upperThreshold, double? lowerThreshold)
        {
            // Both bounds must be set. With either one missing the value is never out of range.
            if (!upperThreshold.HasValue || !lowerThreshold.HasValue)
                return false;

            // Both comparisons are strict, so a value exactly equal to a bound counts as inside
            // the range.
            return value < lowerThreshold.Value || value > upperThreshold.Value;
        }

        /// <summary>
        /// 変化率判定
        /// </summary>
        private bool EvaluateChangeRate(double actualRate, double? thresholdRate)
        {
            // The sign of the threshold is ignored. A rate of -12.5 against a threshold of 10, or
            // of -10, triggers because 12.5 > 10, and a rate of exactly 10 does not.
            if (!thresholdRate.HasValue)
                return false;

            // 変化率の絶対値で判定
            return Math.Abs(actualRate) > Math.Abs(thresholdRate.Value);
        }

        /// <summary>
        /// 組み合わせ条件の評価
        /// </summary>
        /// <param name="rule">アラートルール</param>
        /// <returns>評価結果（条件成立、メッセージ）</returns>
        private (bool triggered, string message) EvaluateCombinedCondition(AlertRule rule)
        {
            // Both a null string and an empty string mean no sub conditions, and the rule is not
            // triggered.
            if (string.IsNullOrEmpty(rule.CombinedConditionsJson))
            {
                return (false, "組み合わせ条件が設定されていません。");
            }

            try
            {
                // JSONから組み合わせ条件をデシリアライズ
                var subConditions = System.Text.Json.JsonSerializer.Deserialize<List<SubCondition>>(rule.CombinedConditionsJson);
                // Deserialize returns null for the JSON literal null. Malformed JSON throws
                // instead and lands in the catch below.
                if (subConditions == null || subConditions.Count == 0)
                {
                    return (false, "組み合わせ条件が空です。");
                }

                // 各サブ条件を評価
                var subResults = new List<(bool result, string description)>();
                foreach (var subCondition in subConditions)
                {
                    // Each sub condition fetches its own latest value, so sub conditions are read
                    // one after another, not as one snapshot.
                    var latestData = _deviceDataProvider.GetLatestDeviceData(subCondition.DeviceType, subCondition.DeviceAddress);
                    if (latestData == null)
                    {
                        // A device with no data counts as false. Under AND it blocks the rule, and
                        // under OR it is simply outvoted by any true sub condition.
                        subResults.Add((false, $"{subCondition.DeviceType}{subCondition.DeviceAddress}: データなし"));
                        continue;
                    }

                    bool subResult;
                    switch (subCondition.ConditionType)
                    {
                        case ConditionType.ThresholdAbove:
                            subResult = EvaluateThresholdAbove(latestData.Value, subCondition.ThresholdValue);
                            break;
                        case ConditionType.ThresholdBelow:
                            subResult = EvaluateThresholdBelow(latestData.Value, subCondition.ThresholdValue);
                            break;
                        case ConditionType.Range:
                            subResult = EvaluateRange(latestData.Value, subCondition.ThresholdValue, subCondition.ThresholdValue2);
                            break;
                        // Only the three threshold kinds are supported here. Change,
                        // StatisticalAnomaly or Combined as a sub condition always evaluates to
                        // false.
                        default:
                            subResult = false;
                            break;
                    }

                    var subDescription = $"{subCondition.DeviceType}{subCondition.DeviceAddress}={latestData.Value} ({(subResult ? "該当" : "非該当")})";
                    subResults.Add((subResult, subDescription));
                }

                // 論理演算子に基づいて結果を判定
                bool finalResult;
                switch (rule.CombineOperator)
                {
                    case CombineOperator.And:
                        // The list is never empty here because of the Count check above. With sub
                        // results true and false, AND gives false and OR gives true.
                        finalResult = subResults.TrueForAll(r => r.result);
                        break;
                    case CombineOperator.Or:
                        finalResult = subResults.Exists(r => r.result);
                        break;
                    // A CombineOperator other than And or Or never triggers the rule.
                    default:
                        finalResult = false;
                        break;
                }

                // The message lists every sub condition's device, value and verdict, whether or
                // not the rule fired.
                var message = finalResult
                    ? $"組み合わせ条件({(rule.CombineOperator == CombineOperator.And ? "AND" : "OR")})が成立: {string.Join(", ", subResults.ConvertAll(r => r.description))}"
                    : $"正常 ({(rule.CombineOperator == CombineOperator.And ? "AND" : "OR")}): {string.Join(", ", subResults.ConvertAll(r => r.description))}";

                return (finalResult, message);
            }
            catch (Exception ex)
            {
                return (false, $"組み合わせ条件の評価エラー: {ex.Message}");
            }
        }

        /// <summary>
        /// アラートを抑制すべきかどうか（クールダウン期間中か）
        /// </summary>
        private bool ShouldSuppressAlert(int ruleId)
        {
            // A rule that has never been logged by this instance has no entry and is not
            // suppressed.
            if (_lastAlertTime.TryGetValue(ruleId, out DateTime lastTime))
            {
                // Uses local time, the same clock RecordAlert uses. Elapsed exactly equal to the
                // cooldown is not suppressed.
                var elapsed = DateTime.Now - lastTime;
                return elapsed < _alertCooldown;
            }

            return false;
        }

        /// <summary>
        /// アラートをログに記録
        /// </summary>
        private void RecordAlert(AlertRule rule, AlertEvaluationResult result)
        {
            try
            {
                // TriggerValue falls back to 0 when CurrentValue is null, although EvaluateRules
                // only gets here for triggered results, which always carry a value.
                var log = new AlertLog
                {
                    RuleId = rule.RuleId,
                    RuleName = rule.RuleName,
                    DeviceType = rule.DeviceType,
                    DeviceAddress = rule.DeviceAddress,
                    TriggerValue = result.CurrentValue ?? 0,
                    ThresholdValue = rule.ThresholdValue,
                    ConditionType = rule.ConditionType.ToString(),
                    Priority = rule.Priority.ToString(),
                    TriggeredAt = DateTime.Now
                };

                // The cooldown time is stored only after LogAlert returns. If LogAlert throws, the
                // catch discards the error and no time is stored, so the next trigger of this rule
                // is not suppressed.
                _alertLogService.LogAlert(log);

                // 最終アラート時刻を更新
                _lastAlertTime[rule.RuleId] = DateTime.Now;
            }
            catch (Exception)
            {
                // ログ記録失敗は無視
            }
        }

        /// <summary>
        /// クールダウン期間を設定
        /// </summary>
        public void SetCooldown(TimeSpan cooldown)
        {
            // The new span applies at once to existing timestamps. With TimeSpan.Zero, a
            // non-negative elapsed time is never below it, so nothing is suppressed.
            _alertCooldown = cooldown;
        }
    }

    /// <summary>
    /// アラート評価結果
    /// </summary>
    public class AlertEvaluationResult
    {
        /// <summary>
        /// 評価対象のアラートルール
        /// </summary>
        public AlertRule? Rule { get; set; }

        /// <summary>
        /// 評価が実行されたか
        /// </summary>
        public bool Evaluated { get; set; }

        /// <summary>
        /// 条件がトリガーされたか
        /// </summary>
        public bool Triggered { get; set; }

        /// <summary>
        /// アラートが抑制されたか（クールダウン中）
        /// </summary>
        public bool Suppressed { get; set; }

        /// <summary>
        /// 現在値
        /// </summary>
        public int? CurrentValue { get; set; }

        /// <summary>
        /// 評価メッセージ
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }
}
