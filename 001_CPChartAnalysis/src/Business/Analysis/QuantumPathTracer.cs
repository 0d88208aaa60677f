/*
 * Coordinates path discovery: the explorer produces candidate paths, the score engine scores them,
 * the paths are ordered by QuantumScore and cut down, the predictor forecasts from the best path,
 * and projection nodes shared by several paths become resonance nodes. TraceQuantumPaths scores
 * paths in parallel and stores results in an LRU cache. TraceRootedPaths is not cached. It fills
 * element and zodiac data on nodes, adds attribute and historical-folding scores, and gives each
 * kept path its own projection.
 */
using System.Collections.Concurrent;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.CacheManagement;

namespace CP_ChartAnalysis.Business.Analysis;

/// <summary>
/// 量子路径追踪器 - 核心调度引擎
/// 职责：调度探测、评分、预测和前瞻逻辑解释层
/// </summary>
[Preserve(AllMembers = true)]
public class QuantumPathTracer
{
    private readonly NeuralScoreEngine _scoreEngine;
    private readonly QuantumPathExplorer _explorer;
    private readonly QuantumPredictor _predictor;
    private readonly AttributeScoreEngine _attributeEngine; // 🧬 方法论对齐
    private readonly TemporalFoldingEngine _foldingEngine; // 🧬 历史折叠引擎
    /// <summary>
    /// Built with 100 as its size argument; it is only used by TraceQuantumPaths.
    /// </summary>
    private readonly LRUCache<string, QuantumPathResult> _pathCache = new(100);  // 🧬 路径模式缓存

    public QuantumPathTracer()
    {
        _scoreEngine = new NeuralScoreEngine();
        // The explorer gets this same score engine instance, so exploration and final scoring
        // share one engine.
        _explorer = new QuantumPathExplorer(_scoreEngine);
        _predictor = new QuantumPredictor();
        _attributeEngine = new AttributeScoreEngine();
        _foldingEngine = new TemporalFoldingEngine();
    }

    /// <summary>
    /// 核心追踪接口：支持前瞻预测与跨文件演化锚定
    /// </summary>
    public async Task<QuantumPathResult> TraceQuantumPaths(List<int> selectedNumbers, List<RoadmapIssue> allIssues, QuantumSearchOptions? options = null)
    {
        // Null options fall back to defaults, so MaxResults is 10 and MaxSearchDepth is 200.
        options ??= new QuantumSearchOptions();

        // [全息缓存优化]
        var cacheKey = $"{GeneratePathSignature(selectedNumbers, options)}_{allIssues.Count}_{allIssues.FirstOrDefault()?.IssueNumber}_{allIssues.LastOrDefault()?.IssueNumber}";
        // The key holds the sorted numbers, MaxResults, MaxSearchDepth, the issue count and the
        // first and last issue numbers. Changing MaxGap, MinMatchCount, ConnectionMode or other
        // options with the same data gives the same key and so the cached result.
        var cachedResult = _pathCache.Get(cacheKey);
        if (cachedResult != null)
        {
            return cachedResult;
        }

        // 1. 路径探测
        var paths = await _explorer.ExploreQuantumStates(selectedNumbers, allIssues, options);

        // 2. 神经动态评分 (Etheric Weighting)
        var currentWeights = EvolutionaryLearningService.Instance.CurrentWeights;
        // The weights are read once before the loop, so every path is scored against the same
        // snapshot.
        var scoreTasks = new List<Task>();

        foreach (var path in paths)
        {
            // Each task writes only its own path's QuantumScore, so the tasks share the number
            // list and weights only for reading.
            scoreTasks.Add(Task.Run(() => 
            {
                // 核心共振评分
                path.QuantumScore = _scoreEngine.CalculateQuantumScore(path, selectedNumbers, currentWeights);
            }));
        }
        // Ordering reads QuantumScore, so all scoring must finish first.
        await Task.WhenAll(scoreTasks);

        // 3. 结果排序与截断
        var topPaths = paths.OrderByDescending(p => p.QuantumScore).Take(options.MaxResults).ToList();

        // 4. 前瞻预测 (下一球)
        var predictions = topPaths.Any() ? _predictor.PredictNextBalls(topPaths[0], allIssues) : new QuantumPredictionResult();

        var result = new QuantumPathResult
        {
            SelectedNumbers = selectedNumbers,
            DiscoveredPaths = topPaths,
            NextBallPredictions = predictions,
            SearchOptions = options,
            ResonanceNodes = CalculateResonanceNodes(topPaths)
        };

        // [全息缓存优化] 
        _pathCache.Put(cacheKey, result);

        return result;
    }

