/*
 * Scans an ordered list of roadmap issues for runs of at least three issues whose SpecialCode
 * values follow one of seven shapes, and returns each run as a RoadmapPattern with a label,
 * confidence and highlight colour. DetectPatterns calls the seven private detectors in a fixed
 * order and joins their output, so results are grouped by type rather than sorted by position.
 * Each detector walks the list left to right and grows a run from the current start until the
 * shape breaks. After a hit it jumps past that run, so one detector never reports overlapping
 * runs, while different detectors may cover the same issues. The only shared state is the
 * read-only minimum run length.
 */
using System.Drawing;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Analysis;

/// <summary>
/// 大路模式偵測器
/// 偵測長龍、跳跳、順子、倒順、等差、鄰號、尾數 7 種模式
/// </summary>
public class RoadmapPatternDetector
{
    /// <summary>
    /// Used both as the hit threshold and in every loop bound i &lt; Count - _minPatternLength + 1;
    /// with the value 3 the last start index is Count - 3, which keeps the lookahead reads of
    /// issues[i + 1] and issues[i + 2] in range.
    /// </summary>
    private readonly int _minPatternLength = 3; // 最小模式長度（3期）

    /// <summary>
    /// 偵測所有模式（回溯全部歷史資料）
    /// </summary>
    public List<RoadmapPattern> DetectPatterns(List<RoadmapIssue> issues)
    {
        // Null or fewer than three issues returns an empty list; this guard also lets the
        // detectors read issues[i + 1] without checks of their own.
        if (issues == null || issues.Count < _minPatternLength)
            return new List<RoadmapPattern>();

        var result = new List<RoadmapPattern>();

        // 1. 長龍偵測（號碼連續相同）
        result.AddRange(DetectLongDragon(issues));

        // 2. 跳跳偵測（號碼交替出現）
        result.AddRange(DetectAlternating(issues));

        // 3. 順子偵測（號碼連續遞增）
        result.AddRange(DetectSequence(issues));

        // 4. 倒順偵測（號碼連續遞減）
        result.AddRange(DetectReverseSequence(issues));

        // 5. 等差偵測（號碼按固定差值遞增/遞減）
        result.AddRange(DetectArithmeticSequence(issues));

        // 6. 鄰號偵測（號碼相鄰遞增/遞減）
        result.AddRange(DetectNeighbor(issues));

        // 7. 尾數偵測（尾數相同的號碼連續出現）
        result.AddRange(DetectTailPattern(issues));

        // Hits are ordered by detector, e.g. every LongDragon hit comes before any Alternating
        // hit, and within one detector by StartIndex.
        return result;
    }

    #region 模式偵測方法

    /// <summary>偵測長龍：連續相同號碼</summary>
    private List<RoadmapPattern> DetectLongDragon(List<RoadmapIssue> issues)
    {
        var patterns = new List<RoadmapPattern>();
        for (int i = 0; i < issues.Count - _minPatternLength + 1; i++)
        {
            var code = issues[i].SpecialCode;
            // Length starts at 1 because issue i itself counts; the inner loop adds one for each
            // following issue with the same code.
            int length = 1;
            for (int j = i + 1; j < issues.Count; j++)
            {
                if (issues[j].SpecialCode != code) break;
                length++;
            }
            if (length >= _minPatternLength)
            {
                // Confidence grows by 0.1 per issue from 0.5: a run of 3 gives 0.8, 4 gives 0.9,
                // and 5 or more hits the 0.95 cap. EndIssue is the run's last issue at i + length
                // - 1.
                patterns.Add(new RoadmapPattern
                {
                    Type = RoadmapPatternType.LongDragon,
                    StartIndex = i,
                    Length = length,
                    Numbers = Enumerable.Repeat(code, length).ToList(),
                    Confidence = Math.Min(0.95, 0.5 + length * 0.1),
                    Description = $"长龙 {code} 连续{length}期",
                    HighlightColor = Color.FromArgb(200, 255, 100, 100),
                    StartIssue = issues[i].IssueNumber,
                    EndIssue = issues[i + length - 1].IssueNumber
                });
                // Together with the loop's i++, the next search starts at i + length, right after
                // the run; a run of 5 at index 2 resumes at 7. Without it, the tail of the same
                // run (starting at 3 and 4) would be reported again as shorter dragons.
                i += length - 1; // 跳過已處理的部分
            }
        }
        return patterns;
    }

