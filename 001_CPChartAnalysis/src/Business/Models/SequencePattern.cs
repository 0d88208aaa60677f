/*
 * Plain data holders for pattern analysis: repeated number sequences, per-number frequency and gap
 * statistics, pattern matches and summary statistics. Each constructor creates its collections, so
 * they are non-null on a new instance.
 */
using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 序列模式 - 在历史数据中重复出现的模式（2025-12-11新增）
    /// </summary>
    public class SequencePattern  
    {  
        public string Id { get; set; }  
        public List<int> Sequence { get; set; }  
        public int Occurrences { get; set; }  
        public double Confidence { get; set; }  
        public DateTime LastSeen { get; set; }  
        public Dictionary<int, int> FollowingNumbers { get; set; }  
        public double Strength { get; set; }  
          
        public SequencePattern()  
        {  
            Sequence = new List<int>();  
            FollowingNumbers = new Dictionary<int, int>();  
            // Each new pattern gets a fresh random GUID string as its Id.
            Id = Guid.NewGuid().ToString();  
        }  
    }  
  
    /// <summary>
    /// 频率模式 - 每个号码的出现频率统计（2025-12-11新增）
    /// </summary>
    public class FrequencyPattern  
    {  
        public int Number { get; set; }  
        public int TotalCount { get; set; }  
        public double AverageGap { get; set; }  
        public int CurrentGap { get; set; }  
        public double HotColdScore { get; set; }  
        public List<int> GapHistory { get; set; }  
        public bool IsOverdue { get; set; }  
        public double StandardDeviation { get; set; }
          
        public FrequencyPattern()  
        {  
            // Only GapHistory is created here; the other members start at their type defaults.
            GapHistory = new List<int>();  
        }  
    }  
  
    /// <summary>
    /// 预测结果 - 基于模式匹配的预测（2025-12-11新增）
    /// </summary>
    public class SequencePatternMatch  
    {  
        public SequencePattern Pattern { get; set; }  
        public double MatchScore { get; set; }  
        public int MatchPosition { get; set; }  
        public List<int> PredictedNumbers { get; set; }  
        public string Explanation { get; set; }  
        public DateTime MatchedAt { get; set; }  
          
        public SequencePatternMatch()  
        {  
            // A new match starts with its own empty pattern, which has its own fresh Id, so
            // Pattern is never null before assignment.
            Pattern = new SequencePattern();  
            Explanation = string.Empty;
            PredictedNumbers = new List<int>();  
            // Set to local time when the object is built, not when a match is actually found.
            MatchedAt = DateTime.Now;  
        }  
    }  
  
    /// <summary>
    /// 模式分析统计（2025-12-11新增）
    /// </summary>
    public class PatternStatistics  
    {  
        public int TotalPatterns { get; set; }  
        public int ActivePatterns { get; set; }  
        public double AverageConfidence { get; set; }
        public DateTime LastUpdated { get; set; }  
        public Dictionary<int, int> PatternLengthDistribution { get; set; }  
          
        public PatternStatistics()  
        {  
            // Starts empty so callers can add counts without a null check.
            PatternLengthDistribution = new Dictionary<int, int>();  
            // Stamped with local time on construction; later changes need an explicit update.
            LastUpdated = DateTime.Now;  
        }  
    }  
}
