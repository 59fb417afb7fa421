/*
 * Holds merge settings: the device type codes to include, an optional time range, and switches for
 * alert rules, alert logs and device comments, each on by default.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace PlcAnalyzer.Services
{
    /// <summary>
    /// マージ処理のオプション設定
    /// </summary>
    public class MergeOptions
    {
        /// <summary>
        /// Each instance starts with its own list of eight codes, so editing one instance's list
        /// leaves the others unchanged.
        /// </summary>
        public List<string> DeviceTypes { get; set; } = 
            new() { "X", "Y", "B", "M", "L", "W", "D", "ZR" };
        
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        
        /// <summary>アラートルールをマージするか</summary>
        public bool IncludeAlertRules { get; set; } = true;
        /// <summary>アラートログをマージするか</summary>
        public bool IncludeAlertLogs { get; set; } = true;
        /// <summary>デバイスコメントをマージするか</summary>
        public bool IncludeDeviceComments { get; set; } = true;
    }
}
