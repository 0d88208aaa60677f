/*
 * Builds one interaction pattern per user from chat messages. It counts intents, gathers keywords
 * from a fixed term list, and records the hours of the day when messages were sent.
 * AnalyzeConversation updates the pattern under a lock and then turns it into insights, kept in a
 * list capped at 100. BuildContextualPrompt and GetResponseRelevanceScore read the same pattern to
 * shape a prompt or to score a reply, so they only return meaningful results for users that
 * AnalyzeConversation has already processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// AI聊天学习服务 - 自进化学习系统
    /// 
    /// 功能：
    /// 1. 从历史对话中学习用户偏好
    /// 2. 分析意图预测精准度
    /// 3. 优化AI响应策略
    /// 4. 生成学习洞察
    /// </summary>
    public class AIChatLearningService
    {
        private static readonly Lazy<AIChatLearningService> _lazy = new Lazy<AIChatLearningService>(() => new AIChatLearningService());
        public static AIChatLearningService Instance => _lazy.Value;

        private readonly object _lock = new object();
        /// <summary>
        /// Patterns are kept only in memory, keyed by user id, so they are lost when the process
        /// ends.
        /// </summary>
        private readonly Dictionary<string, UserInteractionPattern> _userPatterns;
        private readonly List<LearningInsight> _recentInsights;

        // 学习参数
        private const int MAX_INSIGHTS = 100;
        /// <summary>
        /// An intent must appear at least three times before it is reported as a preference or
        /// added to a prompt.
        /// </summary>
        private const int MIN_PATTERN_OCCURRENCES = 3;  // 至少出现3次才形成模式

        private AIChatLearningService()
        {
            _userPatterns = new Dictionary<string, UserInteractionPattern>();
            _recentInsights = new List<LearningInsight>();
        }

        /// <summary>
        /// 分析一次完整会话
        /// </summary>
        public void AnalyzeConversation(string userId, List<AIChatMessage> messages)
        {
            // A null or empty message list returns before the lock is taken, so no pattern is
            // created for that user.
            if (messages == null || messages.Count == 0) return;

            lock (_lock)
            {
                if (!_userPatterns.ContainsKey(userId))
                {
                    _userPatterns[userId] = new UserInteractionPattern { UserId = userId };
                }

                var pattern = _userPatterns[userId];

                // Each message updates the counts again. Passing the same messages twice doubles
                // their intent counts.
                foreach (var message in messages)
                {
                    // 分析意图模式
                    AnalyzeMessageIntent(pattern, message);

                    // 分析关键词
                    AnalyzeKeywords(pattern, message);

                    // 分析时间段偏好
                    AnalyzeTimeSlot(pattern, message);
                }

                pattern.LastAnalyzed = DateTime.Now;

                // 生成学习洞察
                GenerateInsights(userId, pattern);

                LogHelper.LogInfo($"[AI学习] 分析用户 {userId} 的{messages.Count}条对话");
            }
        }

        /// <summary>
        /// 分析消息意图
        /// </summary>
        private void AnalyzeMessageIntent(UserInteractionPattern pattern, AIChatMessage message)
        {
            if (string.IsNullOrEmpty(message.Intent)) return;

            if (!pattern.IntentFrequency.ContainsKey(message.Intent))
            {
                pattern.IntentFrequency[message.Intent] = 0;
            }
            pattern.IntentFrequency[message.Intent]++;
        }

        /// <summary>
        /// 分析关键词
        /// </summary>
        private void AnalyzeKeywords(UserInteractionPattern pattern, AIChatMessage message)
        {
            if (string.IsNullOrEmpty(message.UserInput)) return;

            // 提取关键词（简化版本）
            var keywords = ExtractKeywords(message.UserInput);
            foreach (var keyword in keywords)
            {
                if (!pattern.CommonKeywords.Contains(keyword))
                {
                    pattern.CommonKeywords.Add(keyword);
                }
            }
        }

        /// <summary>
        /// 分析时间段
        /// </summary>
        private void AnalyzeTimeSlot(UserInteractionPattern pattern, AIChatMessage message)
        {
            // Only the hour is kept, so 09:05 and 09:55 both fall into the 9:00 slot.
            var timeSlot = new TimeSpan(message.Timestamp.Hour, 0, 0);
            if (!pattern.ActiveTimeSlots.Contains(timeSlot))
            {
                pattern.ActiveTimeSlots.Add(timeSlot);
            }
        }

        /// <summary>
        /// 提取关键词（简化实现）
        /// </summary>
        private List<string> ExtractKeywords(string input)
        {
            var keywords = new List<string>();
            // Matching is plain substring search against these 19 fixed terms. Each term is added
            // at most once per input, however often it occurs.
            var keyTerms = new[] { "预测", "推荐", "分析", "生肖", "特码", "开奖", "结果", "冷热", "遗漏", "走势", "统计", "建议", "策略", "刷新", "数据", "甲乙", "板路", "历史", "上期" };

            foreach (var term in keyTerms)
            {
                if (input.Contains(term))
                {
                    keywords.Add(term);
                }
            }

            return keywords;
        }

        /// <summary>
        /// 生成学习洞察
        /// </summary>
        private void GenerateInsights(string userId, UserInteractionPattern pattern)
        {
            var insights = new List<LearningInsight>();

            // 洞察1：用户偏好的查询类型
            var topIntent = pattern.IntentFrequency
                .OrderByDescending(kv => kv.Value)
                .FirstOrDefault();

            if (topIntent.Value >= MIN_PATTERN_OCCURRENCES)
            {
                insights.Add(new LearningInsight
                {
                    InsightType = "IntentPreference",
                    Description = $"用户偏好使用「{topIntent.Key}」类型查询",
                    Confidence = System.Math.Min(1.0, topIntent.Value / 10.0),
                    Details = { { "Intent", topIntent.Key }, { "Count", topIntent.Value } }
                });
            }

            // 洞察2：活跃时段
            if (pattern.ActiveTimeSlots.Count > 0)
            {
                var activeHours = pattern.ActiveTimeSlots.Select(ts => ts.Hours).ToList();
                insights.Add(new LearningInsight
                {
                    InsightType = "ActiveTime",
                    Description = $"用户活跃时段: {string.Join(", ", activeHours)}点",
                    Confidence = 0.8,
                    Details = { { "Hours", activeHours } }
                });
            }

            // 存储洞察
            foreach (var insight in insights)
            {
                AddInsight(insight);
            }
        }

        /// <summary>
        /// 添加洞察
        /// </summary>
        private void AddInsight(LearningInsight insight)
        {
            // The caller already holds this lock; the reentrant lock lets this nested call go
            // through.
            lock (_lock)
            {
                _recentInsights.Add(insight);

                if (_recentInsights.Count > MAX_INSIGHTS)
                {
                    // Once there are more than MAX_INSIGHTS entries, the entry at index 0, the
                    // first one added, is removed.
                    _recentInsights.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// 获取用户交互模式
        /// </summary>
        public UserInteractionPattern GetUserPattern(string userId)
        {
            lock (_lock)
            {
                // For an unknown user it returns a new empty pattern without storing it, so the
                // caller gets no intents and no keywords.
                return _userPatterns.ContainsKey(userId)
                    ? _userPatterns[userId]
                    : new UserInteractionPattern { UserId = userId };
            }
        }

        /// <summary>
        /// 获取最近的学习洞察
        /// </summary>
        public List<LearningInsight> GetRecentInsights(int count = 10)
        {
            lock (_lock)
            {
                return _recentInsights
                    .OrderByDescending(i => i.DiscoveredAt)
                    .Take(count)
                    .ToList();
            }
        }

        /// <summary>
        /// 获取响应优化建议（用于改进AI回复）
        /// </summary>
        public string BuildContextualPrompt(string userId, string userInput)
        {
            var pattern = GetUserPattern(userId);
            var context = new System.Text.StringBuilder();

            // 基于历史模式调整响应
            var topIntent = pattern.IntentFrequency.OrderByDescending(kv => kv.Value).FirstOrDefault();
            // The same three-occurrence rule as in GenerateInsights decides whether the preferred
            // intent goes into the prompt.
            if (topIntent.Value >= MIN_PATTERN_OCCURRENCES)
            {
                context.AppendLine($"用户历史偏好: 主要查询类型为「{topIntent.Key}」");
            }

            // 活跃关键词
            if (pattern.CommonKeywords.Count > 0)
            {
                context.AppendLine($"常见关注点: {string.Join("、", pattern.CommonKeywords.Take(5))}");
            }

            // Empty when the user has no strong intent and no keywords.
            return context.ToString();
        }

        /// <summary>
        /// 评估响应相关性（用于学习改进）
        /// </summary>
        public double GetResponseRelevanceScore(string userId, string response)
        {
            var pattern = GetUserPattern(userId);

            // 计算响应与用户历史偏好的契合度
            double score = 0.5;  // 基础分

            // 检查是否包含用户常用的关键词
            foreach (var keyword in pattern.CommonKeywords)
            {
                if (response.Contains(keyword))
                {
                    // Each stored keyword found in the response adds 0.1 to the base of 0.5,
                    // capped at 1.0. Three matches give 0.8, and six or more give 1.0.
                    score += 0.1;
                }
            }

            return System.Math.Min(1.0, score);
        }
    }
}
