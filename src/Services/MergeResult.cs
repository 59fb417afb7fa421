/*
 * Holds a data merge outcome: success flag, output path or error text, per-table record counts,
 * total records, elapsed time and file size.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SQLite;
using PlcAnalyzer.Models;

namespace PlcAnalyzer.Services
{
    /// <summary>
    /// 資料合併結果
    /// </summary>
    public class MergeResult
    {
        public bool Success { get; set; }
        public string? OutputPath { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so counts can be added without a null check.
        /// </summary>
        public Dictionary<string, long> TableStats { get; set; } = new Dictionary<string, long>();
        public long TotalRecords { get; set; }
        public TimeSpan ElapsedTime { get; set; }
        public long FileSize { get; set; }
    }
}