    /// <summary>偵測跳跳：號碼交替出現（AB-AB-AB）</summary>
    private List<RoadmapPattern> DetectAlternating(List<RoadmapIssue> issues)
    {
        var patterns = new List<RoadmapPattern>();
        for (int i = 0; i < issues.Count - _minPatternLength + 1; i++)
        {
            var code1 = issues[i].SpecialCode;
            // Two equal codes cannot start an alternation, so code2 is null and this start is
            // skipped.
            var code2 = code1 != issues[i + 1].SpecialCode ? issues[i + 1].SpecialCode : (int?)null;
            if (code2 == null) continue;

            int length = 2;
            for (int j = i + 2; j < issues.Count; j++)
            {
                // Even offsets from i must repeat code1 and odd offsets code2: for 7, 12, 7, 12, 7
                // every check passes and length reaches 5.
                var expected = (j - i) % 2 == 0 ? code1 : code2.Value;
                if (issues[j].SpecialCode != expected) break;
                length++;
            }
            if (length >= _minPatternLength)
            {
                // Numbers holds just the two alternating codes, not one entry per issue as in the
                // other detectors. Confidence is 0.5 + 0.08 per issue: 3 gives 0.74, 4 gives 0.82,
                // and 5 or more reaches the 0.9 cap.
                patterns.Add(new RoadmapPattern
                {
                    Type = RoadmapPatternType.Alternating,
                    StartIndex = i,
                    Length = length,
                    Numbers = new List<int> { code1, code2.Value },
                    Confidence = Math.Min(0.9, 0.5 + length * 0.08),
                    Description = $"跳跳 {code1}↔{code2} 交替{length}期",
                    HighlightColor = Color.FromArgb(200, 100, 150, 255),
                    StartIssue = issues[i].IssueNumber,
                    EndIssue = issues[i + length - 1].IssueNumber
                });
                i += length - 1;
            }
        }
        return patterns;
    }

    /// <summary>偵測順子：號碼連續遞增</summary>
    private List<RoadmapPattern> DetectSequence(List<RoadmapIssue> issues)
    {
        var patterns = new List<RoadmapPattern>();
        for (int i = 0; i < issues.Count - _minPatternLength + 1; i++)
        {
            // The run grows only while each next code is exactly one more than the last kept code:
            // 4, 5, 6, 7 gives Length 4, while 4, 5, 7 stops at two numbers and nothing is
            // reported. Confidence stays 0.8 whatever the length.
            var numbers = new List<int> { issues[i].SpecialCode };
            for (int j = i + 1; j < issues.Count; j++)
            {
                var expected = numbers.Last() + 1;
                if (issues[j].SpecialCode != expected) break;
                numbers.Add(issues[j].SpecialCode);
            }
            if (numbers.Count >= _minPatternLength)
            {
                patterns.Add(new RoadmapPattern
                {
                    Type = RoadmapPatternType.Sequence,
                    StartIndex = i,
                    Length = numbers.Count,
                    Numbers = numbers,
                    Confidence = 0.8,
                    Description = $"顺子 {numbers.First()}→{numbers.Last()}",
                    HighlightColor = Color.FromArgb(200, 100, 200, 100),
                    StartIssue = issues[i].IssueNumber,
                    EndIssue = issues[i + numbers.Count - 1].IssueNumber
                });
                i += numbers.Count - 1;
            }
        }
        return patterns;
    }

    /// <summary>偵測倒順：號碼連續遞減</summary>
    private List<RoadmapPattern> DetectReverseSequence(List<RoadmapIssue> issues)
    {
        var patterns = new List<RoadmapPattern>();
        for (int i = 0; i < issues.Count - _minPatternLength + 1; i++)
        {
            // Mirror of DetectSequence with a step of -1: 9, 8, 7 qualifies, 9, 8, 8 does not.
            var numbers = new List<int> { issues[i].SpecialCode };
            for (int j = i + 1; j < issues.Count; j++)
            {
                var expected = numbers.Last() - 1;
                if (issues[j].SpecialCode != expected) break;
                numbers.Add(issues[j].SpecialCode);
            }
            if (numbers.Count >= _minPatternLength)
            {
                patterns.Add(new RoadmapPattern
                {
                    Type = RoadmapPatternType.ReverseSequence,
                    StartIndex = i,
                    Length = numbers.Count,
                    Numbers = numbers,
                    Confidence = 0.8,
                    Description = $"倒顺 {numbers.First()}→{numbers.Last()}",
                    HighlightColor = Color.FromArgb(200, 150, 200, 100),
                    StartIssue = issues[i].IssueNumber,
                    EndIssue = issues[i + numbers.Count - 1].IssueNumber
                });
                i += numbers.Count - 1;
            }
        }
        return patterns;
    }