    /// <summary>
    /// [正位测试] 根向路径繁衍
    /// 根据单个根号码，在最近历史中寻找4-5条最强的演化/共振路径
    /// </summary>
    public async Task<QuantumPathResult> TraceRootedPaths(int rootNumber, int rootIssueIndex, int ballIndex, List<RoadmapIssue> allIssues, QuantumSearchOptions? options = null)
    {
        // This default keeps 5 paths; options passed in by the caller keep their own MaxResults.
        options ??= new QuantumSearchOptions { MaxResults = 5 };

        // 1. 执行锚点探测 (传入 ballIndex 实现同位锁定)
        var paths = await _explorer.ExploreRootedPaths(rootNumber, rootIssueIndex, ballIndex, allIssues, options);

        // 🧬 2. 深度历史折叠验证 (The Ghost Following)
        var weights = EvolutionaryLearningService.Instance.CurrentWeights;
        
        foreach (var path in paths)
        {
            // 补全属性与生肖 (用于幽灵特征匹配)
            foreach (var node in path.Nodes)
            {
                // Only the first matched number sets the node's five elements and zodiac,
                // formatted with two digits (7 becomes "07"). Nodes with no match keep empty
                // strings.
                if (node.MatchedNumbers.Count > 0) {
                    var num = node.MatchedNumbers[0];
                    node.FiveElements = _attributeEngine.GetFiveElements(num);
                    node.Zodiac = ZodiacCalculationService.Instance.RunGetZodiacSync(num.ToString("D2"));
                }
            }

            // 执行历史折叠匹配
            var nums = path.Nodes.SelectMany(n => n.MatchedNumbers).ToList();
            // The numbers come from all of the path's nodes, with repeats kept, rather than from a
            // caller's selection.
            var scoreDetail = _scoreEngine.CalculateQuantumScore(path, nums, weights);
            var attrDetail = _attributeEngine.CalculateAttributeScore(path.Nodes);
            
            var foldingMatch = _foldingEngine.FindBestHistoricalMatch(path, allIssues);
            
            // 重算综合分 = 物理共振 + 属性一致 + 历史重叠
            path.QuantumScore = scoreDetail + attrDetail + foldingMatch.Score;

            // 标记高能路径
            if (foldingMatch.Score > 0.8) {
                path.IsHistoricalValidated = true;
                path.PatternDna += $" | Proto:{foldingMatch.IssueNumber}";
                
                // 🦴 解释层植入
                path.LogicNarrative = $"🧬 [历史共鸣] 发现与期号 {foldingMatch.IssueNumber} 极度吻合的走势原型。历史重现率: {foldingMatch.Score:P0}。";
                
                // 🦴 如果历史 Match 带来了 NextValue，将其注入 ProjectionNodes (用于视觉上的双线可视化)
                if (foldingMatch.NextValue > 0) {
                    // This ghost projection survives only if the predictor in step 4 returns no
                    // predictions for this path or the path is not kept, because step 4 replaces
                    // ProjectionNodes.
                    path.ProjectionNodes = new List<PathNode> {
                        new PathNode { 
                            // An IssueIndex of -1 marks a projected node with no historical issue
                            // behind it.
                            IssueIndex = -1, 
                            MatchedNumbers = new() { foldingMatch.NextValue }, 
                            ArithmeticOp = $"🐾 [幽灵跟随] 引用期号 {foldingMatch.IssueNumber}", 
                            NodeEnergy = foldingMatch.Score 
                        }
                    };
                    path.LogicNarrative += $"\n➡️ AI 已捕获幽灵轨迹，建议参考历史对标点: {foldingMatch.NextValue:D2}";
                }
            } else if (foldingMatch.Score > 0.6) {
                path.LogicNarrative = $"👣 [演向参考] 此路径在历史长河中具有相似的物理惯性支撑。";
            }
        }

        // 3. 终止性能熔断：限制每条根的产出数量，防止组合爆炸
        var limit = Math.Max(1, options.MaxResults);
        var topPaths = paths.OrderByDescending(p => p.QuantumScore).Take(limit).ToList();

        // 4. 预测下一步 (仅对 Top 路径运算)
        QuantumPredictionResult? predictions = new();
        if (topPaths.Any())
        {
            // The top path is predicted here and again in the loop below.
            predictions = _predictor.PredictNextBalls(topPaths[0], allIssues);
            
            // 为路径附加预测投影
            foreach (var p in topPaths) {
                var pred = _predictor.PredictNextBalls(p, allIssues);
                if (pred.TopPredictions.Any()) {
                    var topNum = pred.TopPredictions.First();
                    p.ProjectionNodes = new List<PathNode> {
                        new PathNode { IssueIndex = -1, MatchedNumbers = { topNum.Number }, ArithmeticOp = topNum.Reason }
                    };
                }
            }
        }

        // 5. 发射结果 (三水定相：一个根，多路径，一个推演)
        return new QuantumPathResult
        {
            SelectedNumbers = new List<int> { rootNumber },
            DiscoveredPaths = topPaths,
            NextBallPredictions = predictions ?? new QuantumPredictionResult(),
            ResonanceNodes = CalculateResonanceNodes(topPaths) // 🦴 计算多路径交叉的投影非本体节点
        };
    }

