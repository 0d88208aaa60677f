/*
 * Lazily created singleton with two jobs. It runs the formula scan that yields elite
 * recommendations for one lottery type and section, and it turns a drawn issue into a display row,
 * labelling each of the seven balls with zodiac, wave colour, five elements and domestic/wild.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Core.Helpers;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Data.Services;
using CP_ChartAnalysis.GarravanDialog.Business;
using CP_ChartAnalysis.GarravanDialog.Models;
using Microsoft.Maui.Graphics;
using TalleNia.Models;

namespace TalleNia.Services
{
    /// <summary>
    /// 分析中枢：精英公式评估（XySmartAnalyzer）与开奖行数据补齐（波色、五行、家野）。
    /// </summary>
    public sealed class AnalysisHubService
    {
        private static readonly Lazy<AnalysisHubService> _instance = new(() => new AnalysisHubService());
        public static AnalysisHubService Instance => _instance.Value;

        /// <summary>家禽六畜为“家”，其余六肖为“野”</summary>
        private static readonly HashSet<string> DomesticZodiacs = new() { "牛", "马", "羊", "鸡", "狗", "猪" };

        private readonly AttributeScoreEngine _attributes = new();

        private AnalysisHubService() { }

        /// <summary>
        /// 精英公式：切换到该彩种的公式目录后，按板块（0=特肖 1=平肖 2=平尾）扫描公式库，返回得分最高的 topResults 条。
        /// 数据取自 GlobalDataManager 当前数据表；门槛与 AI 研判（AIJudgmentService）同板块的扫描相同：
        /// 特肖得分 8 以上并以 100 期历史验证，平肖/平尾得分 50 以上。
        /// </summary>
        public async Task<List<FormulaAnalysisResult>> GetEliteRecommendationsAsync(string lotteryType, int sectionType, int topResults)
        {
            // The engine is pointed at the type's code before InitDataAsync loads data, so the
            // scan reads that type's history. sectionType is also passed as codeCount.
            await XyCalculator.Instance.SetCodeAsync(MobileLotteryApiClient.GetCbid(lotteryType));
            await XyCalculator.Instance.InitDataAsync();
            return await XySmartAnalyzer.Instance.AnalyzeBestSchemesAsync(
                string.Empty, topResults: topResults, sectionType: sectionType, minScore: sectionType == 0 ? 8.0 : 50.0,
                codeCount: sectionType, useHistoricalValidation: sectionType == 0);
        }

        /// <summary>
        /// 把一期开奖转换为展示台行：补齐缺失的生肖，计算波色、五行与家野；odds 给出时在球下标注赔率。
        /// </summary>
        public HistoryStandRow Repair(LotteryIssue issue, IReadOnlyDictionary<int, double>? odds)
        {
            var row = new HistoryStandRow { IssueNumber = issue.IssueNumber };
            var balls = issue.Numbers;
            var animals = issue.Animals;

            for (int i = 0; i < 7; i++)
            {
                var ball = balls[i] ?? string.Empty;
                // A ball that won't parse keeps its raw text and uses 0 for the odds lookup and
                // the five-element call; a parsable "7" becomes "07".
                int.TryParse(ball, out var number);
                var text = number > 0 ? number.ToString("D2") : ball;

                // A blank zodiac is filled in from the mapping helper. A blank or "?" result
                // leaves the domestic/wild label empty.
                var zodiac = string.IsNullOrWhiteSpace(animals[i]) ? ZodiacMappingHelper.GetZodiac(text) : animals[i];
                var jiaYe = string.IsNullOrWhiteSpace(zodiac) || zodiac == "?" ? string.Empty
                    : DomesticZodiacs.Contains(zodiac) ? "家" : "野";
                // Odds are shown with at most two decimals: 42.5 becomes "@42.5" and 48.0 becomes
                // "@48".
                var marker = odds != null && odds.TryGetValue(number, out var o) ? $"@{o:0.##}" : string.Empty;

                // SetBall positions are 1-based, so index 6 fills ball 7, the special ball.
                row.SetBall(i + 1,
                    ball: text,
                    colorName: WaveColorHelper.GetColorName(text),
                    bgColor: Color.FromArgb(WaveColorHelper.GetColorHex(text)),
                    element: _attributes.GetFiveElements(number),
                    jiaYe: jiaYe,
                    marker: marker);
            }

            return row;
        }
    }
}
