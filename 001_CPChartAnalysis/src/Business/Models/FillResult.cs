/*
 * Collects the counts, errors and duration of one fill run. ToString picks one of two summary
 * formats depending on whether anything was downloaded.
 */
using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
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
        /// 消息
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 成功数（补全数据库）
        /// </summary>
        public int SuccessCount { get; set; }

        /// <summary>
        /// 下载数（从图片识别）
        /// </summary>
        public int DownloadedCount { get; set; }

        /// <summary>
        /// 跳过数
        /// </summary>
        public int SkippedCount { get; set; }

        /// <summary>
        /// 失败数
        /// </summary>
        public int FailedCount { get; set; }

        /// <summary>
        /// 耗时
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// 错误列表
        /// </summary>
        public List<string> Errors { get; set; } = [];

        /// <summary>
        /// 成功率（基于补全数据库）
        /// </summary>
        public double SuccessRate
        {
            get
            {
                // Skipped and downloaded counts are left out of the rate. For example, 8 successes
                // and 2 failures give 80.
                var total = SuccessCount + FailedCount;
                // Returning 0 when nothing succeeded or failed avoids dividing by zero.
                if (total == 0) return 0;
                return (double)SuccessCount / total * 100;
            }
        }

        /// <summary>
        /// 转换为字符串
        /// </summary>
        /// <returns>格式化的结果字符串</returns>
        public override string ToString()
        {
            // Any download switches to the download summary, which shows the skipped count instead
            // of SuccessRate.
            if (DownloadedCount > 0)
            {
                // 从图片识别的补全结果
                return $"补全结果: 下载={DownloadedCount}, 新增={SuccessCount}, 跳过={SkippedCount}, 失败={FailedCount}, 耗时={Duration.TotalSeconds:F2}秒";
            }
            else
            {
                // 从补全数据库的补全结果（保留原有逻辑）
                return $"补全结果: 成功={SuccessCount}, 失败={FailedCount}, 成功率={SuccessRate:F2}%, 耗时={Duration.TotalSeconds:F2}秒";
            }
        }
    }
}
