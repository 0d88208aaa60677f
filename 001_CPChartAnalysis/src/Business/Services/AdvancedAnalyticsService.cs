/*
 * Builds an analysis report from a list of issues, each holding seven ball values stored as
 * strings and parsed to integers; the code treats the last list element as the most recent issue.
 * PerformFullAnalysis is the main path: with at least 20 issues it picks the ball position whose
 * latest five values best match an earlier five-value window, chooses an anchor position, then
 * runs a fixed series of detectors that append AxialPattern entries, log lines and ball markers to
 * one shared report. Later steps depend on what earlier steps wrote: BallMarkers must exist before
 * trend markers are mapped, OptimalAnchorIndex before the delta detector, all patterns before
 * synergy grouping, and synergies before the G-weapon speed and breakout step. Several detectors
 * start their ball loops at an offset drawn from Random.Shared, so pattern order, and any choice
 * made on a tie, can differ between runs on the same data. GetMarkersForHistory is a separate
 * public path that returns a symbol per (issue, ball) cell.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// Holds no per-call state apart from LastReport; every detector receives the history and the
    /// report it writes into as arguments.
    /// </summary>
    public class AdvancedAnalyticsService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds the single instance on first access
        /// to Instance; the private constructor below means no other instance can be created.
        /// </summary>
        private static readonly Lazy<AdvancedAnalyticsService> _instance = new(() => new AdvancedAnalyticsService());
        public static AdvancedAnalyticsService Instance => _instance.Value;

        /// <summary>
        /// Overwritten at the end of every PerformFullAnalysis call that returns a report; calls
        /// that return null because of short history leave the previous value in place.
        /// </summary>
        public AdvancedAnalyticsReport? LastReport { get; private set; }

        private AdvancedAnalyticsService() { }

        /// <summary>
        /// Returns null for a null list or fewer than 20 issues, otherwise a fully populated report
        /// that is also stored in LastReport. aggression is stored on the report and enters only
        /// the G-weapon speed, adding aggression * 5 (25 at the default of 5).
        /// </summary>
        public AdvancedAnalyticsReport? PerformFullAnalysis(List<LotteryIssue> history, float aggression = 5.0f)
        {
            // 数据保底机制：历史数据不足 20 期时，报告显示"数据累积中"
            if (history == null || history.Count < 20) return null;

            // IssueNumber comes from the last list element, so the caller must pass the history
            // oldest first.
            var report = new AdvancedAnalyticsReport
            {
                IssueNumber = history.Last().IssueNumber,
                AnalysisTime = DateTime.Now,
                AggressionLevel = aggression
            };

            // --- [ DE-LOCK ] 全范围对标电路：遍历 B1-B7 寻找 300 期深度最相似轨迹 ---
            // 轮循 B1-B7，通过履行随机起跳机制避免任何评估顺序的偏好
            int strongestBall = 7; // 默认最次为特码
            // Starting at MaxValue lets the first ball with any finite distance win; with 20 or
            // more issues every ball yields a finite distance, so strongestBall is always replaced
            // inside the loop.
            double minSimilarity = double.MaxValue;

            // The comparison below is strict, so on equal distances the ball visited first keeps
            // the win; the random rotation therefore decides ties. For example jitter = 3 visits
            // B4, B5, B6, B7, B1, B2, B3.
            int jitter = System.Random.Shared.Next(0, 7);
            for (int i = 0; i < 7; i++)
            {
                // Maps loop step i to a ball number 1..7; with jitter 6, i = 0 gives ((0 + 6) % 7)
                // + 1 = 7 and i = 1 gives 1.
                int currentBall = ((i + jitter) % 7) + 1; // B1 到 B7
                // The dry run returns only the squared distance and skips HistoricalTrend and
                // MatchedHistoryIssue, but it still overwrites report.CurrentTrend; the non-dry
                // call after DetectSpecialBalls rewrites it for the chosen ball.
                double similarity = FindMostSimilarHistoricalSequence(history, report, currentBall, dryRun: true);

                // 分值越小代表越像
                if (similarity < minSimilarity)
                {
                    minSimilarity = similarity;
                    strongestBall = currentBall;
                }
            }

            // 探测特码/特殊球态 (Ghost/Juvenile)
            DetectSpecialBalls(history, report);

            // 重新执行一次获取最相似序列元数据给图表与周期分析
            FindMostSimilarHistoricalSequence(history, report, strongestBall, dryRun: false);

            // minSimilarity here is the smallest sum of squared differences over five values, so 0
            // means an exact repeat of the latest five values of that ball.
            string winMsg = $"[DE-LOCK] 全量历史对标完成，最佳对标球位: B{strongestBall} (相似度分值: {minSimilarity:F2})";
            report.LogMessages.Add(winMsg);

            // 等待传递到中心锚点指标中
            int finalAnchorIndex = strongestBall;

            // Level 3 历史增强：如果有历史对标期号，重新从历史解算最强锚球
            if (!string.IsNullOrEmpty(report.MatchedHistoryIssue))
            {
                // Returns 7 when the matched issue sits at index below 10, so a match near the
                // start of the list falls back to the seventh position.
                finalAnchorIndex = CalculateHistoricalAnchor(history, report.MatchedHistoryIssue);
                string anchorMsg = $"[DE-LOCK] 锚点锁定成功！基于历史对标期号 {report.MatchedHistoryIssue}，识别出最具规律传导性的动态锚点为 B{finalAnchorIndex}。";
                report.LogMessages.Add(anchorMsg);
            }
            else
            {
                // 兜底 (如果找不到历史对齐匹配轨迹)，使用基础可预测性算法
                (finalAnchorIndex, _) = CalculateOptimalAnchor(history);
            }

            // Must be set here because DetectRecursiveDeltaEvolution reads the anchor from the
            // report rather than from a parameter. The stability score that follows maps distance
            // to 0.70 + 1/(1 + d), capped at 0.99: d = 9 gives 0.80, while d = 0 gives 1.70 and is
            // capped.
            report.OptimalAnchorIndex = finalAnchorIndex;

            // 模拟评分 (基于对标分值反向平滑为 0~0.99 分)
            report.AnchorStabilityScore = Math.Min(0.99, 0.70 + (1.0 / (1.0 + minSimilarity)));

            // 检测垂直轴心模式 (Jump Reinforcement)
            DetectAxialPatterns(history, report, finalAnchorIndex);

            // 检测斜向不变量模式 (Diagonal Reinforcement)
            DetectDiagonalConstantPatterns(history, report);

            // 检测全板块通用逻辑
            DiscoverUniversalPlatePatterns(history, report);
            // Both calls here append to AxialPatterns; their predictions take part in the synergy
            // grouping done later.
            CheckCrossBallAlgebra(history, report);


            // 检测等差步进演进
            DetectArithmeticEvolution(history, report);

            // 检测期内对称性 (当期内部共通)
            DetectIntraIssueSymmetry(history.Last(), report);

            // 计算理论能耗指标
            report.JingWu7Value = CalculateJingWu7(history);
            // CalculateJing27 returns a percentage from 0 to 100 over the last ten issues, while
            // JingWu7Value is an average size of step changes, so the two values are on different
            // scales.
            report.Jing27Value = CalculateJing27(history);

            // 检测全层级增量演进 (Level 2 Delta)
            DetectRecursiveDeltaEvolution(history, report);

            // 递归逻辑：分析锚球长期的序列循环
            AnalyzeRecursiveCycle(history, finalAnchorIndex, report);

            // 分析模式的动量 (Third-Order)
            var momentumPatterns = AnalyzePatternMomentum(history, finalAnchorIndex);
            // Momentum patterns are added after all earlier detectors, so they never count among
            // the first three patterns that DetectEvolutionDivergence examines.
            foreach (var p in momentumPatterns) report.AxialPatterns.Add(p);

            // 检测逻辑轴背离 (发现逻辑归并信号)
            DetectEvolutionDivergence(report, history);

            // 检测三角同步 (Triangulation) - 负责所有球态标记
            AnalyzeTriangleSynchronicity(history.TakeLast(20).ToList(), report);

            // 检测序贯跳跃 (Sequential Jump)
            DetectSequentialJump(history.TakeLast(15).ToList(), report);

            // 检测周期循环 (Interval Recurrence)
            DetectIntervalPatterns(history, report);

            // 计算轴心间的逻辑共鸣
            CalculateAxialSynergy(report);

            // 计算 G 武器速度与能量 (引入历史共鸣 Synergies 加权)
            report.GWeaponSpeedValue = CalculateGWeaponSpeed(history, aggression, report.AxialSynergies);

            // 执行 G 武器临界点检测
            DetectTerminalBreakout(report);

            // 关键：如果存在多个共振，在日志顶部标注
            if (report.AxialSynergies.Any(s => s.StrengthLevel == "Critical" || s.StrengthLevel == "Extreme"))
            {
                var criticalMsg = $"[巅峰共振] 警告：当前多个逻辑轴产生罕见的极强共鸣，逻辑强度已达巅峰。";
                // Inserting at index 0 after DetectTerminalBreakout has run places this line above
                // the breakout line whenever both are present.
                report.LogMessages.Insert(0, criticalMsg);
            }

            // 更新极高价值输出点位的高亮索引集合
            report.HighPointIndices = report.AxialSynergies
                .Where(s => s.CombinedConfidence >= 0.90)
                .Select(s => s.PredictedValue)
                .Distinct()
                .ToList();

            // 预计算波动指标历史 (用于图表显示)
            for (int i = 0; i < 10; i++)
            {
                // Builds ten past values for each index, oldest first because each one is inserted
                // at position 0. Since at least 20 issues are guaranteed, targetIdx only runs from
                // Count-1 down to Count-10, which stays at 10 or more, so both lists always
                // receive ten values.
                int targetIdx = history.Count - 1 - i;
                if (targetIdx < 10) break;

                // The subset includes index targetIdx, so the i = 0 pass uses the whole history
                // and repeats the JingWu7Value and Jing27Value already stored.
                var historySubset = history.Take(targetIdx + 1).ToList();
                report.JingWu7History.Insert(0, CalculateJingWu7(historySubset));
                report.Jing27History.Insert(0, CalculateJing27(historySubset));
            }

            // Stored only after every step has run, so LastReport is never set to a half-built
            // report from this call.
            LastReport = report;
            return report;
        }

        /// <summary>
        /// Scores each ball position on eight issues ending at the matched issue and returns the
        /// highest scorer. FindIndex gives -1 when the issue number is absent, which also falls
        /// under the check below.
        /// </summary>
        private int CalculateHistoricalAnchor(List<LotteryIssue> history, string matchedIssueNumber)
        {
            // 找到匹配期号的索引
            int mIdx = history.FindIndex(i => i.IssueNumber == matchedIssueNumber);
            // From here on mIdx is at least 10, so mIdx - 7 is at least 3 and Skip/Take yields
            // exactly the eight issues mIdx-7 through mIdx, giving seven deltas per ball.
            if (mIdx < 10) return 7;

            // 取这个期数之前的 7 期历史作为"深度特征环境"
            var contextHistory = history.Skip(Math.Max(0, mIdx - 7)).Take(8).ToList();

            var ballWeights = new Dictionary<int, double>();

            // 循环评估 B1-B7
            for (int b = 1; b <= 7; b++)
            {
                double weight = 0;
                // Unparsed balls read as 0, so a missing value shows up as a large jump in the
                // deltas and lowers the stability term.
                var vals = contextHistory.Select(iw => GetBallValue(iw, b)).ToList();

                // 提取深度规律
                var deltas = new List<int>();
                // Deltas run oldest to newest; deltas[Count-1] is the step into the matched issue.
                for (int i = 0; i < vals.Count - 1; i++) deltas.Add(vals[i+1] - vals[i]);

                // 1. 趋同同步性 (Persistence)
                if (deltas.Count >= 3 && deltas[deltas.Count-1] == deltas[deltas.Count-2])
                    weight += 20;

                // 2. 同步共振性 (Resonance)
                if (vals[vals.Count-1] == vals[vals.Count-2])
                    weight += 15;

                // 3. 对称传导性 (Symmetry)
                if (deltas.Count >= 3 && deltas[deltas.Count-1] == -deltas[deltas.Count-2])
                    weight += 10;

                // 4. 动量稳定性 (Stability)
                if (deltas.Count >= 4)
                {
                    // With seven deltas this term is always computed. Deltas of 3,3,3,3,3,3,3 give
                    // variance 0 and add the full 20; a variance of 4 adds only 4.
                    double avg = deltas.Average();
                    double variance = deltas.Select(d => Math.Pow(d - avg, 2)).Average();
                    weight += 20.0 / (1.0 + variance);
                }

                // Weights range from 0 to 65 (20 + 15 + 10 + 20); the resonance and persistence
                // terms cannot both hold with a nonzero last delta, since equal last values mean
                // the last delta is 0.
                ballWeights[b] = weight;
            }

            // OrderByDescending is a stable sort, so when weights tie the lowest ball number,
            // added first, is returned.
            return ballWeights.OrderByDescending(x => x.Value).First().Key;
        }

        /// <summary>
        /// Returns the share of adjacent steps that move by at most 5; the equality test is already
        /// covered by the distance test. The divisor is the value count rather than the step count,
        /// so [3, 5, 20] gives 1/3 and a fully ordered list of n values gives (n-1)/n.
        /// </summary>
        private double AnalyzeSegmentOrder(List<int> segment)
        {
            if (segment.Count < 2) return 0;
            int orderedCount = 0;
            for (int i = 0; i < segment.Count - 1; i++)
            {
                // 如果间距小于等于 5 且方向一致，或者数值是重复的，视为轨迹有序
                if (Math.Abs(segment[i+1] - segment[i]) <= 5 || segment[i+1] == segment[i])
                    orderedCount++;
            }
            return (double)orderedCount / segment.Count;
        }

        /// <summary>
        /// Returns an empty map for null or fewer than five issues. The four passes below all write
        /// through SetMarker, so a cell hit by two different rules ends up as the merge symbol
        /// rather than either rule's symbol.
        /// </summary>
        public Dictionary<(string Issue, int Ball), string> GetMarkersForHistory(List<LotteryIssue> history)
        {
            var markers = new Dictionary<(string Issue, int Ball), string>();
            if (history == null || history.Count < 5) return markers;

            // 1. 检测循环等差 (Algebraic Delta Pulse) /
            for (int b = 1; b <= 7; b++)
            {
                // Values of 0 or below are unparsed balls and are skipped so they never form a
                // progression. Three consecutive values 10, 14, 18 give d1 = d2 = 4 and mark all
                // three cells.
                var points = history.Select(i => GetBallValue(i, b)).ToList();
                for (int i = 2; i < points.Count; i++)
                {
                    if (points[i] <= 0 || points[i-1] <= 0 || points[i-2] <= 0) continue;
                    int d1 = points[i] - points[i - 1];
                    int d2 = points[i - 1] - points[i - 2];
                    if (d1 == d2 && d1 != 0 && Math.Abs(d1) < 15)
                    {
                        SetMarker(markers, history[i].IssueNumber, b, "🐾");
                        SetMarker(markers, history[i-1].IssueNumber, b, "🐾");
                        SetMarker(markers, history[i-2].IssueNumber, b, "🐾");
                    }
                }
            }

            // 2. 检测三角形周期 (Travels) /
            for (int i = 1; i < history.Count; i++)
            {
                // Marks a cell when a ball value in one issue reappears at a different position in
                // the issue before it. The v1 > 0 check also excludes unparsed matches, since v2
                // must equal v1.
                for (int b1 = 1; b1 <= 7; b1++)
                {
                    int v1 = GetBallValue(history[i], b1);
                    if (v1 <= 0) continue;
                    for (int b2 = 1; b2 <= 7; b2++)
                    {
                        if (b1 == b2) continue;
                        int v2 = GetBallValue(history[i - 1], b2);
                        if (v1 == v2)
                        {
                            SetMarker(markers, history[i].IssueNumber, b1, "🎢");
                            SetMarker(markers, history[i - 1].IssueNumber, b2, "🎢");
                        }
                    }
                }
            }

            // 3. 识别常驻球样 (Constant Drift) /
            // 如果一个球位被标记的次数 > 期数 * 0.4，则将其重合标记升级为常驻
            foreach (var key in markers.Keys.ToList())
            {
                // Iterates a snapshot of the keys. Only cells already carrying the merge symbol
                // are upgraded, and only in ball columns with more marked cells than 40% of the
                // issue count; with 20 issues that means 9 or more marked cells in that column.
                int b = key.Ball;
                if (markers.Keys.Count(k => k.Ball == b) > history.Count * 0.4)
                {
                    if (markers[key] == "✨") markers[key] = "💎";
                }
            }

            // 4. 检测特码跳跃 (Jumping) /
            for (int i = 1; i < history.Count; i++)
            {
                // Runs after the upgrade pass, so a rocket symbol merged here becomes the plain
                // merge symbol and is never upgraded. A change of more than 35 between consecutive
                // seventh-position values triggers it, for example 3 followed by 40.
                int b = 7;
                int curr = GetBallValue(history[i], b);
                int prev = GetBallValue(history[i - 1], b);
                if (Math.Abs(curr - prev) > 35)
                {
                    SetMarker(markers, history[i].IssueNumber, b, "🚀");
                }
            }

            return markers;
        }

        /// <summary>
        /// The first symbol for a cell is kept; a later different symbol turns it into the merge
        /// symbol, and once merged it stays merged. Writing the same symbol again changes nothing.
        /// </summary>
        private void SetMarker(Dictionary<(string Issue, int Ball), string> dict, string issue, int ball, string symbol)
        {
            var key = (issue, ball);
            if (!dict.ContainsKey(key)) dict[key] = symbol;
            else if (dict[key] != symbol) dict[key] = "✨"; // 重合时使用星芒
        }

        /// <summary>
        /// 扫描历史：在 10 期趋势图中发现“整段重合（轨迹克隆）”现象
        /// </summary>
        private void DetectHistoricalWalkingPatterns(List<LotteryIssue> history, AdvancedAnalyticsReport report)
        {
            // Searches each ball for one earlier 15-issue stretch resembling the latest 15.
            // FindDeepFragmentMatches needs contextLength + 10 = 25 issues, so histories of 20 to
            // 24 issues pass this check but produce no patterns.
            if (history.Count < 20) return;

            // 遍历 B1-B7
            for (int ball = 1; ball <= 7; ball++)
            {
                // limit: 1 keeps only the best-scoring match, so each ball adds at most one
                // pattern.
                var matches = FindDeepFragmentMatches(history, ball, contextLength: 15, limit: 1);

                foreach (var m in matches)
                {
                    report.AxialPatterns.Add(new AxialPattern
                    {
                        Name = m.IsDelta ? $"🧬 趋势孪生 (球{ball})" : $"👣 历史孪生 (球{ball})",
                        Description = $"发现与历史第 {m.Issue} 期高度契合的 15 期深度走势，历史后续值为 {m.NextValue}",
                        Confidence = m.Score,
                        RuleType = "DeepHistoricalTwin",
                        MetricName = $"Ball{ball}",
                        NextPredictedValue = m.NextValue,
                        TargetBallIndex = ball,
                        SourceIssueNumber = m.Issue,
                        Color = "#EE82EE",
                        Icon = m.IsDelta ? "🧬" : "👣",
                        AnchorDescription = $"历史孪生: {m.Issue}",
                    });
                }
            }
        }

        /// <summary>
        /// 组合多层级深度匹配算法 (Sequence + Delta)
        /// </summary>
        private List<SequenceMatchResult> FindDeepFragmentMatches(List<LotteryIssue> history, int ballIndex, int contextLength, int limit)
        {
            // Compares the latest contextLength values of one ball with every earlier window of
            // the same length and keeps windows scoring above 0.65, best first, up to limit. The
            // target stretch is removed from historyData so a window can never overlap it.
            var results = new List<SequenceMatchResult>();
            if (history.Count < contextLength + 10) return results;

            // 提取目标最近序列
            var target = history.TakeLast(contextLength).Select(i => GetBallValue(i, ballIndex)).ToList();
            var historyData = history.Take(history.Count - contextLength).ToList();

            // The extra - 1 guarantees that historyData[i + contextLength], the value right after
            // the window, exists for NextValue.
            for (int i = 0; i <= historyData.Count - contextLength - 1; i++)
            {
                var window = historyData.Skip(i).Take(contextLength).Select(h => GetBallValue(h, ballIndex)).ToList();

                // A. 序列匹配度 (Sequence Match)
                double directDistance = 0;
                int exactMatches = 0;
                for (int k = 0; k < contextLength; k++)
                {
                    int diff = target[k] - window[k];
                    directDistance += diff * diff;
                    if (diff == 0) exactMatches++;
                }
                // Half of the score falls with Euclidean distance and half rises with exact
                // matches. A window equal to the target scores 1.0; a window offset by +3
                // everywhere, with length 15, has distance sqrt(135) ≈ 11.6 and scores only about
                // 0.04 here.
                double directScore = (1.0 / (1.0 + Math.Sqrt(directDistance))) * 0.5 + ((double)exactMatches / contextLength) * 0.5;

                // B. 增量轨迹匹配度 (Delta Match)
                int deltaIsomorphism = 0;
                for (int k = 1; k < contextLength; k++)
                {
                    int tDelta = target[k] - target[k - 1];
                    int wDelta = window[k] - window[k - 1];
                    if (tDelta == wDelta) deltaIsomorphism++;
                }
                // Counts equal step-to-step changes, so the +3-offset window above scores 1.0
                // here, wins through Math.Max and is flagged IsDelta.
                double deltaScore = (double)deltaIsomorphism / (contextLength - 1);

                double finalScore = Math.Max(directScore, deltaScore);
                if (finalScore > 0.65)
                {
                    results.Add(new SequenceMatchResult
                    {
                        Issue = historyData[i + contextLength - 1].IssueNumber,
                        NextValue = GetBallValue(historyData[i + contextLength], ballIndex),
                        Score = finalScore,
                        IsDelta = deltaScore > directScore
                    });
                }
            }

            // Issue records the last issue of the matching window, and NextValue the ball value
            // one issue after it.
            return results.OrderByDescending(r => r.Score).Take(limit).ToList();
        }

        /// <summary>
        /// Match record shared by the three search methods; DeltaPattern is filled only by the
        /// delta N-gram search.
        /// </summary>
        private class SequenceMatchResult
        {
            public string Issue { get; set; } = string.Empty;
            public int NextValue { get; set; }
            public double Score { get; set; }
            public bool IsDelta { get; set; }
            public string DeltaPattern { get; set; } = string.Empty;
        }

        /// <summary>
        /// 增量规律匹配 (N-gram Delta Search)
        /// </summary>
        private List<SequenceMatchResult> FindDeltaSequenceMatches(List<LotteryIssue> history, List<int> target, int length, int ballIndex)
        {
            // Looks for windows of the given length whose step changes mostly equal those of
            // target, then projects the step that followed each window onto the target's last
            // value. target must hold at least length values.
            var matches = new List<SequenceMatchResult>();
            if (history.Count < length + 2) return matches;

            var targetDeltas = new List<int>();
            for (int i = 1; i < target.Count; i++) targetDeltas.Add(target[i] - target[i - 1]);

            // The bound keeps i + length at most Count - 2, so history[i + length] exists for the
            // following step.
            for (int i = 0; i < history.Count - length - 1; i++)
            {
                int exactMatches = 0;
                for (int j = 1; j < length; j++)
                {
                    int hDelta = GetBallValue(history[i + j], ballIndex) - GetBallValue(history[i + j - 1], ballIndex);
                    if (hDelta == targetDeltas[j - 1]) exactMatches++;
                }

                double score = (double)exactMatches / (length - 1);
                // Requires at least 80% of the length - 1 steps to match; the score is then scaled
                // by 0.9, so a perfect delta match reports 0.9.
                if (score >= 0.8)
                {
                    // Wraps the projected value into 1..49: a last value of 48 plus a following
                    // step of +3 gives ((48 + 3 - 1 + 49) % 49) + 1 = 2.
                    int lastTargetVal = target.Last();
                    int lastTargetDelta = GetBallValue(history[i + length], ballIndex) - GetBallValue(history[i + length - 1], ballIndex);
                    matches.Add(new SequenceMatchResult
                    {
                        Issue = history[i + length - 1].IssueNumber,
                        NextValue = ((lastTargetVal + lastTargetDelta - 1 + 49) % 49) + 1,
                        Score = score * 0.9,
                        IsDelta = true,
                        DeltaPattern = string.Join(",", targetDeltas.Select(d => (d >= 0 ? "+" : "") + d))
                    });
                }
            }

            return matches.OrderByDescending(r => r.Score).ToList();
        }

        /// <summary>
        /// 在单个球位的历史中进行滑动窗口匹配
        /// </summary>
        private List<SequenceMatchResult> FindSequenceMatches(List<LotteryIssue> history, List<int> target, int length, int ballIndex)
        {
            // Scores each window by 60% exact-value agreement and 40% positive correlation with
            // target, keeping scores above 0.75, best first. targetMean and tStdDev are taken over
            // the whole target list while the loop compares only its first length items.
            var matches = new List<SequenceMatchResult>();
            if (history.Count < length + 2) return matches;

            double targetMean = target.Average();
            // The added 0.1 keeps the denominator of the correlation above zero when a sequence is
            // constant.
            double tStdDev = Math.Sqrt(target.Sum(v => Math.Pow(v - targetMean, 2)) / length) + 0.1;

            for (int i = 0; i < history.Count - length - 1; i++)
            {
                double pearsonNum = 0;
                int exactMatches = 0;

                var window = new List<int>();
                for (int j = 0; j < length; j++) window.Add(GetBallValue(history[i + j], ballIndex));
                double wMean = window.Average();
                double wStdDev = Math.Sqrt(window.Sum(v => Math.Pow(v - wMean, 2)) / length) + 0.1;

                for (int j = 0; j < length; j++)
                {
                    if (window[j] == target[j]) exactMatches++;
                    pearsonNum += (window[j] - wMean) * (target[j] - targetMean);
                }
                pearsonNum /= (length * wStdDev * tStdDev);

                double correlationScore = Math.Max(0, pearsonNum);
                // With length 5 and all five values equal the exact part alone gives 0.6; four of
                // five exact values give 0.48 and then need a correlation above 0.675 to pass the
                // threshold.
                double finalScore = (exactMatches / (double)length) * 0.6 + correlationScore * 0.4;

                if (finalScore > 0.75)
                {
                    matches.Add(new SequenceMatchResult
                    {
                        Issue = history[i + length - 1].IssueNumber,
                        NextValue = GetBallValue(history[i + length], ballIndex),
                        Score = finalScore
                    });
                }
            }

            return matches.OrderByDescending(r => r.Score).ToList();
        }

        /// <summary>
        /// 分析纵向"板路"轴线 (全局扫描 + 随机起跳 + 1-6/发 双向识别)
        /// </summary>
        private void DiscoverUniversalPlatePatterns(List<LotteryIssue> history, AdvancedAnalyticsReport report)
        {
            // 扫描长度 40 期
            if (history.Count < 20) return;
            // For strides d = 1..10 and every ball triple, checks whether the latest value, the
            // value d issues back and the value 2d issues back form an equal step, across any
            // positions. One detection can add many patterns with the same prediction, which
            // raises synergy counts later.
            var recent40 = history.TakeLast(40).ToList();
            int end = recent40.Count;
            int jitter = System.Random.Shared.Next(0, 7);

            // 遍历 Stride d: 1 (上期对上期) 到 10 (10期前对10期前)
            for (int d = 1; d <= 10; d++)
            {
                // With 20 to 40 issues the list length is at least 20, so d = 9 still fits and the
                // loop stops at d = 10 only when fewer than 21 issues are present.
                if (end - 1 - 2 * d < 0) break;

                for (int i = 0; i < 7; i++) // B1..B7 / 发
                {
                    int ballIdx = ((i + jitter) % 7) + 1; // 条件性随机化
                    int vCurr = GetBallValue(recent40[end - 1], ballIdx);
                    if (vCurr <= 0) continue;

                    for (int ballJ = 1; ballJ <= 7; ballJ++)
                    {
                        int vJ = GetBallValue(recent40[end - 1 - d], ballJ);
                        if (vJ <= 0) continue;

                        int step = vCurr - vJ;

                        // 在同一板路向前寻找 (比对 stride d 的周期合理性)
                        for (int ballK = 1; ballK <= 7; ballK++)
                        {
                            int vK = GetBallValue(recent40[end - 1 - 2 * d], ballK);
                            if (vK <= 0) continue;

                            // vCurr - vJ is the step from d issues back to now; the same step from
                            // 2d back to d back completes a three-point progression, for example
                            // 10 → 17 → 24 with step 7.
                            if (vJ - vK == step)
                            {
                                // The same ball in all three positions is a vertical axis;
                                // otherwise the name lists the path, and the doubled braces print
                                // literal braces around the target ball.
                                string name = (ballIdx == ballJ && ballJ == ballK) ? $"💎 垂直轴 ({ballName(ballIdx)})" : $"🎢 斜连对位 ({ballK}→{ballJ}→{{B{ballIdx}}})";
                                if (step == 0) name = name.Replace("轴", "重合轴").Replace("对位", "平移对位");

                                // Confidence falls by 0.015 per issue of stride: d = 1 gives
                                // 0.905, d = 10 gives 0.77. The prediction wraps into 1..49, so 47
                                // with step 5 gives ((47 + 5 - 1 + 49) % 49) + 1 = 3.
                                report.AxialPatterns.Add(new AxialPattern
                                {
                                    Name = name,
                                    Description = $"跨{d}期全维演变，步进{step}，路径 B{ballK}→B{ballJ}→B{ballIdx}",
                                    Confidence = 0.92 - (d * 0.015),
                                    RuleType = "Diagonal",
                                    MetricName = "UniversalPlate",
                                    TargetBallIndex = ballIdx,
                                    NextPredictedValue = ((vCurr + step - 1 + 49) % 49) + 1,
                                    Color = GetPlateColor(ballIdx),
                                    Icon = step == 0 ? "🔁" : (step > 0 ? "🚀" : "📉"),
                                    AnchorDescription = $"B{ballIdx}落地"
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 分析斜向"数值不变量"模式 (跨球位数值重复)
        /// </summary>
        private void DetectDiagonalConstantPatterns(List<LotteryIssue> history, AdvancedAnalyticsReport report)
        {
            // Looks for a value that appears now at one position and d issues earlier at a
            // different position, for d = 3..12, and keeps it only if the same shift of d issues
            // between the same two positions held at least once more in the older part of the last
            // 30 issues.
            if (history.Count < 30) return;
            var recentIssues = history.TakeLast(30).ToList();
            int n = recentIssues.Count;

            // 随机起点 + 随机环遍历
            int jitter = System.Random.Shared.Next(0, 7);

            // 搜索周期步长 d (3-12)
            for (int d = 3; d <= 12; d++)
            {
                // With exactly 30 issues n - 1 - d is at least 17 for d up to 12, so this check
                // does not stop the loop.
                if (n - 1 - d < 0) break;

                for (int i = 0; i < 7; i++)
                {
                    int b1 = ((i + jitter) % 7) + 1;
                    int v1 = GetBallValue(recentIssues[n - 1], b1);
                    if (v1 <= 0) continue;

                    for (int j = 0; j < 7; j++)
                    {
                        int b2 = ((j + jitter + 1) % 7) + 1;
                        if (b1 == b2) continue;

                        int v2 = GetBallValue(recentIssues[n - 1 - d], b2);
                        if (v1 == v2)
                        {
                            // 验证其在历史中是否有持续的2期以上平移
                            bool consistent = false;
                            // Scans older pairs from newest to oldest and stops at the first
                            // agreement; k stays at d or above so k - d is a valid index.
                            for (int k = n - 1 - d - 1; k >= d; k--)
                            {
                                if (GetBallValue(recentIssues[k], b1) == GetBallValue(recentIssues[k - d], b2))
                                {
                                    consistent = true;
                                    break;
                                }
                            }

                            if (consistent)
                            {
                                // The prediction is position b2 one issue after the matched
                                // earlier issue, the value that would line up with the next issue
                                // if the d-issue shift continues. Confidence runs from 0.85 at d =
                                // 3 down to 0.76 at d = 12.
                                report.AxialPatterns.Add(new AxialPattern
                                {
                                    Name = $"🎯 定位对位 ({ballName(b2)}→{ballName(b1)})",
                                    Description = $"发现跨 {d} 期数值重合位移 (值: {v1})",
                                    Confidence = 0.88 - (d * 0.01),
                                    RuleType = "Diagonal",
                                    MetricName = "DiagonalConstant",
                                    NextPredictedValue = GetBallValue(recentIssues[n - 1 - d + 1], b2), // 预测延续
                                    TargetBallIndex = b1,
                                    Color = "#FF6347",
                                    Icon = "🎯",
                                    AnchorDescription = $"{ballName(b1)}对位"
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Position 7 gets its own label; positions 1 to 6 are labelled by number.
        /// </summary>
        private string ballName(int b) => b == 7 ? "特" : $"球{b}";

        private string GetPlateColor(int ballIndex)
        {
            // Any index outside 1..7 falls back to the colour used for position 7.
            return ballIndex switch
            {
                1 => "#FF4500", // OrangeRed
                2 => "#32CD32", // LimeGreen
                3 => "#1E90FF", // DodgerBlue
                4 => "#FFD700", // Gold
                5 => "#FF69B4", // HotPink
                6 => "#8A2BE2", // BlueViolet
                7 => "#00CED1", // DarkTurquoise
                _ => "#00CED1"
            };
        }

        /// <summary>
        /// 巨周期/长轴板路检测 (如 9 期找上期的顺五/发五)
        /// </summary>
        private void DetectLongRangePlatePatterns(List<LotteryIssue> history, AdvancedAnalyticsReport report)
        {
            // Needs 40 issues; compares position 5 at three earlier starts with position 7 eight
            // issues after each start and adds at most one pattern.
            if (history.Count < 40) return;

            int period = 9; // 目标长周期
            int stride = 8; // 比较步进
            int count = history.Count;

            // 向前回溯三个周期，检测顺五与其后 stride 期的发是否关联 (Diagonal Skip Pattern)
            for (int start = count - 1 - period; start >= count - 1 - period * 3; start -= period)
            {
                // start + stride is at most count - 2, so this check only guards against a
                // negative start.
                if (start < 0 || start + stride >= count) continue;

                var cur = GetBallValue(history[start], 5); // 顺五
                var later = GetBallValue(history[start + stride], 7); // 其后的发

                if (Math.Abs(cur - later) <= 2)
                {
                    // 记录预测：下期的目标球数
                    var next = GetBallValue(history[count - 1 - period + stride], 5);

                    report.AxialPatterns.Add(new AxialPattern
                    {
                        Name = "📅 周期板路 (9期-顺五)",
                        Description = "历史检出 9 期周期位移关联 (±2)",
                        Confidence = 0.78,
                        RuleType = "Diagonal",
                        MetricName = "LongRange",
                        NextPredictedValue = next,
                        Color = "#9370DB",
                        Icon = "📅",
                        AnchorDescription = "顺五"
                    });
                    // Returning here keeps only the most recent matching start.
                    return;
                }
            }
        }

        /// <summary>
        /// Groups all patterns by predicted value, keeping only values 1..49, so patterns that
        /// predict -1, 0 or more than 49 never join a synergy.
        /// </summary>
        private void CalculateAxialSynergy(AdvancedAnalyticsReport report)
        {
            if (report.AxialPatterns == null || !report.AxialPatterns.Any()) return;

            // 仅当同一数值被多个规则轴指向时，产生共振
            var groups = report.AxialPatterns
                .Where(p => p.NextPredictedValue >= 1 && p.NextPredictedValue <= 49)
                .GroupBy(p => (int)p.NextPredictedValue)
                .Where(g => g.Count() >= 2)
                .ToList();

            foreach (var group in groups)
            {
                // 共振计算逻辑：
                // 基础分 = 最高分规则的置信度
                // 加成 = (参与共鸣的规则数量 - 1) * 0.04 + 规则类型多样性

                int uniqueTypes = group.Select(p => p.RuleType).Distinct().Count();
                double maxConfidence = group.Max(p => p.Confidence);
                // Three patterns predicting 17 with top confidence 0.85 and two distinct rule
                // types give a bonus of 2 * 0.04 + 2 * 0.02 = 0.12 and a combined 0.97, level
                // Extreme; four or more patterns are Critical, two are High.
                double synergyBonus = (group.Count() - 1) * 0.04 + (uniqueTypes * 0.02);

                var synergy = new AxialSynergy
                {
                    PredictedValue = group.Key,
                    RuleNames = group.Select(p => p.Name).ToList(),
                    CombinedConfidence = Math.Min(0.99, maxConfidence + synergyBonus),
                    StrengthLevel = group.Count() >= 4 ? "Critical" : (group.Count() >= 3 ? "Extreme" : "High")
                };

                report.AxialSynergies.Add(synergy);

                string synergyMsg = $"[共振] 检测到 {group.Count()} 处逻辑共鸣指向数值 {group.Key} (类型权重 bonus: {synergyBonus:F2})，共识强度: {synergy.StrengthLevel}";
                report.LogMessages.Add(synergyMsg);
            }
        }

        /// <summary>
        /// Over the last five issues, tests every triple of positions for B3 = B1 + B2 and B3 = |B1
        /// - B2|, keeping relations that hold in at least three of the five issues.
        /// </summary>
        private void CheckCrossBallAlgebra(List<LotteryIssue> history, AdvancedAnalyticsReport report)
        {
            if (history.Count < 5) return;

            // 观测最近 5 期，统计满足次数
            var recent = history.TakeLast(5).ToList();

            // 随机起点
            int jit1 = System.Random.Shared.Next(0, 5);
            int jit2 = System.Random.Shared.Next(0, 6);
            int jit3 = System.Random.Shared.Next(0, 7);

            for (int i = 0; i < 5; i++)
            {
                // b1 covers 1..5 and b2 covers 1..6, and b2 <= b1 is skipped, so each unordered
                // pair with both members at most 6 is tested once; b3 ranges over all seven
                // positions except the pair.
                int b1 = ((i + jit1) % 5) + 1;
                for (int j = 0; j < 6; j++)
                {
                    int b2 = ((j + jit2) % 6) + 1;
                    if (b2 <= b1) continue;

                    for (int k = 0; k < 7; k++)
                    {
                        int b3 = ((k + jit3) % 7) + 1;
                        if (b3 == b1 || b3 == b2) continue;

                        // 推断逻辑: B3 == B1+B2 或 |B1-B2|
                        int cSum = 0, cDiff = 0;
                        foreach (var iss in recent)
                        {
                            int v1 = GetBallValue(iss, b1);
                            int v2 = GetBallValue(iss, b2);
                            int v3 = GetBallValue(iss, b3);
                            // Issues with an unparsed ball in the triple are skipped, so they
                            // neither confirm nor break a relation.
                            if (v1 <= 0 || v2 <= 0 || v3 <= 0) continue;

                            if ((v1 + v2) == v3) cSum++;
                            if (Math.Abs(v1 - v2) == v3) cDiff++;
                        }

                        if (cSum >= 3)
                        {
                            // Confidence is 0.90 for three confirming issues and 1.00 for five.
                            // The prediction is taken modulo 49, so 30 + 25 gives 6, while 20 + 29
                            // gives 0, which lies outside 1..49 and so stays out of synergy
                            // grouping.
                            int lastV1 = GetBallValue(recent.Last(), b1), lastV2 = GetBallValue(recent.Last(), b2);
                            report.AxialPatterns.Add(new AxialPattern
                            {
                                Name = $"🧬 交叉逻辑 B{b1}+B{b2}=B{b3}",
                                Description = $"球位间存在强加法关联 (验证期数:{cSum})",
                                Confidence = 0.75 + (cSum * 0.05),
                                RuleType = "Cross",
                                MetricName = "CrossBall",
                                NextPredictedValue = (lastV1 + lastV2) % 49
                            });
                        }
                        if (cDiff >= 3)
                        {
                            // The difference prediction is 0 when the two latest values are equal;
                            // that also keeps it out of synergy grouping.
                            int lastV1 = GetBallValue(recent.Last(), b1), lastV2 = GetBallValue(recent.Last(), b2);
                            report.AxialPatterns.Add(new AxialPattern
                            {
                                Name = $"🧬 交叉逻辑 |B{b1}-B{b2}|=B{b3}",
                                Description = $"球位间存在强减法关联 (验证期数:{cDiff})",
                                Confidence = 0.75 + (cDiff * 0.05),
                                RuleType = "Cross",
                                MetricName = "CrossBall",
                                NextPredictedValue = Math.Abs(lastV1 - lastV2)
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forms all 21 position pairs of one issue and reports each pair sum shared by two or more
        /// pairs. The prediction is -1, so these patterns never join a synergy group.
        /// </summary>
        private void DetectIntraIssueSymmetry(LotteryIssue issue, AdvancedAnalyticsReport report)
        {
            // 检测两两和相等
            var pairs = new List<int[]>();
            for (int i = 1; i <= 6; i++)
                for (int j = i + 1; j <= 7; j++)
                    pairs.Add(new[] { i, j });

            var sums = new Dictionary<int, List<string>>();
            foreach (var p in pairs)
            {
                int v1 = GetBallValue(issue, p[0]);
                int v2 = GetBallValue(issue, p[1]);
                if (v1 <= 0 || v2 <= 0) continue;

                // Values 10, 20, 12 and 18 give 10 + 20 = 12 + 18 = 30, a two-pair group with
                // confidence 0.80 + 2 * 0.05 = 0.90.
                int s = v1 + v2;
                if (!sums.ContainsKey(s)) sums[s] = new List<string>();
                sums[s].Add($"B{p[0]}+B{p[1]}");
            }

            foreach (var kv in sums.Where(kv => kv.Value.Count >= 2))
            {
                report.AxialPatterns.Add(new AxialPattern
                {
                    Name = $"⚖️ 期内全屏对称 (和:{kv.Key})",
                    Description = $"本期 {string.Join(", ", kv.Value)} 均等于 {kv.Key}",
                    Confidence = 0.80 + (kv.Value.Count * 0.05),
                    RuleType = "Symmetry",
                    MetricName = "IntraBalance",
                    NextPredictedValue = -1,
                    Color = "#FF69B4",
                    Icon = "⚖️",
                    AnchorDescription = "期内"
                });
            }
        }

        /// <summary>
        /// Runs the per-series checks on the last ten issues for the anchor position, the two sums
        /// and a set of named ball groups at strides 1..4, then calls the full-history detectors at
        /// the end.
        /// </summary>
        private void DetectAxialPatterns(List<LotteryIssue> history, AdvancedAnalyticsReport report, int primaryAnchor = 1)
        {
            if (history.Count < 10) return;
            var recent10 = history.TakeLast(10).ToList();

            // 使用选定的锚球或特码作为探测对象
            string anchorName = primaryAnchor == 7 ? "特码" : $"球{primaryAnchor}";
            // Ten values allow every stride up to 4, since the checks need 2 * stride + 1 values
            // and only reach four-point depth when 3 * stride + 1 values exist, that is for
            // strides up to 3.
            var anchorValues = recent10.Select(issue => GetBallValue(issue, primaryAnchor)).ToList();
            for (int s = 1; s <= 4; s++)
                CheckProgressions(anchorValues, anchorName + "核心轴", "Anchor", report, s);

            // 1-6球 和值
            var sum1to6 = recent10.Select(issue =>
                Enumerable.Range(1, 6).Sum(i => GetBallValue(issue, i))).ToList();

            // 总和 (采用 "1-6 + 发" 口径统计)
            var totalSum = recent10.Select(issue =>
                Enumerable.Range(1, 7).Sum(i => GetBallValue(issue, i))).ToList();

            // Sums are not bounded by 49, but CheckProgressions wraps its prediction into 1..49
            // anyway; a sum of 150 with step 6 predicts ((150 + 6 - 1 + 49) % 49) + 1 = 9.
            for (int s = 1; s <= 4; s++)
            {
                CheckProgressions(sum1to6, "1-6球和轴", "Sum1-6", report, s);
                CheckProgressions(totalSum, "总和轴线", "Total", report, s);
            }

            var ballGroups = new Dictionary<string, List<int>>();
            // 个体球轴 B1-B7 & 特
            for (int i = 1; i <= 7; i++)
            {
                string n = i == 7 ? "特码" : $"球{i}";
                // ToList runs the query immediately, so each list is built with the current value
                // of i before the loop moves on.
                ballGroups.Add(n, recent10.Select(issue => GetBallValue(issue, i)).ToList());
            }

            // 专项：交叉点轴线
            ballGroups.Add("B1+B2", recent10.Select(issue => GetBallValue(issue, 1) + GetBallValue(issue, 2)).ToList());
            ballGroups.Add("B1+B7", recent10.Select(issue => GetBallValue(issue, 1) + GetBallValue(issue, 7)).ToList());
            ballGroups.Add("B2+B3", recent10.Select(issue => GetBallValue(issue, 2) + GetBallValue(issue, 3)).ToList());
            ballGroups.Add("B6+B7", recent10.Select(issue => GetBallValue(issue, 6) + GetBallValue(issue, 7)).ToList());
            ballGroups.Add("前三和", recent10.Select(issue => GetBallValue(issue, 1) + GetBallValue(issue, 2) + GetBallValue(issue, 3)).ToList());
            ballGroups.Add("后三和", recent10.Select(issue => GetBallValue(issue, 5) + GetBallValue(issue, 6) + GetBallValue(issue, 7)).ToList());

            foreach (var group in ballGroups)
            {
                var gName = group.Key;
                var gVals = group.Value;

                for (int s = 1; s <= 4; s++)
                {
                    CheckProgressions(gVals, gName + "轴", $"{gName}", report, s);
                    CheckGeometricProgression(gVals, gName + "比例轴", $"{gName}-Ratio", report, s);
                    CheckSymmetry(gVals, gName + "对冲轴", $"{gName}-Sym", report, s);

                    // Tail checks run only for single-position groups; names with "+" or the sum
                    // character, including the front and back three sums, are skipped.
                    if (!gName.Contains("+") && !gName.Contains("和"))
                        CheckEndingPatterns(gVals, gName + "尾数轴", $"{gName}-Tail", report, s);
                }
            }

        // 全局探测：球号间（如B1与B7）的期间逻辑
        DetectInterIssueBallRelationships(recent10, report);

        // 新增：周期重排检测
        DetectIntervalPatterns(history, report);

        // 新增：历史规律挖掘 (隔期/多步长)
        MineHistoricalAxialRules(history, report);

        // 新增：板路周期检测 (Long-range Plate Patterns)
        DetectLongRangePlatePatterns(history, report);
    }

        /// <summary>
        /// Compares last digits of three values at the given stride. Tails 3, 7, 1 (oldest to
        /// newest) give steps (7 - 3 + 10) % 10 = 4 and (1 - 7 + 10) % 10 = 4, a step pattern. Both
        /// patterns predict -1, so they stay out of synergy grouping.
        /// </summary>
        private void CheckEndingPatterns(List<int> values, string name, string metric, AdvancedAnalyticsReport report, int stride)
        {
            int required = (2 * stride) + 1;
            if (values.Count < required) return;

            int end = values.Count;
            int v1 = values[end - 1] % 10;
            int v2 = values[end - 1 - stride] % 10;
            int v3 = values[end - 1 - (2 * stride)] % 10;

            int d1 = (v1 - v2 + 10) % 10;
            int d2 = (v2 - v3 + 10) % 10;

            // Equal tails give d1 = 0, which fails this test and falls through to the repeat
            // branch below; the two branches are therefore exclusive.
            if (d1 == d2 && d1 != 0)
            {
                report.AxialPatterns.Add(new AxialPattern
                {
                    Name = name + " 尾数步进",
                    Description = $"尾数跨 {stride} 期呈规律位移 (值: {d1})",
                    Confidence = 0.82,
                    RuleType = "Tail",
                    MetricName = metric,
                    NextPredictedValue = -1,
                    Color = "#FFD700",
                    Icon = "🔢",
                    AnchorDescription = name.Contains("特码") ? "特码" : name.Substring(0, Math.Min(name.Length, 3))
                });
            }
            else if (v1 == v2 && v2 == v3)
            {
                report.AxialPatterns.Add(new AxialPattern
                {
                    Name = name + " 尾数回归",
                    Description = $"跨 {stride} 期尾数精准契合轨迹",
                    Confidence = 0.88,
                    RuleType = "Tail",
                    MetricName = metric,
                    NextPredictedValue = -1,
                    Color = "#FF4500",
                    Icon = "↩️",
                    AnchorDescription = name.Contains("特码") ? "特码" : name.Substring(0, Math.Min(name.Length, 3))
                });
            }
        }

        /// <summary>
        /// windowSize only gates the run, requiring at least 40 issues; the two metric series
        /// passed on cover the whole history.
        /// </summary>
        private void MineHistoricalAxialRules(List<LotteryIssue> history, AdvancedAnalyticsReport report)
        {
            int windowSize = Math.Min(150, history.Count - 10);
            if (windowSize < 30) return;

            var metricVals = new Dictionary<string, List<int>>();
            metricVals.Add("Special", history.Select(i => GetBallValue(i, 7)).ToList());
            metricVals.Add("Sum1-6", history.Select(i => Enumerable.Range(1, 6).Sum(b => GetBallValue(i, b))).ToList());

            foreach (var m in metricVals)
            {
                for (int stride = 1; stride <= 3; stride++)
                {
                    FindRecurringStepPatterns(m.Value, m.Key, stride, report);
                }
            }
        }

        /// <summary>
        /// Scans the whole series for places where two equal nonzero steps at the given stride are
        /// followed by a third equal step, and reports the share of such places where the step
        /// continued.
        /// </summary>
        private void FindRecurringStepPatterns(List<int> values, string metricKey, int stride, AdvancedAnalyticsReport report)
        {
            int matchCount = 0;
            int hitCount = 0;
            int step = 0;

            for (int i = 2 * stride; i < values.Count - stride; i++)
            {
                int d1 = values[i] - values[i - stride];
                int d2 = values[i - stride] - values[i - 2 * stride];

                if (d1 == d2 && d1 != 0)
                {
                    matchCount++;
                    int next = values[i + stride];
                    // step keeps the step of the latest confirmed place only, which sets both the
                    // direction label and the predicted next value.
                    if (next - values[i] == d1) { hitCount++; step = d1; }
                }
            }

            // Needs more than five matching places and a success rate above 40%; ten places with
            // five continuations give 0.5, used as both Confidence and HitRate. The prediction
            // adds step to the last value without wrapping.
            if (matchCount > 5)
            {
                double successRate = (double)hitCount / matchCount;
                if (successRate > 0.40)
                {
                    string name = metricKey == "Special" ? "特码" : "和值";
                    report.AxialPatterns.Add(new AxialPattern
                    {
                        Name = $"📜 {name} 历史{stride}期轴",
                        Description = $"历史检出规律：步进稳定性 {successRate * 100:F0}%",
                        Confidence = successRate,
                        HitRate = successRate,
                        IsHistorical = true,
                        RuleType = step > 0 ? "Addition" : "Subtraction",
                        MetricName = metricKey,
                        NextPredictedValue = values.Last() + step,
                        Color = "#ADFF2F",
                        Icon = "📜",
                        AnchorDescription = name
                    });
                }
            }
        }

        /// <summary>
        /// Reports a constant ratio between values a stride apart when both ratios agree within
        /// 0.05 and differ from 1 by more than 0.1. Values 4, 8, 16 give ratio 2 and predict 32; a
        /// zero in the older two values skips the check.
        /// </summary>
        private void CheckGeometricProgression(List<int> values, string name, string metric, AdvancedAnalyticsReport report, int stride)
        {
            int required = (2 * stride) + 1;
            if (values.Count < required) return;

            int end = values.Count;
            double v1 = values[end - 1]; // Current
            double v2 = values[end - 1 - stride]; // Stride/Issue ago
            double v3 = values[end - 1 - (2 * stride)]; // 2*Stride ago

            if (v2 != 0 && v3 != 0)
            {
                double r1 = v1 / v2;
                double r2 = v2 / v3;

                if (Math.Abs(r1 - r2) < 0.05 && Math.Abs(r1 - 1.0) > 0.1)
                {
                    report.AxialPatterns.Add(new AxialPattern
                    {
                        Name = name + " 比例轴",
                        Description = $"跨 {stride - 1} 期呈几何比例 (比率: {r1:F2})",
                        Confidence = 0.75,
                        RuleType = "Multiply",
                        MetricName = metric,
                        NextPredictedValue = (int)Math.Round(v1 * r1),
                        Color = "#EE82EE",
                        Icon = "📈",
                        AnchorDescription = name.Contains("特码") ? "特码" : name.Substring(0, Math.Min(name.Length, 3))
                    });
                }
            }
        }

        /// <summary>
        /// Detects a constant sum of values one stride apart and predicts the value that would keep
        /// that sum. For stride 1 and values 10, 30, 10 both sums are 40, so the prediction is 40 -
        /// 10 = 30, clamped to at least 1.
        /// </summary>
        private void CheckSymmetry(List<int> values, string name, string metric, AdvancedAnalyticsReport report, int stride)
        {
            int required = (2 * stride) + 1;
            if (values.Count < required) return;

            int end = values.Count;
            int currSum = values[end - 1] + values[end - 1 - stride];
            int prevSum = values[end - 1 - stride] + values[end - 1 - (2 * stride)];

            if (currSum == prevSum && currSum != 0)
            {
                // Check for Level 2 Symmetry (4-point: 2*Stride if available, or just rely on 3-point)
                bool isDeep = false;
                // A fourth point with the same pair sum raises confidence from 0.80 to 0.90.
                if (end >= (3 * stride + 1))
                {
                    int earliestSum = values[end - 1 - (2 * stride)] + values[end - 1 - (3 * stride)];
                    if (earliestSum == currSum) isDeep = true;
                }

                report.AxialPatterns.Add(new AxialPattern
                {
                    Name = name + " 镜像轴",
                    Description = isDeep ? $"检出极强镜像对称路 (4点对冲, 和:{currSum})" : $"相邻 {stride} 期样本之和恒定为 {currSum}",
                    Confidence = isDeep ? 0.90 : 0.80,
                    RuleType = "Symmetry",
                    MetricName = metric,
                    NextPredictedValue = Math.Max(1, currSum - values.Last()),
                    Color = "#FF69B4",
                    Icon = "⚖️",
                    AnchorDescription = name.Contains("特码") ? "特码" : name.Substring(0, Math.Min(name.Length, 3))
                });
            }
        }

        /// <summary>
        /// Detects an equal nonzero step across three values at the given stride and, separately, a
        /// value repeated three times at that stride. Values 12, 15, 18 with stride 1 give step 3
        /// and predict 21.
        /// </summary>
        private void CheckProgressions(List<int> values, string name, string metric, AdvancedAnalyticsReport report, int stride)
        {
            int required = (2 * stride) + 1;
            if (values.Count < required) return;

            int end = values.Count;
            // Recent deltas at the given stride
            int d_curr = values[end - 1] - values[end - 1 - stride];
            int d_prev = values[end - 1 - stride] - values[end - 1 - (2 * stride)];

            if (d_curr == d_prev && d_curr != 0)
            {
                bool isDeep = false;
                if (end >= (3 * stride + 1))
                {
                    int earliestDelta = values[end - 1 - (2 * stride)] - values[end - 1 - (3 * stride)];
                    if (earliestDelta == d_curr) isDeep = true;
                }

                string dir = d_curr > 0 ? "递增步进" : "递减退步";
                report.AxialPatterns.Add(new AxialPattern
                {
                    Name = stride == 1 ? name + " " + dir : name + " 隔期" + dir,
                    Description = isDeep ? $"发现深度 {dir} 轨迹 (4点连缀, 步进: {Math.Abs(d_curr)})" :
                                          (stride == 1 ? $"发现 {dir} 轨迹 (3点, 步进: {Math.Abs(d_curr)})" : $"跨 {stride - 1} 期呈{dir}"),
                    Confidence = (isDeep ? 0.92 : 0.85) - (stride * 0.05),
                    RuleType = d_curr > 0 ? "Addition" : "Subtraction",
                    MetricName = metric,
                    NextPredictedValue = ((values.Last() + d_curr - 1 + 49) % 49) + 1,
                    Color = isDeep ? "#00FFFF" : "#00BFFF",
                    Icon = isDeep ? "🧬" : "🆙",
                    AnchorDescription = name.Contains("特码") ? "特码" : name.Substring(0, Math.Min(name.Length, 3))
                });
            }

            // Cyclic Movement: X_t == X_t-stride == X_t-2stride
            if (values[end - 1] == values[end - 1 - stride] && values[end - 1 - stride] == values[end - 1 - (2 * stride)])
            {
                report.AxialPatterns.Add(new AxialPattern
                {
                    Name = stride == 1 ? name + " 轴向回归" : name + " 跨期循环",
                    Description = stride == 1 ? $"该值连续三期保持恒定（静止轴路）" : $"该值以 {stride} 步长精确定位回归",
                    Confidence = 0.92,
                    RuleType = "Cycle",
                    MetricName = metric,
                    NextPredictedValue = values.Last(),
                    Color = "#32CD32",
                    Icon = "🔄",
                    AnchorDescription = name.Contains("特码") ? "特码" : name.Substring(0, Math.Min(name.Length, 3))
                });
            }
        }

        // 寻找一个值，最能预测下一个值 (为了提高准确率)
        private (int Index, double Score) CalculateOptimalAnchor(List<LotteryIssue> history)
        {
            // Starting below every possible score makes ball 1 win when all scores are 0, as
            // happens with fewer than 40 issues; the strict comparison keeps the lowest ball on
            // ties.
            double maxScore = -1.0;
            int bestBall = 1;

            // 评估 B1 到 B7
            for (int b = 1; b <= 7; b++)
            {
                double score = AnalyzePositionalPredictability(history, b);
                if (score > maxScore)
                {
                    maxScore = score;
                    bestBall = b;
                }
            }
            return (bestBall, maxScore);
        }

        /// <summary>
        /// Backtests one ball over the last 15 issues: each issue is predicted from the issues
        /// before it, and a prediction within ±1 of the real value counts as a hit. Returns hits /
        /// 15, or 0 below 40 issues.
        /// </summary>
        private double AnalyzePositionalPredictability(List<LotteryIssue> history, int ballIndex)
        {
            // 离线回测：检查在这个轴线上，是否存在强规律

            // 我们取最近 15 期作为测试
            int total = history.Count;
            if (total < 40) return 0;

            int successCount = 0;
            int testWindow = 15;
            int minRequired = 5;

            for (int i = 0; i < testWindow; i++)
            {
                int currentTestIndex = total - 1 - i;
                if (currentTestIndex < minRequired) break;

                // Take excludes the tested issue, so its real value is never seen by the
                // prediction.
                var subHistory = history.Take(currentTestIndex).ToList();

                // 使用 N-gram 序列算法预测该锚球的值
                var matches = FindSequenceMatches(subHistory.TakeLast(150).ToList(), subHistory.TakeLast(10).Select(x => GetBallValue(x, ballIndex)).ToList(), minRequired, ballIndex);

                if (matches.Any())
                {
                    // Matches come sorted by score, so the best window's following value is used
                    // as the prediction.
                    int predictedVal = matches.First().NextValue;
                    int actualVal = GetBallValue(history[currentTestIndex], ballIndex);

                    // 允许 +/- 1 的误差 (定位规律)
                    if (Math.Abs(predictedVal - actualVal) <= 1)
                    {
                        successCount++;
                    }
                }
            }

            return (double)successCount / Math.Max(1, testWindow);
        }

        /// <summary>
        /// Positions 1..7 map to the seven ball fields; any other index yields 0, the same value as
        /// an unparsable field.
        /// </summary>
        private int GetBallValue(LotteryIssue issue, int index) => index switch
        {
            1 => ParseBallValue(issue.Ball1),
            2 => ParseBallValue(issue.Ball2),
            3 => ParseBallValue(issue.Ball3),
            4 => ParseBallValue(issue.Ball4),
            5 => ParseBallValue(issue.Ball5),
            6 => ParseBallValue(issue.Ball6),
            7 => ParseBallValue(issue.Ball7),
            _ => 0
        };

        private int ParseBallValue(string? val)
        {
            // Null, empty or non-numeric text gives 0; the detectors treat values of 0 or below as
            // missing.
            return int.TryParse(val, out int v) ? v : 0;
        }

        /// <summary>
        /// 经物71 Heatwave Index: 检测特码（第7位）的时间稳定性。
        /// 如果波动小，5级或7级盛事预测率提升。
        /// </summary>
        private float CalculateJingWu7(List<LotteryIssue> history)
        {
            // Takes the last five seventh-position values, forms four steps, and averages the
            // absolute changes between consecutive steps over four. Values 10, 14, 18, 22, 26 give
            // 0; values 10, 20, 15, 25, 5 give steps 10, -5, 10, -20 and (15 + 15 + 30) / 4 = 15.
            if (history.Count < 5) return 0;
            var special = history.TakeLast(5).Select(i => GetBallValue(i, 7)).ToList();
            var deltas = new List<int>();
            for (int i = 0; i < special.Count - 1; i++) deltas.Add(special[i + 1] - special[i]);

            // 如果连续两期的步进彼此非常接近，说明处于"物声同步"态
            float stability = 0;
            for (int i = 0; i < deltas.Count - 1; i++)
            {
                stability += Math.Abs(deltas[i + 1] - deltas[i]);
            }
            return stability / deltas.Count;
        }

        /// <summary>
        /// 经27 Gravity Shift: 观测数值分布与数学重力倾斜点的匹配。
        /// 简化实现：观察 2nd 和 7th 数值的对冲平衡（实现和 9 则平衡）。
        /// </summary>
        private float CalculateJing27(List<LotteryIssue> history)
        {
            // Counts issues among the last ten where the second and seventh values sum to a
            // multiple of 9 or differ by a multiple of 7, and returns that count as a percentage
            // of ten; three such issues give 30.
            int balanceCount = 0;
            int window = 10;
            var recent = history.TakeLast(window).ToList();
            foreach (var i in recent)
            {
                int b2 = GetBallValue(i, 2);
                int b7 = GetBallValue(i, 7);
                if ((b2 + b7) % 9 == 0 || Math.Abs(b2 - b7) % 7 == 0) // 均衡点
                    balanceCount++;
            }
            return (float)balanceCount / window * 100;
        }

        /// <summary>
        /// 探测期数内的特殊球员状态: Juvenile (未成年) 或 Ghost (影子)
        /// </summary>
        private void DetectSpecialBalls(List<LotteryIssue> history, AdvancedAnalyticsReport report)
        {
            // Counts how often each value appears at any position over the last 50 issues and
            // writes Ghost or Juvenile into report.BallMarkers; this must run before the non-dry
            // trend search, which maps trend values to these markers.
            var dict = new Dictionary<int, int>();
            // 统计近 50 期出现频率
            foreach (var issue in history.TakeLast(50))
            {
                for (int i = 1; i <= 7; i++)
                {
                    int ball = GetBallValue(issue, i);
                    if (ball > 0) dict[ball] = dict.ContainsKey(ball) ? dict[ball] + 1 : 1;
                }
            }

            for (int i = 1; i <= 49; i++)
            {
                if (!dict.ContainsKey(i))
                {
                    // 鬼影判定：如果周围球密度高且此球很久没出
                    int neighbors = (dict.ContainsKey(i - 1) ? dict[i - 1] : 0) + (dict.ContainsKey(i + 1) ? dict[i + 1] : 0);
                    // A value never seen is marked Ghost when its two neighbours appear more than
                    // five times together; 20 missing with 19 seen four times and 21 seen three
                    // times gives 7 and a Ghost mark. Values 1 and 49 have only one neighbour
                    // counted.
                    if (neighbors > 5) report.BallMarkers[i] = BallType.Ghost;
                }
                else if (dict[i] > 8) // 频次极高，可能是少年袭击模式
                {
                    // More than eight appearances in the window marks Juvenile; values seen one to
                    // eight times get no marker.
                    report.BallMarkers[i] = BallType.Juvenile;
                }
            }
        }

        private float GetTotalSpeed(LotteryIssue issue) => GetBallValue(issue, 7);

        /// <summary>
        /// Combines average first, second and third absolute differences of the last eight
        /// seventh-position values with the synergy count and aggression. Constant values, no
        /// synergies and the default aggression give 5 * 5 = 25; each synergy adds 35.
        /// </summary>
        private float CalculateGWeaponSpeed(List<LotteryIssue> history, float aggression, List<AxialSynergy>? synergies = null)
        {
            if (history.Count < 10) return 0;

            // 获取最近 8 期的特码运动序列
            var recent = history.TakeLast(8).Select(GetTotalSpeed).ToList();
            var accels = new List<float>();
            for (int i = 0; i < recent.Count - 1; i++) accels.Add(Math.Abs(recent[i+1] - recent[i]));

            float avgAccel = accels.Average();
            var jerks = new List<float>();
            for (int i = 0; i < accels.Count - 1; i++) jerks.Add(Math.Abs(accels[i+1] - accels[i]));
            float avgJerk = jerks.Any() ? jerks.Average() : 0;

            var snaps = new List<float>();
            for (int i = 0; i < jerks.Count - 1; i++) snaps.Add(Math.Abs(jerks[i+1] - jerks[i]));
            float avgSnap = snaps.Any() ? snaps.Average() : 0;

            // 新增：共振加速
            int resonances = synergies?.Count ?? 0;

            // G 武器速度计算公式
            return (avgAccel * 4) + (avgJerk * 12) + (avgSnap * 25) + (resonances * 35) + (aggression * 5);
        }

        /// <summary>
        /// 探测临界点破限 (Critical Point Breakout / SSS+ Shift)
        /// </summary>
        private void DetectTerminalBreakout(AdvancedAnalyticsReport report)
        {
            // Below a speed of 370 nothing changes. Above it the two patterns with confidence of
            // at least 0.82 and the highest confidence are renamed and recoloured; their
            // confidence and prediction stay the same.
            if (report.GWeaponSpeedValue < 370) return; // 仅在高能态触发

            string anomalyMsg = $"[G-Weapon] 临界突破！7-Speed 能量爆发 ({report.GWeaponSpeedValue:F1})，检测到终端脉冲效应。";
            report.LogMessages.Insert(0, anomalyMsg);

            // 强化置信度最高的两条轴
            var boostLines = report.AxialPatterns
                .Where(p => p.Confidence >= 0.82)
                .OrderByDescending(p => p.Confidence)
                .Take(2);

            // Synergies were built earlier, so their RuleNames keep the names the patterns had
            // before this renaming.
            foreach (var a in boostLines)
            {
                a.Name = "⚡ " + a.Name + " (脉冲)";
                a.Description = "临界值突破引发的终端溢出规律";
                a.Color = "#FF00FF"; // Magenta
                a.Icon = "⚡";
            }
        }


        // Helper methods to support integration
        private double FindMostSimilarHistoricalSequence(List<LotteryIssue> history, AdvancedAnalyticsReport report, int ballIndex, bool dryRun = false)
        {
            // Finds the earlier five-value window of one ball closest to its latest five values by
            // sum of squared differences and returns that distance. Unless dryRun is set, it also
            // stores the matched window, its starting issue and the marker lists on the report.
            if (history.Count < 20) return double.MaxValue;

            int windowSize = 5;
            var currentSeq = history.Select(i => GetBallValue(i, ballIndex)).ToArray();
            var targetSeq = currentSeq.TakeLast(windowSize).ToArray();

            report.CurrentTrend = targetSeq.ToList();

            double minDistance = double.MaxValue;
            int bestMatchStart = -1;

            // Only windows starting within the last 300 positions are tried.
            int windowLimit = Math.Max(0, currentSeq.Length - 300);
            // Windows must start before Length - 10, so the latest one ends at least two positions
            // before the target begins and never overlaps it.
            for (int i = windowLimit; i < currentSeq.Length - (windowSize * 2); i++)
            {
                double currentDist = 0;
                for (int w = 0; w < windowSize; w++)
                {
                    int diff = targetSeq[w] - currentSeq[i + w];
                    currentDist += diff * diff;

                    // Stopping once the partial sum reaches the current best leaves currentDist at
                    // or above it, so only strictly closer windows replace the best and the
                    // earliest window wins ties. Target [5, 10, 15, 20, 25] against [6, 10, 15,
                    // 20, 24] gives distance 2.
                    if (currentDist >= minDistance) break; // 早停
                }

                if (currentDist < minDistance)
                {
                    minDistance = currentDist;
                    bestMatchStart = i;
                }
            }

            if (dryRun) return minDistance;

            // 更新最后一次真实分析的元数据
            if (bestMatchStart >= 0)
            {
                var histTrend = new List<int>();
                for (int w = 0; w < windowSize; w++)
                {
                    histTrend.Add(currentSeq[bestMatchStart + w]);
                }
                report.HistoricalTrend = histTrend;
                // Records the issue at the start of the matched window, not its end;
                // CalculateHistoricalAnchor builds its eight-issue context ending at this issue.
                report.MatchedHistoryIssue = history[bestMatchStart].IssueNumber;

                // Values with no entry in BallMarkers map to Normal, so these lists are only as
                // complete as the earlier DetectSpecialBalls pass made them.
                report.CurrentMarkers = report.CurrentTrend.Select(v => report.BallMarkers.ContainsKey(v) ? report.BallMarkers[v] : BallType.Normal).ToList();
                report.HistoricalMarkers = report.HistoricalTrend.Select(v => report.BallMarkers.ContainsKey(v) ? report.BallMarkers[v] : BallType.Normal).ToList();
            }

            return minDistance;
        }

        /// <summary>
        /// Tests whether a position in the latest issue equals ((one position two issues back + one
        /// position three issues back) % 49) + 1 over all 343 position triples; with 30 and 25, 55
        /// % 49 + 1 = 7. The jitter changes only the order in which patterns are added.
        /// </summary>
        private void DetectInterIssueBallRelationships(List<LotteryIssue> recentIssues, AdvancedAnalyticsReport report)
        {
            int n = recentIssues.Count;
            if (n < 5) return;

            int jitter = System.Random.Shared.Next(0, 7);

            // 在当期存在 B_i = (B_j + B_k) % 49 + 1
            for (int i = 0; i < 7; i++)
            {
                int b1_idx = ((i + jitter) % 7) + 1;
                int b1v = GetBallValue(recentIssues[n - 1], b1_idx);

                for (int j = 0; j < 7; j++)
                {
                    int b2_idx = ((j + jitter + 1) % 7) + 1;
                    int b2v = GetBallValue(recentIssues[n - 2], b2_idx);

                    for (int k = 0; k < 7; k++)
                    {
                        int b3_idx = ((k + jitter + 2) % 7) + 1;
                        int b3v = GetBallValue(recentIssues[n - 3], b3_idx);

                        // The formula always yields 1..49, and b1v > 0 excludes unparsed latest
                        // values; the prediction uses the same formula and also lands in 1..49.
                        if (b1v == ((b2v + b3v) % 49) + 1 && b1v > 0)
                        {
                            report.AxialPatterns.Add(new AxialPattern
                            {
                                Name = $"🧩 跨期合值轴 (B{b1_idx})",
                                Description = $"本期 B{b1_idx} 等于前两期球位 B{b2_idx}+B{b3_idx} 的合数",
                                Confidence = 0.75,
                                RuleType = "Addition",
                                MetricName = "CrossIssueSum",
                                NextPredictedValue = (b1v + b2v) % 49 + 1,
                                Color = "#BA55D3",
                                Icon = "🧩",
                                AnchorDescription = $"B{b2_idx}+B{b3_idx}"
                            });
                        }
                    }
                }
            }
        }

        // --- New Methods for DE-LОCK ---
        private void DetectArithmeticEvolution(List<LotteryIssue> history, AdvancedAnalyticsReport report)
        {
            // Despite the names, the differences are taken from the latest 15 issues, and the
            // older issues are searched for five consecutive issues with the same difference.
            if (history.Count < 30) return;

            var testWindow = history.TakeLast(15).ToList();
            var trainSet = history.Take(history.Count - 15).ToList();

            int jitter = System.Random.Shared.Next(0, 7);

            for (int i = 0; i < 7; i++)
            {
                int b1 = ((i + jitter) % 7) + 1;

                for (int j = 0; j < 7; j++)
                {
                    int b2 = ((j + jitter + 1) % 7) + 1;
                    // Only pairs with b1 < b2 are tested, so each unordered pair appears once with
                    // difference B1 - B2.
                    if (b2 <= b1) continue; // 寻找差值

                    var trainDiffs = testWindow.Select(iss => GetBallValue(iss, b1) - GetBallValue(iss, b2)).ToList();
                    // Requiring ten of fifteen equal differences means no other difference can tie
                    // with the mode.
                    int modeDiff = trainDiffs.GroupBy(d => d).OrderByDescending(g => g.Count()).First().Key;

                    if (trainDiffs.Count(d => d == modeDiff) >= 10)
                    {
                        // 在训练集寻找类似演化前兆
                        for (int k = 0; k <= trainSet.Count - 5; k++)
                        {
                            if (trainSet.Skip(k).Take(5).Select(h => GetBallValue(h, b1) - GetBallValue(h, b2)).All(d => d == modeDiff))
                            {
                                // Predicts B1 as the latest B2 plus the stable difference, wrapped
                                // into 1..49: B2 = 40 and difference 12 give ((40 + 12 - 1 + 49) %
                                // 49) + 1 = 3.
                                int pred = ((GetBallValue(testWindow.Last(), b2) + modeDiff - 1 + 49) % 49) + 1;
                                report.AxialPatterns.Add(new AxialPattern
                                {
                                    Name = $"🧬 算术孪生 (B{b1}-B{b2})",
                                    Description = $"B{b1} 与 B{b2} 呈现稳定的差值关系 ({modeDiff})，且在历史第 {trainSet[k].IssueNumber} 期有相同表现",
                                    Confidence = 0.88,
                                    RuleType = "ArithmeticEvolution",
                                    MetricName = "Relationship",
                                    NextPredictedValue = pred,
                                    TargetBallIndex = b1,
                                    SourceIssueNumber = trainSet[k].IssueNumber,
                                    Color = "#FF6347",
                                    Icon = "🧬",
                                    AnchorDescription = $"Diff:{modeDiff}"
                                });
                                // Only the earliest matching older run is reported per pair.
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void DetectIntervalPatterns(List<LotteryIssue> history, AdvancedAnalyticsReport report)
        {
            // For each ball, collects the positions where its latest value appeared in the last 50
            // issues; the latest position is always among them. There is no length check, so it
            // relies on callers passing a nonempty history.
            int jitter = System.Random.Shared.Next(0, 7);
            for (int i = 0; i < 7; i++)
            {
                int b = ((i + jitter) % 7) + 1;
                var vals = history.TakeLast(50).Select(hi => GetBallValue(hi, b)).ToList();
                int lastVal = vals.Last();
                if (lastVal == 0) continue;

                var idxs = new List<int>();
                for (int k = 0; k < vals.Count; k++) if (vals[k] == lastVal) idxs.Add(k);
                if (idxs.Count >= 3)
                {
                    int i1 = idxs[idxs.Count - 1] - idxs[idxs.Count - 2], i2 = idxs[idxs.Count - 2] - idxs[idxs.Count - 3];
                    // The last two gaps must differ by at most one and the latest must be three or
                    // more. Positions 37, 43, 49 give gaps 6 and 6 and are reported; 35, 41, 49
                    // give 6 and 8 and are not. Confidence adds 0.02 per occurrence.
                    if (Math.Abs(i1 - i2) <= 1 && i1 >= 3)
                    {
                        report.AxialPatterns.Add(new AxialPattern
                        {
                            Name = $"⏳ 周期重现轴 (B{b})",
                            Description = $"数值 {lastVal} 呈现稳定的 {i1} 期循环特征",
                            Confidence = 0.70 + (idxs.Count * 0.02),
                            RuleType = "Cycle",
                            MetricName = "Interval",
                            NextPredictedValue = lastVal,
                            Color = "#20B2AA",
                            Icon = "⏳",
                            AnchorDescription = $"球{b}"
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Looks only at positions 1..6 in the last three issues: the step of one position into the
        /// latest issue equals the step of another position one issue earlier. It adds patterns
        /// only and writes no ball markers.
        /// </summary>
        private void AnalyzeTriangleSynchronicity(List<LotteryIssue> recent, AdvancedAnalyticsReport report)
        {
            int n = recent.Count;
            if (n < 4) return;

            int jit1 = System.Random.Shared.Next(0, 6);
            int jit2 = System.Random.Shared.Next(0, 6);

            for (int i = 0; i < 6; i++)
            {
                int b1 = ((i + jit1) % 6) + 1;
                for (int j = 0; j < 6; j++)
                {
                    int b2 = ((j + jit2) % 6) + 1;
                    if (b1 == b2) continue;

                    int d1 = GetBallValue(recent[n - 1], b1) - GetBallValue(recent[n - 2], b1);
                    int d2 = GetBallValue(recent[n - 2], b2) - GetBallValue(recent[n - 3], b2);

                    if (d1 == d2 && d1 != 0)
                    {
                        report.AxialPatterns.Add(new AxialPattern
                        {
                            Name = $"📐 三角同步轴 (B{b1}-B{b2})",
                            Description = $"跨球位呈现平行的步进位移 (幅值: {d1})",
                            Confidence = 0.82,
                            RuleType = "Diagonal",
                            MetricName = "Triangle",
                            NextPredictedValue = GetBallValue(recent[n - 1], b1) + d1,
                            Color = "#32CD32",
                            Icon = "📐",
                            AnchorDescription = $"B{b1}/B{b2}"
                        });
                    }
                }
            }
        }

        /// <summary>
        /// For each value 1..49 finds its first position in each of the last three issues; the
        /// value must appear in all three and its positions must move by a constant nonzero step.
        /// </summary>
        private void DetectSequentialJump(List<LotteryIssue> recent, AdvancedAnalyticsReport report)
        {
            int n = recent.Count;
            if (n < 5) return;

            for (int val = 1; val <= 49; val++)
            {
                var pos = new List<int>();
                for (int i = 0; i < 3; i++)
                {
                    int curr_idx = n - 1 - i;
                    for (int b = 1; b <= 7; b++) if (GetBallValue(recent[curr_idx], b) == val) { pos.Add(b); break; }
                }

                if (pos.Count == 3)
                {
                    // pos[0] belongs to the latest issue: positions 2, 4, 6 from oldest to newest
                    // give pos = [6, 4, 2] and step 2.
                    int s1 = pos[0] - pos[1], s2 = pos[1] - pos[2];
                    if (s1 == s2 && s1 != 0)
                    {
                        report.AxialPatterns.Add(new AxialPattern
                        {
                            Name = $"🎢 跳跃平衡轴 (值:{val})",
                            Description = $"数值 {val} 在球位间呈等差跳跃 (步进: {s1})",
                            Confidence = 0.86,
                            RuleType = "Cycle",
                            MetricName = "Jump",
                            NextPredictedValue = val,
                            Color = "#FF8C00",
                            Icon = "🎢",
                            AnchorDescription = $"步进:{s1}"
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Uses the anchor stored on the report and checks the last ten values for three equal
        /// second differences, then extends the sequence by one more step.
        /// </summary>
        private void DetectRecursiveDeltaEvolution(List<LotteryIssue> history, AdvancedAnalyticsReport report)
        {
            if (history.Count < 15) return;
            var testWindow = history.TakeLast(10).ToList();
            int anchor = report.OptimalAnchorIndex;

            var vals = testWindow.Select(i => GetBallValue(i, anchor)).ToList();
            var deltas = new List<int>();
            for (int i = 0; i < vals.Count - 1; i++) deltas.Add(vals[i + 1] - vals[i]);

            var dd = new List<int>();
            for (int i = 0; i < deltas.Count - 1; i++) dd.Add(deltas[i + 1] - deltas[i]);

            // 寻找指定球位的 Delta^2 等差或异动
            if (dd.Count >= 3 && dd[dd.Count - 1] == dd[dd.Count - 2] && dd[dd.Count - 2] == dd[dd.Count - 3])
            {
                // Values 10, 11, 13, 16, 20 give steps 1, 2, 3, 4 and second differences 1, 1, 1,
                // so the next step is 5 and the prediction is 25, wrapped into 1..49.
                int lastVal = vals.Last();
                int lastDelta = deltas.Last();
                int lastDD = dd.Last();
                int nextDelta = lastDelta + lastDD;
                int predVal = ((lastVal + nextDelta - 1 + 49) % 49) + 1;

                report.AxialPatterns.Add(new AxialPattern
                {
                    Name = $"🚀 二阶加速度轴 (B{anchor})",
                    Description = $"趋势演进呈现恒定加速度 ({lastDD})，预测位移即将爆发",
                    Confidence = 0.84,
                    RuleType = "Acceleration",
                    MetricName = "RecursiveDelta",
                    NextPredictedValue = predVal,
                    Color = "#00FA9A",
                    Icon = "🚀",
                    AnchorDescription = $"B{anchor}加速"
                });
            }
        }

        /// <summary>
        /// Returns one pattern when the last two second differences of the anchor's latest ten
        /// values differ; any nonzero difference triggers it. The pattern has no RuleType set here.
        /// </summary>
        private List<AxialPattern> AnalyzePatternMomentum(List<LotteryIssue> history, int anchorBall)
        {
            // Level 3: Momentum (Third-Order)
            var result = new List<AxialPattern>();
            if (history.Count < 10) return result;

            var vals = history.TakeLast(10).Select(i => GetBallValue(i, anchorBall)).ToList();
            var deltas = new List<int>();
            for (int i = 0; i < vals.Count - 1; i++) deltas.Add(vals[i + 1] - vals[i]);

            var dd = new List<int>();
            for (int i = 0; i < deltas.Count - 1; i++) dd.Add(deltas[i + 1] - deltas[i]);

            if (dd.Count >= 2)
            {
                int acc = dd.Last() - dd[dd.Count - 2];
                if (Math.Abs(acc) > 0)
                {
                    // Adds the last value, last step, last second difference and the third
                    // difference, then wraps into 1..49; the constant-acceleration example 10, 11,
                    // 13, 16, 20 has a third difference of 0 and adds nothing.
                    int nVal = ((vals.Last() + deltas.Last() + dd.Last() + acc - 1 + 49) % 49) + 1;
                    result.Add(new AxialPattern
                    {
                        Name = "⚡ 动量跳跃轴 (Jerk)",
                        Description = $"发现 B{anchorBall} 处于三阶动量临界点 (Momentum:{acc})",
                        Confidence = 0.78,
                        NextPredictedValue = nVal,
                        MetricName = "PatternMomentum",
                        Color = "#FFD700",
                        Icon = "⚡"
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Examines the first three patterns in insertion order, which come from the anchor
        /// progression checks in DetectAxialPatterns rather than from the highest confidences; a
        /// prediction of -1 counts as a target here.
        /// </summary>
        private void DetectEvolutionDivergence(AdvancedAnalyticsReport report, List<LotteryIssue> history)
        {
            if (report.AxialPatterns.Count < 2) return;

            // 计算前3个核心规律的预测目标
            var topPredictions = report.AxialPatterns.Take(3).Select(a => (int)a.NextPredictedValue).Distinct().ToList();

            if (topPredictions.Count == 1)
            {
                string msg = $"[全局共识] 所有核心逻辑轴完全并置，指向单一数值 {topPredictions[0]}，此信号极度罕见。";
                report.LogMessages.Add(msg);
            }
            else if (topPredictions.Count <= 2)
            {
                string msg = $"[局部收敛] 逻辑流向正处于“双子星”归并阶段，焦点：{string.Join(",", topPredictions)}。";
                report.LogMessages.Add(msg);
            }
        }

        /// <summary>
        /// Checks the anchor's last 20 values for an equal nonzero step at strides 2, 3 and 4 and
        /// reports only the shortest stride that matches.
        /// </summary>
        private void AnalyzeRecursiveCycle(List<LotteryIssue> history, int anchor, AdvancedAnalyticsReport report)
        {
            // Anchor Cycle Pattern (Example: B2 repeats vertical after 4-period interval)
            if (history.Count < 20) return;
            var b2Vals = history.TakeLast(20).Select(i => GetBallValue(i, anchor)).ToList();

            // 寻找锚球的 n 步长重复循环 (2..4)
            for (int step = 2; step <= 4; step++)
            {
                // With 20 values this holds for every step up to 4.
                if (b2Vals.Count > 1 + 2 * step) // 需要足够的历史
                {
                    int diff1 = b2Vals.Last() - b2Vals[b2Vals.Count - 1 - step];
                    int diff2 = b2Vals[b2Vals.Count - 1 - step] - b2Vals[b2Vals.Count - 1 - 2 * step];

                    if (diff1 == diff2 && diff1 != 0)
                    {
                        // Wraps into 1..49; 45 with step 8 gives ((45 + 8 - 1 + 49) % 49) + 1 = 4.
                        // Confidence is 0.79, 0.81 or 0.83 for steps 2, 3 and 4.
                        int nPrediction = ((b2Vals.Last() + diff1 - 1 + 49) % 49) + 1;
                        report.AxialPatterns.Add(new AxialPattern
                        {
                            Name = $"🌀 递归循环轴 ({step}阶-B{anchor})",
                            Description = $"检测到 {step} 期步长的递归循环位移 (步长: {diff1})",
                            Confidence = 0.75 + (step * 0.02),
                            RuleType = "RecursiveCycle",
                            MetricName = "Cycle",
                            NextPredictedValue = nPrediction,
                            Color = "#BA55D3",
                            Icon = "🌀"
                        });
                        break;
                    }
                }
            }
        }
    }
}
