using System;
using System.Collections.Generic;
using PlcAnalyzer.Models;

namespace PlcAnalyzer.Services;

/// <summary>
/// デバイスデータ取得インターフェース
/// </summary>
public interface IDeviceDataProvider
{
    /// <summary>
    /// 指定デバイスの最新値を取得
    /// </summary>
    DeviceData? GetLatestDeviceData(string deviceType, string deviceAddress);

    /// <summary>
    /// 複数デバイスの最新値を一括取得
    /// </summary>
    List<DeviceData> GetLatestDeviceDataBatch(List<(string deviceType, string deviceAddress)> devices);

    /// <summary>
    /// 指定デバイスの時系列データを取得
    /// </summary>
    List<DeviceData> GetDeviceHistory(string deviceType, string deviceAddress, DateTime startTime, DateTime endTime, int limit = 1000);

    /// <summary>
    /// デバイス値の変化率を計算（直近の値と指定時間前の値の差）
    /// </summary>
    double? GetDeviceChangeRate(string deviceType, string deviceAddress, TimeSpan timeWindow);

    /// <summary>
    /// デバイス値の統計情報（平均・標準偏差）を計算
    /// </summary>
    (double mean, double stdDev, int sampleCount)? GetDeviceMeanAndStdDev(string deviceType, string deviceAddress, int periodHours);

    /// <summary>
    /// デバイスの異常推移を検出（平均±Nσを超えた値）
    /// </summary>
    (bool isAnomaly, double? zScore, double? mean, double? stdDev)? CheckStatisticalAnomaly(
        string deviceType, string deviceAddress, int periodHours, double sigmaMultiplier);
}
