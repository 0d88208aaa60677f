namespace CP_ChartAnalysis.Business.Models.GapDetection
{
    /// <summary>
    /// 分层补全结果
    /// </summary>
    public class LayeredFillResult
    {
        /// <summary>
        /// 实时层补全结果
        /// </summary>
        public FillResult RealtimeResult { get; set; } = new FillResult();

        /// <summary>
        /// 近期层补全结果
        /// </summary>
        public FillResult RecentResult { get; set; } = new FillResult();

        /// <summary>
        /// 历史缺失信息
        /// </summary>
        public HistoricalGapsInfo HistoricalGapsInfo { get; set; } = new HistoricalGapsInfo();

        /// <summary>
        /// 是否全部成功（实时+近期补全）
        /// </summary>
        public bool Success => (RealtimeResult?.Success ?? true) && (RecentResult?.Success ?? true);

        /// <summary>
        /// 总补全期数（实时+近期）
        /// </summary>
        public int TotalFilled => (RealtimeResult?.SuccessCount ?? 0) + (RecentResult?.SuccessCount ?? 0);

        /// <summary>
        /// 实时层补全期数
        /// </summary>
        public int RealtimeFilled => RealtimeResult?.SuccessCount ?? 0;

        /// <summary>
        /// 近期层补全期数
        /// </summary>
        public int RecentFilled => RecentResult?.SuccessCount ?? 0;

        /// <summary>
        /// 实时层缺失数
        /// </summary>
        public int RealtimeGaps => RealtimeResult?.DownloadedCount ?? 0;

        /// <summary>
        /// 近期层缺失数
        /// </summary>
        public int RecentGaps => RecentResult?.DownloadedCount ?? 0;

        /// <summary>
        /// Lists only the layers that are non-null, and always adds the historical line whenever
        /// HistoricalGapsInfo is set, even when its total is zero.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== 分层补全结果 ===");

            // The properties above treat a null layer as a success with zero counts, so this
            // report simply leaves that layer out.
            if (RealtimeResult != null)
            {
                sb.AppendLine($"实时补全: {RealtimeResult.SuccessCount}期");
            }

            if (RecentResult != null)
            {
                sb.AppendLine($"近期补全: {RecentResult.SuccessCount}期");
            }

            if (HistoricalGapsInfo != null)
            {
                // TotalMissing mixes two units. For example, 3 missing issues plus two missing
                // dates expecting 2 and 4 issues gives 3 + 6 = 9.
                sb.AppendLine($"历史缺失: {HistoricalGapsInfo.TotalMissing}期（需手动处理）");
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// 历史缺失信息
    /// </summary>
    public class HistoricalGapsInfo
    {
        /// <summary>
        /// 缺失的期号列表
        /// </summary>
        public List<MissingIssue> MissingIssues { get; set; } = new List<MissingIssue>();

        /// <summary>
        /// 缺失的日期列表
        /// </summary>
        public List<MissingDate> MissingDates { get; set; } = new List<MissingDate>();

        /// <summary>
        /// 总缺失数
        /// </summary>
        public int TotalMissing => MissingIssues.Count + MissingDates.Sum(d => d.ExpectedIssues);

        /// <summary>
        /// 建议
        /// </summary>
        public string Suggestion { get; set; } = string.Empty;
    }

    /// <summary>
    /// 补全结果
    /// </summary>
    public class FillResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 结果消息
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 成功数量
        /// </summary>
        public int SuccessCount { get; set; }

        /// <summary>
        /// 下载数量
        /// </summary>
        public int DownloadedCount { get; set; }

        /// <summary>
        /// 跳过数量
        /// </summary>
        public int SkippedCount { get; set; }

        /// <summary>
        /// 耗时
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// 错误列表
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();

        public override string ToString()
        {
            // Duration is shown in seconds with one decimal place, so 1530 ms prints as 1.5.
            return $"{(Success ? "✅" : "❌")} {Message} (成功:{SuccessCount}, 下载:{DownloadedCount}, 跳过:{SkippedCount}, 耗时:{Duration.TotalSeconds:F1}秒)";
        }
    }

    /// <summary>
    /// 缺失期号信息
    /// </summary>
    public class MissingIssue
    {
        /// <summary>
        /// 期号
        /// </summary>
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 日期
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// 期数（第几期）
        /// </summary>
        public int IssueNum { get; set; }

        /// <summary>
        /// 缺失类型
        /// </summary>
        public GapType Type { get; set; }

        public override string ToString()
        {
            // Type is printed as its enum member name.
            return $"{IssueNumber} ({Type})";
        }
    }

    /// <summary>
    /// 缺失日期信息
    /// </summary>
    public class MissingDate
    {
        /// <summary>
        /// 缺失日期
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// 预期期数
        /// </summary>
        public int ExpectedIssues { get; set; }

        /// <summary>
        /// 缺失类型
        /// </summary>
        public GapType Type { get; set; }

        public override string ToString()
        {
            // Only the date part is printed, with no time of day.
            return $"{Date:yyyy-MM-dd} (预期{ExpectedIssues}期)";
        }
    }
}
