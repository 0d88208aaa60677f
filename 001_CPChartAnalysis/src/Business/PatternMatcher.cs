/*
 * Finds past draws that resemble the current ones and reports, for each, the special code drawn in
 * the period just after it. Two FindSimilarHistory overloads (one over DataRow tables, one over
 * LotteryIssue lists) slide a window of special codes over the history and score each window by
 * cosine similarity; the entity overload also blends in zodiac and colour agreement and counts
 * ball overlap with the current draw. FindSamePeriodHistory instead matches on the last three
 * characters of the issue number. Every method reads the newest draw at index 0, so allData[i - 1]
 * is the period that followed allData[i], and the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business
{
    public class PatternMatcher
    {
        /// <summary>
        /// One candidate match. The DataRow search fills only IssueNumber, Similarity,
        /// NextDrawNumbers and Ball1. OverlapCount is set only by the entity search and stays 0
        /// elsewhere.
        /// </summary>
        public class MatchResult
        {
            public string IssueNumber { get; set; } = string.Empty; // 期数
            public string FullIssueInfo { get; set; } = string.Empty; // 完整开奖信息：时间 + 期号
            /// <summary>
            /// Special code of the period after the match (allData[i - 1]), kept as the raw string
            /// so any "T" prefix is preserved.
            /// </summary>
            public string NextDrawNumbers { get; set; } = string.Empty; // 接下来的开奖数字(特码)
            public string DetailedData { get; set; } = string.Empty; // 格式化的开奖数据行
            public double Similarity { get; set; } // 相似度
            /// <summary>
            /// Count of the matched draw's seven numbers that also appear in the current draw,
            /// compared as strings after removing the "T" prefix.
            /// </summary>
            public int OverlapCount { get; set; } // 重合个数
            public DateTime DrawTime { get; set; } // 开奖时间
            public string Ball1 { get; set; } = string.Empty;
            public string Ball2 { get; set; } = string.Empty;
            public string Ball3 { get; set; } = string.Empty;
            public string Ball4 { get; set; } = string.Empty;
            public string Ball5 { get; set; } = string.Empty;
            public string Ball6 { get; set; } = string.Empty;
            public string SpecialCode { get; set; } = string.Empty;
        }

        /// <summary>
        /// 寻找相似的历史开奖记录
        /// </summary>
        /// <param name="currentData">当前用于比较的数据特征向量（如最后10期的特码）</param>
        /// <param name="allData">全部历史数据</param>
        /// <param name="windowSize">滑动窗口大小</param>
        /// <param name="topN">返回前N个最相似的结果</param>
        public List<MatchResult> FindSimilarHistory(List<int[]> currentData, List<DataRow> allData, int windowSize = 10, int topN = 5)
        {
            var results = new List<MatchResult>();

            // A search needs windowSize current rows and at least windowSize + 1 history rows, so
            // the window can start at index 1 with a following period at index 0; anything shorter
            // returns an empty list.
            if (currentData == null || currentData.Count < windowSize || allData == null || allData.Count < windowSize + 1)
            {
                return results;
            }

            // 获取当前的特征向量 (特征向量为：过去windowSize期的特码序列)
            var currentFeature = currentData.Take(windowSize).Select(x => x.Last()).ToArray();

            // i starts at 1 so allData[i - 1] exists, and the window covers allData[i] through
            // allData[i + windowSize - 1]. For example, with 25 rows and windowSize 10, i runs
            // from 1 to 14.
            for (int i = 1; i < allData.Count - windowSize; i++)
            {
                // 提取历史片段的特征向量
                var historyFeature = new int[windowSize];
                bool isValid = true;

                for (int j = 0; j < windowSize; j++)
                {
                    var row = allData[i + j];
                    // A missing or non-numeric 特 value drops the whole window, so gaps never count
                    // as zeros.
                    if (row["特"] == DBNull.Value || !int.TryParse(row["特"].ToString(), out int historyTe))
                    {
                        isValid = false;
                        break;
                    }
                    historyFeature[j] = historyTe;
                }

                if (isValid)
                {
                    // The current vector is the last element of each of the first windowSize
                    // arrays, which lines up with the history rows read in the same index order.
                    double similarity = CalculateSimilarity(currentFeature, historyFeature);
                    
                    // 历史片段对应的下一期（即用来预测的结果）
                    var nextDrawRow = allData[i - 1];
                    if (nextDrawRow != null)
                    {
                        // DBNull gives an empty prediction string instead of the literal text of
                        // DBNull.
                        string nextDrawNums = nextDrawRow["特"] == DBNull.Value ? "" : nextDrawRow["特"]?.ToString() ?? "";
                        
                        var mr = new MatchResult
                        {
                            IssueNumber = allData[i]["期数"]?.ToString() ?? "", // 匹配的起始位置的期数
                            Similarity = similarity,
                            NextDrawNumbers = nextDrawNums, // 历史上匹配模式开启后的下一期开奖
                            DetailedData = "" // 将在UI层格式化
                        };

                        // Ball1 is filled only when the table has a 一 column, because the indexer
                        // throws for an unknown column name.
                        if (allData[i].Table.Columns.Contains("一"))
                        {
                            mr.Ball1 = allData[i]["一"]?.ToString() ?? "";
                        }
                        
                        results.Add(mr);
                    }
                }
            }

            // 排序并取前topN
            return results.OrderByDescending(r => r.Similarity).Take(topN).ToList();
        }

        /// <summary>
        /// 寻找相似的历史开奖记录 (泛型基于实体的模式匹配)
        /// </summary>
        public List<MatchResult> FindSimilarHistory(List<LotteryIssue> currentData, List<LotteryIssue> allData, int windowSize = 10, int topN = 5)
        {
            var results = new List<MatchResult>();
            // The guard matches the DataRow overload, so both overloads return empty for the same
            // input sizes.
            if (currentData == null || currentData.Count < windowSize || allData == null || allData.Count < windowSize + 1)
            {
                return results;
            }

            // 将当前期的所有球号汇总为一个特征Set，用于后续重合个数比较
            var currentIssue = currentData[0];
            
            // The set holds the current draw's six balls plus its special code without the "T"
            // prefix, so "T07" and "07" count as the same number; empty entries are left out.
            // Strings are compared exactly, so "7" and "07" differ.
            var currentTargetSet = new HashSet<string>();
            if (!string.IsNullOrEmpty(currentIssue.Ball1)) currentTargetSet.Add(currentIssue.Ball1);
            if (!string.IsNullOrEmpty(currentIssue.Ball2)) currentTargetSet.Add(currentIssue.Ball2);
            if (!string.IsNullOrEmpty(currentIssue.Ball3)) currentTargetSet.Add(currentIssue.Ball3);
            if (!string.IsNullOrEmpty(currentIssue.Ball4)) currentTargetSet.Add(currentIssue.Ball4);
            if (!string.IsNullOrEmpty(currentIssue.Ball5)) currentTargetSet.Add(currentIssue.Ball5);
            if (!string.IsNullOrEmpty(currentIssue.Ball6)) currentTargetSet.Add(currentIssue.Ball6);
            if (!string.IsNullOrEmpty(currentIssue.SpecialCode))
            {
                string specialCodeVal = currentIssue.SpecialCode.StartsWith("T") ? currentIssue.SpecialCode.Substring(1) : currentIssue.SpecialCode;
                currentTargetSet.Add(specialCodeVal);
            }

            // Reversing makes the window oldest-first, which matches the history loop below that
            // reads allData[i + windowSize - 1 - j].
            var currentWindow = currentData.Take(windowSize).Reverse().ToList(); 
            
            // 当前特征 (基于特码，并加上生肖和颜色的权重特征向量)
            var currentFeature = new int[windowSize];
            var currentZodiacFeature = new string[windowSize];
            var currentColorFeature = new string[windowSize];
            
            for(int i = 0; i < windowSize; i++)
            {
                // A special code that doesn't parse as an int, such as "T07", leaves 0 at that
                // position. The current window is scored anyway, unlike history windows.
                if (int.TryParse(currentWindow[i].SpecialCode, out int val))
                    currentFeature[i] = val;
                
                // 选用中国生肖或7位生肖，不为空的那一个
                currentZodiacFeature[i] = !string.IsNullOrEmpty(currentWindow[i].Zodiac) ? currentWindow[i].Zodiac : currentWindow[i].Animal7;
                // Zodiac is used when present and Animal7 otherwise, and history entries are
                // chosen the same way so the two sides compare like with like.
                currentColorFeature[i] = currentWindow[i].Color7;
            }

            // The same start range as the DataRow overload: the period after each window is
            // allData[i - 1].
            for (int i = 1; i < allData.Count - windowSize; i++)
            {
                var historyWindow = new int[windowSize];
                var historyZodiacWindow = new string[windowSize];
                var historyColorWindow = new string[windowSize];
                
                bool isValid = true;

                for (int j = 0; j < windowSize; j++)
                {
                    // j = 0 takes the oldest row of the window, allData[i + windowSize - 1], so
                    // position j lines up with position j of currentWindow.
                    var row = allData[i + windowSize - 1 - j];
                    if (int.TryParse(row.SpecialCode, out int historyTe))
                    {
                        historyWindow[j] = historyTe;
                        historyZodiacWindow[j] = !string.IsNullOrEmpty(row.Zodiac) ? row.Zodiac : row.Animal7;
                        historyColorWindow[j] = row.Color7;
                    }
                    else
                    {
                        isValid = false;
                        break;
                    }
                }

                if (isValid)
                {
                    // 综合特码、生肖、颜色的相似度
                    double numSimilarity = CalculateSimilarity(currentFeature, historyWindow);
                    // The string scores are fractions of positions that agree, from 0 to 1, so
                    // they can be weighted together with the cosine score.
                    double zodiacSim = CalculateStringSimilarity(currentZodiacFeature, historyZodiacWindow);
                    double colorSim = CalculateStringSimilarity(currentColorFeature, historyColorWindow);

                    // 加权平均相似度：让特码相似占据50%基础权重，生肖占30%，颜色占20%，确保区分
                    double totalSimilarity = (numSimilarity * 0.5) + (zodiacSim * 0.3) + (colorSim * 0.2);
                    
                    // Example of the blend above: number 0.9, zodiac 0.5 and colour 0.4 give 0.45
                    // + 0.15 + 0.08 = 0.68.
                    var historyEndIssue = allData[i - 1]; // 匹配周期结束后的那一期，作为预测结果
                    
                    var matchedIssue = allData[i]; // 匹配起始位置的期数
                    
                    // 计算历史该期与当前期的号码重合个数
                    int overlapCount = 0;
                    // Only the newest draw of the window (allData[i]) is compared with the current
                    // draw. A number repeated across these seven fields is counted each time it
                    // matches.
                    var historyTargetNums = new[] 
                    { 
                        matchedIssue.Ball1, matchedIssue.Ball2, matchedIssue.Ball3, 
                        matchedIssue.Ball4, matchedIssue.Ball5, matchedIssue.Ball6, 
                        matchedIssue.SpecialCode 
                    };
                    
                    foreach (var hNum in historyTargetNums)
                    {
                        if (!string.IsNullOrEmpty(hNum))
                        {
                            // 去除特码的前缀字母进行比较 (例如剔除 "T03" 的 "T")
                            string cleanHistoryNum = hNum.StartsWith("T") ? hNum.Substring(1) : hNum;
                            // For example, if the current set is {03, 15, 22, 30, 41, 47, 07} and
                            // the historic draw has 15, 22 and T07, the overlap count is 3.
                            if (currentTargetSet.Contains(cleanHistoryNum))
                            {
                                overlapCount++;
                            }
                        }
                    }

                    // The sort below ranks by OverlapCount first, so a window with weaker
                    // similarity but more shared numbers comes ahead of one with stronger
                    // similarity.
                    results.Add(new MatchResult
                    {
                        IssueNumber = allData[i].IssueNumber,
                        FullIssueInfo = $"{allData[i].DrawTime:yyyy-MM-dd} {allData[i].IssueNumber}期",
                        DrawTime = allData[i].DrawTime,
                        Similarity = totalSimilarity,
                        NextDrawNumbers = historyEndIssue.SpecialCode,
                        DetailedData = FormatDetailedData(allData[i]), // 当前匹配的历史开奖行
                        Ball1 = allData[i].Ball1,
                        Ball2 = allData[i].Ball2,
                        Ball3 = allData[i].Ball3,
                        Ball4 = allData[i].Ball4,
                        Ball5 = allData[i].Ball5,
                        Ball6 = allData[i].Ball6,
                        SpecialCode = allData[i].SpecialCode,
                        OverlapCount = overlapCount
                    });
                }
            }

            // 排序：首先按照【重合个数】降序，如果重合个数相同，再按【内在符合度(相似度)】降序
            return results.OrderByDescending(r => r.OverlapCount).ThenByDescending(r => r.Similarity).Take(topN).ToList();
        }

        /// <summary>
        /// 计算字符串特征相似度 (如生肖、颜色的匹配度)
        /// </summary>
        private double CalculateStringSimilarity(string[] v1, string[] v2)
        {
            // Mismatched lengths or empty arrays score 0, which also avoids dividing by zero
            // below.
            if (v1.Length != v2.Length || v1.Length == 0) return 0;
            int matchCount = 0;
            for (int i = 0; i < v1.Length; i++)
            {
                // A null or empty current entry never counts as a match, even when the history
                // entry is empty too.
                if (!string.IsNullOrEmpty(v1[i]) && v1[i] == v2[i])
                    matchCount++;
            }
            // For example, 4 matching positions out of 10 give 0.4.
            return (double)matchCount / v1.Length;
        }

        /// <summary>
        /// 计算向量余弦相似度
        /// </summary>
        private double CalculateSimilarity(int[] v1, int[] v2)
        {
            // Mismatched lengths score 0 instead of throwing an index error.
            if (v1.Length != v2.Length) return 0;
            double dotProduct = 0;
            double normA = 0;
            double normB = 0;
            for (int i = 0; i < v1.Length; i++)
            {
                dotProduct += v1[i] * v2[i];
                normA += Math.Pow(v1[i], 2);
                normB += Math.Pow(v2[i], 2);
            }

            // An all-zero vector has no direction, so it scores 0 instead of dividing by zero. For
            // example, {1, 2} against {2, 4} gives 10 / (√5·√20) = 1.0, because cosine ignores
            // scale.
            if (normA == 0 || normB == 0) return 0;
            return dotProduct / (Math.Sqrt(normA) * Math.Sqrt(normB));
        }
        
        /// <summary>
        /// 计算欧几里得距离相似度
        /// </summary>
        private double CalculateEuclideanSimilarity(int[] v1, int[] v2)
        {
            // Mismatched lengths score 0 here as well.
            if (v1.Length != v2.Length) return 0;
            double sum = 0;
            for (int i = 0; i < v1.Length; i++)
            {
                sum += Math.Pow(v1[i] - v2[i], 2);
            }
            // For example, {1, 2} against {1, 5} gives distance 3, so the score is 1 / 4 = 0.25.
            // Identical vectors score 1.
            return 1.0 / (1.0 + Math.Sqrt(sum)); // 距离越小，相似度越大(0~1)
        }

        /// <summary>
        /// 寻找与当前期号尾数相同的历史同期开奖记录 (基于完整期号尾数匹配)
        /// </summary>
        public List<MatchResult> FindSamePeriodHistory(string currentIssue, List<LotteryIssue> allData, int topN = 5)
        {
            var results = new List<MatchResult>();
            // At least two rows are needed so that a match can have a following period.
            if (string.IsNullOrEmpty(currentIssue) || allData == null || allData.Count < 2)
            {
                return results;
            }

            // 获取当前期号的尾数，比如当前期是 2025123，尾数则取 123
            string currentTail = currentIssue.Length >= 3 ? currentIssue.Substring(currentIssue.Length - 3) : currentIssue;

            // 在历史数据中寻找所有尾数匹配的期号
            // 跳过第一期(因为它是最新的，没有下一期对比结果)
            for (int i = 1; i < allData.Count - 1; i++)
            {
                var matchedIssue = allData[i];
                string historyIssueNum = matchedIssue.IssueNumber;

                if (!string.IsNullOrEmpty(historyIssueNum))
                {
                    // Issue numbers shorter than three characters are compared whole, on both
                    // sides.
                    string historyTail = historyIssueNum.Length >= 3 ? historyIssueNum.Substring(historyIssueNum.Length - 3) : historyIssueNum;

                    // For example, the tail of 2025123 is "123", so 2024123 matches. The loop
                    // skips index 0 (it has no following period) and the last row.
                    if (historyTail == currentTail)
                    {
                        // 找到尾数匹配的历史记录 (matchedIssue)，下一期的结果就是历史的开奖结果 (allData[i - 1])
                        var nextIssue = allData[i - 1];

                        results.Add(new MatchResult
                        {
                            IssueNumber = matchedIssue.IssueNumber,
                            FullIssueInfo = $"{matchedIssue.DrawTime:yyyy-MM-dd} {matchedIssue.IssueNumber}期",
                            DrawTime = matchedIssue.DrawTime,
                            Similarity = 1.0, // 固定高匹配度
                            NextDrawNumbers = nextIssue.SpecialCode,
                            DetailedData = FormatDetailedData(matchedIssue),
                            Ball1 = matchedIssue.Ball1,
                            Ball2 = matchedIssue.Ball2,
                            Ball3 = matchedIssue.Ball3,
                            Ball4 = matchedIssue.Ball4,
                            Ball5 = matchedIssue.Ball5,
                            Ball6 = matchedIssue.Ball6,
                            SpecialCode = matchedIssue.SpecialCode
                        });
                    }
                }
            }

            // Results are not sorted and every one has Similarity 1.0, so the first topN matches
            // are taken in allData order.
            return results.Take(topN).ToList();
        }

        /// <summary>
        /// 格式化详细的开奖数据行：时间 + 空格 + 期号 + 空格 + 7位号码
        /// 其中，期号显示后面3位数字
        /// </summary>
        private string FormatDetailedData(LotteryIssue issue)
        {
            // The try block also covers a null IssueNumber or SpecialCode: the exception gives an
            // empty string.
            if (issue == null) return string.Empty;
            try
            {
                string timeStr = issue.DrawTime.ToString("yyyy MM dd");
                string issueStr = issue.IssueNumber;
                // Keeps the last three characters of the issue number, so 2025123 shows as 123.
                if (issueStr.Length > 3) issueStr = issueStr.Substring(issueStr.Length - 3);

                string ballsStr = $"{issue.Ball1} {issue.Ball2} {issue.Ball3} {issue.Ball4} {issue.Ball5} {issue.Ball6}";
                string specialStr = issue.SpecialCode;
                // Adds "T" only when it is missing, so "07" and "T07" both print as T07. A typical
                // line reads "2025 01 05 123 1 2 3 4 5 6 T07".
                if (!specialStr.StartsWith("T")) specialStr = "T" + specialStr;

                return $"{timeStr} {issueStr} {ballsStr} {specialStr}";
            }
            catch
            {
                return string.Empty;
            }
        }

        public string FormatDetailedData(DataRow row)
        {
            // Produces the same layout as the LotteryIssue overload but from table columns. A
            // missing column leaves that part blank, with its separating spaces kept.
            if (row == null) return string.Empty;
            try
            {
                // 时间 (日期) 格式化为 yyyy MM dd
                string timeStr = "";
                // A date that doesn't parse is left blank, not shown raw.
                if (row.Table.Columns.Contains("日期") && row["日期"] != DBNull.Value)
                {
                    if (DateTime.TryParse(row["日期"].ToString(), out DateTime dt))
                    {
                        timeStr = dt.ToString("yyyy MM dd");
                    }
                }

                // 期号 (displayissue) 取后3位
                string issueStr = "";
                // Takes the issue from the displayissue column and keeps its last three
                // characters.
                if (row.Table.Columns.Contains("displayissue") && row["displayissue"] != DBNull.Value)
                {
                    issueStr = row["displayissue"]?.ToString() ?? "";
                    if (issueStr.Length > 3)
                    {
                        issueStr = issueStr.Substring(issueStr.Length - 3);
                    }
                }

                // 六个位置的号码
                string ballsStr = "";
                string[] posCols = { "一", "二", "三", "四", "五", "六" };
                var balls = new System.Collections.Generic.List<string>();
                foreach (var col in posCols)
                {
                    // Missing or DBNull ball columns are skipped, so the ball section can have
                    // fewer than six numbers.
                    if (row.Table.Columns.Contains(col) && row[col] != DBNull.Value)
                    {
                        balls.Add(row[col]?.ToString() ?? "");
                    }
                }
                ballsStr = string.Join(" ", balls);

                // 特别号 (特) 加上 T 前缀
                string specialStr = "";
                // The special code gets the same "T" prefix rule as the entity overload.
                if (row.Table.Columns.Contains("特") && row["特"] != DBNull.Value)
                {
                    specialStr = row["特"]?.ToString() ?? "";
                    if (!specialStr.StartsWith("T"))
                    {
                        specialStr = "T" + specialStr;
                    }
                }

                // Any exception from reading the row gives an empty string instead of propagating.
                return $"{timeStr} {issueStr} {ballsStr} {specialStr}";
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
