/*
 * Searches a list of draw issues for chains of ball values, called paths, that link a chosen set
 * of numbers across nearby issues, and for arithmetic chains that end at a fixed anchor ball.
 * ExploreQuantumStates starts one background task per dimension, and each task reaches
 * SearchInDimension. That method routes either to a depth-first search with a configurable matcher
 * (SearchSequential and its reordered variants) or to an exact-match search that tags the
 * arithmetic relation between consecutive nodes. ExploreRootedPaths instead walks backwards from
 * an anchor issue: it builds three-node progressions, extends them further back with exact or soft
 * matches, scores them, and adds simple repeat pairs. Both entry points finish with
 * CollapseQuantumStates, which keeps one path per dimension and issue-index sequence. The class
 * holds no per-call state in fields, and the search code only reads the inputs and options that
 * the tasks share.
 */
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 基于路径基因链的量子选号引擎 (Quantum Path Explorer)
    /// 
    /// 核心理念：
    /// 1. 把每一期（或期的组合）视为一个量子态节点，而不是死板的序列
    /// 2. 多个数值通过路径连接形成"基因链"，可以超越时空顺序搜索
    /// 3. 支持多维度搜索：数学等差、星座，波色 属性 等多种连接方式
    /// 4. 最后对所有维度的路径进行坍缩去重
    /// </summary>
    public class QuantumPathExplorer
    {
        private readonly NeuralScoreEngine _scoreEngine;

        public QuantumPathExplorer(NeuralScoreEngine scoreEngine)
        {
            _scoreEngine = scoreEngine;
        }

        /// <summary>
        /// 【量子核心】：在多个维度同时搜索路径并进行量子态计算
        /// 性能优化版：并行计算 + 内存保护
        /// </summary>
        public async Task<List<QuantumPath>> ExploreQuantumStates(
            List<int> selectedNumbers,
            List<RoadmapIssue> allIssues,
            QuantumSearchOptions options)
        {
            // All eight dimensions are searched on every call. The last four all end up in
            // SearchByArithmetic and differ only in the dimension SearchInDimension stamps on
            // their paths, so the same chains appear under four labels. They survive collapsing
            // separately because collapse groups by dimension first.
            var allDimensions = new[] { 
                PathDimension.Sequential, 
                PathDimension.Frequency, 
                PathDimension.Spatial, 
                PathDimension.Temporal, 
                PathDimension.Arithmetic,
                PathDimension.Mirror,
                PathDimension.Complement,
                PathDimension.MathSequence
            };

            // 内存检测与保护
            try {
                // ComputerInfo from the Visual Basic runtime reports free physical memory. Any
                // failure while reading it is swallowed, and the options then stay unchanged.
                var computerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
                // The threshold is 512 MiB, that is 512*1024*1024 bytes. Below it, search depth is
                // capped at 50 and the gap at 2, which shrinks both the start-issue loops and the
                // per-node fan-out of the depth-first searches.
                if (computerInfo.AvailablePhysicalMemory < 512 * 1024 * 1024) {
                    // 如果可用内存低于 512MB，自动下调参数
                    options.MaxSearchDepth = Math.Min(options.MaxSearchDepth, 50);
                    options.MaxGap = Math.Min(options.MaxGap, 2);
                    LogHelper.LogWarning("[量子追踪] 内存紧张，已自动下调搜索参数");
                }
            } catch { }

            // 维度并行搜索
            var dimensionTasks = allDimensions.Select(dim => Task.Run(() => {
                // Each dimension runs on the thread pool. An exception is logged and becomes an
                // empty list, so one failing dimension neither faults Task.WhenAll nor drops the
                // other dimensions' results.
                try {
                    return SearchInDimension(selectedNumbers, allIssues, dim, options);
                } catch (Exception ex) {
                    LogHelper.LogException(ex, $"[维度搜索-{dim}] 失败");
                    return new List<QuantumPath>();
                }
            })).ToArray();

            // WhenAll returns results in the order of allDimensions no matter which task finishes
            // first, so the flattened list has a fixed dimension order.
            var dimensionResults = await Task.WhenAll(dimensionTasks);

            // 合并所有结果并算坍缩
            var rawPaths = dimensionResults.SelectMany(r => r).ToList();
            return CollapseQuantumStates(rawPaths);
        }

        /// <summary>
        /// 定点石模式：固定某一期指定球的锚点值，反向寻找与之等差（跳脱/扩散）命中的路径
        /// 支持：
        ///  (1) 双跳等差 (d1, d1)
        ///  (2) 扩散等差：允许右边距离落在 [锚点, 锚点 + MaxGap] 范围内，用距离差来排序
        ///  (3) 多组彩球任选 (AllowMultiBall)
        /// </summary>
        public async Task<List<QuantumPath>> ExploreRootedPaths(
            int rootNumber, 
            int rootIssueIndex, 
            int ballIndex, 
            List<RoadmapIssue> allIssues, 
            QuantumSearchOptions options)
        {
            // 定点石模式：重点在于找到与指定锚点数值 (rootNumber) 相符或有扩散关系的路径
            var results = new List<QuantumPath>();
            
            // 扩大局部搜索范围：固定锚点前后 100 期
            int historyWindow = 100;
            // The 100-issue window only sets the lowest index scanned. Every loop below also stops
            // once an issue is more than maxGap away from the node it extends, which usually ends
            // the scan much sooner.
            int startIdx = Math.Max(0, rootIssueIndex - historyWindow);

            // A gap of at least one means the immediately preceding issue is always considered,
            // even when MaxGap is zero or negative.
            int maxGap = Math.Max(1, options.MaxGap);
            // The whole scan runs as one thread-pool task, and results is only touched inside it
            // until the await completes.
            await Task.Run(() =>
            {
                // Lower indices are treated as older here: left is searched before the anchor,
                // right before left, and extensions go further down.
                for (int i = rootIssueIndex - 1; i >= startIdx; i--)
                {
                    // 检查是否超出跨越上限
                    if (rootIssueIndex - i > maxGap)
                    {
                        break; // 超出上限后面更加疏远，直接退出当前锚点搜索
                    }

                    foreach (var (left, leftBallIdx) in EnumerateCandidates(allIssues[i], ballIndex, options.AllowMultiBall))
                    {
                        // diff is the step from left to the anchor. Steps larger than 10 in either
                        // direction are ignored.
                        int diff = rootNumber - left;
                        if (Math.Abs(diff) > 10)
                            continue;

                        int d1 = diff;
                        // The third value must continue the same step backwards. For anchor 20 and
                        // left 17, d1 is 3 and the required right value is 14, giving 14, 17, 20.
                        int requiredRightRaw = left - d1;

                        // For each left candidate only the best-scoring completion is kept, so one
                        // left value contributes at most one arithmetic path.
                        QuantumPath? bestArithmeticPath = null;
                        double bestArithmeticScore = double.MinValue;

                        for (int j = i - 1; j >= startIdx; j--)
                        {
                            if (i - j > maxGap)
                            {
                                break;
                            }

                            foreach (var (right, rightBallIdx) in EnumerateCandidates(allIssues[j], ballIndex, options.AllowMultiBall))
                            {
                                // Right candidates further than ArithmeticTolerance from the
                                // required value are skipped. A negative tolerance is treated as
                                // zero.
                                if (Math.Abs(right - requiredRightRaw) > Math.Max(0, options.ArithmeticTolerance))
                                {
                                    continue;
                                }

                                var triplePath = CreatePathFromTriplet(
                                    j,
                                    rightBallIdx,
                                    i,
                                    leftBallIdx,
                                    rootIssueIndex,
                                    ballIndex,
                                    allIssues,
                                    PathDimension.Arithmetic);

                                // The triplet is then grown toward older issues up to six nodes.
                                // If extension returns null, the triplet itself is used.
                                triplePath = ExtendRootedArithmeticPath(
                                    triplePath,
                                    d1,
                                    startIdx,
                                    maxGap,
                                    Math.Max(0, options.ArithmeticTolerance),
                                    options.AllowMultiBall,
                                    allIssues,
                                    6) ?? triplePath;

                                // Adding one to the tolerance keeps the divisor positive. With
                                // tolerance 2, a miss of 1 gives fitness 1 - 1/3, about 0.67, and
                                // an exact hit gives 1.
                                var toleranceDenom = Math.Max(1, options.ArithmeticTolerance + 1);
                                var arithmeticFitness = 1.0 - Math.Clamp(
                                    Math.Abs(right - requiredRightRaw) / (double)toleranceDenom,
                                    0,
                                    1);

                                // Adjacent issues (i - j = 1) score 1. With maxGap 3, a two-issue
                                // jump scores 1 - 1/3.
                                var localGapFitness = 1.0 - Math.Clamp((((i - j) - 1.0) / Math.Max(1, maxGap)), 0, 1);
                                // Up to 0.20 bonus for staying on one ball slot: 0.12 when right
                                // and left share a slot, and 0.08 when left uses the anchor's
                                // slot.
                                var colorBonus = (rightBallIdx == leftBallIdx ? 0.12 : 0.0) + (leftBallIdx == ballIndex ? 0.08 : 0.0);
                                var nodeRichness = Math.Min(triplePath.Nodes.Count, 6) / 6.0;
                                var slotFairnessPenalty = ComputeSlotFairnessPenalty(triplePath);
                                // Worked case: an exact hit in adjacent issues, all three nodes on
                                // the anchor's slot, and no extension give 0.48 + 0.20 +
                                // 0.22*(3/6) + 0.20 - 0.12 penalty = 0.87. Extended paths gain
                                // through nodeRichness, up to six nodes.
                                var score = (arithmeticFitness * 0.48) + (localGapFitness * 0.20) + (nodeRichness * 0.22) + colorBonus - slotFairnessPenalty;
                                // Strictly greater means the first candidate found wins a tie.
                                // That is the nearest right issue and, within it, the earliest
                                // enumerated ball.
                                if (score > bestArithmeticScore)
                                {
                                    bestArithmeticScore = score;
                                    bestArithmeticPath = triplePath;
                                }
                            }
                        }

                        if (bestArithmeticPath != null)
                        {
                            var finalPath = bestArithmeticPath;
                            // Step and label are set on the winning path after extension.
                            // ExtendRootedArithmeticPath returns a clone, and ClonePath does not
                            // carry these fields.
                            finalPath.ArithmeticDiff = d1;
                            // The label records the step and tolerance, with MIX marking a search
                            // across all slots.
                            finalPath.PatternDna = options.AllowMultiBall
                                ? $"AP[MIX]: d={d1}, tol={options.ArithmeticTolerance}"
                                : $"AP[{ballIndex}]: d={d1}, tol={options.ArithmeticTolerance}";
                            results.Add(finalPath);
                        }
                    }
                }

                // 2. 重复模式 (Repeat): 跨期重复
                for (int i = rootIssueIndex - 1; i >= startIdx; i--)
                {
                    // Second pass: any earlier issue within maxGap that holds the anchor value
                    // itself yields a two-node path tagged as Frequency.
                    if (rootIssueIndex - i > maxGap)
                    {
                        break;
                    }

                    foreach (var (num, matchedBallIdx) in EnumerateCandidates(allIssues[i], ballIndex, options.AllowMultiBall))
                    {
                        if (num == rootNumber)
                        {
                            // Nodes are given in older-then-anchor order, though
                            // CreatePathFromNodes sorts them by issue index anyway.
                            var path = CreatePathFromNodes(
                                new List<(int, int)> { (i, matchedBallIdx), (rootIssueIndex, ballIndex) },
                                allIssues,
                                PathDimension.Frequency);
                            path.PatternDna = options.AllowMultiBall ? "Repeat[MIX]" : $"Repeat[{ballIndex}]";
                            results.Add(path);
                        }
                    }
                }

                return;
                

            });

            // Within one dimension, paths with the identical issue sequence are reduced to one.
            // Repeat pairs (Frequency) and arithmetic chains are collapsed separately because
            // their dimensions differ.
            return CollapseQuantumStates(results);
        }

        private QuantumPath CreatePath(
            List<int> issueIndices,
            int ballIndex,
            List<RoadmapIssue> allIssues,
            PathDimension dim)
        {
            var nodes = issueIndices.Select(idx => (idx, ballIndex)).ToList();
            return CreatePathFromNodes(nodes, allIssues, dim);
        }

        /// <summary>
        /// Wraps three (issue, slot) pairs into a path. Argument order does not change the result,
        /// because the nodes are sorted by issue index.
        /// </summary>
        private QuantumPath CreatePathFromTriplet(
            int olderIssueIdx,
            int olderBallIdx,
            int prevIssueIdx,
            int prevBallIdx,
            int rootIssueIdx,
            int rootBallIdx,
            List<RoadmapIssue> allIssues,
            PathDimension dim)
        {
            var nodes = new List<(int issueIdx, int ballIdx)>
            {
                (olderIssueIdx, olderBallIdx),
                (prevIssueIdx, prevBallIdx),
                (rootIssueIdx, rootBallIdx)
            };

            return CreatePathFromNodes(nodes, allIssues, dim);
        }

        /// <summary>
        /// Builds one node per pair in ascending issue order. Each value is read through
        /// GetBallValue, so a slot outside 0-5 or beyond the regular balls resolves to the special
        /// code. GapFromPrevious and ArithmeticOp are left unset.
        /// </summary>
        private QuantumPath CreatePathFromNodes(
            List<(int issueIdx, int ballIdx)> issueNodes,
            List<RoadmapIssue> allIssues,
            PathDimension dim)
        {
            var sortedNodes = issueNodes.OrderBy(n => n.issueIdx).ToList();
            var nodes = new List<PathNode>();
            foreach (var (issueIdx, ballIdx) in sortedNodes)
            {
                nodes.Add(new PathNode
                {
                    IssueIndex = issueIdx,
                    IssueNumber = allIssues[issueIdx].IssueNumber,
                    BallIndex = ballIdx,
                    MatchedNumbers = new List<int> { GetBallValue(allIssues[issueIdx], ballIdx) }
                });
            }

            return new QuantumPath
            {
                Nodes = nodes,
                PrimaryDimension = dim
            };
        }

        /// <summary>
        /// Grows a rooted progression toward older issues by prepending nodes until maxNodes is
        /// reached or nothing acceptable is found. Each round expects the first node's value minus
        /// diff. A candidate within tolerance is taken at once; otherwise the best soft
        /// continuation in the window is taken if it scores at least 0.56. A seed with fewer than
        /// three nodes is returned as is; otherwise a clone is modified.
        /// </summary>
        private QuantumPath? ExtendRootedArithmeticPath(
            QuantumPath seedPath,
            int diff,
            int minIssueIdx,
            int maxGap,
            int tolerance,
            bool allowMultiBall,
            List<RoadmapIssue> allIssues,
            int maxNodes)
        {
            if (seedPath?.Nodes == null || seedPath.Nodes.Count < 3)
            {
                return seedPath;
            }

            var path = ClonePath(seedPath);

            while (path.Nodes.Count < maxNodes)
            {
                var firstNode = path.Nodes.First();
                var firstNum = firstNode.MatchedNumbers.FirstOrDefault();
                // This continues the same step backwards: with first value 14 and diff 3, the next
                // older value should be 11.
                var expected = firstNum - diff;

                var extended = false;

                PathNode? bestSoftNode = null;
                double bestSoftScore = double.MinValue;

                // The window restarts from the current first node each round. The chain can
                // therefore reach further back than maxGap in total, while each link stays within
                // it.
                for (int i = firstNode.IssueIndex - 1; i >= minIssueIdx; i--)
                {
                    var historyGap = firstNode.IssueIndex - i;
                    if (historyGap > maxGap)
                    {
                        break;
                    }

                    foreach (var (v, ballIdx) in EnumerateCandidates(allIssues[i], firstNode.BallIndex, allowMultiBall))
                    {
                        // A tolerant hit anywhere in the window beats a soft candidate, even one
                        // in a nearer issue, because soft choices are only used after the whole
                        // window has been scanned without a hit.
                        if (Math.Abs(v - expected) <= tolerance)
                        {
                            var newNode = new PathNode
                            {
                                IssueIndex = i,
                                IssueNumber = allIssues[i].IssueNumber,
                                BallIndex = ballIdx,
                                MatchedNumbers = new List<int> { v }
                            };
                            path.Nodes.Insert(0, newNode);
                            extended = true;
                            // Only the first hit in the nearest issue that has one is inserted;
                            // the check below then ends the issue scan.
                            break;
                        }
                    }

                    if (extended)
                    {
                        break;
                    }

                    // The same candidates are also scored softly, and the best one across the
                    // whole window is remembered in case no tolerant hit appears.
                    foreach (var (v, ballIdx) in EnumerateCandidates(allIssues[i], firstNode.BallIndex, allowMultiBall))
                    {
                        var softScore = ScoreSoftContinuation(
                            firstNode.MatchedNumbers.FirstOrDefault(),
                            expected,
                            v,
                            historyGap,
                            maxGap);

                        if (softScore > bestSoftScore)
                        {
                            bestSoftScore = softScore;
                            bestSoftNode = new PathNode
                            {
                                IssueIndex = i,
                                IssueNumber = allIssues[i].IssueNumber,
                                BallIndex = ballIdx,
                                MatchedNumbers = new List<int> { v }
                            };
                        }
                    }
                }

                if (!extended)
                {
                    // With no tolerant hit and no soft candidate reaching 0.56, the chain ends
                    // here. A tail plus color match (0.70) always passes, while a distant tail
                    // match alone does not.
                    if (bestSoftNode == null || bestSoftScore < 0.56)
                    {
                        break;
                    }

                    path.Nodes.Insert(0, bestSoftNode);
                }
            }

            return path;
        }

        /// <summary>
        /// Scores a candidate that misses the expected value: 0.42 for the same last digit, 0.28
        /// for the same known wave color, up to 0.20 for numeric closeness within 12, and up to
        /// 0.10 for nearness in issues, minus 0.08 when it repeats the current first value.
        /// Example: expected 11, candidate 21, one issue back with maxGap 2 gives 0.42 + 0.20*(1 -
        /// 10/12) + 0.10, about 0.553. That is below 0.56 unless the colors also match.
        /// </summary>
        private double ScoreSoftContinuation(int prevNum, int expected, int candidate, int gap, int maxGap)
        {
            // Non-positive candidates score zero, which is below the acceptance threshold.
            if (candidate <= 0)
            {
                return 0;
            }

            var expectedTail = expected % 10;
            var candidateTail = candidate % 10;
            var tailMatch = candidateTail == expectedTail;

            var expectedColor = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(expected.ToString("D2"));
            var candidateColor = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(candidate.ToString("D2"));
            var colorMatch = expectedColor != "未知" && candidateColor != "未知" && expectedColor == candidateColor;

            var numericPull = 1.0 - Math.Clamp(Math.Abs(candidate - expected) / 12.0, 0, 1);
            // The denominator is at least 1, so a maxGap of 1 or 2 still gives a finite value, and
            // gap 1 always scores 1.
            var gapFitness = 1.0 - Math.Clamp((gap - 1.0) / Math.Max(1.0, maxGap - 1.0), 0, 1);

            // 软延续分数：不再强依赖单一数值，优先属性近邻与局部时序
            var s = 0.0;
            if (tailMatch)
            {
                s += 0.42;
            }
            if (colorMatch)
            {
                s += 0.28;
            }
            s += numericPull * 0.20;
            s += gapFitness * 0.10;

            // 轻微惩罚重复同值，避免锚点在两端往返重复
            if (candidate == prevNum)
            {
                s -= 0.08;
            }

            return s;
        }

        /// <summary>
        /// Penalises paths dominated by one ball slot: the largest slot's share minus 0.5, times
        /// 0.24, clamped to [0, 0.12]. Four nodes with three in one slot give (0.75 - 0.5) * 0.24 =
        /// 0.06. An even split, or a path under three nodes, gives 0, and a single-slot path gives
        /// the full 0.12.
        /// </summary>
        private double ComputeSlotFairnessPenalty(QuantumPath path)
        {
            if (path?.Nodes == null || path.Nodes.Count < 3)
            {
                return 0;
            }

            var groups = path.Nodes
                .GroupBy(n => n.BallIndex)
                .Select(g => g.Count())
                .ToList();

            var maxSlot = groups.Max();
            var denom = Math.Max(1, path.Nodes.Count);
            var dominanceRatio = maxSlot / (double)denom;
            return Math.Clamp((dominanceRatio - 0.5) * 0.24, 0, 0.12);
        }

        /// <summary>
        /// Routes a dimension to its search, then overwrites PrimaryDimension on every returned
        /// path with that dimension. This includes any Mirror or Complement label set inside the
        /// arithmetic search. An unlisted dimension yields an empty list.
        /// </summary>
        private List<QuantumPath> SearchInDimension(
            List<int> selectedNumbers,
            List<RoadmapIssue> allIssues,
            PathDimension dimension,
            QuantumSearchOptions options)
        {
            var paths = new List<QuantumPath>();

            switch (dimension)
            {
                case PathDimension.Sequential:
                    paths = SearchSequential(selectedNumbers, allIssues, options);
                    break;
                case PathDimension.Frequency:
                    paths = SearchByFrequency(selectedNumbers, allIssues, options);
                    break;
                case PathDimension.Spatial:
                    paths = SearchBySpatial(selectedNumbers, allIssues, options);
                    break;
                case PathDimension.Temporal:
                    paths = SearchByTemporal(selectedNumbers, allIssues, options);
                    break;
                case PathDimension.Arithmetic:
                case PathDimension.Mirror:
                case PathDimension.Complement:
                case PathDimension.MathSequence:
                    paths = SearchByArithmetic(selectedNumbers, allIssues, options);
                    break;
            }

            paths.ForEach(p => p.PrimaryDimension = dimension);
            return paths;
        }

        /// <summary>
        /// Starts one depth-first search at each issue from index 0 up to the smallest of 100, the
        /// issue count and MaxSearchDepth. A start issue that matches nothing adds no path, because
        /// DFS only skips ahead once the path already has a node.
        /// </summary>
        private List<QuantumPath> SearchSequential(
            List<int> selectedNumbers,
            List<RoadmapIssue> allIssues,
            QuantumSearchOptions options)
        {
            var paths = new List<QuantumPath>();
            int maxIssues = Math.Min(allIssues.Count, 100); // 视口历史跨度: 100 期

            for (int startIssue = 0; startIssue < maxIssues && startIssue < options.MaxSearchDepth; startIssue++)
            {
                // New starts stop after more than 1000 paths, while DFS itself allows up to 2000.
                if (paths.Count > 1000) break; // 安全保护
                var currentPath = new QuantumPath();
                // Each start gets its own copy of the targets, so removals do not leak between
                // starts.
                var remaining = new List<int>(selectedNumbers);
                DFS(startIssue, remaining, currentPath, allIssues, options, paths);
            }

            return paths;
        }

        /// <summary>
        /// Backtracking search forward in time. At each issue it matches the remaining targets with
        /// the chosen MatchMode and appends a node when the connection rule allows. It then
        /// recurses into each of the next MaxGap + 1 issues with the matched targets removed, and
        /// removes the node again afterwards. A copy of the shared path is recorded whenever all
        /// targets are used up.
        /// </summary>
        private void DFS(
            int currentIssueIdx,
            List<int> remaining,
            QuantumPath currentPath,
            List<RoadmapIssue> allIssues,
            QuantumSearchOptions options,
            List<QuantumPath> results)
        {
            // The completion check comes before the limits, so a path that used its last targets
            // is recorded even at the node cap.
            if (remaining.Count == 0)
            {
                results.Add(ClonePath(currentPath));
                return;
            }

            // 重要安全与边界控制（防止内存溢出或搜索数量爆炸）
            if (results.Count > 2000) return;             // 获取候选路径数量已超过2000，立即熔断
            if (currentIssueIdx >= allIssues.Count) return; // 查找期号越界
            if (currentPath.Nodes.Count >= 10) return;      // 路径节点数最高取10个节点
            if (currentPath.Nodes.Count >= options.MaxSearchDepth) return;

            var issue = allIssues[currentIssueIdx];
            // Candidates are the regular balls plus the special code, and a null regular array
            // counts as empty.
            var allBalls = (issue.RegularBalls ?? Array.Empty<int>()).Concat(new[] { issue.SpecialCode }).ToList();

            var matched = options.MatchMode switch
            {
                MatchMode.Exact => MatchExact(remaining, allBalls),
                MatchMode.Arithmetic => MatchArithmetic(remaining, allBalls, options.ArithmeticTolerance),
                MatchMode.Zodiac => MatchZodiac(remaining, allBalls),
                MatchMode.WaveColor => MatchWaveColor(remaining, allBalls),
                MatchMode.TailNumber => MatchTailNumber(remaining, allBalls),
                MatchMode.SumValue => MatchSumValue(remaining, allBalls, options),
                _ => MatchExact(remaining, allBalls)
            };

            bool shouldContinue;
            // Every matcher returns a subset or copy of remaining. Strict therefore only proceeds
            // when this single issue covers all remaining targets, which completes the path with
            // this node.
            if (options.ConnectionMode == ConnectionMode.Strict)
            {
                // 严格模式：当前期必须匹配到所有剩余目标
                shouldContinue = matched.Count > 0 && matched.Count >= remaining.Count;
            }
            else
            {
                // 宽松/松散模式：匹配到任何一部分（>0）即视为可络合
                shouldContinue = matched.Any();
            }

            if (shouldContinue)
            {
                var newNode = new PathNode
                {
                    IssueIndex = currentIssueIdx,
                    IssueNumber = issue.IssueNumber,
                    MatchedNumbers = matched,
                    GapFromPrevious = currentPath.Nodes.Any() 
                        ? currentIssueIdx - currentPath.Nodes.Last().IssueIndex 
                        : 0
                };

                currentPath.Nodes.Add(newNode);
                // TotalSpan is the distance from the first node's issue to this one.
                currentPath.TotalSpan = currentIssueIdx - (currentPath.Nodes.FirstOrDefault()?.IssueIndex ?? currentIssueIdx);

                // Except also drops duplicates from the remaining list, so a number listed twice
                // is satisfied once.
                var newRemaining = remaining.Except(matched).ToList();

                // 若当前期中有被匹配的彩球，它将构建为当前路径的"基因节点"
                // 继续向后面搜索以扩充路径链
                for (int nextIssue = currentIssueIdx + 1; nextIssue <= currentIssueIdx + options.MaxGap + 1 && nextIssue < allIssues.Count; nextIssue++)
                {
                    DFS(nextIssue, newRemaining, currentPath, allIssues, options, results);
                }

                // 回溯：移除当前节点
                currentPath.Nodes.RemoveAt(currentPath.Nodes.Count - 1);
            }
            else
            {
                // Without a match, a path that has already started may advance exactly one issue
                // and try again, on top of the MaxGap window used after a match. An empty path
                // stops here.
                if (currentPath.Nodes.Any())
                {
                    for (int nextIssue = currentIssueIdx + 1; nextIssue <= currentIssueIdx + 1 && nextIssue < allIssues.Count; nextIssue++)
                    {
                        DFS(nextIssue, remaining, currentPath, allIssues, options, results);
                    }
                }
            }
        }

        /// <summary>
        /// Orders targets by how many issues contain them, most frequent first, then runs the
        /// sequential search. Every matcher keeps the order of remaining, so this changes only the
        /// order of numbers inside each node's MatchedNumbers, not which paths are found.
        /// </summary>
        private List<QuantumPath> SearchByFrequency(
            List<int> selectedNumbers,
            List<RoadmapIssue> allIssues,
            QuantumSearchOptions options)
        {
            // Track the appearance count or recency of each number in the entire roadmap history
            var frequency = new Dictionary<int, int>();
            foreach (var num in selectedNumbers)
            {
                frequency[num] = allIssues.Count(issue => 
                    (issue.RegularBalls ?? Array.Empty<int>()).Contains(num) || issue.SpecialCode == num);
            }

            // 频率排序：出现次数多的号码优先
            var frequencyOrdered = selectedNumbers.OrderByDescending(n => frequency[n]).ToList();
            return SearchSequential(frequencyOrdered, allIssues, options);
        }

        private List<QuantumPath> SearchBySpatial(
            List<int> selectedNumbers,
            List<RoadmapIssue> allIssues,
            QuantumSearchOptions options)
        {
            var spatialOrdered = selectedNumbers.OrderBy(n => n).ToList();
            return SearchSequential(spatialOrdered, allIssues, options);
        }

        /// <summary>
        /// Orders targets by the index of their last appearance, highest first. Numbers never seen
        /// get -1 and go last. As with frequency, only the order inside MatchedNumbers changes.
        /// </summary>
        private List<QuantumPath> SearchByTemporal(
            List<int> selectedNumbers,
            List<RoadmapIssue> allIssues,
            QuantumSearchOptions options)
        {
            // 计算统领池号码在历史历程中的最后上次出现剩余状态
            var lastAppearance = new Dictionary<int, int>();
            foreach (var num in selectedNumbers)
            {
                for (int i = allIssues.Count - 1; i >= 0; i--)
                {
                    if ((allIssues[i].RegularBalls ?? Array.Empty<int>()).Contains(num) || allIssues[i].SpecialCode == num)
                    {
                        lastAppearance[num] = i;
                        break;
                    }
                }
            }

            // 时间重力排序："新热号优先"——刚刚在近期的号码作为起始锚点
            var recentOrdered = selectedNumbers
                .OrderByDescending(n => lastAppearance.ContainsKey(n) ? lastAppearance[n] : -1)
                .ToList();

            return SearchSequential(recentOrdered, allIssues, options);
        }

        /// <summary>
        /// 【核心】数学维度搜索：寻找具有固定算术等式（等差/矩阵规律）的数值序列
        /// </summary>
        private List<QuantumPath> SearchByArithmetic(
            List<int> selectedNumbers,
            List<RoadmapIssue> allIssues,
            QuantumSearchOptions options)
        {
            var paths = new List<QuantumPath>();
            // At least two targets are needed, because a recorded path must have two or more
            // nodes. Start issues run up to MaxSearchDepth with no 100-issue cap, and only paths
            // with three or more nodes get a projection.
            if (selectedNumbers.Count < 2) return paths;

            // 遍历开始索引，作为序列 A 的锚点
            for (int startIssue = 0; startIssue < allIssues.Count && startIssue < options.MaxSearchDepth; startIssue++)
            {
                var currentPath = new QuantumPath { PrimaryDimension = PathDimension.Arithmetic }; 
                var remaining = new List<int>(selectedNumbers);
                SearchArithmeticDFS(startIssue, remaining, currentPath, allIssues, options, paths);
            }

            // 【算术矩阵投影系统】：计算每条弧路下一步的数学预言
            foreach(var p in paths.Where(p => p.Nodes.Count >= 3))
            {
                AnalyzeAndProjectFuture(p, allIssues, options);
            }

            return paths;
        }

        /// <summary>
        /// 【矩阵自适应预测】：基于路径算术 DNA 推断结果号码，并投影于量子残片中！
        /// </summary>
        private void AnalyzeAndProjectFuture(QuantumPath path, List<RoadmapIssue> allIssues, QuantumSearchOptions options)
        {
            // Projects one issue past the last node from its ArithmeticOp. Only signed step codes
            // such as +8 or -3 parse; codes like =, x2 or the single-character ones leave the path
            // without a projection.
            if (path.Nodes.Count < 2) return;
            var lastNode = path.Nodes.Last();
            int currentIndex = lastNode.IssueIndex;

            // 如果当前节点通过矩阵运算命中时
            if (!string.IsNullOrEmpty(lastNode.ArithmeticOp))
            {
                // 例如当前命中数是 22，运算符为 "+8"
                // 计算下期的预测定位为 22 + 8 = 30
                int diff = 0;
                if (int.TryParse(lastNode.ArithmeticOp.TrimStart('+', '-'), out diff))
                {
                    if (lastNode.ArithmeticOp.StartsWith("-"))
                    {
                        diff = -diff;
                    }

                    // Wraps into 1-49: 41 + 8 = 49 becomes 0 and then 49, 45 + 8 = 53 gives 4, and
                    // 3 - 5 = -2 gives 47.
                    int projectedNumber = (lastNode.MatchedNumbers[0] + diff) % 49;
                    if (projectedNumber <= 0) projectedNumber += 49;

                    // The projected node holds only an index, the value, the op and a fixed
                    // energy. Its IssueIndex equals the issue count when the last node is the
                    // final issue.
                    path.ProjectionNodes.Add(new PathNode
                    {
                        IssueIndex = currentIndex + 1,
                        MatchedNumbers = new List<int> { projectedNumber },
                        ArithmeticOp = lastNode.ArithmeticOp,
                        NodeEnergy = 0.8 // 矩阵余波概率场
                    });
                }
            }
        }

        /// <summary>
        /// 算术维度的深度优先搜索DFS（探测增量链、等差链、或自然序列）
        /// </summary>
        private void SearchArithmeticDFS(
            int currentIssueIdx,
            List<int> remaining,
            QuantumPath currentPath,
            List<RoadmapIssue> allIssues,
            QuantumSearchOptions options,
            List<QuantumPath> results)
        {
            // 安全保护与数量控制：限制数学搜索形成的候选组合数量
            if (results.Count >= 1000) return;

            // A completed path is recorded only with two or more nodes, so a single issue that
            // holds every target is not a result.
            if (remaining.Count == 0)
            {
                if (currentPath.Nodes.Count >= 2)
                {
                    results.Add(ClonePath(currentPath));
                }
                return;
            }

            if (currentIssueIdx >= allIssues.Count) return;

            var issue = allIssues[currentIssueIdx];
            var allBalls = (issue.RegularBalls ?? Array.Empty<int>()).Concat(new[] { issue.SpecialCode }).ToList();

            // 在当前球池里精确匹配剩余列表中的任意号码
            var matched = remaining.Where(n => allBalls.Contains(n)).ToList();

            // Unlike DFS, this search always matches exactly and never skips an unmatched issue. A
            // branch dies at any issue without a target, so nodes are at most MaxGap issues apart.
            if (matched.Any())
            {
                var lastNode = currentPath.Nodes.LastOrDefault();
                
                // 【算术矩阵投影系统】：智能计算运算矩阵指令
                var opCode = DetectMatrixArithmetic(matched[0], currentPath.Nodes, options.ArithmeticTolerance);

                // The op compares the first matched number with the previous node's first number.
                // The first node gets an empty op.
                var newNode = new PathNode
                {
                    IssueIndex = currentIssueIdx,
                    IssueNumber = issue.IssueNumber,
                    MatchedNumbers = matched,
                    GapFromPrevious = lastNode != null ? currentIssueIdx - lastNode.IssueIndex : 0,
                    ArithmeticOp = opCode
                };

                // 特性重打标签：如果是同余或其他特殊的算术变体，转化其主维度
                if (opCode == "镜") currentPath.PrimaryDimension = PathDimension.Mirror;
                else if (opCode == "补") currentPath.PrimaryDimension = PathDimension.Complement;

                currentPath.Nodes.Add(newNode);

                var newRemaining = remaining.Except(matched).ToList();

                for (int nextIssue = currentIssueIdx + 1; nextIssue <= currentIssueIdx + options.MaxGap + 1 && nextIssue < allIssues.Count; nextIssue++)
                {
                    SearchArithmeticDFS(nextIssue, newRemaining, currentPath, allIssues, options, results);
                }

                currentPath.Nodes.RemoveAt(currentPath.Nodes.Count - 1);
            }
        }

        /// <summary>
        /// 算术矩阵雷达：在历史池中探测两数差矩阵（包括等差、等和、拓扑镜像关系）
        /// </summary>
        private string DetectMatrixArithmetic(int currentNum, List<PathNode> prevNodes, int tolerance)
        {
            // Classifies the step from the previous node's first number to currentNum, checking
            // rules in a fixed order and returning the first that fits. Any step of 20 or less
            // returns a signed difference or =. The sum, difference, topology, mirror, complement,
            // prime, Fibonacci and multiple rules therefore only apply to jumps over 20.
            if (prevNodes == null || prevNodes.Count == 0) return "";

            int lastNum = prevNodes.Last().MatchedNumbers[0];
            int diff = currentNum - lastNum;

            // 1. 等差模：ΔN <= 20
            if (Math.Abs(diff) <= 20)
            {
                if (diff > 0) return "+" + diff;
                if (diff < 0) return "-" + Math.Abs(diff);
                return "="; // 同值重复
            }

            // 2. 尾数/和值矩阵：探测两数之和与当前值的关系
            if (prevNodes.Count >= 2)
            {
                int prevNum = prevNodes[prevNodes.Count - 2].MatchedNumbers[0];
                
                // (a+b) 和数判定
                int sum = (lastNum + prevNum) % 49;
                // The sum rule adds the last two values modulo 49. Last 30 and previous 25 give 6,
                // so a current value within tolerance of 6 returns the sum code.
                if (Math.Abs(currentNum - sum) <= tolerance) return "合"; // 等和模

                // |a-b| 差值模
                int absDiff = Math.Abs(lastNum - prevNum);
                if (Math.Abs(currentNum - absDiff) <= tolerance) return "差"; // 差值模

                // 拓扑模：沿用前两步的差值
                if (prevNodes.Count >= 3)
                {
                    int earlierNum = prevNodes[prevNodes.Count - 3].MatchedNumbers[0];
                    int topologicalDelta = prevNum - earlierNum;
                    // Topology repeats the previous step. With earlier 3, previous 27 and last 5,
                    // a current 29 repeats the +24 step.
                    if (Math.Abs(currentNum - lastNum - topologicalDelta) <= tolerance) return "拓"; // 拓扑投影模
                }
            }

            // 3. 镜 / 补 模（49 彩特性）
            if (Math.Abs(currentNum + lastNum - 50) <= tolerance) return "镜";
            // Complement pairs sum to 49, and mirror pairs, checked just before, sum to 50. After
            // 10, a current 39 returns the complement code and a current 40 the mirror code, when
            // no earlier rule fits.
            if (Math.Abs(currentNum - (49 - lastNum)) <= tolerance) return "补";

            // 4. 特性矩阵：质数、斐波那契、倍数
            if (IsPrime(currentNum) && IsPrime(lastNum)) return "质";
            if (IsFibonacci(currentNum) && IsFibonacci(lastNum)) return "斐";
            // Multiples go up to four times. After 7, a current 28 (step 21, not mirror,
            // complement, prime or Fibonacci) returns x4 when no earlier rule fits. A ratio of 1
            // cannot occur, because equal values were caught by the step rule.
            if (lastNum > 0 && currentNum % lastNum == 0 && currentNum / lastNum <= 4) return "x" + (currentNum / lastNum);

            return ""; // 无特征
        }

        /// <summary>
        /// Trial division by 2 and 3, then by pairs 6k-1 and 6k+1 up to the square root.
        /// </summary>
        private bool IsPrime(int n)
        {
            if (n <= 1) return false;
            if (n <= 3) return true;
            if (n % 2 == 0 || n % 3 == 0) return false;
            for (int i = 5; i * i <= n; i += 6)
                if (n % i == 0 || n % (i + 2) == 0) return false;
            return true;
        }

        /// <summary>
        /// Fixed membership test for the Fibonacci values 1 to 34. Zero, negative numbers and
        /// anything else are false.
        /// </summary>
        private bool IsFibonacci(int n)
        {
            // 小于等于 49 的斐波那契数：1, 2, 3, 5, 8, 13, 21, 34
            var fibSeq = new HashSet<int> { 1, 2, 3, 5, 8, 13, 21, 34 };
            return fibSeq.Contains(n);
        }

        private int selectedNumbersCount(QuantumPath path, List<QuantumPath> results)
        {
            if (path.Nodes.Count >= 3 && path.ArithmeticConsistency > 0.7)
                return 12; // 高置信对立位路径投影12码生码集
            return 8;
        }

        /// <summary>
        /// 重重叠优化：多路径坍缩
        /// 按维度分组，并按期号序列去重
        /// </summary>
        private List<QuantumPath> CollapseQuantumStates(List<QuantumPath> allPaths)
        {
            // 性能优化：预分配容量 + 减少中间集合
            var result = new List<QuantumPath>(allPaths.Count / 2);
            
            // 1. 按维度预聚类，避免全局大排序
            foreach (var group in allPaths.GroupBy(p => p.PrimaryDimension))
            {
                // 2. 细分优化：对相同基因链进行坍缩
                // 对路径按 QuantumScore 降序排序
                var sortedPaths = group
                    .OrderByDescending(p => p.QuantumScore)
                    .ToList(); // Materialize once per group

                // Paths are keyed by their issue-index sequence alone, so paths over the same
                // issues with different slots or values collapse into one. Because
                // OrderByDescending is stable, equal scores keep the earlier path.
                var seenDna = new HashSet<string>(); // 使用 HashSet 快速去重
                foreach (var p in sortedPaths)
                {
                    var dna = string.Join("-", p.Nodes.Select(n => n.IssueIndex));
                    
                    // 期号序列完全相同的路径只保留得分最高的一条
                    if (!seenDna.Contains(dna)) 
                    {
                        seenDna.Add(dna);
                        result.Add(p);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the targets that appear among the issue's balls, in target order.
        /// </summary>
        private List<int> MatchExact(List<int> remaining, List<int> allBalls)
        {
            return remaining.Where(n => allBalls.Contains(n)).ToList();
        }

        /// <summary>
        /// A target matches when some ball differs from it by 1 up to tolerance. An equal ball does
        /// not count, and tolerance 0 matches nothing. With tolerance 2, target 10 matches balls 8,
        /// 9, 11 or 12.
        /// </summary>
        private List<int> MatchArithmetic(List<int> remaining, List<int> allBalls, int tolerance)
        {
            var matched = new List<int>();
            foreach (var num in remaining)
            {
                foreach (var ball in allBalls)
                {
                    var diff = Math.Abs(ball - num);
                    if (diff <= tolerance && diff > 0)
                    {
                        matched.Add(num);
                        break;
                    }
                }
            }
            return matched;
        }

        /// <summary>
        /// A target matches when any ball has the same zodiac from the zodiac service. Targets
        /// without a zodiac are skipped, and out-of-range balls get an empty zodiac, so they never
        /// match.
        /// </summary>
        private List<int> MatchZodiac(List<int> remaining, List<int> allBalls)
        {
            var matched = new List<int>();
            foreach (var num in remaining)
            {
                var zodiac = GetZodiac(num);
                if (string.IsNullOrEmpty(zodiac)) continue;
                
                foreach (var ball in allBalls)
                {
                    if (GetZodiac(ball) == zodiac)
                    {
                        matched.Add(num);
                        break;
                    }
                }
            }
            return matched;
        }

        /// <summary>
        /// Same pattern using the wave color helper. Targets whose color is unknown are skipped, so
        /// an unknown color never matches an unknown one.
        /// </summary>
        private List<int> MatchWaveColor(List<int> remaining, List<int> allBalls)
        {
            var matched = new List<int>();
            foreach (var num in remaining)
            {
                var color = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(num.ToString("D2"));
                if (color == "未知") continue;
                
                foreach (var ball in allBalls)
                {
                    var ballColor = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(ball.ToString("D2"));
                    if (ballColor == color)
                    {
                        matched.Add(num);
                        break;
                    }
                }
            }
            return matched;
        }

        /// <summary>
        /// Matches on the last digit: target 7 matches balls 7, 17, 27, 37 or 47.
        /// </summary>
        private List<int> MatchTailNumber(List<int> remaining, List<int> allBalls)
        {
            var matched = new List<int>();
            foreach (var num in remaining)
            {
                var tail = num % 10;
                foreach (var ball in allBalls)
                {
                    if (ball % 10 == tail)
                    {
                        matched.Add(num);
                        break;
                    }
                }
            }
            return matched;
        }

        /// <summary>
        /// All-or-nothing: every remaining target matches when the targets' sum is within five
        /// times the tolerance of the sum of all balls, special code included. Targets 10 and 20
        /// (sum 30) against balls summing to 32 match with tolerance 1, where the limit is 5. With
        /// tolerance 0 the sums must be equal.
        /// </summary>
        private List<int> MatchSumValue(List<int> remaining, List<int> allBalls, QuantumSearchOptions options)
        {
            var remainingSum = remaining.Sum();
            var ballsSum = allBalls.Sum();
            
            if (Math.Abs(remainingSum - ballsSum) <= options.ArithmeticTolerance * 5)
                return new List<int>(remaining);
            
            return new List<int>();
        }

        /// <summary>
        /// Numbers outside 1-49 and service failures both give an empty string, which the matcher
        /// treats as no zodiac.
        /// </summary>
        private string GetZodiac(int number)
        {
            if (number < 1 || number > 49) return "";
            try
            {
                return ZodiacCalculationService.Instance.RunGetZodiacSync(number.ToString("D2"));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Deep-copies the nodes, including their matched-number lists, and copies TotalSpan and
        /// PrimaryDimension. Other path and node fields are not copied, so anything set on them
        /// before cloning is absent from the copy.
        /// </summary>
        private QuantumPath ClonePath(QuantumPath original)
        {
            return new QuantumPath
            {
                Nodes = original.Nodes.Select(n => new PathNode
                {
                    IssueIndex = n.IssueIndex,
                    IssueNumber = n.IssueNumber,
                    BallIndex = n.BallIndex,
                    MatchedNumbers = new List<int>(n.MatchedNumbers),
                    GapFromPrevious = n.GapFromPrevious,
                    ArithmeticOp = n.ArithmeticOp
                }).ToList(),
                TotalSpan = original.TotalSpan,
                PrimaryDimension = original.PrimaryDimension
            };
        }

        /// <summary>
        /// Slots 0-5 read the regular ball when it exists. Any other slot, or a missing regular
        /// ball, falls back to the special code, and a null issue gives -1.
        /// </summary>
        private int GetBallValue(RoadmapIssue issue, int ballIndex)
        {
            if (issue == null) return -1;
            if (ballIndex >= 0 && ballIndex < 6 && issue.RegularBalls != null && ballIndex < issue.RegularBalls.Length)
            {
                return issue.RegularBalls[ballIndex];
            }
            return issue.SpecialCode;
        }

        /// <summary>
        /// Lists (value, slot) candidates for an issue. Single-ball mode yields only the preferred
        /// slot. Multi-ball mode yields the preferred slot, clamped to 0-6, first, then the other
        /// existing regular slots 0-5, then the special code as slot 6 unless it was already first.
        /// For example, preferred 2 gives slots 2, 0, 1, 3, 4, 5, 6. As an iterator it is
        /// re-evaluated on every enumeration.
        /// </summary>
        private IEnumerable<(int number, int ballIdx)> EnumerateCandidates(
            RoadmapIssue? issue,
            int preferredBallIndex,
            bool allowMultiBall)
        {
            if (issue == null)
            {
                yield break;
            }

            if (!allowMultiBall)
            {
                yield return (GetBallValue(issue, preferredBallIndex), preferredBallIndex);
                yield break;
            }

            var yielded = new HashSet<int>();
            var preferred = Math.Clamp(preferredBallIndex, 0, 6);
            yield return (GetBallValue(issue, preferred), preferred);
            yielded.Add(preferred);

            for (int i = 0; i < 6; i++)
            {
                if (yielded.Contains(i))
                {
                    continue;
                }

                if (issue.RegularBalls != null && i < issue.RegularBalls.Length)
                {
                    yield return (issue.RegularBalls[i], i);
                }
            }

            if (!yielded.Contains(6))
            {
                yield return (issue.SpecialCode, 6);
            }
        }
    }
}
