/*
 * Back-tests one parsed formula against recent drawn issues and returns a text report. For each
 * checked issue, VerifyFormula sums attribute values from the calculator, or falls back to a
 * single field times the item count. It maps that sum plus the formula constant to a zodiac id
 * from 1 to 12 and compares the id with the following issue. Hits and misses, and the longest
 * winning and losing runs, are tallied into the summary lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.GarravanDialog.Models;

namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>
    /// 公式验证服务 - 验证公式筛选的准确率
    /// </summary>
    public class XyVerificationService
    {
        private static XyVerificationService _instance;
        public static XyVerificationService Instance => _instance ?? (_instance = new XyVerificationService());

        private XyVerificationService() { }

        /// <summary>
        /// 执行公式验证
        /// </summary>
        public string VerifyFormula(string strIn, int targetType, int periodCount,
            List<Tx50Data> dataList, XyAttributeCalculator attrCalc)
        {
            // Input problems are returned as message strings rather than thrown.
            if (string.IsNullOrWhiteSpace(strIn))
                return "请输入公式内容！";

            if (dataList == null || dataList.Count == 0)
                return "没有数据用于验证。";

            var result = new StringBuilder();
            result.AppendLine($"【公式验证结果】");
            result.AppendLine($"验证公式: {strIn}");
            result.AppendLine(new string('-', 40));

            var list = new List<ZuheGongshiTiaoxuan>();
            if (!GetGongshiZuheTiaojian(strIn, list))
            {
                return "公式格式错误，无法解析！\n请确保格式如：[属性]公式名(参数)+01=结果";
            }

            // Only the first item is used; GetGongshiZuheTiaojian adds at most one.
            if (list.Count == 0)
                return "未解析到有效公式项。";

            var line = list[0];
            // A non-positive period count falls back to 50.
            int periods = periodCount > 0 ? periodCount : 50;
            // Only drawn issues are verified; XyCalculator appends its undrawn ones (m_nValid 0)
            // after them.
            int total = dataList.Count(d => d.m_nValid == 1);
            // Capped at total - 1 because each checked draw needs a following draw. With 30 drawn
            // rows and 50 requested, 29 periods are checked.
            periods = Math.Min(total - 1, periods);

            int correct = 0;
            int consecutiveWins = 0;
            int maxConsecutiveWins = 0;
            int consecutiveLosses = 0;
            int maxConsecutiveLosses = 0;

            // The loop ends at index total - 2, so it checks exactly periods issues. With 60 drawn
            // rows and 50 periods, indices 9 to 58 predict rows 10 to 59. When periods is zero or
            // below, no rows are checked and the rate is 0.
            int start = total - 1 - periods;
            if (start < 0) start = 0;

            result.AppendLine($"验证期数: {periods} 期");
            result.AppendLine($"期号        | 开奖结果      | 预测值 | 结果");
            result.AppendLine(new string('-', 55));

            for (int i = start; i < total - 1; i++)
            {
                int calcSum = 0;
                int constVal = line.m_nCanshu;

                if (attrCalc == null)
                {
                    // Without a calculator, the sum is m_nS1 of the current row multiplied by the
                    // formula's item count.
                    calcSum = dataList[i].m_nS1 * line.m_nCount;
                }
                else
                {
                    for (int j = 0; j < line.m_nCount; j++)
                    {
                        calcSum += attrCalc.GetAttributeValue(i, line.m_nSort, line.m_nItem[j]);
                    }
                }

                // Wraps every 12. A sum of 25 with constant 1 gives (25 + 1 - 1) % 12 + 1 = 2, and
                // a total of 13 gives 1 again.
                int predictedZodiacId = (calcSum + constVal - 1) % 12 + 1;

                bool hit = false;
                string drawSummary = "";
                Tx50Data drawData = dataList[i + 1]; // We predict for i+1, so match against i+1
                string drawIssue = drawData.m_nQihao; // i+1's issue

                // Type 6 compares only the zodiac of the next issue's m_nS1. Any other value scans
                // every drawn ball and scores a hit if any one of them matches.
                if (targetType == 6) // 特码
                {
                    int teId = XyAttributeCalculator.GetZodiacOfNumber(drawData.m_nS1);
                    if (predictedZodiacId == teId) hit = true;
                    drawSummary = $"特:{drawData.m_nS1}({XyAttributeCalculator.GetZodiacEmoji(teId)})";
                }
                else // 平特码 (1-6)
                {
                    var zodiacsInDraw = new List<string>();
                    foreach (byte b in drawData.m_nLuoQiuData)
                    {
                        // Balls reach the helper unpadded, as 7 rather than 07.
                        string z = ZodiacMappingHelper.GetZodiac(b.ToString());
                        int zId = XyAttributeCalculator.GetZodiacId(z);
                        zodiacsInDraw.Add($"{b}({z}=ID{zId})");
                        if (zId == predictedZodiacId) hit = true;
                    }
                    drawSummary = "平特:[" + string.Join(",", zodiacsInDraw) + "]";
                }

                // A hit resets the losing streak and a miss resets the winning streak. Each
                // maximum is updated as its streak grows.
                if (hit)
                {
                    correct++;
                    consecutiveWins++;
                    consecutiveLosses = 0;
                    if (consecutiveWins > maxConsecutiveWins)
                        maxConsecutiveWins = consecutiveWins;

                    result.AppendLine($"{drawIssue,-12} | {drawSummary,-30} | 预测:{XyAttributeCalculator.GetZodiacEmoji(predictedZodiacId)} | ✓");
                }
                else
                {
                    consecutiveLosses++;
                    consecutiveWins = 0;
                    if (consecutiveLosses > maxConsecutiveLosses)
                        maxConsecutiveLosses = consecutiveLosses;

                    result.AppendLine($"{drawIssue,-12} | {drawSummary,-30} | 预测:{XyAttributeCalculator.GetZodiacEmoji(predictedZodiacId)} | ✗");
                }
            }

            result.AppendLine(new string('-', 40));
            // The rate uses the capped period count, so 12 hits in 29 periods reports 41.4%.
            double rate = (periods > 0) ? (double)correct / periods * 100.0 : 0;
            result.AppendLine($"总计: {correct} 中, {periods - correct} 错");
            result.AppendLine($"准确率: {rate:F1}%  连对: {maxConsecutiveWins}  连错: {maxConsecutiveLosses}");

            return result.ToString();
        }

        private bool GetGongshiZuheTiaojian(string strIn, List<ZuheGongshiTiaoxuan> list)
        {
            // A null parse result means failure. Otherwise exactly one item is added.
            var result = XyFormulaParser.ParseFormulaLine(strIn);
            if (result != null)
            {
                list.Add(result);
                return true;
            }
            return false;
        }
    }
}