    private string GeneratePathSignature(List<int> numbers, QuantumSearchOptions options)
    {
        // Sorting makes the signature ignore order: [12,3,7] with MaxResults 10 and depth 200
        // gives "3,7,12_10_200".
        var numbersPart = string.Join(",", numbers.OrderBy(n => n));
        return $"{numbersPart}_{options.MaxResults}_{options.MaxSearchDepth}";
    }

    /// <summary>
    /// 计算共振节点 (多路径交汇点)
    /// </summary>
    private List<PathNode> CalculateResonanceNodes(List<QuantumPath> paths)
    {
        // Resonance needs at least two paths to cross, so one path or none gives an empty list.
        if (paths.Count < 2) return new();

        // 统计每个期数/号码出现的频率
        var nodeFrequencies = new Dictionary<string, (int Count, PathNode Node)>();

        foreach (var path in paths)
        {
            foreach (var node in path.ProjectionNodes)
            {
                // Projection nodes built in this class all have IssueIndex -1, so for them the key
                // depends only on the first matched number.
                var key = $"{node.IssueIndex}_{node.MatchedNumbers[0]}";
                if (nodeFrequencies.ContainsKey(key))
                {
                    var existing = nodeFrequencies[key];
                    nodeFrequencies[key] = (existing.Count + 1, existing.Node);
                }
                else
                {
                    // The first node seen for a key is kept as its representative; later
                    // duplicates only raise the count.
                    nodeFrequencies[key] = (1, node);
                }
            }
        }

        // 出现 >= 2 次的节点视为共振投影节点
        return nodeFrequencies.Values
            .Where(v => v.Count >= 2)
            .Select(v => {
                // This changes the representative node inside its path's ProjectionNodes as well.
                // Since Count is at least 2, 0.6 + 2*0.2 = 1.0 already, so every returned node
                // gets energy 1.0.
                v.Node.NodeEnergy = Math.Min(1.0, 0.6 + (v.Count * 0.2));
                return v.Node;
            })
            .ToList();
    }
}
