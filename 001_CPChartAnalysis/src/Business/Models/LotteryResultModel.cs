using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 开奖结果模型
    /// </summary>
    public partial class LotteryResultModel : ObservableObject
    {
        private string _issueNumber = string.Empty;
        /// <summary>
        /// 期号
        /// </summary>
        public string IssueNumber
        {
            get => _issueNumber;
            // SetProperty raises change notification only when the value actually differs.
            set => SetProperty(ref _issueNumber, value);
        }

        private string _drawTime = string.Empty;
        /// <summary>
        /// 开奖时间
        /// </summary>
        public string DrawTime
        {
            get => _drawTime;
            set => SetProperty(ref _drawTime, value);
        }

        // 号码属性（支持数据库标准和现有格式）
        /// <summary>
        /// 号码1（兼容数据库）
        /// </summary>
        public string Ball1 { get; set; } = string.Empty;

        /// <summary>
        /// 号码2（兼容数据库）
        /// </summary>
        public string Ball2 { get; set; } = string.Empty;

        /// <summary>
        /// 号码3（兼容数据库）
        /// </summary>
        public string Ball3 { get; set; } = string.Empty;

        /// <summary>
        /// 号码4（兼容数据库）
        /// </summary>
        public string Ball4 { get; set; } = string.Empty;

        /// <summary>
        /// 号码5（兼容数据库）
        /// </summary>
        public string Ball5 { get; set; } = string.Empty;

        /// <summary>
        /// 号码6（兼容数据库）
        /// </summary>
        public string Ball6 { get; set; } = string.Empty;

        /// <summary>
        /// 号码7（兼容数据库）
        /// </summary>
        public string Ball7 { get; set; } = string.Empty;

        // 生肖属性（支持数据库标准和现有格式）
        /// <summary>
        /// 生肖1（兼容数据库）
        /// </summary>
        public string Animal1 { get; set; } = string.Empty;

        /// <summary>
        /// 生肖2（兼容数据库）
        /// </summary>
        public string Animal2 { get; set; } = string.Empty;

        /// <summary>
        /// 生肖3（兼容数据库）
        /// </summary>
        public string Animal3 { get; set; } = string.Empty;

        /// <summary>
        /// 生肖4（兼容数据库）
        /// </summary>
        public string Animal4 { get; set; } = string.Empty;

        /// <summary>
        /// 生肖5（兼容数据库）
        /// </summary>
        public string Animal5 { get; set; } = string.Empty;

        /// <summary>
        /// 生肖6（兼容数据库）
        /// </summary>
        public string Animal6 { get; set; } = string.Empty;

        /// <summary>
        /// 生肖7（兼容数据库）
        /// </summary>
        public string Animal7 { get; set; } = string.Empty;

        // 颜色属性（支持数据库标准和现有格式）
        /// <summary>
        /// 颜色1（兼容数据库）
        /// </summary>
        public string Color1 { get; set; } = "#00000000";

        /// <summary>
        /// 颜色2（兼容数据库）
        /// </summary>
        public string Color2 { get; set; } = "#00000000";

        /// <summary>
        /// 颜色3（兼容数据库）
        /// </summary>
        public string Color3 { get; set; } = "#00000000";

        /// <summary>
        /// 颜色4（兼容数据库）
        /// </summary>
        public string Color4 { get; set; } = "#00000000";

        /// <summary>
        /// 颜色5（兼容数据库）
        /// </summary>
        public string Color5 { get; set; } = "#00000000";

        /// <summary>
        /// 颜色6（兼容数据库）
        /// </summary>
        public string Color6 { get; set; } = "#00000000";

        /// <summary>
        /// 颜色7（兼容数据库）
        /// </summary>
        public string Color7 { get; set; } = "#00000000";

        // 兼容现有代码的属性
        /// <summary>
        /// 普通号码列表
        /// </summary>
        public List<string> NormalBalls
        {
            // The getter and setter are declared above their backing field; the field still
            // initialises to an empty list before any access. Assigning a new list notifies, but
            // changing the existing list's contents does not.
            get => _normalBalls;
            set => SetProperty(ref _normalBalls, value);
        }
        private List<string> _normalBalls = new List<string>();

        /// <summary>
        /// 特殊号码
        /// </summary>
        public string SpecialBall
        {
            // SpecialBall, SpecialBallZodiac and SpecialBallColor are stored separately from
            // Ball7, Animal7 and Color7, and nothing here keeps the two sets in step.
            get => _specialBall;
            set => SetProperty(ref _specialBall, value);
        }
        private string _specialBall = string.Empty;

        /// <summary>
        /// 特殊号码生肖
        /// </summary>
        public string SpecialBallZodiac
        {
            get => _specialBallZodiac;
            set => SetProperty(ref _specialBallZodiac, value);
        }
        private string _specialBallZodiac = string.Empty;

        /// <summary>
        /// 特殊号码颜色
        /// </summary>
        public string SpecialBallColor
        {
            get => _specialBallColor;
            set => SetProperty(ref _specialBallColor, value);
        }
        private string _specialBallColor = string.Empty;

        // 兼容现有代码的计算属性
        /// <summary>
        /// 兼容现有代码的计算属性：第一球生肖
        /// </summary>
        public string Ball1Zodiac
        {
            // The Ball*Zodiac properties read and write the same storage as Animal1 to Animal7, so
            // either name can be used and both stay in step. Neither one raises change
            // notification.
            get => Animal1;
            set => Animal1 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：第二球生肖
        /// </summary>
        public string Ball2Zodiac
        {
            get => Animal2;
            set => Animal2 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：第三球生肖
        /// </summary>
        public string Ball3Zodiac
        {
            get => Animal3;
            set => Animal3 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：第四球生肖
        /// </summary>
        public string Ball4Zodiac
        {
            get => Animal4;
            set => Animal4 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：第五球生肖
        /// </summary>
        public string Ball5Zodiac
        {
            get => Animal5;
            set => Animal5 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：第六球生肖
        /// </summary>
        public string Ball6Zodiac
        {
            get => Animal6;
            set => Animal6 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：特码生肖
        /// </summary>
        public string Ball7Zodiac
        {
            get => Animal7;
            set => Animal7 = value;
        }

        // 兼容现有代码的计算属性
        /// <summary>
        /// 兼容现有代码的计算属性：第一球颜色
        /// </summary>
        public string Ball1Color
        {
            // The Ball*Color properties read and write the same storage as Color1 to Color7. They
            // inherit the default "#00000000" and do not raise change notification.
            get => Color1;
            set => Color1 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：第二球颜色
        /// </summary>
        public string Ball2Color
        {
            get => Color2;
            set => Color2 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：第三球颜色
        /// </summary>
        public string Ball3Color
        {
            get => Color3;
            set => Color3 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：第四球颜色
        /// </summary>
        public string Ball4Color
        {
            get => Color4;
            set => Color4 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：第五球颜色
        /// </summary>
        public string Ball5Color
        {
            get => Color5;
            set => Color5 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：第六球颜色
        /// </summary>
        public string Ball6Color
        {
            get => Color6;
            set => Color6 = value;
        }

        /// <summary>
        /// 兼容现有代码的计算属性：特码颜色
        /// </summary>
        public string Ball7Color
        {
            get => Color7;
            set => Color7 = value;
        }

        // 彩种类型
        /// <summary>
        /// 彩种类型
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 生肖第12位编码（1=马, 2=蛇, ..., 12=鼠, 0=未知）
        /// TMTCP编码：从右到左依次为：鼠牛虎兔龙蛇马羊猴鸡狗猪
        /// </summary>
        public int ZodiacBitmask { get; set; }
    }
}