    /// <summary>偵測等差：號碼按固定差值遞增/遞減</summary>
    private List<RoadmapPattern> DetectArithmeticSequence(List<RoadmapIssue> issues)
    {
        var patterns = new List<RoadmapPattern>();
        for (int i = 0; i < issues.Count - _minPatternLength + 1; i++)
        {
            var a = issues[i].SpecialCode;
            var b = issues[i + 1].SpecialCode;
            var diff = b - a;
            // With these starts excluded the common difference here is at least 2 in size and may
            // be negative, e.g. 20, 15, 10 has diff -5.
            if (diff == 0 || Math.Abs(diff) == 1) continue; // 跳過長龍和順倒

            var numbers = new List<int> { a, b };
            // Starts at i + 2 because the first two codes already fix diff: 3, 8, 13, 18 extends
            // to four numbers, while 3, 8, 12 stops at two.
            for (int j = i + 2; j < issues.Count; j++)
            {
                var expected = numbers.Last() + diff;
                if (issues[j].SpecialCode != expected) break;
                numbers.Add(issues[j].SpecialCode);
            }
            if (numbers.Count >= _minPatternLength)
            {
                patterns.Add(new RoadmapPattern
                {
                    Type = RoadmapPatternType.ArithmeticSequence,
                    StartIndex = i,
                    Length = numbers.Count,
                    Numbers = numbers,
                    Confidence = 0.75,
                    Description = $"等差 {numbers.First()}→{numbers.Last()} (公差{diff})",
                    HighlightColor = Color.FromArgb(200, 200, 150, 100),
                    StartIssue = issues[i].IssueNumber,
                    EndIssue = issues[i + numbers.Count - 1].IssueNumber
                });
                i += numbers.Count - 1;
            }
        }
        return patterns;
    }

    /// <summary>偵測鄰號：號碼相鄰遞增/遞減（差值為 1）</summary>
    private List<RoadmapPattern> DetectNeighbor(List<RoadmapIssue> issues)
    {
        var patterns = new List<RoadmapPattern>();
        for (int i = 0; i < issues.Count - _minPatternLength + 1; i++)
        {
            var numbers = new List<int> { issues[i].SpecialCode };
            for (int j = i + 1; j < issues.Count; j++)
            {
                var last = numbers.Last();
                var curr = issues[j].SpecialCode;
                // Each step may go up or down by one on its own, so zigzags such as 5, 6, 5, 6
                // count too and cover the same issues that DetectAlternating reports.
                if (Math.Abs(curr - last) != 1) break;
                numbers.Add(curr);
            }
            if (numbers.Count >= _minPatternLength)
            {
                // Direction comes from the first step only, so 5, 6, 5 is labelled ↑ though it
                // ends where it began; numbers[1] exists because a hit has at least three numbers.
                var isIncreasing = numbers[1] > numbers[0];
                var dir = isIncreasing ? "↑" : "↓";
                patterns.Add(new RoadmapPattern
                {
                    Type = RoadmapPatternType.Neighbor,
                    StartIndex = i,
                    Length = numbers.Count,
                    Numbers = numbers,
                    Confidence = 0.85,
                    Description = $"鄰号{dir} {numbers.First()}→{numbers.Last()} ({numbers.Count}期)",
                    HighlightColor = Color.FromArgb(200, 255, 200, 100),
                    StartIssue = issues[i].IssueNumber,
                    EndIssue = issues[i + numbers.Count - 1].IssueNumber
                });
                i += numbers.Count - 1;
            }
        }
        return patterns;
    }

    /// <summary>偵測尾數：尾數相同的號碼連續出現</summary>
    private List<RoadmapPattern> DetectTailPattern(List<RoadmapIssue> issues)
    {
        var patterns = new List<RoadmapPattern>();
        for (int i = 0; i < issues.Count - _minPatternLength + 1; i++)
        {
            // The tail is the last decimal digit: 3, 13, 23 and 43 share tail 3 and form one run,
            // and a long dragon of a single code also matches here.
            var tail = issues[i].SpecialCode % 10;
            var numbers = new List<int> { issues[i].SpecialCode };
            for (int j = i + 1; j < issues.Count; j++)
            {
                if (issues[j].SpecialCode % 10 != tail) break;
                numbers.Add(issues[j].SpecialCode);
            }
            if (numbers.Count >= _minPatternLength)
            {
                patterns.Add(new RoadmapPattern
                {
                    Type = RoadmapPatternType.TailPattern,
                    StartIndex = i,
                    Length = numbers.Count,
                    Numbers = numbers,
                    Confidence = 0.75,
                    Description = $"尾数{tail} 连续{numbers.Count}期",
                    HighlightColor = Color.FromArgb(200, 200, 100, 255),
                    StartIssue = issues[i].IssueNumber,
                    EndIssue = issues[i + numbers.Count - 1].IssueNumber
                });
                i += numbers.Count - 1;
            }
        }
        return patterns;
    }

    #endregion
}
