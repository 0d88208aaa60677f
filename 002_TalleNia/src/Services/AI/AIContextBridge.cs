/*
 * Builds a plain-text context block for language-model prompts from global state. It covers the
 * lottery's display name and code, the latest and next issue numbers, up to five rows of the main
 * data table, the aggregator's core numbers and the top formula's prediction. Sections with no
 * data are left out, and the work runs synchronously and is returned as a completed task.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Services;

namespace TalleNia.Services.AI
{
    /// <summary>
    /// App 侧的 AI 上下文桥：把当前彩种、最近开奖与推荐汇成一段文字，供 LLM 提示词使用
    /// </summary>
    public sealed class AIContextBridge : IAIContextBridge
    {
        private const int RecentDraws = 5;

        public static AIContextBridge Instance { get; } = new();

        private AIContextBridge() { }

        public Task<string> GetUnifiedContextAsync()
        {
            var sb = new StringBuilder();
            var type = GlobalDataManager.CurrentLotteryType;
            // Falls back to the raw type code when the type has no display name.
            var name = MobileLotteryApiClient.DisplayNames.TryGetValue(type, out var display) ? display : type;
            sb.AppendLine($"【当前彩种】{name} ({type})");
            sb.AppendLine($"【最新期号】{GlobalDataManager.LatestKnownIssueNumber}  下一期: {GlobalDataManager.GetNextIssueNumber()}");

            var table = GlobalDataManager.MainData;
            if (table != null && table.Rows.Count > 0)
            {
                sb.AppendLine("【最近开奖】");
                // Takes the first five rows in table order. Each line shows six regular balls, the
                // special ball and its zodiac column.
                foreach (DataRow row in table.Rows.Cast<DataRow>().Take(RecentDraws))
                {
                    var balls = new[] { "一", "二", "三", "四", "五", "六" }.Select(c => row[c]?.ToString());
                    sb.AppendLine($"{row["displayissue"]}: {string.Join(",", balls)} + {row["特"]} ({row["sx7"]})");
                }
            }

            var core = RecommendationAggregator.Instance.GetCoreNumbers();
            if (core.Count > 0) sb.AppendLine($"【多源推荐核心号】{string.Join(",", core.Select(n => n.ToString("D2")))}");

            var top = GlobalDataManager.Top1Recommendation;
            if (!string.IsNullOrEmpty(top?.FormulaName)) sb.AppendLine($"【首选公式】{top.FormulaName} 预测: {top.NextPredictionStr}");

            return Task.FromResult(sb.ToString());
        }
    }
}
