/*
 * Converts stored draw records into two shapes, one for roadmap views and one for seven-ball
 * views, and supplies validation and derived statistics. RoadmapIssue keeps six regular balls
 * apart from the special code, while SevenBallIssue sorts all seven numbers together and also
 * keeps the seventh separately. Both factories turn unreadable ball text into 0 instead of
 * failing, so callers should run IsValid afterwards to reject records that hold a 0 or any number
 * outside 1–49. RoadmapPattern is a plain holder with no logic of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 路数据中单期开奖记录（6个平码 + 1个特码）
    /// </summary>
    [Preserve(AllMembers = true)]
    public class RoadmapIssue
    {
        /// <summary>
        /// 期号
        /// </summary>
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 前6个平码
        /// </summary>
        public int[] RegularBalls { get; set; } = new int[6];

        /// <summary>
        /// 第7位特别号码
        /// </summary>
        public int SpecialCode { get; set; }

        /// <summary>
        /// 开奖时间
        /// </summary>
        public DateTime DrawTime { get; set; }

        /// <summary>
        /// 号码到索引的快速缓存字典（可选优化）
        /// </summary>
        public Dictionary<int, int> BallIndexCache { get; set; } = new();

        /// <summary>
        /// 从LotteryIssue创建RoadmapIssue
        /// </summary>
        public static RoadmapIssue? FromLotteryIssue(CP_ChartAnalysis.Data.Models.LotteryIssue issue)
        {
            // A null record gives null rather than an exception.
            if (issue == null)
                return null;

            // Any exception thrown while reading the source or building the object is caught and
            // also returned as null, so callers cannot tell a missing record from a failed
            // conversion.
            try
            {
                // Ball1 to Ball6 go into RegularBalls in their stored order, unsorted, and Ball7
                // becomes SpecialCode.
                var result = new RoadmapIssue
                {
                    IssueNumber = issue.IssueNumber,
                    DrawTime = issue.DrawTime,
                    RegularBalls = new[]
                    {
                        ParseBall(issue.Ball1),
                        ParseBall(issue.Ball2),
                        ParseBall(issue.Ball3),
                        ParseBall(issue.Ball4),
                        ParseBall(issue.Ball5),
                        ParseBall(issue.Ball6)
                    },
                    SpecialCode = ParseBall(issue.Ball7)
                };

                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 解析号码字符串为整数
        /// </summary>
        private static int ParseBall(string? ball)
        {
            // Null, empty and non-numeric text such as "abc" all become 0. int.TryParse also
            // accepts a sign and surrounding whitespace, so " 07" parses to 7.
            if (string.IsNullOrEmpty(ball))
                return 0;

            if (int.TryParse(ball, out int result))
                return result;

            return 0;
        }

        /// <summary>
        /// 验证7个号码都在有效范围内
        /// </summary>
        public bool IsValid()
        {
            // RegularBalls is settable, so a null array or a length other than six is rejected
            // before the range check.
            if (RegularBalls == null || RegularBalls.Length != 6)
                return false;

            foreach (var ball in RegularBalls)
            {
                // The 1–49 range also catches the 0 that ParseBall returns for unreadable text.
                if (ball < 1 || ball > 49)
                    return false;
            }

            if (SpecialCode < 1 || SpecialCode > 49)
                return false;

            return true;
        }
    }

    /// <summary>
    /// 路数据中检测到的规律
    /// </summary>
    public class RoadmapPattern
    {
        /// <summary>
        /// 规律类型
        /// </summary>
        public RoadmapPatternType Type { get; set; }

        /// <summary>
        /// 规律开始的数据索引
        /// </summary>
        public int StartIndex { get; set; }

        /// <summary>
        /// 规律包含的数据点数量
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// 规律涉及的号码列表
        /// </summary>
        public List<int> Numbers { get; set; } = new();

        /// <summary>
        /// 规律置信度（0-1）
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 规律描述
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// 规律开始期号
        /// </summary>
        public string StartIssue { get; set; } = string.Empty;

        /// <summary>
        /// 规律结束期号
        /// </summary>
        public string EndIssue { get; set; } = string.Empty;

        /// <summary>
        /// 高亮显示的颜色
        /// </summary>
        public System.Drawing.Color HighlightColor { get; set; }
    }

    /// <summary>
    /// 七码冷热EXCEL版数据模型 - 代表一个完整的7码组合
    /// </summary>
    public class SevenBallIssue
    {
        /// <summary>
        /// 从LotteryIssue创建SevenBallIssue（按从小到大排序）
        /// </summary>
        public static SevenBallIssue? FromLotteryIssue(CP_ChartAnalysis.Data.Models.LotteryIssue issue)
        {
            if (issue == null)
                return null;

            try
            {
                // All seven numbers are parsed the same way as in RoadmapIssue. Unreadable values
                // become 0 and therefore sort to the front.
                var balls = new[]
                {
                    ParseBall(issue.Ball1),
                    ParseBall(issue.Ball2),
                    ParseBall(issue.Ball3),
                    ParseBall(issue.Ball4),
                    ParseBall(issue.Ball5),
                    ParseBall(issue.Ball6),
                    ParseBall(issue.Ball7)
                };

                // 按从小到大排序（这是关键！）
                var sortedBalls = balls.OrderBy(b => b).ToArray();

                // Ball7 is part of the sort, so the special code can end up at any position in
                // Balls. That is why SpecialCode is read again from Ball7 rather than taken from
                // the array.
                return new SevenBallIssue
                {
                    IssueNumber = issue.IssueNumber,
                    Balls = sortedBalls,
                    SpecialCode = ParseBall(issue.Ball7)
                };
            }
            catch
            {
                // Failures return null, the same as RoadmapIssue.FromLotteryIssue.
                return null;
            }
        }

        /// <summary>
        /// 解析号码字符串为整数
        /// </summary>
        private static int ParseBall(string? ball)
        {
            if (string.IsNullOrEmpty(ball))
                return 0;

            if (int.TryParse(ball, out int result))
                return result;

            return 0;
        }

        /// <summary>
        /// 验证7个号码都在有效范围内
        /// </summary>
        public bool IsValid()
        {
            // Requires exactly seven entries in 1–49 plus a SpecialCode in range. Duplicate
            // numbers are not rejected.
            if (Balls == null || Balls.Length != 7)
                return false;

            foreach (int ball in Balls)
            {
                if (ball < 1 || ball > 49)
                    return false;
            }

            if (SpecialCode < 1 || SpecialCode > 49)
                return false;

            return true;
        }

        /// <summary>
        /// 期号
        /// </summary>
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 7个号码（按从小到大排序）
        /// </summary>
        public int[] Balls { get; set; } = new int[7];

        /// <summary>
        /// 第7个号码（特码）- 用于显示盈亏
        /// </summary>
        public int SpecialCode { get; set; }

        /// <summary>
        /// 总和（所有7个号码加总）
        /// </summary>
        public int Sum => Balls?.Sum() ?? 0;

        /// <summary>
        /// 跨度（最大号 - 最小号）
        /// </summary>
        public int Range => Balls?.Length > 0 ? Balls.Max() - Balls.Min() : 0;

        /// <summary>
        /// 平均值
        /// </summary>
        public double Average => Balls?.Length > 0 ? Balls.Average() : 0;

        /// <summary>
        /// 间距数组（相邻号码的差值）
        /// </summary>
        public int[] Gaps
        {
            get
            {
                // A null array or one with fewer than two numbers gives an empty array.
                if (Balls == null || Balls.Length < 2) return new int[0];
                
                int[] gaps = new int[Balls.Length - 1];
                // Each entry is the difference between neighbours. For sorted Balls 3, 8, 15, 22,
                // 30, 41, 49 this gives 5, 7, 7, 8, 11, 8, and the other properties give Sum 168,
                // Range 46, BigCount 3 (30, 41 and 49 exceed 24), SmallCount 4, OddCount 4 and
                // EvenCount 3. The differences stay non-negative only while Balls is ascending, as
                // the factory makes it.
                for (int i = 0; i < Balls.Length - 1; i++)
                {
                    gaps[i] = Balls[i + 1] - Balls[i];
                }
                // A new array is built on every read.
                return gaps;
            }
        }

        /// <summary>
        /// 大号个数（> 24）
        /// </summary>
        public int BigCount => Balls?.Count(b => b > 24) ?? 0;

        /// <summary>
        /// 小号个数（<= 24）
        /// </summary>
        public int SmallCount => Balls?.Count(b => b <= 24) ?? 0;

        /// <summary>
        /// 单号个数
        /// </summary>
        public int OddCount => Balls?.Count(b => b % 2 == 1) ?? 0;

        /// <summary>
        /// 双号个数
        /// </summary>
        public int EvenCount => Balls?.Count(b => b % 2 == 0) ?? 0;
    }
}
