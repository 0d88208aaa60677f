/*
 * Builds a ranked report of the twelve zodiac signs from a text log of formula-selection results.
 * Analyze reads the log line by line. Each marker line counts as one period and arms a flag, and
 * the first following line that starts with 〖 goes to ProcessFirstStripLine. That method updates
 * the shared per-sign stats for the period. When all lines are read, the stats are sorted by
 * streak or by frequency, and the formatted text and the full sorted list are returned together in
 * an AnalysisResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CP_ChartAnalysis.GarravanDialog.Services
{
    public class XyLogAnalyzer
    {
        private static XyLogAnalyzer _instance;
        public static XyLogAnalyzer Instance => _instance ?? (_instance = new XyLogAnalyzer());

        /// <summary>
        /// TotalAppearances and TotalWins grow by the strip line's 〖N次〗 count, while
        /// CurrentWinStreak and History grow by one for each parsed strip line.
        /// </summary>
        public class ZodiacStat
        {
            public string Name { get; set; } = string.Empty;
            public int TotalAppearances { get; set; } = 0; // 总出现次数 (包含重复)
            public int CurrentWinStreak { get; set; } = 0; // 当前连准次数 (仅在第一条中继续)
            public int TotalWins { get; set; } = 0; // 总命中次数
            public List<int> History { get; set; } = new List<int>(); // 每期命中记录(1中/0不中)
            
            // 计算属性
            public double WinRate => TotalAppearances > 0 ? (double)TotalWins / TotalAppearances : 0;
        }

        public class AnalysisResult
        {
            public string ReportText { get; set; } = string.Empty;
            /// <summary>
            /// Holds all twelve signs in ranked order, including those that never appeared, whereas
            /// the report text lists only signs that appeared.
            /// </summary>
            public List<ZodiacStat> TopZodiacs { get; set; } = new List<ZodiacStat>();
        }

        public AnalysisResult Analyze(string logContent, bool useFrequencyMode = false)
        {
            var result = new AnalysisResult();
            if (string.IsNullOrEmpty(logContent))
            {
                result.ReportText = "日志内容为空";
                return result;
            }

            var stats = new Dictionary<string, ZodiacStat>();
            var zodiacList = new[] { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
            
            foreach (var z in zodiacList)
            {
                stats[z] = new ZodiacStat { Name = z };
            }

            var lines = logContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bool expectStripLine = false;
            int periodCount = 0;

            foreach (var line in lines)
            {
                // 1. 检测 "公式挑选结果" 标记，锁定下一条带行
                if (line.Contains("区域公式挑选结果") || line.Contains("公式挑选结果")) 
                {
                    // The first test already covers the second, because "区域公式挑选结果" contains
                    // "公式挑选结果". A period is counted even if no strip line follows it, so
                    // periodCount can exceed the number of parsed strip lines.
                    expectStripLine = true;
                    periodCount++; // 每次出现标记视为一期
                    continue;
                }

                // 2. 解析第一行条带
                if (expectStripLine && line.Trim().StartsWith("〖"))
                {
                    // Lines between the marker and the strip that do not start with 〖 leave the
                    // flag set; clearing it here means only the first strip line after each marker
                    // is read.
                    ProcessFirstStripLine(line, stats);
                    expectStripLine = false;
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine($"【聚合分析报告】 共分析 {periodCount} 期");
            sb.AppendLine("--------------------------------------------------");
            if (useFrequencyMode)
            {
                sb.AppendLine("排名规则: 热度(总出现次数) > 总命中 > 连准");
            }
            else
            {
                sb.AppendLine("排名规则: 连准(出现在第一条且中奖) > 总命中 > 总出现");
            }
            sb.AppendLine("--------------------------------------------------");

            List<ZodiacStat> sortedList;
            
            // OrderByDescending is a stable sort, so signs that tie on all three keys keep the
            // order in which the stats dictionary enumerates them.
            if (useFrequencyMode)
            {
                // 热度复挑榜逻辑
                sortedList = stats.Values
                    .OrderByDescending(s => s.TotalAppearances) // 1. 热度最高
                    .ThenByDescending(s => s.TotalWins)         // 2. 命中最多
                    .ThenByDescending(s => s.CurrentWinStreak)  // 3. 连准(这是一个副产品，不作为主排序)
                    .ToList();
            }
            else
            {
                // 原有逻辑：连准 > 命中 > 热度
                sortedList = stats.Values
                    .OrderByDescending(s => s.CurrentWinStreak) // 1. 连准
                    .ThenByDescending(s => s.TotalWins)         // 2. 命中
                    .ThenByDescending(s => s.TotalAppearances)  // 3. 热度(总出现)
                    .ToList();
            }

            result.TopZodiacs = sortedList;

            int rank = 1;
            foreach (var stat in sortedList)
            {
                // Signs with no appearances are left out and do not use up a rank; if none appear,
                // rank stays at 1, which triggers the empty message below.
                if (stat.TotalAppearances > 0)
                {
                    string streakStr = stat.CurrentWinStreak > 0 ? $"[连准{stat.CurrentWinStreak}期]" : "";
                    if (stat.CurrentWinStreak >= 3) streakStr = $"★{streakStr}★"; // 突出显示连准3期及以上的
                    
                    sb.AppendLine($"第{rank}名: {stat.Name} {streakStr}");
                    // TotalWins is weighted by the 〖N次〗 counts but periodCount counts markers, so
                    // after two winning lines of 3次 the fraction reads 6/2.
                    sb.AppendLine($"   总命中: {stat.TotalWins}/{periodCount} (出现{stat.TotalAppearances}次)");
                    sb.AppendLine();
                    rank++;
                }
            }
            
            if (rank == 1)
            {
                sb.AppendLine("未找到有效数据或所有生肖均未上榜。");
            }

            result.ReportText = sb.ToString();
            return result;
        }

        private void ProcessFirstStripLine(string line, Dictionary<string, ZodiacStat> stats)
        {
            // 解析次数
            var countMatch = Regex.Match(line, @"〖(\d+)次〗:(.*)");
            // Lines not shaped like 〖N次〗:... are ignored and leave every stat, including History,
            // unchanged for that period.
            if (!countMatch.Success) return;

            int weight = 0;
            // Digits that exceed the int range fail to parse; that case and a count of 0 both fall
            // back to weight 1.
            if (!int.TryParse(countMatch.Groups[1].Value, out weight))
            {
                weight = 1; // 默认次数为1
            }
            else if (weight <= 0)
            {
                weight = 1; // 负数或0视为1
            }

            var content = countMatch.Groups[2].Value;
            // Code counts such as "(2码)" are removed before splitting, so "鼠☆(2码),牛" yields the
            // items "鼠☆" and "牛".
            var items = Regex.Replace(content, @"\(\d+码\)", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            
            // 临时集合用于区分本期"出现"和"中奖"(带☆或★标记)
            var currentPeriodAppearances = new HashSet<string>();
            var currentPeriodWins = new HashSet<string>();

            foreach (var item in items)
            {
                var zName = item.Trim();
                if (string.IsNullOrEmpty(zName)) continue;

                bool isWin = zName.Contains("☆") || zName.Contains("★");
                var cleanName = zName.Replace("☆", "").Replace("★", "").Trim();

                // Only the twelve known signs are kept, and the HashSets make a sign listed twice
                // in one line count once.
                if (stats.ContainsKey(cleanName))
                {
                    currentPeriodAppearances.Add(cleanName);
                    if (isWin)
                    {
                        currentPeriodWins.Add(cleanName);
                    }
                }
            }

            // 更新所有生肖的统计数据
            foreach (var kvp in stats)
            {
                var zName = kvp.Key;
                var stat = kvp.Value;
                
                // Each sign gets exactly one History entry per parsed strip line, so all History
                // lists stay the same length. Example with weight 3 and items 鼠☆ and 牛: 鼠 gains 3
                // appearances, 3 wins, streak +1 and a 1; 牛 gains 3 appearances, a streak reset
                // and a 0; the other ten signs get only a 0.
                if (currentPeriodAppearances.Contains(zName))
                {
                    // 本期出现：加上次数
                    stat.TotalAppearances += weight;
                    
                    if (currentPeriodWins.Contains(zName))
                    {
                        // 中奖
                        stat.TotalWins += weight; 
                        stat.CurrentWinStreak += 1;
                        stat.History.Add(1);
                    }
                    else
                    {
                        // 未中
                        stat.CurrentWinStreak = 0;
                        stat.History.Add(0);
                    }
                }
                else
                {
                    // 本期没出现：连准中断
                    stat.CurrentWinStreak = 0;
                    stat.History.Add(0);
                    // 注意：不加 TotalAppearances
                }
            }
        }
    }
}
